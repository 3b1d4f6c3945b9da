/*
 * Quit command whose Reason comes from the field initializer, since no constructor sets it. Every
 * instance therefore reports the same code to HandleQuitMessageFromClient.
 */
using Com.Jalsarix.SmartCard.Impl.Crp.V01_00;

namespace Com.Jalsarix.SmartCard.Impl.Commands {
    internal class QuitMessageFromClient : SupportsVisitor<CommandVisitorV01_00> {

        private readonly int _reason = 0x72020003;

        public int Reason {
            get {
                return _reason;
            }
        }

        public void Accept(CommandVisitorV01_00 visitor) {
            visitor.HandleQuitMessageFromClient(this);
        }
    }
}
