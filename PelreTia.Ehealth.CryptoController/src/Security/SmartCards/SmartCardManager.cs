namespace PelreTia.Security.SmartCards
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Smartcard manager class
    /// </summary>
    internal class SmartCardManager : IDisposable
    {
        // Constants
        // ---------

        /// <summary>
        /// SCARD_AUTOALLOCATE flag constant
        /// </summary>
        private const int SCARD_AUTOALLOCATE = -1;


        // Members
        // -------

        /// <summary>
        /// Lazy loaded singleton instance member
        /// </summary>
        private static volatile SmartCardManager _Instance;

        /// <summary>
        /// Synchronization object guarding the singleton instance creation
        /// </summary>
        private static readonly object _SyncRoot = new object();
        
        /// <summary>
        /// Current resource management context
        /// </summary>
        private SafeSmartcardContextHandle _CurrentContext;

        /// <summary>
        /// Last callback function call's result code
        /// </summary>
        private WinApiResultCodes _LastResultCode;

        /// <summary>
        /// Background readers monitoring worker
        /// </summary>
        private BackgroundWorker _ReadersMonitoringWorker;

        /// <summary>
        /// The list of smartcard readers states
        /// </summary>
        private ReaderState[] _ReadersStates;

        /// <summary>
        /// A flag value indicating whether the object is in a disposed state.
        /// </summary>
        private bool _Disposed;


        /// <summary>
        /// An event triggered on any reader change
        /// </summary>
        public event SmartcardReaderStateChangeHandler ReaderStateChanged;

        /// <summary>
        /// Called to invoke RaderStateChanged event when a reader state has been changed
        /// </summary>
        /// <param name="args"></param>
        protected virtual void OnReaderStateChange(SmartCardReaderStateChangedEventArgs args)
        {
            // The handler is read once, so a subscriber removed on another thread cannot leave a
            // null delegate to invoke.
            SmartcardReaderStateChangeHandler handler = this.ReaderStateChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Connection established protocol
        /// </summary>
        private SmartCardProtocol CurrentConnectionProtocol { get; set; }

        /// <summary>
        /// Gets a value indicating whether there is an established resource manager context
        /// </summary>
        private bool HasCurrentContext
        {
            get
            {
                // A context created but never established keeps a zero handle, which this treats
                // the same as no context at all.
                return _CurrentContext != null && !_CurrentContext.IsInvalid;
            }
        }

        /// <summary>
        /// Gets a value indecating whether there is at least one smart card present in any of system's readers
        /// </summary>
        public bool IsSmartcardPresent
        {
            get
            {
                // Reads the states last written by the monitoring worker; with no readers the
                // array is empty and the result is false.
                foreach (ReaderState state in _ReadersStates)
                {
                    // A reader flagged as ignored is skipped even if its present bit is set.
                    if ((state.dwCurrentState & SmartcardReaderState.SCARD_STATE_PRESENT) == SmartcardReaderState.SCARD_STATE_PRESENT &&
                        (state.dwCurrentState & SmartcardReaderState.SCARD_STATE_IGNORE) != SmartcardReaderState.SCARD_STATE_IGNORE)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The list of inserted smartcards
        /// </summary>
        private Dictionary<string, SmartCard> _InsertedSmartcards = new Dictionary<string, SmartCard>();


        /// <summary>
        /// Constructs a new SmartCardManager instance
        /// </summary>
        private SmartCardManager()
        {
            // Reader states are primed once here; readers attached later are never added, and with
            // none found no worker starts.
            this._ReadersStates = this.GetAvailableReadersStates();
            if (this._ReadersStates.Length > 0)
            {
                this._ReadersMonitoringWorker = new BackgroundWorker();
                this._ReadersMonitoringWorker.WorkerSupportsCancellation = true;

                this._ReadersMonitoringWorker.DoWork += new DoWorkEventHandler(this.WaitChangeStatus);
                this._ReadersMonitoringWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_ReadersMonitoringWorker_RunWorkerCompleted);
                // The worker builds its own context, so the monitoring loop never shares the
                // global context with calls made from other threads.
                this._ReadersMonitoringWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Called when reader monitoring worker background process completes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void _ReadersMonitoringWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // This throws on the thread that raised the completion event, not in the caller of
                // any manager method.
                throw new Exception("An error has occured during a monitoring a smard card readers. See an inner exception.", e.Error);
            }
        }


        /// <summary>
        /// Retrives an instance of a manager
        /// </summary>
        /// <returns></returns>
        internal static SmartCardManager GetManager()
        {
            // Double-checked locking; the volatile field keeps another thread from seeing a partly
            // built instance.
            if (_Instance == null)
            {
                lock (_SyncRoot)
                {
                    if (_Instance == null)
                    {
                        _Instance = new SmartCardManager();
                    }
                }
            }

            return _Instance;
        }

        /// <summary>
        /// Checks a specified reader name for a smartcard preset currently in reader
        /// </summary>
        /// <param name="readerName"></param>
        /// <returns></returns>
        public bool CheckIfCardPresent(string readerName)
        {            
            foreach (ReaderState state in this._ReadersStates)
            {
                // Answers from the cached states refreshed by the monitoring loop, not from a live
                // query to the reader.
                if (state.szReader == readerName && state.HasCard)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Retrieves a smartcard inserted in a given name's reader
        /// </summary>
        /// <param name="readerName">A smartcard reader name</param>
        /// <returns></returns>
        public SmartCard GetCard(string readerName)
        {
            // Cached cards win over a fresh read; this method itself never adds to the cache.
            if (this._InsertedSmartcards.ContainsKey(readerName))
            {
                return this._InsertedSmartcards[readerName];
            }

            if (!this.HasCurrentContext)
            {
                this.EstablishGlobalContext();
            }

            SmartCard smartcard = null;
            IntPtr bufferPtr = IntPtr.Zero;
            // A size of -1 is the auto-allocate value, so the call allocates the buffer and
            // returns its pointer and length.
            int bufferSize = -1;

            SafeSmartcardConnectionHandle connection = this.Connect(readerName);
            if (connection == null)
            {
                return null;
            }

            this._LastResultCode = (WinApiResultCodes)WinscardUnsafeMethods.CardGetAttrib(connection, SmartcardAttribute.AtrString, ref bufferPtr, ref bufferSize);
            string atrValue;
            if (this._LastResultCode == WinApiResultCodes.SCARD_S_SUCCESS)
            {
                byte[] atrBytes = new byte[bufferSize];
                Marshal.Copy(bufferPtr, atrBytes, 0, bufferSize);

                // The ATR is kept as hyphen-separated hex pairs, for example bytes 3B 8F give
                // "3B-8F".
                atrValue = BitConverter.ToString(atrBytes);
            }
            else
            {
                connection.Close();
                return null;
            }

            // The attribute buffer still holds the ATR and is passed as the card ATR filter, so
            // only card names matching this card are listed.
            bufferSize = GetCardListBufferSize(bufferPtr);
            // Names come back as a null-separated list, so the string is filled with null
            // characters of the size reported by the first call.
            char[] cardNames = new char[bufferSize];

            this._LastResultCode = (WinApiResultCodes)WinscardUnsafeMethods.ListCards(this._CurrentContext, bufferPtr, null,  0, cardNames, ref bufferSize);
            // The ATR buffer that the attribute call allocated is released with the resource
            // manager.
            WinscardUnsafeMethods.SCardFreeMemory(this._CurrentContext, bufferPtr);
            if (this._LastResultCode == WinApiResultCodes.SCARD_S_SUCCESS)
            {
                string[] cardNamesArray = new string(cardNames).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                smartcard = new SmartCard(atrValue, cardNamesArray, readerName, this);
            }

            // Closing releases the handle, which disconnects and leaves the card powered as it
            // was.
            connection.Close();

            return smartcard;
        }

        /// <summary>
        /// Retrives a list available readers
        /// </summary>
        /// <returns></returns>
        public string[] GetAvailableReaders()
        {
            string[] readersList = null;
            try
            {
                if (!this.HasCurrentContext)
                {
                    this.EstablishGlobalContext();
                }
                readersList = this.GetAvailableReaders(this._CurrentContext);
            }
            catch (ServiceUnavailableException)
            {
                // The message replaces the original exception, so no inner exception reaches the
                // caller.
                throw new Exception("Smart Card service is not available. Please, check a service status in Windows Services console.");
            }
            return readersList;
        }

        /// <summary>
        /// Releases all resources managed by this object
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Retrives a list available readers
        /// </summary>
        /// <param name="context">Resource management context, used in this call</param>
        /// <returns></returns>
        private string[] GetAvailableReaders(SafeSmartcardContextHandle context)
        {
            // Invalid context
            if (context.IsInvalid)
            {
                // A null result here differs from an empty array, which means the service reported
                // no readers.
                return null;
            }

            // Get reader list buffer length
            int bufferLen = this.GetReaderListBufferSize();
            // The buffer size comes from a separate sizing call; if the reader list grows between
            // the two calls the listing call can fail.
            char[] readerNames = new char[bufferLen];

            // Ask for a list of readers
            this._LastResultCode = (WinApiResultCodes)WinscardUnsafeMethods.ListReaders(this._CurrentContext, null, readerNames, ref bufferLen);

            // Error returned
            if (this._LastResultCode != WinApiResultCodes.SCARD_S_SUCCESS)
            {
                // No readers availabe
                if (this._LastResultCode == WinApiResultCodes.NO_READERS_AVAILABLE)
                {
                    // Having no readers is not an error, so the caller gets an empty array instead
                    // of an exception.
                    return new string[0];
                }

                throw new Exception(string.Format("Could not retrive a list of available readers. {0}", this._LastResultCode.ToString()));
            }

            // Split the null-separated reader names
            return new string(readerNames).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }
        
        /// <summary>
        /// WHaits for a readers status change to occur
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WaitChangeStatus(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker myWorker = sender as BackgroundWorker;
            WinApiResultCodes resultCode;
            SmartcardState newState;
            // Counts raised events and wraps to 1 before reaching long.MaxValue; nothing else
            // reads it.
            long eventId = 1;
            // The monitoring context is released when the loop ends, whether by cancellation or by
            // an invalid context.
            using (SafeSmartcardContextHandle monitoringContext = this.EstablishLocalContext())
            {
                while (!e.Cancel)
                {
                    try
                    {
                        // The cancel flag is set but the current pass still runs; the while test
                        // ends the loop only after it.
                        if (myWorker.CancellationPending)
                        {
                            e.Cancel = true;
                        }

                        // Invalid context
                        if (monitoringContext.IsInvalid)
                        {
                            break;
                        }

                        // Blocks up to 50 ms, so cancellation is noticed within about that time
                        // when readers are idle.
                        resultCode = (WinApiResultCodes)WinscardUnsafeMethods.GetReaderStatusChange(monitoringContext, 50, this._ReadersStates, this._ReadersStates.Length);

                        // Contine wait until status changes
                        if (resultCode == WinApiResultCodes.SCARD_E_TIMEOUT)
                        {
                            continue;
                        }

                        // Error returned
                        if (resultCode != WinApiResultCodes.SCARD_S_SUCCESS)
                        {
                            throw new Exception(string.Format("Unable to retrive a smart card readers status change. Error code '{0}'.", resultCode));
                        }

                        for (int i = 0; i < this._ReadersStates.Length; i++)
                        {
                            // Reader's status changed
                            string smartcardId = string.Empty;
                            // Only changed readers can raise events, but every reader's current
                            // state is still updated below.
                            if ((this._ReadersStates[i].dwEventState & SmartcardReaderState.SCARD_STATE_CHANGED) == SmartcardReaderState.SCARD_STATE_CHANGED)
                            {
                                newState = SmartcardState.None;

                                // Smard card ejected (from present state)
                                if ((this._ReadersStates[i].dwCurrentState & SmartcardReaderState.SCARD_STATE_EMPTY) != SmartcardReaderState.SCARD_STATE_EMPTY &&
                                    (this._ReadersStates[i].dwEventState & SmartcardReaderState.SCARD_STATE_EMPTY) == SmartcardReaderState.SCARD_STATE_EMPTY)
                                {
                                    // Ejected needs a non-empty state followed by an empty one, so
                                    // a reader already empty raises nothing.
                                    newState = SmartcardState.Ejected;
                                }
                                // Smard card inserted
                                else if ((this._ReadersStates[i].dwCurrentState & SmartcardReaderState.SCARD_STATE_PRESENT) != SmartcardReaderState.SCARD_STATE_PRESENT &&
                                         (this._ReadersStates[i].dwEventState & SmartcardReaderState.SCARD_STATE_PRESENT) == SmartcardReaderState.SCARD_STATE_PRESENT)
                                {
                                    smartcardId = this.GetSmartcardIdentifier(this._ReadersStates[i].szReader);
                                    // The card may be pulled or silent right after insertion;
                                    // skipping here also skips the state update below, so the
                                    // change is seen again on the next pass.
                                    if (smartcardId == null && (this._LastResultCode == WinApiResultCodes.SCARD_W_REMOVED_CARD || this._LastResultCode == WinApiResultCodes.SCARD_W_UNRESPONSIVE_CARD || this._LastResultCode == WinApiResultCodes.SCARD_E_NO_SMARTCARD))
                                    {
                                        continue;
                                    }
                                    newState = SmartcardState.Inserted;
                                }

                                // A zero current state (unaware) means no earlier state is known,
                                // so no event is raised for the first report.
                                if (newState != SmartcardState.None && (uint)this._ReadersStates[i].dwCurrentState != 0)
                                {
                                    switch (newState)
                                    {
                                        case SmartcardState.Ejected :
                                            this.OnReaderStateChange(new SmartCardReaderStateChangedEventArgs(this._ReadersStates[i].szReader, SmartcardState.Ejected, string.Empty));
                                            break;
                                        case SmartcardState.Inserted:                                            
                                            this.OnReaderStateChange(new SmartCardReaderStateChangedEventArgs(this._ReadersStates[i].szReader, SmartcardState.Inserted, smartcardId));
                                            break;
                                    }

                                    eventId++;
                                    if (eventId == long.MaxValue)
                                    {
                                        eventId = 1;
                                    }
                                }
                            }
                                                        
                            // Feeding the event state back as current state makes the next wait
                            // block until something differs from it.
                            this._ReadersStates[i].dwCurrentState = this._ReadersStates[i].dwEventState;
                        }
                    }
                    catch(Exception)
                    {   
                        // A failed pass is retried after a pause rather than at once.
                        System.Threading.Thread.Sleep(500);
                    }
                }
            }
        }

        private ReaderState[] GetAvailableReadersStates()
        {
            ReaderState[] readersStates;
            string[] readers = this.GetAvailableReaders();
            if (readers == null || readers.Length == 0)
            {
                return new ReaderState[0];
            }

            readersStates = new ReaderState[readers.Length];
            for (int i = 0; i < readers.Length; i++)
            {
                readersStates[i].szReader = readers[i];
                readersStates[i].dwCurrentState = SmartcardReaderState.SCARD_STATE_UNAWARE;
                readersStates[i].dwEventState = SmartcardReaderState.SCARD_STATE_UNAWARE;
            }

            // A zero timeout returns at once, giving the present state of each reader without
            // waiting.
            this._LastResultCode = (WinApiResultCodes)WinscardUnsafeMethods.GetReaderStatusChange(this._CurrentContext, 0, readersStates, readersStates.Length);

            for (int iReader = 0; iReader < readersStates.Length; iReader++)
            {
                // Copying the event state in makes the worker's first wait look for real changes
                // instead of returning straight away.
                readersStates[iReader].dwCurrentState = readersStates[iReader].dwEventState;
            }
            return readersStates;
        }

        /// <summary>
        /// Retrives state of a specific smartcard reader
        /// </summary>
        /// <param name="readerName">Name of a reader to check</param>
        /// <returns></returns>
        private string GetSmartcardStatus(string readerName)
        {   
            if (!this.HasCurrentContext)
            {
                this.EstablishGlobalContext();
            }

            // Get connection
            SafeSmartcardConnectionHandle connectionHandle = this.Connect(readerName);
            if (connectionHandle == null)
            {
                return null;
            }

            // The length sent is the name length in characters, with no room for a terminating
            // null.
            uint readerLength = (uint)readerName.Length;

            SmartCardProtocol protocol = SmartCardProtocol.Undefined;

            uint state = 0;
            byte[] atrBuffer = new byte[128];
            uint atrBufferLen = 128;

            // Get reader status
            this._LastResultCode = (WinApiResultCodes)WinscardUnsafeMethods.CardStatus(connectionHandle, readerName.ToCharArray(), ref readerLength, ref state, ref protocol, atrBuffer, ref atrBufferLen);

            // The status code is not checked, so a failed call still returns "0".
            return state.ToString();
        }

        /// <summary>
        /// Retrives a reader list buffer size
        /// </summary>
        /// <returns></returns>
        private int GetReaderListBufferSize()
        {
            // No current context is available
            // Nothing to do here
            if (!this.HasCurrentContext)
            {
                // Returning 0 makes the caller allocate an empty string for the listing call.
                return 0;
            }

            int retSize = 0;
 
            // Get reader list buffer length
            this._LastResultCode = (WinApiResultCodes)WinscardUnsafeMethods.ListReaders(this._CurrentContext, null, null, ref retSize);

            return retSize;
        }

        /// <summary>
        /// Retrives a card list returned buffer size
        /// </summary>
        /// <param name="cardAtr">Card's ATR</param>
        /// <returns></returns>
        private int GetCardListBufferSize(IntPtr cardAtr)
        {
            // No current context is available
            // Nothing to do here
            if (!this.HasCurrentContext)
            {
                return 0;
            }

            int retSize = 0;
            this._LastResultCode = (WinApiResultCodes)WinscardUnsafeMethods.ListCards(this._CurrentContext, cardAtr, null,  0, null, ref retSize);

            return retSize;
        }
        
        /// <summary>
        /// Retrieves a resource manager context to be used in readers and cards calls
        /// </summary>
        private void EstablishGlobalContext()
        {
            // Any earlier context object is replaced without being disposed here.
            this._CurrentContext = new SafeSmartcardContextHandle();

            // Establish resource manager context 
            // to be used by array of readers, returned by SCardListReaders method
            this._LastResultCode = (WinApiResultCodes)WinscardUnsafeMethods.EstablishContext(ScopeOption.None, IntPtr.Zero, IntPtr.Zero, ref this._CurrentContext);

            // Error returned
            if (this._LastResultCode!= WinApiResultCodes.SCARD_S_SUCCESS)
            {
                if (this._LastResultCode == WinApiResultCodes.NO_SERVICE)
                {
                    // A missing smart card service gets its own exception so the public list call
                    // can turn it into a service-status message.
                    throw new ServiceUnavailableException();
                }

                throw new Exception(string.Format("Unable establish a resource manager context. Error code {0}", this._LastResultCode.ToString()));
            }
        }

        private SafeSmartcardContextHandle EstablishLocalContext()
        {
            SafeSmartcardContextHandle ctx = new SafeSmartcardContextHandle();

            // Establish resource manager context 
            // to be used by array of readers, returned by SCardListReaders method
            this._LastResultCode = (WinApiResultCodes)WinscardUnsafeMethods.EstablishContext(ScopeOption.None, IntPtr.Zero, IntPtr.Zero, ref ctx);

            // Error returned
            if (this._LastResultCode != WinApiResultCodes.SCARD_S_SUCCESS)
            {
                throw new Exception(string.Format("Unable establish a resource manager context. Error code {0}", this._LastResultCode.ToString()));
            }

            return ctx;
        }

        /// <summary>
        /// Establish a direct connection with a smartcard in a specified reader
        /// </summary>
        /// <param name="readerName">Name of a reader</param>
        /// <returns></returns>
        private SafeSmartcardConnectionHandle Connect(string readerName)
        {
            if (string.IsNullOrEmpty(readerName))
            {
                // An empty name is rejected with the same exception as null.
                throw new ArgumentNullException("readerName");
            }

            if (!this.HasCurrentContext)
            {
                throw new Exception("There is no currently available resource manager context to establish a connection to specific smartcard reader. Please, establish a context first.");
            }

            var connection = new SafeSmartcardConnectionHandle();
            var protocol = new IntPtr(0);

            // Establish a connection and auto select protocol (T0 | T1)
            long retValue = WinscardUnsafeMethods.Connect(this._CurrentContext, readerName, ShareMode.Shared, 3, ref connection, ref protocol);
            if (retValue != (long)WinApiResultCodes.SCARD_S_SUCCESS)
            {
                this._LastResultCode = (WinApiResultCodes)retValue;
                // On failure the code is saved for callers such as the removed-card checks in the
                // monitoring loop, and null is returned instead of throwing.
                connection = null;
            }
            // The protocol is recorded even after a failed connect, where it stays 0.
            this.CurrentConnectionProtocol = (SmartCardProtocol)(uint)protocol.ToInt32();

            return connection;
        }

        /// <summary>
        /// Retrives specific attribute value of a smart card in a given reader
        /// </summary>
        /// <param name="readerName">Name of a smartcard reader</param>
        /// <param name="attribute">A attribute identifier to be retrived</param>
        /// <returns></returns>
        private string GetSmartcardAttributeValue(string readerName, SmartcardAttribute attribute)
        {
            if (!this.HasCurrentContext)
            {
                this.EstablishGlobalContext();
            }

            SafeSmartcardConnectionHandle connection = this.Connect(readerName);
            if (connection == null)
            {
                return null;
            }

            IntPtr bufferPtr = IntPtr.Zero;
            byte[] returnBytes;
            int bufferSize = -1;
            string stringValue = null;

            // Get a card identifier in atr form
            this._LastResultCode = (WinApiResultCodes)WinscardUnsafeMethods.CardGetAttrib(connection, attribute, ref bufferPtr, ref bufferSize);
            // Get first call succeeded
            if (this._LastResultCode == WinApiResultCodes.SCARD_S_SUCCESS)
            {
                returnBytes = new byte[bufferSize];
                Marshal.Copy(bufferPtr, returnBytes, 0, bufferSize);

                // Auto-allocated buffers are freed through the resource manager, not the managed
                // heap.
                this._LastResultCode = (WinApiResultCodes)WinscardUnsafeMethods.SCardFreeMemory(this._CurrentContext, bufferPtr);
                // Error returned
                if (this._LastResultCode != WinApiResultCodes.SCARD_S_SUCCESS)
                {
                    throw new Exception(string.Format("Could not realease allocated memory within smart card reading process. {0}", this._LastResultCode.ToString()));
                }

                stringValue = BitConverter.ToString(returnBytes);
            }

            connection.Close();

            return stringValue;
        }

        /// <summary>
        /// Retrives card's ATR and Names from within a specified reader
        /// </summary>
        /// <param name="readerName">Smartcard reader name</param>
        /// <returns></returns>
        private string GetSmartcardIdentifier(string readerName)
        {
            string identifier = string.Empty;

            identifier = GetSmartcardAttributeValue(readerName, SmartcardAttribute.AtrString);
            if (identifier == null)
            {
                if (this._LastResultCode == WinApiResultCodes.SCARD_W_REMOVED_CARD || this._LastResultCode == WinApiResultCodes.SCARD_W_UNRESPONSIVE_CARD || this._LastResultCode == WinApiResultCodes.SCARD_E_NO_SMARTCARD)
                {
                    // Cards removed, unresponsive or absent give null so the monitor can skip
                    // them; other failures throw.
                    return null;
                }
                throw new Exception(string.Format("Unable to get a smart card identifier ({0}).", this._LastResultCode));
            }

            return identifier;
        }
               
        /// <summary>
        /// Establishes a connection with a crypto service provider
        /// </summary>
        /// <returns></returns>
        private SafeCryptoProviderHandle EstablishCryptoContextByReader(string readerName)
        {
             SmartCard card = GetCard(readerName);

             // The container name addresses the reader itself, for example reader "R1" gives
             // "\\.\R1\".
             string container = String.Format(@"\\.\{0}\", readerName);
             // Only the first card name matched by the ATR picks the provider; a null card here
             // throws.
             string provider = GetCryptoServiceProviderByCardName(card.Names[0]);

             return EstablishCryptoContext(container, provider);
        }

        /// <summary>
        /// Establishes a connection with a crypto service provider
        /// </summary>
        /// <param name="card"></param>
        /// <returns></returns>
        private SafeCryptoProviderHandle EstablishCryptoContextByCardInfo(SmartCard card)
        {
            // forms a container name
            string container = String.Format(@"\\.\{0}\", card.Reader);
            string provider = GetCryptoServiceProviderByCardName(card.Names[0]);

            return EstablishCryptoContext(container, provider);
        }

        private SafeCryptoProviderHandle EstablishCryptoContext(string containerName, string providerName)
        {
            // Handle to a context of specific cryptographic service provider
            // used by a smart card's RSA crypto provider
            SafeCryptoProviderHandle providerHandle = new SafeCryptoProviderHandle();

            // Formatted container name: "\\.\Axalto SE GemPC TwinRSA 02 00\"

            string container = containerName;

            CryptContextflags providerFlags = CryptContextflags.None;

            // Establish a connection with crypto service provider 
            // and get a context handle
            bool retValue = WincryptUnsafeMethods.CryptAcquireContext(ref providerHandle, container, providerName, CryptoProviderType.RsaFull, providerFlags);

            if (!retValue)
            {
                // CryptoAPI reports failure through the thread's last error, read right after the
                // call.
                this._LastResultCode = (WinApiResultCodes)(long)Marshal.GetLastWin32Error();
                return null;
            }

            if (providerHandle.IsInvalid)
            {
                return null;
            }
            
            return providerHandle;
        }
        
        /// <summary>
        /// Retrives a name of a crypto service provider associated with a given card name
        /// </summary>
        /// <param name="cardName">A specific card name</param>
        /// <returns></returns>
        internal string GetCryptoServiceProviderByCardName(string cardName)
        {
            string cryptoServiceProvider = null;
            int bufferSize = -1;

            // Get buffer size
            this._LastResultCode = (WinApiResultCodes)WinscardUnsafeMethods.SCardGetCardTypeProviderName(this._CurrentContext, cardName, AssociatedProvider.CryptographicServiceProvider, null, ref bufferSize);
            if (this._LastResultCode != WinApiResultCodes.SCARD_S_SUCCESS)
            {
                return null;
            }

            // The first call only gets the size; the second fills the buffer, whose trailing nulls
            // are trimmed below.
            char[] providerNameBuffer = new char[bufferSize];

            // As its null-terminated buffer, remove last one
            this._LastResultCode = (WinApiResultCodes)WinscardUnsafeMethods.SCardGetCardTypeProviderName(this._CurrentContext, cardName, AssociatedProvider.CryptographicServiceProvider, providerNameBuffer, ref bufferSize);
            if (this._LastResultCode != WinApiResultCodes.SCARD_S_SUCCESS)
            {
                return null;
            } 
            
            cryptoServiceProvider = new string(providerNameBuffer).TrimEnd(new char[] { '\0' });

            return cryptoServiceProvider;
        }

        /// <summary>
        /// Releases all managed and unmanaget resources alocated ny this object
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            if (!this._Disposed)
            {   
                // Cancel the background monitoring worker
                if (this._ReadersMonitoringWorker != null)
                {
                    // Cancellation only takes effect at the worker's next loop pass, so the
                    // context can be released before the worker stops.
                    this._ReadersMonitoringWorker.CancelAsync();
                    this._ReadersMonitoringWorker.Dispose();
                }

                // Close currently established context
                _CurrentContext.Dispose();
            }

            // Set outside the guard, so a second Dispose call does nothing.
            this._Disposed = true;
        }
    }
}
