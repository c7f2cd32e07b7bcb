using System;
using System.Collections.Generic;
using System.Text;
using PelreTia.Security.SmartCards.Internals;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace PelreTia.Security.SmartCards
{
    /// <summary>
    /// Control access to a system's smart card readers and smart cards.
    /// </summary>
    /// <remarks>
    /// API used - Winscard.dll, Winscard.h
    /// References:
    /// http://msdn2.microsoft.com/en-us/library/aa374731.aspx - PC/SC Integration in Windows XP and Windows Server 2003
    /// </remarks>
    public sealed class SmartCardManager : IDisposable
    {
        #region Private members

        /// <summary>
        /// Used to specify dynamic buffer allocation within the smart card readers' reading process.
        /// </summary>
        private const int SCARD_AUTOALLOCATE = -1;
        /// <summary>
        /// Singleton instance of <see cref="SmartCardManager">SmartCardManager</see>
        /// </summary>
        private static volatile SmartCardManager _Instance;
        /// <summary>
        /// Synchronization object used while creating the singleton instance.
        /// </summary>
        private static readonly object _SyncRoot = new object();
        /// <summary>
        /// A current context handle used by all actions (API calls) through the lifetime of current instance of <see cref="SmartCardManager">SmartCardManager</see>
        /// </summary>
        private SafeSmartcardContextHandle _CurrentContext;
        /// <summary>
        /// Used by threading .NET backing to monitor a changes within smart card readers states.
        /// </summary>
        private BackgroundWorker _ReadersMonitoringWorker;
        /// <summary>
        /// Used to store information about currently available smart card readers.
        /// </summary>
        private Internals.ReaderState[] _ReadersStates;
        /// <summary>
        /// Determines wheter the current instance of <see cref="SmartCardManager">SmartCardManager</see> has been disposed.
        /// </summary>
        private bool _Disposed;
        /// <summary>
        /// Set by the monitoring worker when its loop has ended.
        /// </summary>
        private volatile bool _MonitoringEnded;

        /// <summary>
        /// Gets the current context handle.
        /// </summary>
        internal SafeSmartcardContextHandle CurrentContext
        {
            get
            {
                // Only a null context is replaced here; a closed or invalid handle is returned as
                // it is. The monitoring worker nulls this field when the smart card service stops,
                // and the next read re-establishes it.
                if (this._CurrentContext == null) //If current instance is disposing it may be also null (but keep variable content untouched)
                    this.EstablishGlobalContext();

                return this._CurrentContext;
            }
        }

        /// <summary>
        /// Processes async event callback
        /// </summary>
        /// <param name="args">Details of the event were occured.</param>
        private void OnReaderStateChange(SmartCardReaderStateChangedEventArgs args)
        {
            // This is raised on the monitoring worker thread, and each handler is called on its
            // own. A target that implements ISynchronizeInvoke, such as a Windows Forms control,
            // gets the call queued to its own thread through BeginInvoke, and the worker does not
            // wait for it. Any other handler runs synchronously on the worker thread.
            if (this.ReaderStateChanged != null)
            {
                foreach (Delegate del in this.ReaderStateChanged.GetInvocationList())
                {
                    ISynchronizeInvoke syncTarget = del.Target as ISynchronizeInvoke;
                    if (syncTarget == null)
                    {
                        // An exception from a handler called here leaves this method and is caught
                        // in WaitChangeStatus, which ends the current pass over the readers.
                        del.DynamicInvoke(new object[] { (object)this, args });
                        continue;
                    }

                    try
                    {
                        syncTarget.BeginInvoke(del, new object[] { this, args });

                    }
                    catch (Exception)
                    {
                        // If the target refuses the queued call, the handler runs directly on the
                        // worker thread instead, so it is still called once.
                        del.DynamicInvoke(new object[] { this, args });
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether a <see cref="SmartCardManager.CurrentContext"/> establishad and can be used now.
        /// </summary>
        private bool HasCurrentContext
        { get { return (this._CurrentContext != null && !this._CurrentContext.IsInvalid && !this._CurrentContext.IsClosed); } }

        /// <summary>
        /// Contains key-value pairs, where all keys are smart cards readers names and all 
        /// values - <see cref="SmartCard">SmartCard</see>, one per reader servised.
        /// </summary>
        private Dictionary<string, SmartCard> _InsertedSmartcards = new Dictionary<string, SmartCard>();

        #endregion

        /// <summary>
        /// Private default constructor, used to design a singleton pattern.
        /// </summary>
        private SmartCardManager()
        {
            // The context must exist before the first reader snapshot. The snapshot is taken
            // before the worker starts, so IsSmartcardReaderPresent and IsSmartcardPresent can
            // answer from the first call. An exception here leaves the singleton unset, so the
            // next GetManager call tries again.
            if (!this.HasCurrentContext)
                this.EstablishGlobalContext();

            // Null when no readers are attached. The worker refreshes this array on every pass.
            this._ReadersStates = this.GetAvailableReadersStates(this._CurrentContext);

            this._ReadersMonitoringWorker = new BackgroundWorker();
            this._ReadersMonitoringWorker.WorkerSupportsCancellation = true;
            this._ReadersMonitoringWorker.DoWork += new DoWorkEventHandler(this.WaitChangeStatus);
            this._ReadersMonitoringWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this._ReadersMonitoringWorker_RunWorkerCompleted);
            // The worker opens its own context and keeps it for its lifetime, while this
            // instance's context serves the public methods.
            this._ReadersMonitoringWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Trace completion errors.
        /// </summary>
        /// <param name="sender">Event trigger.</param>
        /// <param name="e">Event arguments (details for event).</param>
        private void _ReadersMonitoringWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // e.Error is set only by an exception from outside the loop's catch-all. In
            // WaitChangeStatus that means failing to establish its local context before the loop
            // starts.
            if (e.Error!=null)
                throw new Exception("An error has occured during a monitoring a smard card readers. See an inner exception.",e.Error);
        }

        /// <summary>
        /// Occurs when a state of one of the monitoring readers has been changed.
        /// </summary>
        public event SmartcardReaderStateChangeHandler ReaderStateChanged;
        /// <summary>
        /// Gets a value indicating whether present any smart cards readers in current operating system.
        /// </summary>
        public bool IsSmartcardReaderPresent
        {
            get
            {
                if ((this._ReadersStates != null && this._ReadersStates.Length > 0))
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether present any smart cards inserted in smart cards readers in current operating system.
        /// </summary>
        public bool IsSmartcardPresent
        {
            get
            {
                if (!this.IsSmartcardReaderPresent)
                    return false;

                foreach (Internals.ReaderState state in this._ReadersStates)
                {
                    // dwCurrentState holds the last state the worker read, because every pass
                    // copies the event state into it. A reader flagged to be ignored never counts
                    // as holding a card.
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
        /// Create or return existing instance of <see cref="SmartCardManager">SmartCardManager</see>. 
        /// </summary>
        /// <returns>An instance of <see cref="SmartCardManager">SmartCardManager</see>.</returns>
        /// <remarks>This method is designed to realise a singleton pattern and recomended to use instead of contructor.</remarks>
        public static SmartCardManager GetManager()
        {
            // Double-checked locking. The volatile field lets the unlocked first check see a fully
            // constructed instance, and the second check under the lock stops two threads from
            // each creating one.
            if (_Instance == null)
            {
                lock (_SyncRoot)
                {
                    if (_Instance == null)
                        _Instance = new SmartCardManager();
                }
            }

            return _Instance;
        }

        /// <summary>
        /// Determines whether on a specified smart card reader a smart card inserted.
        /// </summary>
        /// <param name="readerName">A name of smart card reader to be checked.</param>
        /// <returns>True if a smart card is available on a specified smart card readers; otherwise, false.</returns>
        /// <remarks> 
        /// The results of this method call do not guarantee the availability of resources, 
        /// or that a call to another smart card connected to this computer will succeed.
        /// </remarks>
        /// <exception cref="ArgumentNullException">If <param name="readerName"/> is null or empty.</exception>
        /// <exception cref="NoSmartcardReadersException">If current operating system not sotres any smart card readers.</exception>
        /// <exception cref="SmartCardReaderNotFoundException">If a smart card reader name specified in method "readerName" parameter not found in current inrastructure.</exception>
        /// <see cref="http://msdn.microsoft.com/en-us/library/ms954662.aspx">Using PC/SC for Alternate Subsystem Development</see>
        public bool CheckIfCardPresent(string readerName)
        {
            if (string.IsNullOrEmpty(readerName))
                throw new ArgumentNullException("readerName");

            if (this._ReadersStates == null || this._ReadersStates.Length == 0)
                throw new NoSmartcardReadersException();

            bool found = false;

            foreach (Internals.ReaderState readerState in this._ReadersStates)
            {
                // Names are compared exactly and case-sensitively. The found flag separates an
                // unknown reader, which throws, from a known reader with no card, which returns
                // false. The answer reflects the worker's last snapshot, not a fresh query.
                if (readerState.szReader == readerName)
                {
                    found = true;

                    if (readerState.HasCard)
                        return true;
                }
            }

            if (!found)
                throw new SmartCardReaderNotFoundException(readerName);

            return false;
        }

        /// <summary>
        /// Gets a present <see cref="SmartCard">SmartCard</see> object name associated with a specified smart card reader name.
        /// </summary>
        /// <param name="readerName">A smart card reader name to be used to establish card access.</param>
        /// <returns><see cref="SmartCard">SmartCard</see> object.</returns>
        public SmartCard GetCard(string readerName)
        {
            if (string.IsNullOrEmpty(readerName))
                throw new ArgumentNullException("readerName");

            if (this._ReadersStates == null || this._ReadersStates.Length == 0)
                throw new NoSmartcardReadersException();

            // Unlike CheckIfCardPresent, this does not reject an unknown reader name. When no card
            // is cached, a new SmartCard is built on every call.
            if (this._InsertedSmartcards.ContainsKey(readerName))
                return this._InsertedSmartcards[readerName];

            if (!this.HasCurrentContext)
                this.EstablishGlobalContext();

            return new SmartCard(readerName, this);
        }

        /// <summary>
        /// Gets a <see cref="SmartCardReader">SmartCardReader</see> object names with specified name.
        /// </summary>
        /// <param name="readerName">A smart card reader name to be instantiated.</param>
        /// <returns><see cref="SmartCardReader">SmartCardReader</see> object</returns>
        public SmartCardReader GetReader(string readerName)
        {
            return new SmartCardReader(readerName, this);
        }

        /// <summary>
        /// Retrieves available smart card readers in current system.
        /// </summary>
        /// <returns>A list of available smart card readers insterted in local PC/SC system.</returns>
        /// <exception cref="ServiceUnavailableException">If Windows Smart Card resource manager not started.</exception>
        public string[] GetAvailableReaders()
        {
            if (!this.HasCurrentContext)
                this.EstablishGlobalContext();

            string[] readersList = null;

            // A stopped service ends in the same NoSmartcardReadersException as an empty reader
            // list. So does an invalid context, which makes the inner call return null.
            try
            { readersList = GetAvailableReaders(this._CurrentContext); }
            catch(ServiceStoppedException)
            {
                readersList = null;
            }


            if (readersList == null || readersList.Length == 0)
                throw new NoSmartcardReadersException();

            return readersList;
        }

        /// <summary>
        /// Find a smart cards in all managed smart card readers in current PC/SC infrastructure according to specified masking rule.
        /// </summary>
        /// <param name="atrValue">An ATR value  that will match to a smart card ATR. For example - "80 80 01".</param>
        /// <param name="atrMask">An ATR value that represents a mask to be applied for card ATR. 
        /// The mask represents a pattern to be matched in the ATR in binary format. 
        /// Fore example - "FF00FFFF" or "F0 33 DE 00".
        /// When constructing the mask, add an "F" for any value that must be retrieved from the ATR, 
        /// and add "0" for any value that must not be retrieved from the ATR. 
        /// </param>
        /// <returns>An array of <see cref="SmartCard">SmartCards</see> that matched to a specified true value and a mask.</returns>
        public SmartCard[] FindCard(string atrValue, string atrMask)
        {
            List<SmartCard> list = new List<SmartCard>();

            // Only a null or empty mask, or one made of F and spaces such as "FF FF", is accepted.
            // With such a mask every bit counts, so comparing the whole ATR gives the same result.
            // A mask with any other character, such as "FF00", throws.
            if (!string.IsNullOrEmpty(atrMask) && !Regex.IsMatch(atrMask, "^(?i)(F| )+$"))
            { throw new NotImplementedException("ATR masking is not supported yet."); }

            // Throws rather than returning an empty array when no readers are listed. The fresh
            // reader list is checked against the worker's snapshot, so a reader attached since the
            // last pass makes CheckIfCardPresent throw SmartCardReaderNotFoundException.
            foreach (string readerName in this.GetAvailableReaders())
            {
                if (this.CheckIfCardPresent(readerName))
                {
                    SmartCard card = this.GetCard(readerName);

                    // Compared as whole strings ignoring case, so atrValue must use the same
                    // formatting as SmartCard.ATR, separators included.
                    if (String.Compare(card.ATR, atrValue, true) == 0)
                        list.Add(card);
                }
            }
            
            return list.ToArray();
        }
        #region IDisposable Members

        /// <summary>
        /// Performs applicattion-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <remarks>Calling this method indicating that this instance no longer is necessary.</remarks>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Determines a list of all available smart cards readers by connecting existing PC/SC context manager 
        /// to system's Winscard infrastructure.
        /// </summary>
        /// <param name="context">A pointer to existing context.</param>
        /// <returns>A list of all available smart cards readers in current operation system.</returns>
        private string[] GetAvailableReaders(SafeSmartcardContextHandle context)
        {
            // Returns null for an invalid context and an empty array when the service reports no
            // readers.
            if (context.IsInvalid)
                return null;

            WinApiResultCodes result;

            //Get reader list buffer size
            int bufSize = this.GetReaderListBufferSize(context);
            // GetReaderListBufferSize lets the no-readers and service-stopped codes through. This
            // second call is where they become an empty array or ServiceStoppedException.
            char[] readerNames = new char[bufSize];

            //Get available reader names
            result = (WinApiResultCodes)WinscardUnsafeMethods.ListReaders(context, null, readerNames, ref bufSize);
            if (result != 0)//ERROR_INSUFFICIENT_BUFFER is a recomended code that shold be hendled
            {
                if (result == WinApiResultCodes.NO_READERS_AVAILABLE)
                    return new string[] { };

                if (result == WinApiResultCodes.SCARD_E_SERVICE_STOPPED)
                    throw new ServiceStoppedException();

                throw new Win32Exception(Marshal.GetLastWin32Error(),
                    $"Could not retrive a list of available readers. WinApiResult = {result.ToString()}");
            }

            // The names arrive as one multi-string: each name ends in '\0' and the list ends in an
            // extra '\0'. For example, "A\0B\0\0" splits to { "A", "B" }, and RemoveEmptyEntries
            // drops the terminators and any unused padding.
            return new string(readerNames).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Wait for a changing the availability status for one of the readers in list.
        /// </summary>
        /// <param name="sender">Brackground worker owner.</param>
        /// <param name="e">Details for working moments.</param>
        private void WaitChangeStatus(object sender, DoWorkEventArgs e)
        {
            // Runs on a thread-pool thread until cancelled. It uses its own context, so its
            // blocking waits never hold the context that the public methods use.
            BackgroundWorker owner = (BackgroundWorker)sender;
            WinApiResultCodes? result;
            ReaderState readerState = ReaderState.None;

            // A failure here is the only exception that escapes this method. Everything inside the
            // loop is swallowed by the catch at its end, and the loop goes on after a pause.
            SafeSmartcardContextHandle localContext = this.EstablishLocalContext();

            //Continuosly working in background (actualy it works into a thread pool and has reservation for thread OS work)
            while (!e.Cancel)
            {
                try
                {
                    // Cancellation is checked only once per pass, so stopping can take as long as
                    // the 3000 ms wait plus any handlers that run synchronously.
                    if (owner.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }

                    // A local context that could not be re-established after the service stopped
                    // is tried again here.
                    if (localContext == null)
                        localContext = this.EstablishLocalContext();

                    // Each pass relists the readers and rebuilds the array with dwCurrentState set
                    // to the state just read. Readers attached or removed are picked up this way,
                    // and the wait below reports only changes made after this snapshot.
                    try
                    {
                        //Get state of all readers available (e.g. card insert, empty, inactive
                        this._ReadersStates = this.GetAvailableReadersStates(localContext);
                    }
                    catch(ServiceStoppedException)
                    {
                        //Close local context
                        localContext.Close();
                        // Once the smart card service stops, both contexts are stale. The local
                        // one is replaced here and the global one below.
                        localContext = null;

                        //Create new local context
                        localContext = this.EstablishLocalContext();

                        //Close global context
                        try
                        {
                            // The field is nulled even when Close throws. This makes
                            // EstablishGlobalContext below, and any later CurrentContext read,
                            // open a fresh context instead of returning the stale one.
                            this._CurrentContext.Close();
                            this._CurrentContext = null;
                        }
                        catch
                        {
                            this._CurrentContext = null;
                        }

                        //Create new global context
                        this.EstablishGlobalContext();

                        // Gives the service half a second before the next pass tries to list
                        // readers again.
                        System.Threading.Thread.Sleep(500);
                        continue;
                    }

                    // With no readers there is nothing to wait on, so the list is polled once a
                    // second until a reader appears.
                    if (this._ReadersStates == null || this._ReadersStates.Length == 0)
                    {
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }

                    if (localContext.IsInvalid)
                        break;

                    //Wait for the any readers status was been changed
                    result = (WinApiResultCodes)WinscardUnsafeMethods.GetReaderStatusChange(localContext, 3000,
                        this._ReadersStates, this._ReadersStates.Length);

                    // The 3000 ms timeout bounds how long a pass blocks. That caps the delay for
                    // cancellation and for noticing added or removed readers.
                    if (result.HasValue && result.Value == WinApiResultCodes.SCARD_E_TIMEOUT)
                        continue; //Nothing to worry - no readers status changes before timeout

                    if (result.HasValue && result.Value != WinApiResultCodes.SCARD_S_SUCCESS)
                        throw new Exception($"Unable to retrive a smart card readers status change. Error code '{result}'.");


                    // For each reader flagged as changed, the earlier state (dwCurrentState) is
                    // compared with the new one (dwEventState). A newly set EMPTY bit means an
                    // eject and a newly set PRESENT bit means an insert. For example, EMPTY before
                    // and PRESENT|CHANGED now raises CardInserted.
                    for (int i = 0; i < this._ReadersStates.Length; i++)
                    {
                        string smartcardId = String.Empty;
                        SmartCardReaderStateChangedEventArgs args = null;

                        if (((this._ReadersStates[i].dwEventState & SmartcardReaderState.SCARD_STATE_CHANGED) ==
                                SmartcardReaderState.SCARD_STATE_CHANGED))
                        {
                            readerState = ReaderState.None;

                            //If smart card has been ejected
                            if ((this._ReadersStates[i].dwCurrentState & SmartcardReaderState.SCARD_STATE_EMPTY) !=
                                SmartcardReaderState.SCARD_STATE_EMPTY &&
                                (this._ReadersStates[i].dwEventState & SmartcardReaderState.SCARD_STATE_EMPTY) ==
                                SmartcardReaderState.SCARD_STATE_EMPTY)
                            {
                                readerState = ReaderState.CardEjected;
                            }
                            else if ((this._ReadersStates[i].dwCurrentState & SmartcardReaderState.SCARD_STATE_PRESENT) !=
                                SmartcardReaderState.SCARD_STATE_PRESENT &&
                                (this._ReadersStates[i].dwEventState & SmartcardReaderState.SCARD_STATE_PRESENT) ==
                                SmartcardReaderState.SCARD_STATE_PRESENT)
                            {
                                // The card's ATR serves as its identifier. If the card is already
                                // gone, unresponsive or not detected, no event is raised. The
                                // continue also skips the state copy at the end of this iteration,
                                // and the next pass rebuilds the array anyway.
                                smartcardId = GetSmartcardIdentifier(this._ReadersStates[i].szReader, localContext, out result);

                                if (smartcardId == null &&
                                        result.HasValue && (result.Value == WinApiResultCodes.SCARD_W_REMOVED_CARD ||
                                        result.Value == WinApiResultCodes.SCARD_W_UNRESPONSIVE_CARD ||
                                        result.Value == WinApiResultCodes.SCARD_E_NO_SMARTCARD))
                                {
                                    //card removed!
                                    continue;
                                }

                                readerState = ReaderState.CardInserted;
                            }

                            //event triggered!
                            if (readerState != ReaderState.None && this._ReadersStates[i].dwCurrentState != 0)
                            {
                                switch (readerState)
                                {
                                    case ReaderState.CardInserted:
                                        args = new SmartCardReaderStateChangedEventArgs(this._ReadersStates[i].szReader, ReaderState.CardInserted, smartcardId);
                                        break;

                                    case ReaderState.CardEjected:
                                        args = new SmartCardReaderStateChangedEventArgs(this._ReadersStates[i].szReader, ReaderState.CardEjected, string.Empty);
                                        break;
                                }
                            }
                        }

                        // Copied before the handler runs, so a handler that calls
                        // IsSmartcardPresent synchronously already sees this reader's new state.
                        this._ReadersStates[i].dwCurrentState = this._ReadersStates[i].dwEventState;

                        if (args != null)
                            this.OnReaderStateChange(args);
                    }
                }
                catch (Exception)
                {
                    // A failed pass is retried after a pause rather than at once.
                    System.Threading.Thread.Sleep(500);
                }
            }

            if (localContext != null)
                localContext.Close();
            this._MonitoringEnded = true;
        }

        /// <summary>
        /// Gets a current readers status and community with them.
        /// </summary>
        /// <param name="context">A context to use for availale readers states lookup.</param>
        /// <returns>An array of readers states.</returns>
        private Internals.ReaderState[] GetAvailableReadersStates(SafeSmartcardContextHandle context)
        {
            // Returns null rather than an empty array when no readers are listed. A
            // ServiceStoppedException from the listing passes through to the caller.
            string[] availableReaders = this.GetAvailableReaders(context);

            if (availableReaders == null || availableReaders.Length == 0)
                return null;

            WinApiResultCodes result;
            Internals.ReaderState[] tmpReaderStates = new Internals.ReaderState[availableReaders.Length];

            for (int i = 0; i < availableReaders.Length; i++)
            {
                tmpReaderStates[i].szReader = availableReaders[i];
                // Unaware always differs from a reader's real state, so the zero-timeout call
                // below returns at once with every reader's current state instead of waiting.
                tmpReaderStates[i].dwCurrentState = SmartcardReaderState.SCARD_STATE_UNAWARE;
                tmpReaderStates[i].dwEventState = SmartcardReaderState.SCARD_STATE_UNAWARE;
            }

            result = (WinApiResultCodes)WinscardUnsafeMethods.GetReaderStatusChange(context, 0, tmpReaderStates,
                tmpReaderStates.Length);

            if (result != 0)
                throw new Win32Exception(Marshal.GetLastWin32Error(),
                    $"Unable to get status information about available smart card readers. ERROR_CODE = {result}");

            // Copying the reported state into dwCurrentState makes the caller's next wait block
            // until a reader actually changes.
            for (int i = 0; i < tmpReaderStates.Length; i++)
            {
                tmpReaderStates[i].dwCurrentState = tmpReaderStates[i].dwEventState;
            }

            return tmpReaderStates;
        }

        /// <summary>
        /// Retrieve buffer size for all available readers.
        /// </summary>
        /// <returns>Size in bytes requied to declare buffer for readers names.</returns>
        private int GetReaderListBufferSize(SafeSmartcardContextHandle context)
        {
            // Passing a null buffer asks only for the required size. The tolerated codes return
            // whatever size was written, which may still be zero, and leave the second ListReaders
            // call to report them.
            if (context.IsClosed || context.IsInvalid)
                throw new Exception("Invalid smart card context handle.");

            int bufSize = 0;

            // Determine required receiving buffer size (pass null receiving buffer) 
            WinApiResultCodes result = (WinApiResultCodes)WinscardUnsafeMethods.ListReaders(context, null, null, ref bufSize);

            //0x8010002E - WARNING: o list of smart card readers are available
            //0x80100069 - ERROR: The smart card notification service has been stopped. 
            //0x80100017 - ERROR: The smart card resource manager is not started.

            if (result != 0
                && result != WinApiResultCodes.NO_READERS_AVAILABLE
                && result != WinApiResultCodes.SCARD_E_SERVICE_STOPPED
                && result != WinApiResultCodes.NO_SERVICE)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(),
                    $"Unable to get buffer size for list of available readers [WinApiResult={result.ToString()}].");
            }

            return bufSize;
        }

        /// <summary>
        /// Establish context for a resourse manager and make it global during instance lifecycle.
        /// </summary>
        private void EstablishGlobalContext()
        {
            lock (_SyncRoot)
            {
                this._CurrentContext = this.EstablishLocalContext();
            }
        }

        /// <summary>
        /// Establish local isolated context for a resourse manager.
        /// </summary>
        private SafeSmartcardContextHandle EstablishLocalContext()
        {
            WinApiResultCodes result;
            SafeSmartcardContextHandle localContext = new SafeSmartcardContextHandle();

            result = (WinApiResultCodes)WinscardUnsafeMethods.EstablishContext(
                ScopeOption.None /* In a Windows environment, the PC/SC Resource Manager is part of the operating system */,
                IntPtr.Zero  /* Otherwise set to NULL. */,
                IntPtr.Zero  /* Otherwise set to NULL. */,
                ref localContext /* A pointer to an SCARDCONTEXT handle. This handle is used in subsequent resource manager operations.*/);

            // Access denied and a missing service get their own exception types so callers can
            // tell them apart. Every other failure is a plain Exception carrying the code.
            if (result != 0)
            {
                if (result == WinApiResultCodes.ERROR_ACCESS_DENIED) //Used to receive administrator level access.
                    throw new UnauthorizedAccessException($"Unable establish a resource manager context. Operating system has returned {result.ToString()}");
                else
                    if (result == WinApiResultCodes.NO_SERVICE)
                    throw new ServiceUnavailableException();

                throw new Exception($"Unable establish a resource manager context. System error code: {result.ToString()}.");
            }

            return localContext;
        }

        /// <summary>
        /// Gets a smart card reader attribute value.
        /// </summary>
        /// <param name="connection">Estabilished smart card reader connection.</param>
        /// <param name="attribute">A smart card attribute to gather.</param>
        /// <param name="apiResultCode">API execution result code to return.</param>
        /// <returns>Smart card attribute value.</returns>
        internal Byte[] GetSmartcardAttributeValue(SmartCardConnection connection, SmartcardAttribute attribute, out Nullable<WinApiResultCodes> apiResultCode)
        {
            if (!this.HasCurrentContext)
                this.EstablishGlobalContext();

            return this.GetSmartcardAttributeValue(connection, attribute, this._CurrentContext, out apiResultCode);
        }

        /// <summary>
        /// Gets a smart card reader attribute value.
        /// </summary>
        /// <param name="connection">Estabilished smart card reader connection.</param>
        /// <param name="attribute">A smart card attribute to gather.</param>
        /// <param name="context">A context to use during API call.</param>
        /// <param name="apiResultCode">API execution result code to return.</param>
        /// <returns>Smart card attribute value.</returns>
        private Byte[] GetSmartcardAttributeValue(SmartCardConnection connection, SmartcardAttribute attribute, SafeSmartcardContextHandle context, out Nullable<WinApiResultCodes> apiResultCode)
        {
            // A null connection gives a null result and a null result code without any API call.
            apiResultCode = default(WinApiResultCodes?);

            if (connection == null)
                return null;

            IntPtr ptrBuffer = IntPtr.Zero;
            Byte[] res = null;
            // With auto-allocation, WinSCard allocates the buffer, writes its address into
            // ptrBuffer and writes its length into bufferSize. It is released through
            // SCardFreeMemory, so callers pass the context the connection belongs to.
            int bufferSize = SCARD_AUTOALLOCATE; //Let the PC/SC interface decide dynamically how much memory do we need

            //Get pointer to attribute value as well as its length
            apiResultCode = (WinApiResultCodes)WinscardUnsafeMethods.CardGetAttrib(connection.SafeHandle, attribute, ref ptrBuffer, ref bufferSize);

            if (apiResultCode == WinApiResultCodes.SCARD_S_SUCCESS)
            {
                //copy attribute value.
                res = new Byte[bufferSize];
                // Copied before the buffer is freed, because the pointer is not valid afterwards.
                // On success, apiResultCode ends up holding the result of the free call. On any
                // other result the method returns null with the read's code.
                Marshal.Copy(ptrBuffer, res, 0, bufferSize);

                //Free memory allocated within the smart card reading process.
                apiResultCode = (WinApiResultCodes)WinscardUnsafeMethods.SCardFreeMemory(context, ptrBuffer);

                if (apiResultCode != WinApiResultCodes.SCARD_S_SUCCESS)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not realease allocated memory within smart card reading process. {apiResultCode.ToString()}");
            }
            return res;
        }

        /// <summary>
        /// Gets a present smart card identifer by reader name and connection.
        /// </summary>
        /// <param name="readerName">A name of reader to estabilish connection.</param>
        /// <param name="context">A context to use during API call.</param>
        /// <param name="apiResultCode">API Execution result</param>
        /// <returns>A smart card serial number.</returns>
        private string GetSmartcardIdentifier(string readerName, SafeSmartcardContextHandle context, out Nullable<WinApiResultCodes> apiResultCode)
        {
            // Returns null only for a removed, unresponsive or missing card, which the worker
            // treats as no insert. A failed connect throws from ConnectCard instead of reaching
            // those checks.
            Nullable<WinApiResultCodes> execResult = WinApiResultCodes.SCARD_S_SUCCESS;
            string smartcardIdentifier = string.Empty;

            using (SmartCardConnection connection = this.ConnectCard(readerName, context, out execResult))
            {
                byte[] atrvalue = this.GetSmartcardAttributeValue(connection, SmartcardAttribute.AtrString,
                    context, out execResult);
                apiResultCode = execResult;

                if (execResult.HasValue && (execResult.Value == WinApiResultCodes.SCARD_W_REMOVED_CARD
                    || execResult.Value == WinApiResultCodes.SCARD_W_UNRESPONSIVE_CARD
                    || execResult.Value == WinApiResultCodes.SCARD_E_NO_SMARTCARD))
                    return null;

                // A null code means no attribute call was made.
                if (!execResult.HasValue)
                    throw new Exception($"Unable to get a smart card identifier ({execResult}).");

                // BitConverter formats bytes as dash-separated uppercase hex, e.g. { 0x3B, 0x8F }
                // gives "3B-8F".
                smartcardIdentifier = BitConverter.ToString(atrvalue);
            }

            return smartcardIdentifier;
        }

        /// <summary>
        /// Establish a connection to a smart card reader.
        /// </summary>
        /// <param name="readerName">A name of a smart card reader to use.</param>
        /// <returns>A valid instance of <see cref="SmartCardConnection">SmartCardConnection</see></returns>
        /// <exception cref="Exception">If a smart card not present.</exception>
        internal SmartCardConnection ConnectCard(string readerName)
        {
            if (!this.HasCurrentContext)
                this.EstablishGlobalContext();

            Nullable<WinApiResultCodes> execResult;
            SmartCardConnection conn = this.ConnectCard(readerName, this._CurrentContext, out execResult);

            if (conn.SafeHandle == null && execResult.HasValue && execResult.Value != WinApiResultCodes.SCARD_S_SUCCESS)
                throw new Exception($"Unable to connect smart card in reader \"{readerName}\" [ResultCode={execResult.ToString()}].");

            return conn;
        }

        /// <summary>
        /// Establish a connection to a smart card reader.
        /// </summary>
        /// <param name="readerName">A name of a smart card reader to use.</param>
        /// <param name="context">A context to use during API call.</param>
        /// <param name="apiResultCode">API execution result to return.</param>
        /// <returns>A valid instance of <see cref="SmartCardConnection">SmartCardConnection</see></returns>
        /// <exception cref="Exception">If a smart card not present.</exception>
        internal SmartCardConnection ConnectCard(string readerName, SafeSmartcardContextHandle context, out Nullable<WinApiResultCodes> apiResultCode)
        {
            if (string.IsNullOrEmpty(readerName))
                throw new ArgumentNullException(nameof(readerName));

            if (context.IsClosed || context.IsInvalid)
                throw new Exception("Resource manager context to establish a connection to specific smartcard reader is invalid.");

            SafeSmartcardConnectionHandle safeConnectionHandle = new SafeSmartcardConnectionHandle();
            IntPtr activeConnProtocol = IntPtr.Zero;
            ShareMode activeCardSharing = ShareMode.Shared;

            // Shared mode leaves the card usable by other applications at the same time. Offering
            // both T0 and T1 lets the reader pick either, and the one chosen is kept in the
            // returned connection.
            long res = WinscardUnsafeMethods.Connect(context, readerName, activeCardSharing, (UInt32)(SmartCardProtocol.T0 | SmartCardProtocol.T1),
               ref safeConnectionHandle, ref activeConnProtocol);

            apiResultCode = (WinApiResultCodes)res;

            // Any non-zero result throws, so callers never receive a connection from a failed
            // connect.
            if (res != 0)
            {
                safeConnectionHandle = null;
                throw new Exception($"Could not connect a smart card on reader \"{readerName}\". {apiResultCode}");
            }

            return new SmartCardConnection(safeConnectionHandle, (SmartCardProtocol)(int)activeConnProtocol);
        }

        /// <summary>
        /// Gets a provider name for a smart card by its name.
        /// </summary>
        /// <param name="cardName">Smart card name</param>
        /// <returns>Smart card provider name.</returns>
        internal String GetCryptoServiceProviderByCardName(string cardName)
        {
            // Uses the field directly rather than CurrentContext, so a nulled or closed context is
            // not re-established here. The first call only asks for the required length; a failure
            // of either call gives null.
            string providerName = null;
            int bufSize = -1;

            long result = WinscardUnsafeMethods.SCardGetCardTypeProviderName(this._CurrentContext, cardName, AssociatedProvider.CryptographicServiceProvider, null, ref bufSize);
            if (result != 0)
                return null;
            char[] providerNameBuffer = new char[bufSize];

            result = WinscardUnsafeMethods.SCardGetCardTypeProviderName(this._CurrentContext, cardName, AssociatedProvider.CryptographicServiceProvider, providerNameBuffer, ref bufSize);

            if (result != 0)
                return null;

            // Drops the terminating null character and any unused part of the buffer.
            providerName = new string(providerNameBuffer).TrimEnd(new char[] { '\0' }); //Delete unused buffer

            return providerName;
        }

        /// <summary>
        /// Gets a list of all supported PCSC feature control codes to communicate with specified smart card reader.
        /// </summary>
        /// <param name="readerName">A name of smart card reader to gather supported control codes.</param>
        /// <returns>A list of supported control codes.</returns>
        internal Byte[] GetReaderSupportedFeaturesControlCodes(string readerName)
        {
            if (string.IsNullOrEmpty(readerName))
                throw new ArgumentNullException(nameof(readerName), "Reader name cannot be null or empty.");

            // A card is required because the request goes through a shared connection to the card
            // in the reader.
            if (!this.CheckIfCardPresent(readerName))
                throw new SmartCardNotPresentException($"No smart card available reader \"{readerName}\".");

            // SCARD_CTL_CODE turns the function number into the reader IOCTL that SCardControl
            // expects.
            UInt32 controlCode = WinscardUnsafeMethods.SCARD_CTL_CODE((UInt32)EscCommands.GetFeatureRequest);

            byte[] result = null;

            using (ControlCodeExecutionResult execResult = this.SendPCSCControlCodeToReader(readerName, controlCode, WinApiSafeHandle.Zero))
            {
                if (execResult.DataHandle.IsInvalid)
                    throw new Exception("IOCTL_GET_FEATURE_REQUEST results in invalid handle.");

                // Only the bytes written are copied out of the 400-byte buffer. Each feature takes
                // six bytes: a tag, a length of 4 and a 4-byte control code. A reader with two
                // features therefore yields 12 bytes.
                result = execResult.DataHandle.GetBytes(execResult.Size);
            }

            return result;
        }

        /// <summary>
        /// Execute a PCSC control code and get an excution result from it.
        /// </summary>
        /// <param name="readerName">A name of smart card reader to be used for communication.</param>
        /// <param name="controlCode">A control code to be endorsed within inter-communication.</param>
        /// <param name="inputData">An input data handles where exists all informatio needed to pass to the reader to be used for data processing.</param>
        /// <returns>A data captured after excecution of control code.</returns>
        /// <exception cref="SmartCardNotPresentException">If no smart card inserted in reader.</exception>
        internal ControlCodeExecutionResult SendPCSCControlCodeToReader(string readerName, UInt32 controlCode, WinApiSafeHandle inputData)
        {
            // Always asks for output data.
            return this.SendPCSCControlCodeToReader(readerName, controlCode, inputData, true);
        }

        /// <summary>
        /// Execute a PCSC control code and get an excution result from it.
        /// </summary>
        /// <param name="readerName">A name of smart card reader to be used for communication.</param>
        /// <param name="controlCode">A control code to be endorsed within inter-communication.</param>
        /// <param name="inputData">An input data handles where exists all informatio needed to pass to the reader to be used for data processing.</param>
        /// <param name="resultExpected">Specify whether the output data is expecteded.</param>
        /// <returns>A data captured after excecution of control code.</returns>
        /// <exception cref="SmartCardNotPresentException">If no smart card inserted in reader.</exception>
        internal ControlCodeExecutionResult SendPCSCControlCodeToReader(string readerName, UInt32 controlCode, WinApiSafeHandle inputData, bool resultExpected)
        {
            if (string.IsNullOrEmpty(readerName))
                throw new ArgumentNullException(nameof(readerName), "Reader name cannot be null or empty.");

            if (!this.CheckIfCardPresent(readerName))
                throw new SmartCardNotPresentException($"No smart card available reader \"{readerName}\".");

            ControlCodeExecutionResult result = null;

            // A new connection is opened for every call and closed when the call ends.
            using (SmartCardConnection connection = this.ConnectCard(readerName))
            {
                int bytesCaptured = 0;
                // Output is capped at 400 bytes. The buffer is handed to the returned
                // ControlCodeExecutionResult, which the caller disposes.
                WinApiSafeHandle dataOutputBuffer = new WinApiSafeHandle(Marshal.AllocHGlobal(400));

                // inputData must not be null; WinApiSafeHandle.Zero is what callers here pass for
                // no input. When no result is expected, a null buffer and a size of 0 are passed.
                int res = WinscardUnsafeMethods.Control(connection.SafeHandle, controlCode,
                    inputData, (UInt32)inputData.DataLength,
                    resultExpected ? dataOutputBuffer : WinApiSafeHandle.Zero,
                    (UInt32)(resultExpected ? 400 : 0), ref bytesCaptured);

                if (res != 0)
                {
                    // GetExceptionForHR returns null for a code that is not negative. Such codes
                    // fall back to a Win32Exception carrying the code.
                    var exception = Marshal.GetExceptionForHR(res);

                    if (exception == null)
                        exception = new Win32Exception(res, $"SCardControl failed with result code {(WinApiResultCodes)res}.");

                    throw exception;
                }

                result = new ControlCodeExecutionResult(dataOutputBuffer, bytesCaptured);
            }

            return result;
        }

        #endregion

        #region Disposing

        /// <summary>
        /// Perform disposing current instance of <see cref="SmartCardManager"/>.
        /// </summary>
        /// <param name="disposing">Determines whether all managed resources should be disposed with it.</param>
        private void Dispose(bool disposing)
        {
            if (!this._Disposed)
            {
                // The worker is stopped before the context is disposed, so it cannot re-establish
                // the global context afterwards. Repeated calls only set the flag again.
                this.StopMonitoringThread(500);
                this._CurrentContext.Dispose();
                // The next GetManager call builds a new manager instead of returning this one.
                if (_Instance == this)
                    _Instance = null;
            }

            this._Disposed = true;
        }

        /// <summary>
        /// Stops monitoring thread if it still working.
        /// </summary>
        private void StopMonitoringThread(int timeout)
        {
            int attempt = 0;

            if (!this._ReadersMonitoringWorker.IsBusy)
                return;

            this._ReadersMonitoringWorker.CancelAsync();

            // Waits through at least timeout one-millisecond sleeps, and for as long as the worker's
            // loop runs, which can include the rest of its 3000 ms wait. IsBusy alone would clear
            // only once the completion is posted to this thread's synchronization context.
            while ((this._ReadersMonitoringWorker.IsBusy && !this._MonitoringEnded) || attempt < timeout)
            {
                //Let backgroung thread possibly get out from its work
                System.Threading.Thread.Sleep(1);
                attempt++;
            }

            this._ReadersMonitoringWorker.Dispose();
        }
        #endregion
    }
}
