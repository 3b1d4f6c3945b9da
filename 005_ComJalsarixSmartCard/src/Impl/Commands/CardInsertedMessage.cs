/*
 * Command describing an inserted card by a protocol string and the card's ATR bytes. Accept passes
 * it to HandleCardInsertedMessage. AtrBytes returns the stored array itself, not a copy, so
 * changes made by callers show through.
 */
using Com.Jalsarix.SmartCard.Impl.Crp.V01_00;

namespace Com.Jalsarix.SmartCard.Impl.Commands {
    internal class CardInsertedMessage : SupportsVisitor<CommandVisitorV01_00> {

        private readonly string _proto;
        private readonly byte[] _atrBytes;

        public CardInsertedMessage(string proto, byte[] atrBytes) {
            this._proto = proto;
            this._atrBytes = atrBytes;
        }

        public byte[] AtrBytes {
            get {
                return _atrBytes;
            }
        }

        public string Proto {
            get {
                return _proto;
            }
        }

        public void Accept(CommandVisitorV01_00 visitor) {
            visitor.HandleCardInsertedMessage(this);
        }
    }
}
