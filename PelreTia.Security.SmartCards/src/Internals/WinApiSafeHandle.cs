namespace PelreTia.Security.SmartCards.Internals
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A buffer from Marshal.AllocHGlobal handed to a native call, with the length of its data.
    /// </summary>
    internal sealed class WinApiSafeHandle : SafeHandle
    {
        public WinApiSafeHandle(IntPtr buffer, int dataLength = 0) : base(IntPtr.Zero, true)
        {
            SetHandle(buffer);
            DataLength = dataLength;
        }

        /// <summary>
        /// No buffer: passed as a null pointer.
        /// </summary>
        public static WinApiSafeHandle Zero
        {
            get { return new WinApiSafeHandle(IntPtr.Zero); }
        }

        public int DataLength { get; private set; }

        public override bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        public byte[] GetBytes(int count)
        {
            var bytes = new byte[count];
            Marshal.Copy(handle, bytes, 0, count);
            return bytes;
        }

        protected override bool ReleaseHandle()
        {
            Marshal.FreeHGlobal(handle);
            return true;
        }
    }
}
