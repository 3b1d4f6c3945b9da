using System;

namespace Com.Jalsarix.SmartCard {
    /// <summary>
    /// Listener that provides notifications for smart card session-related events. An implementation
    //  need to be registered with a {@link ISmartCardReaderSession} so it can get called
    //  back when events occur.
    /// </summary>
    public interface ISmartCardSessionEventsListener {

        /// <summary>
        /// Called when a memory card reader is manually selected to be mounted.
        /// </summary>
        /// <param name="cardReaderName"></param>
        void CardReaderMounted(string cardReaderName);

        /// <summary>
        /// Called when a session is unexpectedly disconnected.
        /// </summary>
        /// <param name="disconnectedLocally"></param>
        /// <param name="e"></param>
        void Disconnected(Boolean disconnectedLocally, Exception e);
    }
}
