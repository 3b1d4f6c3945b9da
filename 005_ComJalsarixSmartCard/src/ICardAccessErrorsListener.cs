namespace Com.Jalsarix.SmartCard {
    /// <summary>
    /// Listener for the different error situations that can occur while a reader is sniffing 
    /// a session for card events.
    /// </summary>
    public interface ICardAccessErrorsListener {

        /// <summary>
        /// Called to signal the card reader cardReaderName is connected to the remote host 
        /// but no smart card protocol is found to handle events.
        /// </summary>
        /// <param name="cardReaderName"></param>
        void NoProtocolSupported(string cardReaderName);

        /// <summary>
        /// Called to signal something wrong occurred while a card present 
        /// on card reader cardReaderName is read.
        /// </summary>
        /// <param name="cardReaderName"></param>
        void ErrorOnAccessingCard(string cardReaderName);
    }
}
