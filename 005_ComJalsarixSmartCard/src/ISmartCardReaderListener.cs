using System;

namespace Com.Jalsarix.SmartCard
{
    /// <summary>
    /// Listener that provides notifications for card-related events. An implementation
    /// need to be registered with a {@link ISmartCardReaderSession} so it can get called
    /// back when events occur.
    /// </summary>
    public interface ISmartCardReaderListener
    {
        /// <summary>
        /// Called when a card is inserted into smart card reader.
        /// </summary>
        /// <param name="cardReaderName">Name of the smart card reader in which a card is inserted.</param>
        /// <param name="hContext">The HANDLE to the PC/SC context if relevant, null otherwise.</param>
        void CardInserted(string cardReaderName, IntPtr hContext);

        /// <summary>
        /// Called when a card is removed from smart card reader.
        /// </summary>
        /// <param name="cardReaderName">Name of the smart card reader from which a card is removed.</param>
        void CardRemoved(string cardReaderName);

        /// <summary>
        /// Called when the underlying card reader for any reason gets removed.
        /// </summary>
        /// <param name="cardReaderName"></param>
        void CardReaderRemoved(string cardReaderName);
    }
}
