namespace PelreTia.Security.SmartCards
{
    using System;
    using System.Runtime.InteropServices;
    using PelreTia.Security;
    using PelreTia.Security.SmartCards.Internals;

    /// <summary>
    /// Winscard.dll unmanaged functions
    /// </summary>
    internal sealed class WinscardUnsafeMethods
    {
        /// <summary>
        /// Establishes the resource manager context 
        /// </summary>
        /// <param name="scope">Scope option</param>
        /// <param name="reserved1">Reserved, must be null</param>
        /// <param name="reserved2">Reserved, must be null</param>
        /// <param name="context">Context</param>
        /// <returns></returns>
        [DllImport("Winscard.dll", EntryPoint = "SCardEstablishContext", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern uint EstablishContext(
            ScopeOption scope,
            IntPtr reserved1,
            IntPtr reserved2,
            ref SafeSmartcardContextHandle context);

        /// <summary>
        /// Destroys a communication context to the resource manager
        /// </summary>
        /// <param name="context">Context</param>
        /// <returns></returns>
        [DllImport("Winscard.dll", EntryPoint = "SCardReleaseContext", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern uint ReleaseContext(IntPtr context);

        /// <summary>
        /// Searches within a readers group or for a reader with
        /// specified name
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="groups">Null, as groups are deprecated. Array of reader names</param>
        /// <param name="readers">A buffer to be filled with a sreader names</param>
        /// <param name="size">Size of a readers buffer</param>
        /// <returns></returns>
        [DllImport("Winscard.dll", EntryPoint = "SCardListReaders", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern uint ListReaders(
            SafeSmartcardContextHandle context,
            string groups,
            [Out] char[] readers,
            ref int size);

        /// <summary>
        /// Establishes a connection using smartcard reader handle,
        /// share mode and preferred protocols
        /// </summary>
        /// <param name="context">A valid resource manager context</param>
        /// <param name="readerName">Name of the smartcard reader to connect to</param>
        /// <param name="shareMode">Requested Share Mode</param>
        /// <param name="preferredProtocols">Acceptable protocols for the connection</param>
        /// <param name="smartcardConnection">Established connection handle. To be disposed later.</param>
        /// <param name="ActiveProtocol">A Protocol established.</param>
        /// <returns>A returned code of a call.</returns>
        [DllImport("Winscard.dll", EntryPoint = "SCardConnect", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern int Connect(
            SafeSmartcardContextHandle context,
            string readerName,
            ShareMode shareMode,
            uint preferredProtocols,
            ref SafeSmartcardConnectionHandle smartcardConnection,
            ref IntPtr ActiveProtocol);

        /// <summary>
        /// Closes a connection and disposes all handles of it
        /// </summary>
        /// <param name="smartcardConnection">A valid smartcard connection</param>
        /// <param name="disposition">How to leave the smartcard during disconection</param>
        /// <returns></returns>
        [DllImport("Winscard.dll", EntryPoint = "SCardDisconnect", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern int Disconnect(
            IntPtr smartcardConnection,
            SmardcardDisposition disposition);

        /// <summary>
        /// Gets a card status using a connection
        /// </summary>
        /// <param name="smartcardConnection">A valid smartcard connection</param>
        /// <param name="readerName">A name of a smartcard reader</param>
        /// <param name="readerNameLen">Length of provided reader name</param>
        /// <param name="state">Current state</param>
        /// <param name="protocol">Current protocol</param>
        /// <param name="atrBuffer">ATR string</param>
        /// <param name="atrBufferLen">ATR string length</param>
        /// <returns>SCARD_S_SUCCESS if successful; otherwise the error code.</returns>
        [DllImport("Winscard.dll", EntryPoint = "SCardStatus", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern int CardStatus(
            SafeSmartcardConnectionHandle smartcardConnection,
            [Out] char[] readerName,
            ref uint readerNameLen,
            ref uint state,
            ref SmartCardProtocol protocol,
            [Out] byte[] atrBuffer,
            ref uint atrBufferLen);

        /// <summary>
        /// Gets a smartcard status change
        /// </summary>
        /// <param name="context">A resource manager context</param>
        /// <param name="timeout">A timeout</param>
        /// <param name="readerStates">An array of smartcard readers</param>
        /// <param name="readersCount">Number of readers</param>
        /// <returns></returns>
        [DllImport("Winscard.dll", EntryPoint = "SCardGetStatusChange", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern int GetReaderStatusChange(SafeSmartcardContextHandle context, uint timeout, [In] [Out]Internals.ReaderState[] readerStates, int readersCount);

        /// <summary>
        /// Retrives a smartcard attribute value
        /// </summary>
        /// <param name="smartcardConnection">A valid smartcard connection</param>
        /// <param name="attributeId">An identifier (tag) of an attribute</param>
        /// <param name="attributeValuePointer">A pointer to returned value</param>
        /// <param name="bufferSize">A size of returned buffer</param> 
        /// <returns></returns>
        [DllImport("Winscard.dll", EntryPoint = "SCardGetAttrib", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern int CardGetAttrib(
            SafeSmartcardConnectionHandle smartcardConnection,
            SmartcardAttribute attributeId,
            ref IntPtr attributeValuePointer,
            ref int bufferSize);

        /// <summary>
        /// Frees a memory retrived by call to functions which aollocates a memory
        /// internally using SCARD_AUTOALLOCATE buffer length parameter
        /// </summary>
        /// <param name="context">A resource manager context</param>
        /// <param name="bufferPointer">A pointer to allocated bufor</param>
        /// <returns></returns>
        [DllImport("Winscard.dll", EntryPoint = "SCardFreeMemory", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern int SCardFreeMemory(
            SafeSmartcardContextHandle context,
            IntPtr bufferPointer);

        /// <summary>
        /// Returns name of associated crypto service provider
        /// </summary>
        /// <param name="context">A resource manager context</param>
        /// <param name="cardName">Card name</param>
        /// <param name="providerId">ID of a provider</param>
        /// <param name="providerName">A provider name buffer</param>
        /// <param name="providerNameBufferLen">A length of provider name</param>
        /// <returns></returns>
        [DllImport("Winscard.dll", EntryPoint = "SCardGetCardTypeProviderName", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern int SCardGetCardTypeProviderName(
            SafeSmartcardContextHandle context,
            string cardName,
            AssociatedProvider providerId,
            [Out] char[] providerName,
            ref int providerNameBufferLen);

        /// <summary>
        /// Gets a single card name stored within a card filesystem
        /// </summary>
        /// <param name="context">A resource manager context</param>
        /// <param name="cardAtr">A card atr</param>
        /// <param name="interfaces">An array of interfaces</param>
        /// <param name="interfaceCount">A number of interfaces</param>
        /// <param name="cards">A list of card names</param>
        /// <param name="size">Size of card names buffer</param>
        /// <returns></returns>
        [DllImport("Winscard.dll", EntryPoint = "SCardListCards", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern int ListCards(
            SafeSmartcardContextHandle context,
            IntPtr cardAtr,
            string interfaces,
            int interfaceCount,
            [Out] char[] cards,
            ref int size);
        /// <summary>
        /// Sends a control code to a reader (SCardControl)
        /// </summary>
        /// <param name="smartcardConnection">A valid smartcard connection</param>
        /// <param name="controlCode">A control code</param>
        /// <param name="inBuffer">Data sent to the reader</param>
        /// <param name="inBufferSize">Size of sent data</param>
        /// <param name="outBuffer">A buffer for the reader's answer</param>
        /// <param name="outBufferSize">Size of the answer buffer</param>
        /// <param name="bytesReturned">Number of bytes the reader wrote</param>
        /// <returns></returns>
        [DllImport("Winscard.dll", EntryPoint = "SCardControl", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern int Control(
            SafeSmartcardConnectionHandle smartcardConnection,
            uint controlCode,
            WinApiSafeHandle inBuffer,
            uint inBufferSize,
            WinApiSafeHandle outBuffer,
            uint outBufferSize,
            ref int bytesReturned);

        /// <summary>
        /// The Windows SCARD_CTL_CODE macro: CTL_CODE(FILE_DEVICE_SMARTCARD, code, METHOD_BUFFERED, FILE_ANY_ACCESS)
        /// </summary>
        internal static uint SCARD_CTL_CODE(uint code)
        {
            return (0x31u << 16) | (code << 2);
        }
    }
}
