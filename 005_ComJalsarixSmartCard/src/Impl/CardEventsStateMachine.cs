namespace Com.Jalsarix.SmartCard.Impl {
    /// <summary>
    /// Absorbs repeated card events: a card is inserted only when it is not present, and removed
    /// only when it is present; a removal before any insertion is dropped.
    /// </summary>
    class CardEventsStateMachine {
        private SmartCardReaderStatus cardState = SmartCardReaderStatus.UNKNOWN;

        /// <returns>true when the status changed the state</returns>
        public bool SetCardStatus(SmartCardReaderStatus newStatus) {
            lock (this) {
                if (SmartCardReaderStatus.PRESENT.Equals(newStatus) && !cardState.Equals(SmartCardReaderStatus.PRESENT)
                    || SmartCardReaderStatus.ABSENT.Equals(newStatus) && cardState.Equals(SmartCardReaderStatus.PRESENT)) {
                    cardState = newStatus;
                    return true;
                }
                return false;
            }
        }

        public SmartCardReaderStatus GetCardState() {
            lock (this) {
                return cardState;
            }
        }
    }
}
