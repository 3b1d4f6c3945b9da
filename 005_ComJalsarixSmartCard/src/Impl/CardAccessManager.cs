using System;
using System.Collections.Generic;

namespace Com.Jalsarix.SmartCard.Impl {
    /// <summary>
    /// Class that gowerns the mounting and unmounting process for a smart card reader and all the activities associated with the mount.
    /// </summary>
    class CardAccessManager {
        private readonly SmartCardClientModule _clientModule;
        //multiple handles can be associated with a single card reader
        private readonly Dictionary<string, HashSet<Handle>> _mountedCardReaders = new Dictionary<string, HashSet<Handle>>();

        public CardAccessManager(SmartCardClientModule clientModule) {
            _clientModule = clientModule;
        }

        /// <summary>
        /// Tie together smartcard service listener and client module to make a mount. <para/>
        /// Create an object to signify the mount (multiple such objects for mounts).
        /// </summary>
        /// <param name="cardReaderName">name of the card reader on which to mount on</param>
        /// <param name="tag">bluetag associated with smartcard service</param>
        /// <param name="serverCardEventsListener">The listener that needs to perceive/process the smartcard events</param>
        /// <param name="smartCardReaderListener">The listener that needs to perceive/process the smartcard reader calls</param>
        /// <param name="cardAccessErrorsListener">The listener that needs reportig any exceptions during the card access</param>
        /// <param name="eventsManager">Events manager responsible for processing events ona worker thread</param>
        /// <returns>A handle that represents a mounted object</returns>
        public Handle MountSmartCardReader(string cardReaderName, string tag, //1.2.6 - Tied to smart card service , unique for each listener
                                           IServerCardEventsListener serverCardEventsListener,
                                           ISmartCardReaderListener smartCardReaderListener,
                                           ICardAccessErrorsListener cardAccessErrorsListener,
                                           EventsListenerManager eventsManager) {
            // Each mount gets its own handler and worker thread, so different mounts do not share
            // transactions.
            var cardAccessHandler = new CardAccessHandler(serverCardEventsListener, cardAccessErrorsListener, tag); //1.2.4
            
            var cardEventsProcessor = new CardEventsProcessor(tag, cardAccessHandler, serverCardEventsListener, cardAccessHandler, eventsManager); //1.2.5
            serverCardEventsListener.SetCardTransmitHandler(cardEventsProcessor);

            var handle = new Handle(cardReaderName, cardEventsProcessor, cardEventsProcessor, smartCardReaderListener, cardAccessErrorsListener, this);
            // Only the bookkeeping is locked; the monitor calls below run outside the lock.
            lock (this) {
                HashSet<Handle> sHandles;
                //add handle
                if ( !_mountedCardReaders.TryGetValue(cardReaderName, out sHandles) ) {
                    sHandles = new HashSet<Handle>();
                    _mountedCardReaders[cardReaderName] = sHandles;
                }
                sHandles.Add(handle);
            }

            //1.2.6
            cardEventsProcessor.CardReaderInserted(cardReaderName);
            // The caller's listener is registered before the internal ones, and the cleanup
            // listener is registered last.
            _clientModule.MonitorSmartCardReader(cardReaderName, smartCardReaderListener);
            _clientModule.MonitorSmartCardReader(cardReaderName, handle.GetSmartCardModuleListener());
            _clientModule.MonitorSmartCardReader(cardReaderName, handle.GetCleanupListener());

            return handle;
        }

        /// <summary>
        /// Teh listeners directed by the handle are killed after ensuring some cleaup is initiated internall from outside.
        /// </summary>
        /// <param name="handle">The handle to unmount</param>
        public void UnmountSmartCardReader(Handle handle) {
            // Unmount can run twice, from the caller and again through Scrl on reader removal.
            // Only the call that removes the handle does the cleanup.
            bool present = false;
            lock (this) {
                if (_mountedCardReaders.ContainsKey(handle.GetCardReaderName())) {
                    HashSet<Handle> handles = _mountedCardReaders[handle.GetCardReaderName()];
                    present = handles.Remove(handle);

                    // The reader entry is dropped only when its last handle goes.
                    if (present && (handles.Count == 0)) {
                        _mountedCardReaders.Remove(handle.GetCardReaderName());
                    }
                }                
            }

            if (present) {
                ISmartCardReaderListener smartCardCardModuleListener = handle.GetSmartCardModuleListener();

                //unmount from the client module
                _clientModule.UnmonitorSmartCardReader(handle.GetCardReaderName(), //no more events on the callback either
                                                       smartCardCardModuleListener);

                //two scenarios1)internal cleanup is not called -> from outside initiate it to release the thread pool held.
                //              2)internal cleanup is already called -> no harm done to make this call due to idempotency of the operation.
                smartCardCardModuleListener.CardReaderRemoved(handle.GetCardReaderName());

                _clientModule.UnmonitorSmartCardReader(handle.GetCardReaderName(), handle.GetCleanupListener());
                _clientModule.UnmonitorSmartCardReader(handle.GetCardReaderName(), handle.GetCallerCardStateListener());
            }
        }

        /// <summary>
        /// Demonstrates/tests the remove and reinsert of a card invoke by the caller (not normal condition)
        /// </summary>
        /// <param name="handle">handle designating the mount</param>
        public void SimulateRemoveAndReinsert(Handle handle) {
            bool present = false;
            lock (this) {
                if (_mountedCardReaders.ContainsKey(handle.GetCardReaderName())) {
                    present = _mountedCardReaders[handle.GetCardReaderName()].Contains(handle);
                }
            }
            if (present) {
                // Uses the context saved by the last insert; it stays at zero until a card has
                // been inserted.
                handle.GetAtomicEventListener().RemoveAndReinsert(handle.GetCardReaderName(), handle.HContext);                
            }
        }

        /// <summary>
        /// A class that keeps track of the mounted object .
        /// </summary>
        internal class Handle {
            private readonly string _cardReaderName;
            private readonly ISmartCardModuleListener _smartCardModuleListener;
            private readonly ISmartCardReaderAtomicEventsListener _atomicEventListener;
            private readonly ISmartCardReaderListener _callerCardStateListener;
            private readonly ICardAccessErrorsListener _cardAccessErrorsListener;
            private readonly ISmartCardReaderListener _cleanupListener;

            private IntPtr _hContext;

            public Handle(string cardReaderName, ISmartCardModuleListener smartCardModuleListener, 
                          ISmartCardReaderAtomicEventsListener atomicEventListener, 
                          ISmartCardReaderListener smartCardReaderListener,
                          ICardAccessErrorsListener cardAccessErrorsListener, 
                          CardAccessManager cardAccessManager) {
                _cardReaderName = cardReaderName;
                _smartCardModuleListener = smartCardModuleListener;
                _atomicEventListener = atomicEventListener;
                _callerCardStateListener = smartCardReaderListener;
                _cardAccessErrorsListener = cardAccessErrorsListener;
                _cleanupListener = new Scrl(this, cardAccessManager);
            }

            public IntPtr HContext {
                get { return _hContext; }
            }

            public string GetCardReaderName() {
                return _cardReaderName;
            }

            public ISmartCardModuleListener GetSmartCardModuleListener() {
                return _smartCardModuleListener;
            }

            public ISmartCardReaderAtomicEventsListener GetAtomicEventListener() {
                return _atomicEventListener;
            }

            public ISmartCardReaderListener GetCallerCardStateListener() {
                return _callerCardStateListener;
            }

            public ICardAccessErrorsListener GetCardAccessErrorsListener() {
                return _cardAccessErrorsListener;
            }

            public ISmartCardReaderListener GetCleanupListener() {
                return _cleanupListener;
            }

            /// <summary>
            /// An object whose sole purpose is to clean if any external agent informs the reader removed scenario.
            /// </summary>
            private class Scrl : ISmartCardReaderListener {
                private readonly Handle _parent;
                private readonly CardAccessManager _grandParent;
                  
                public Scrl(Handle parent, CardAccessManager grandParent) {
                    _parent = parent;
                    _grandParent = grandParent;
                }

                public void CardInserted(string cardReaderName, IntPtr hContext) {
                    _parent._hContext = hContext;
                }

                public void CardRemoved(string cardReaderName) {
                }

                public void CardReaderRemoved(string cardReaderName) {
                    _grandParent.UnmountSmartCardReader(_parent);
                }
            }
        }
    }
}
