namespace Com.Jalsarix.SmartCard.Impl {
    /// <summary>
    /// A simple state machiene that takes care of absorbing the spurious events. There is state for card (if card not present) or otherwise assumed to be present.
    /// </summary>
    class CardAndReaderEventsStateMachine {
        
        private SmartCardReaderStatus cardReaderState = SmartCardReaderStatus.UNKNOWN; //both card and reader are in this state
        private readonly CardEventsStateMachine cardState = new CardEventsStateMachine(); //helper state regarding the card

        public bool SetCardReaderStatus(SmartCardReaderStatus newStatus) {
            if (SmartCardReaderStatus.PRESENT.Equals(newStatus)) {
                // A second PRESENT is ignored; after ABSENT the reader can never become PRESENT
                // again in this instance.
                if (cardReaderState.Equals(SmartCardReaderStatus.UNKNOWN)) { //same status event...skip
                    cardReaderState = newStatus;
                    return true;
                }
            } else if( SmartCardReaderStatus.ABSENT.Equals(newStatus) ) {
                if (cardReaderState.Equals(SmartCardReaderStatus.PRESENT)) { //same status event...skip
                    cardReaderState = newStatus;
                    return true;
                } 
            }
            return false;
        }

        public bool SetCardStatus(SmartCardReaderStatus newStatus) {
            // While the reader is not PRESENT, card events are dropped and the card state is left
            // unchanged.
            return cardReaderState.Equals(SmartCardReaderStatus.PRESENT) && cardState.SetCardStatus(newStatus);
        }

        public SmartCardReaderStatus GetCardReaderState() {
            return cardReaderState;
        }

        public SmartCardReaderStatus GetCardState() {
            return cardState.GetCardState();
        }
    }
}
