using System;
using System.Runtime.InteropServices;
using System.Threading;
using Com.Jalsarix.Core;
using Com.Jalsarix.SmartCard;
using log4net;

namespace Com.Jalsarix.SmartCard.Impl {
    /// <summary>
    /// Based on the card status make connection to the smartcards and setup appropriate APDU numbers that needs to be present.<para/>
    /// Serializes the calls to the called (<see cref="IServerCardEventsListener"/>) object to ensure only one thread performs a call to the card at a time.<para/>
    /// All methods that can be called on a shut down or unestablished connection have to be called on the worker thread via <see cref="SingleThrThreadPool"/>.<para/>
    /// This would ensure that we dont unnecessarily delay the threads due to a missing card( enters the same law and dispatch, condition which we want to avoid).
    /// </summary>
    class CardAccessHandler : ISmartCardReaderListener, ICardTransmitHandler {
        /// <summary>
        /// All card calls run on _service's single worker thread. The transaction opened in
        /// TransmitCallable is ended on that same thread when its run ends.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(CardAccessHandler));

        private readonly CardEventsStateMachine _cardStateMachine;
        private readonly ICardAccessErrorsListener _cardAccessErrorsListener;

        // the listener that gets the smartcard events that can be perceived by the caller
        private readonly IServerCardEventsListener _serverCardEventsListener;

        // work items are submitted to this thread : for the transmit operations we expect rapid fire from the same thread, so we want to ensure slips are avoided!!!
        private readonly SingleThrThreadPool _service;
            
        private CardAccessData _cardAccessData;

        // response buffer for the transmit operations
        private readonly Byte[] _buffer = new Byte[8192];

        /// <summary>
        /// Result of a connect. Protocol is null when the card offered neither T=0 nor T=1.
        /// </summary>
        private class CardHandleAndProto {
            private readonly string _protocol;
            private readonly IntPtr _hCard;

            public CardHandleAndProto(string protocol, IntPtr hCard) {
                _protocol = protocol;
                _hCard = hCard;
            }

            public IntPtr HCard {
                get { return _hCard; }
            }

            public string Protocol {
                get { return _protocol; }
            }
        }

        /// <summary>
        /// Snapshot of one connection. AcquiredTransaction is the only mutable field and is changed
        /// on the worker thread.
        /// </summary>
        private class CardAccessData {
            private readonly IntPtr _hCard;
            private readonly Byte[] _atr;
            private readonly string _protocol;
            private readonly string _cardReaderName;
            private readonly IntPtr _hContext;
            private readonly WinSCard.SCARD_IO_REQUEST _ioRequest;
            private bool _acquiredTransaction;

            public CardAccessData(IntPtr hCard, Byte[] atr, string protocol, string cardReaderName, IntPtr hContext) {
                _hCard = hCard;
                _hContext = hContext;
                _cardReaderName = cardReaderName;

                _protocol = protocol;
                _atr = atr;

                // IO Structure
                _ioRequest = new WinSCard.SCARD_IO_REQUEST();
                // For any protocol other than T=0 or T=1, dwProtocol stays at its default.
                if ("T=0".Equals(protocol)) {
                    _ioRequest.dwProtocol = WinSCard.SCARD_PROTOCOL_T0;
                } else if ("T=1".Equals(protocol)) {
                    _ioRequest.dwProtocol = WinSCard.SCARD_PROTOCOL_T1;
                }
                // cbPciLength must hold the struct's own size for SCardTransmit.
                _ioRequest.cbPciLength = (uint)Marshal.SizeOf(_ioRequest);
            }

            public IntPtr HContext { get { return _hContext; } }

            public string CardReaderName {
                get { return _cardReaderName; }
            }

            public string Protocol {
                get { return _protocol; }
            }

            public Byte[] Atr {
                get { return _atr; }
            }

            public IntPtr HCard {
                get { return _hCard; }
            }

            public WinSCard.SCARD_IO_REQUEST IoRequest {
                get { return _ioRequest; }
            }

            public bool AcquiredTransaction {
                get {
                    return _acquiredTransaction;
                }
                set {
                    _acquiredTransaction = value;
                }
            }
        }

        /// <summary>
        /// Thread factory for single thread pool
        /// </summary>
        private class ThreadFactory : IThreadFactory {
            private readonly string _tag;
            private readonly CardAccessHandler _parent;
            private readonly Object _oneThreadLock = new Object();

            public ThreadFactory(string tag, CardAccessHandler parent) {
                _tag = tag;
                _parent = parent;
            }

            /// <summary>
            /// Foreground thread, so a running card call keeps the process alive until it finishes.
            /// </summary>
            public Thread NewThread(ThreadStart del) {
                return new Thread(new ThreadDel(del, this, _parent).Run){
                    Name = SingleThrThreadPool.FormatName(typeof(CardAccessHandler), _tag),
                    IsBackground = false
                };
            }

            private class ThreadDel {
                private readonly ThreadStart _start;
                private readonly ThreadFactory _parent;
                private readonly CardAccessHandler _grandParent;

                public ThreadDel(ThreadStart start, ThreadFactory parent, CardAccessHandler grandParent) {
                    _start = start;
                    _parent = parent;
                    _grandParent = grandParent;
                }

                internal void Run() {
                    // The lock keeps the work of one factory's threads from overlapping when the
                    // pool replaces its thread.
                    lock (_parent._oneThreadLock) {
                        try {
                            _start();
                        } catch (Exception e) {
                            Logger.Info("ThreadDel excep - ", e);
                        } finally {
                            //thread exited normally or with exception..end the transaction but log the exception if any.
                            CardAccessData cardAccessData = _grandParent.CardAccessDataInfo;
                            // The transaction is ended with SCARD_RESET_CARD, so the next session
                            // does not see card state left by this one.
                            if (cardAccessData != null && cardAccessData.AcquiredTransaction) {
                                uint uiReturn = WinSCard.SCardEndTransaction(cardAccessData.HCard, WinSCard.SCARD_RESET_CARD);
                                if (uiReturn != WinSCard.SCARD_S_SUCCESS) {
                                    Logger.Info("Error on Ending transaction", WinSCard.RaiseException(uiReturn));
                                }
                                // Cleared even if ending failed, so the next TransmitCallable
                                // tries to begin a new transaction.
                                cardAccessData.AcquiredTransaction = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Construct a card access handler that uses the impl to connect to the card and the <see cref="IServerCardEventsListener"/>
        /// to propagate the events to.
        /// </summary>
        /// <param name="serverCardEventsList">Calee listeners of the card events</param>
        /// <param name="cardAccessErrorsListener">Errors to be passed on from card to server</param>
        /// <param name="tag">The server tag - used to name the internal thread pool when the connection is setup on a new thread.</param>
        public CardAccessHandler(IServerCardEventsListener serverCardEventsList, ICardAccessErrorsListener cardAccessErrorsListener, string tag) {
            _cardAccessErrorsListener = cardAccessErrorsListener;
            _serverCardEventsListener = serverCardEventsList;
            _cardStateMachine = new CardEventsStateMachine();
            // A single worker with the value 10000 passed to the pool. The factory ties each
            // worker thread to this handler's transaction cleanup.
            _service = new SingleThrThreadPool(new ThreadFactory(tag, this), 10000);
        }

        private class CardAccessDataCallable : ICallable<CardAccessData> {
            private readonly IntPtr _hCard;
            private readonly string _protocol;
            private readonly string _cardReaderName;
            private readonly IntPtr _hContext;

            public CardAccessDataCallable(IntPtr hCard, string protocol, string cardReaderName, IntPtr hContext) {
                _hCard = hCard;
                _hContext = hContext;
                _cardReaderName = cardReaderName;
                _protocol = protocol;
            }

            public CardAccessData Call() {
                uint reserved;
                uint state;
                uint value = 0;
                // 128 bytes is taken as the largest ATR; atrLen returns the real length, and only
                // that many bytes are copied.
                Byte[] atr = new Byte[128];
                uint atrLen = (uint) atr.Length;
                // A null reader name with a value of 0 asks only for state and ATR; errors such as
                // a card reset come back as typed exceptions.
                uint uiReturn = WinSCard.SCardStatus(_hCard, null, ref value, out state, out reserved, atr, ref atrLen);

                if (uiReturn != WinSCard.SCARD_S_SUCCESS)
                    throw WinSCard.RaiseException(uiReturn);
                byte[] newAtr = new Byte[atrLen];
                Array.Copy(atr, newAtr, atrLen);

                return new CardAccessData(_hCard, newAtr, _protocol, _cardReaderName, _hContext);
            }
        }

        private class CardConnectCallable : ICallable<CardHandleAndProto> {
            private readonly IntPtr _hContext;
            private readonly string _cardReaderName;

            public CardConnectCallable(string cardReaderName, IntPtr hContext) {
                _cardReaderName = cardReaderName;
                _hContext = hContext;
            }

            public CardHandleAndProto Call() {
                uint activeProto;
                string protocol = null;
                IntPtr hCard = IntPtr.Zero;

                // Shared mode with either protocol; activeProto reports what was negotiated.
                uint uiReturn = WinSCard.SCardConnect(_hContext, _cardReaderName, WinSCard.SCARD_SHARE_SHARED, WinSCard.SCARD_PROTOCOL_Tx, out hCard, out activeProto);

                if (uiReturn != WinSCard.SCARD_S_SUCCESS) {
                    throw WinSCard.RaiseException(uiReturn);
                }

                // T=0 is checked first, so if both bits were set T=0 would win.
                if ((activeProto & WinSCard.SCARD_PROTOCOL_T0) != 0) {
                    protocol = "T=0";
                } else if ((activeProto & WinSCard.SCARD_PROTOCOL_T1) != 0) {
                    protocol = "T=1";
                }

                return new CardHandleAndProto(protocol, hCard);
            }
        }

        /// <summary>
        /// Read from the caller's thread and the worker thread, hence the lock.
        /// </summary>
        private CardAccessData CardAccessDataInfo {
            get {
                lock (this) {
                    return _cardAccessData;
                }
            }
            set {
                lock (this) {
                    _cardAccessData = value;
                }
            }
        }

        /// <summary>
        /// Takes care of all the termination conditions and retries of card reset (see. http://msdn.microsoft.com/en-us/library/windows/desktop/aa379473%28v=vs.85%29.aspx)
        /// </summary>
        /// <param name="protocol">the antiicipated card protocol</param>
        /// <param name="cardReaderName">smartcard reader name where the card is connected</param>
        /// <param name="hCard">the card handle</param>
        /// <param name="hContext">the smartcard module context</param>
        /// <returns></returns>
        private CardAccessData PerformCardDataAction(IntPtr hCard, string protocol, string cardReaderName, IntPtr hContext) {
            // The task's exception is unwrapped to its inner exception so callers can catch typed
            // WinSCard exceptions. The task is always cancelled, including on failure.
            ICancellableTask<CardAccessData> task = _service.Submit(new CardAccessDataCallable(hCard, protocol, cardReaderName, hContext));

            try {
                return task.Get();
            } catch(TaskExecutionException e){
                throw e.InnerException;
            } finally {
                task.Cancel();
            }
        } 

        /// <summary>
        /// Takes care of all the termination conditions and retries of card reset (see. http://msdn.microsoft.com/en-us/library/windows/desktop/aa379473%28v=vs.85%29.aspx)
        /// </summary>
        /// <param name="cardReaderName">smartcard reader name where the card is connected</param>
        /// <param name="hContext">the smartcard module context</param>
        /// <returns>An object encapsulating the card handle and the communications protocol</returns>
        private CardHandleAndProto PerformCardConnectAction(string cardReaderName, IntPtr hContext) {
            ICancellableTask<CardHandleAndProto> task = _service.Submit(new CardConnectCallable(cardReaderName, hContext));
            
            try {
                return task.Get();
            } catch(TaskExecutionException e){
                throw e.InnerException;
            } finally {
                task.Cancel();
            }
        }

        /// <summary>
        /// Handle card insertion event.<para/>
        /// Wait till the workstation is unlocked.<para/>
        /// Establish a connection to the card.<para/>
        /// Convey the card event to the callee <see cref="IServerCardEventsListener"/>.
        /// </summary>
        /// <param name="cardReaderName">smartcard reader name on which the event was perceived.</param>
        /// <param name="hContext">the smartcard module context</param>
        public void CardInserted(string cardReaderName, IntPtr hContext) {
            // wait for the screen to be unlocked. To avoid a race condition where we perceive a card insertion before workstation unlock, we wait.
            WaitTillWorkstationUnlocked();

            CardAccessData cardAccessData = null;
            // the retry loop (see. http://msdn.microsoft.com/en-us/library/windows/desktop/aa379473%28v=vs.85%29.aspx)
            while (true) {
                CardHandleAndProto cardConn;

                try {
                    cardConn = PerformCardConnectAction(cardReaderName, hContext);
                } catch (CardNotPresentException) {
                    return;
                } catch (CardReaderRemovedException) {
                    return;
                } catch (ThreadInterruptedException) {
                    throw;
                } catch (Exception e) {
                    Logger.Info("Exception during connect ", e);
                    _cardAccessErrorsListener.NoProtocolSupported(cardReaderName);
                    return;
                }

                // Protocol is null: release the handle without resetting the card.
                if (cardConn.Protocol == null) {
                    DisconnectCard(cardConn.HCard, false);
                    _cardAccessErrorsListener.NoProtocolSupported(cardReaderName);
                    return;
                }

                //At this point Client presumably knows basic Protocol so marshal the desired comm protocol name to it,
                Logger.Info("Card supports Protocol " + cardConn.Protocol);

                try {
                    cardAccessData = PerformCardDataAction(cardConn.HCard, cardConn.Protocol, cardReaderName, hContext);
                } catch (CardNotPresentException) {
                    return;
                } catch (CardReaderRemovedException) {
                    return;
                } catch (CardResetException) {
                    DisconnectCard(cardConn.HCard, false);
                    continue;
                }
                break;
            }

            //Expose the protected state
            CardAccessDataInfo = cardAccessData;

            // The state machine swallows repeated PRESENT events, so the listener hears one
            // insertion per change.
            if (_cardStateMachine.SetCardStatus(SmartCardReaderStatus.PRESENT)) {
                _serverCardEventsListener.CardInserted(cardAccessData.Protocol, cardAccessData.Atr);
            }
        }

        /// <summary>
        /// Handle card removal event.
        /// Disconnect from the card.
        /// Reset internal caches and any prepared data.
        /// Convey the card removal event to the client.
        /// </summary>
        /// <param name="cardReaderName">The card reader name that perceived the event.</param>
        public void CardRemoved(string cardReaderName) {
            CardAccessData cardAccessData = CardAccessDataInfo;
            if (cardAccessData != null) {
                // The card is reset on disconnect so that nothing it was left holding carries over
                // to the next session.
                DisconnectCard(cardAccessData.HCard, true);
            }
            Reset();

            if (_cardStateMachine.SetCardStatus(SmartCardReaderStatus.ABSENT)) {
                _serverCardEventsListener.CardRemoved();
            }
        }

        /// <summary>
        /// Handle card reader removal event.
        /// Shutdown thread pool.
        /// Convey the reader removal event to the callee.
        /// </summary>
        /// <param name="cardReaderName">the card reader that perceived the event</param>
        public void CardReaderRemoved(string cardReaderName) {
            // The pool is shut down first so no card work runs once the listener is told the
            // reader is gone.
            _service.Shutdown();
            _serverCardEventsListener.CardReaderRemoved();
        }

        /// <summary>
        /// Clear internal caches
        /// </summary>
        private void Reset() {
            CardAccessDataInfo = null;
        }

        /// <summary>
        /// Wait for the user unlock of the workstation.
        /// </summary>
        private static void WaitTillWorkstationUnlocked() {
            while (!WorkstationUnlockDetector.IsWorkstationUnlocked()) {
                // The detector needs some time to fully become active after service startup
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// A test method to demonstrate usage of card access handler functionality.
        /// </summary>
        /// <param name="args"></param>
        public static void Main(String[] args) {
            //send null for the Broker Listener for testing
            CardAccessHandler handler = new CardAccessHandler(null, null, "");
            // Manual test driver: an index below the reader count monitors that reader; a higher
            // index unmonitors reader index minus count.
            SmartCardClientModule testClientModule = new SmartCardClientModule();
            var readers = testClientModule.GetSmartCardReaders(true);
            readers.ForEach(x => Console.WriteLine(x));

            int value;

            while (true) {
                value = Int32.Parse(Console.ReadLine());

                if (value < readers.Count) {
                    testClientModule.MonitorSmartCardReader(readers[value], handler);
                } else {
                    testClientModule.UnmonitorSmartCardReader(readers[value - readers.Count], handler);
                }
            }
        }

        /// <summary>
        /// Send card removed notification to client.<para/>
        /// Submitted down to the client wile no method is being called on the client
        /// Typically called when some other thread tries to call on the client (like worker)
        /// </summary>
        private void HandleTransmitError() {
            // Notifies once per absence, through the same state machine as CardRemoved.
            if (_cardStateMachine.SetCardStatus(SmartCardReaderStatus.ABSENT)) {
                _serverCardEventsListener.CardRemoved();
            }
        }

        /// <summary>
        /// A retry loop that takes care of all the termination conditions and blind retry of transmit error (see. http://msdn.microsoft.com/en-us/library/windows/desktop/aa379473%28v=vs.85%29.aspx)<para/>
        /// In the process if there is a RESET error , a redundant connection is performed and transmit reinvoked.<para/> 
        /// This funciton assumes that it is called in an optimistic situation i.e that of a card being present.<para/>
        /// Attempt is made to notify the client if that's not the case.<para/>
        /// Notification to the client is done on the worker thread only.
        /// </summary>
        /// <param name="command">APDU command</param>
        public void Transmit(Byte[] command) {
            // Without a connection this does nothing. A reset reconnects and then sends the same
            // command again.
            CardAccessData cardAccessData = CardAccessDataInfo;
            if ( cardAccessData == null ) return;

            while (true) {
                try {
                    Transmit0(command); // breaks the loop if this call returned..quick dirty and unreliable blind retry!!!
                } catch (CardResetException e) {
                    // This handle no longer works after the reset; release it without resetting
                    // the card a second time.
                    DisconnectCard(cardAccessData.HCard, false);
                    Logger.Info("Card Reset during Transmit0 ", e);
                    while (true) {
                        CardHandleAndProto cardConn;
                        try {
                            cardConn = PerformCardConnectAction(cardAccessData.CardReaderName, cardAccessData.HContext);
                        } catch (CardNotPresentException) {
                            HandleTransmitError();
                            return;
                        } catch (CardReaderRemovedException) {
                            HandleTransmitError();
                            return;
                        } catch (ThreadInterruptedException) {
                            throw;
                        } catch (Exception e2) {
                            HandleTransmitError();
                            Logger.Info("Exception during connect ", e2);
                            _cardAccessErrorsListener.NoProtocolSupported(cardAccessData.CardReaderName);
                            return;
                        }

                        if (cardConn.Protocol == null) {
                            HandleTransmitError();
                            DisconnectCard(cardConn.HCard, false);
                            _cardAccessErrorsListener.NoProtocolSupported(cardAccessData.CardReaderName);
                            return;
                        }

                        try {
                            // The new connection replaces the shared one, so later transmits use
                            // the new handle.
                            CardAccessDataInfo = PerformCardDataAction(cardConn.HCard, cardConn.Protocol, cardAccessData.CardReaderName, cardAccessData.HContext);
                            break;
                        } catch (CardNotPresentException) {
                            HandleTransmitError();
                            return;
                        } catch (CardReaderRemovedException) {
                            HandleTransmitError();
                            return;
                        } catch (CardResetException e2) {
                            Logger.Info("Card Reset during CardDataAction ", e2);
                            // A new reset during the status read loops back and connects again.
                            DisconnectCard(cardConn.HCard, false);
                        }
                    }

                    // Retry Transmit0 with the new connection.
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Updates the client ensuring its invoked on a decicated worker thread.
        /// All the transmission calls done on dedicated worker thread<para/>
        /// Single dedicated thread ensures that the thread wide transactions are started and ended in a single thread, where we should end the thread with a thread wide transaction.
        /// </summary>
        /// <param name="command"></param>
        public void Transmit0(Byte[] command) {
            // Commands are dropped while the card is not PRESENT, so nothing reaches a card that
            // was reported removed.
            if (!_cardStateMachine.GetCardState().Equals(SmartCardReaderStatus.PRESENT)) {
                return;
            }

            CardAccessData cardAccessData = CardAccessDataInfo;

            Byte[] respDataArr;

            try {
                respDataArr = TransmitOnWorkerThread(cardAccessData.HCard, cardAccessData.IoRequest, command);
            } catch (CardNotPresentException) {
                HandleTransmitError();
                return;
            } catch (CardReaderRemovedException) {
                HandleTransmitError();
                return;
            }
            
            // The reply goes to the listener instead of being returned to the caller.
            _serverCardEventsListener.Transmit(respDataArr);
        }

        private class TransmitCallable : ICallable<Byte[]> {
            private readonly CardAccessHandler _parent;
            private readonly Byte[] command;
            private readonly WinSCard.SCARD_IO_REQUEST _ior;
            private readonly CardAccessData _cardAccessData;
            private readonly IntPtr hCard;

            public TransmitCallable(CardAccessHandler parent, IntPtr hCard, Byte[] command, WinSCard.SCARD_IO_REQUEST ior, CardAccessData cardAccessData) {
                _parent = parent;
                this.command = command;
                _ior = ior;
                _cardAccessData = cardAccessData;
                this.hCard = hCard;
            }

            public Byte[] Call() {
                // The transaction starts on the first command and stays open for later ones until
                // the worker thread's run ends.
                if (!_cardAccessData.AcquiredTransaction) {
                    uint beginTransRes = WinSCard.SCardBeginTransaction(hCard);
                    
                    if (beginTransRes != WinSCard.SCARD_S_SUCCESS) {
                        // the card was reset (SCARD_W_RESET_CARD), release the handle we have
                        if (beginTransRes == 0x80100068) {
                            DisconnectCard(hCard, false); // just release whatever we have
                        }
                        throw WinSCard.RaiseException(beginTransRes);
                    }
                        
                    _cardAccessData.AcquiredTransaction = true;
                }

                // Passes the buffer size in; SCardTransmit overwrites it with the reply length,
                // which is used to copy out exactly that many bytes.
                uint outBufferLength = (uint) _parent._buffer.Length;

                uint uiReturn = WinSCard.SCardTransmit(hCard, _ior, command, (uint)command.Length, null, _parent._buffer, ref outBufferLength);

                if (uiReturn != WinSCard.SCARD_S_SUCCESS) {
                    // the card was reset (SCARD_W_RESET_CARD), release the handle we have
                    if (uiReturn == 0x80100068) {
                        DisconnectCard(hCard, false); // just release whatever we have
                    }
                    throw WinSCard.RaiseException(uiReturn);
                }

                Byte[] respDataArr = new Byte[outBufferLength];
                Array.Copy(_parent._buffer, 0, respDataArr, 0, outBufferLength);
                return respDataArr;
            }
        }

        /// <summary>
        /// Prepare a executable object and dispatch it on a worker thread linked to the transaction object and wait for its return.
        /// </summary>
        /// <param name="hCard">handle to card</param>
        /// <param name="ior">The communication protocol (T0/T1)</param>
        /// <param name="command">APDU command</param>
        /// <returns></returns>
        private Byte[] TransmitOnWorkerThread(IntPtr hCard, WinSCard.SCARD_IO_REQUEST ior, byte[] command) {
            // The current connection is read here, so the transaction flag belongs to the
            // connection in use at submit time.
            ICancellableTask<Byte[]> task = _service.Submit(new TransmitCallable(this, hCard, command, ior, CardAccessDataInfo));
            
            try {
                return task.Get();
            } catch (TaskExecutionException e) {
                throw e.InnerException;
            } finally {
                task.Cancel();
            }
        }

        /// <summary>
        /// Disconnect the card for security if requested.
        /// </summary>
        private static void DisconnectCard(IntPtr hCard, bool reset) {
            // LEAVE_CARD keeps the card state; RESET_CARD is used only on a real removal. Failures
            // are only logged.
            uint initMode = WinSCard.SCARD_LEAVE_CARD;
            if (reset) {
                initMode = WinSCard.SCARD_RESET_CARD;
            }
            uint status = WinSCard.SCardDisconnect(hCard, initMode);
            if (status != WinSCard.SCARD_S_SUCCESS) {
                Logger.Info("Exception on disconnect ", WinSCard.RaiseException(status));
            }
        }
    }
}
