/*
 * Declares the P/Invoke entry points of a native library. MDProxyAlloc creates an instance for a
 * reader name and a library location. The other calls take that instance to find containers,
 * authenticate with a PIN, sign data, RSA-decrypt and free native buffers. Each call returns an
 * int status. SetLastError lets callers read the native error through Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;

namespace Welteria.Client.Interop
{
    internal static class MDProxy
    {
#region P/Invoke
        /// <summary>
        /// The Windows loader searches for this bare file name on the first call, so no binding
        /// happens until a method is invoked.
        /// </summary>
        internal const string MDProxyLibraryPath = "MDProxy.dll";

        /// <summary>
        /// The handle is passed by ref so the native side can write the new instance into it.
        /// CharSet.Unicode marshals both strings as UTF-16.
        /// </summary>
        [DllImport(MDProxyLibraryPath, SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int MDProxyAlloc(string readerName, string dllLocation, ref MDProxyInstanceHandle mdProxyInstanceDataPointer);

        [DllImport(MDProxyLibraryPath, SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int MDProxyContainerIndexFromName(MDProxyInstanceHandle mdProxyInstanceDataPointer, string containerName);

        /// <summary>
        /// This call takes a raw IntPtr rather than MDProxyInstanceHandle, so it can be called with
        /// the bare pointer value.
        /// </summary>
        [DllImport(MDProxyLibraryPath, SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int MDProxyRelease(IntPtr mdProxyInstanceDataPointer);

        /// <summary>
        /// The PIN goes as raw bytes with no length argument, and the native side writes
        /// remainingAttempts back.
        /// </summary>
        [DllImport(MDProxyLibraryPath, SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int MDProxyCardAuthenticate(MDProxyInstanceHandle mdProxyInstanceDataPointer, byte[] pinCode, ref int remainingAttempts);

        [DllImport(MDProxyLibraryPath, SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int MDProxyCardDeauthenticate(MDProxyInstanceHandle mdProxyInstanceDataPointer);

        [DllImport(MDProxyLibraryPath, SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int MDProxyFreeBuffer(MDProxyInstanceHandle mdProxyInstanceDataPointer, IntPtr bufferHandle);

        /// <summary>
        /// The native side writes the output pointer and its length back through the two ref
        /// arguments.
        /// </summary>
        [DllImport(MDProxyLibraryPath, SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int MDProxySignData(MDProxyInstanceHandle mdProxyInstanceDataPointer, int containerIndex, byte[] dataToSign, int dataToSignLength, ref IntPtr signedDataBufferHandle, ref Int32 signedDataBufferLength);

        /// <summary>
        /// In/Out with ref means fields that the native side changes in the struct are copied back
        /// to the caller.
        /// </summary>
        [DllImport(MDProxyLibraryPath, SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int MDProxyRSADecryptData(MDProxyInstanceHandle mdProxyInstanceDataPointer, [In, Out, MarshalAs(UnmanagedType.Struct)] ref CARD_RSA_DECRYPT_INFO cardRSADecryptInfo);
#endregion
    }
}
