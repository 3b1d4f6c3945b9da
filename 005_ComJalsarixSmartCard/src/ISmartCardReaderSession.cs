using static Com.Jalsarix.Core.NotificationHandler;

namespace Com.Jalsarix.SmartCard
{
    /// <summary>
    /// The central object that provides methods to obtain status
    /// information from the card reader and to set up an alert notification. 
    /// </summary>
    public interface ISmartCardReaderSession
    {
        /// <summary>
        /// Start session and generate session events.
        /// </summary>
        /// <param name="smartCardReaderListener"></param>
        /// <param name="cardAccessErrorsListener"></param>
        /// <param name="receivedNotificationHandler"></param>
        /// <param name="smartCardSessionEventsListener"></param>
        void Start(ISmartCardReaderListener smartCardReaderListener, ICardAccessErrorsListener cardAccessErrorsListener,
            ReceivedNotificationHandler receivedNotificationHandler, ISmartCardSessionEventsListener smartCardSessionEventsListener);

        /// <summary>
        /// Ends the session.
        /// </summary>
        void Close();

        /// <summary>
        /// Reports a removal followed by a reinsertion of the current card.
        /// </summary>
        void SimulateRemoveAndReinsert();

        /// <summary>
        /// Listeners can be added and removed after Start.
        /// </summary>
        void AddSmartCardReaderListener(ISmartCardReaderListener l);

        void RemoveSmartCardReaderListener(ISmartCardReaderListener l);

        /// <summary>
        /// Error, notification and session-event listeners can only be removed here. They are
        /// supplied through Start.
        /// </summary>
        void RemoveCardAccessErrorsListener(ICardAccessErrorsListener l);

        void RemoveReceivedNotificationHandler(ReceivedNotificationHandler l);

        void RemoveSmartCardSessionEventsListener(ISmartCardSessionEventsListener l);
    }

}
