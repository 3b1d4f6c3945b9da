/*
 * Every public call only wraps its work in an action and queues it, so callers return at once
 * while the work runs later on the processor's thread. The state machine is shared by the queued
 * actions and is touched only from that thread, where each Set call decides whether the listener
 * is told. Once the reader-removed action has run, the thread leaves its loop and nothing queued
 * afterwards is executed.
 */
using System;
using System.Threading;
using log4net;

namespace Com.Jalsarix.SmartCard.Impl {
    /// <summary>
    /// Puts the reader and card events and the device's commands of one mount in order: each runs
    /// on this processor's own thread, in arrival order, after the state machine has absorbed the
    /// repeated ones. The thread ends with the reader's removal.
    /// </summary>
    class CardEventsProcessor : ISmartCardModuleListener, ISmartCardReaderAtomicEventsListener, ICardTransmitHandler {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(CardEventsProcessor));
        private readonly ISmartCardReaderListener _cardAccessHandler;
        private readonly IServerCardEventsListener _server;
        private readonly ICardTransmitHandler _transmitter;
        /// <summary>
        /// A Set call returning false means the status was already in that state, so the repeat is
        /// dropped.
        /// </summary>
        private readonly CardAndReaderEventsStateMachine _states = new CardAndReaderEventsStateMachine();
        /// <summary>
        /// The single queue orders card events and transmits together.
        /// </summary>
        private readonly BlockingQueue<Action> _queue = new BlockingQueue<Action>();
        private volatile bool _stopped;

        public CardEventsProcessor(string tag, ISmartCardReaderListener cardAccessHandler, IServerCardEventsListener server,
                                   ICardTransmitHandler transmitter, EventsListenerManager eventsManager) {
            _cardAccessHandler = cardAccessHandler;
            _server = server;
            _transmitter = transmitter;
            // The thread starts in the constructor and is a background thread, so it does not keep
            // the process alive.
            new Thread(Work) { Name = SingleThrThreadPool.FormatName(typeof(CardEventsProcessor), tag), IsBackground = true }.Start();
        }

        private void Work() {
            while (!_stopped) {
                // Blocks until an action is queued. The stop flag is checked only between actions,
                // so an idle loop waits here.
                Action a = _queue.Dequeue();
                try {
                    a();
                } catch (Exception e) {
                    // Logging the exception instead of letting it escape keeps the thread alive
                    // for the following actions.
                    Logger.Error("Card event failed", e);
                }
            }
        }

        public void CardReaderInserted(string cardReaderName) {
            _queue.Enqueue(() => {
                if (_states.SetCardReaderStatus(SmartCardReaderStatus.PRESENT)) _server.CardReaderInserted();
            });
        }

        public void CardInserted(string cardReaderName, IntPtr hContext) {
            _queue.Enqueue(() => {
                if (_states.SetCardStatus(SmartCardReaderStatus.PRESENT)) _cardAccessHandler.CardInserted(cardReaderName, hContext);
            });
        }

        public void CardRemoved(string cardReaderName) {
            _queue.Enqueue(() => {
                if (_states.SetCardStatus(SmartCardReaderStatus.ABSENT)) _cardAccessHandler.CardRemoved(cardReaderName);
            });
        }

        public void CardReaderRemoved(string cardReaderName) {
            _queue.Enqueue(() => {
                if (_states.SetCardReaderStatus(SmartCardReaderStatus.ABSENT)) {
                    // Set before the listener call, so the loop ends right after this action even
                    // if the callback fails.
                    _stopped = true;
                    _cardAccessHandler.CardReaderRemoved(cardReaderName);
                }
            });
        }

        public void RemoveAndReinsert(string cardReaderName, IntPtr hContext) {
            // Queued in this order, so the removal always runs before the reinsertion and each
            // still goes through the state machine.
            CardRemoved(cardReaderName);
            CardInserted(cardReaderName, hContext);
        }

        public void Transmit(byte[] data) {
            // Transmits are serialised with the card events, so a command never overtakes an
            // earlier insert or removal.
            _queue.Enqueue(() => _transmitter.Transmit(data));
        }
    }
}
