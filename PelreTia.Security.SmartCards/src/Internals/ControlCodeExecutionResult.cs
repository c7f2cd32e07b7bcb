namespace PelreTia.Security.SmartCards.Internals
{
    using System;

    /// <summary>
    /// The output buffer of an SCardControl call and the number of bytes the reader wrote to it.
    /// </summary>
    internal sealed class ControlCodeExecutionResult : IDisposable
    {
        public WinApiSafeHandle DataHandle { get; private set; }
        public int Size { get; private set; }

        public ControlCodeExecutionResult(WinApiSafeHandle dataHandle, int size)
        {
            DataHandle = dataHandle;
            Size = size;
        }

        public void Dispose()
        {
            DataHandle.Dispose();
        }
    }
}
