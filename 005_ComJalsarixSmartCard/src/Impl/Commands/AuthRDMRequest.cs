/*
 * Immutable command carrying one RDM id string, set once in the constructor. Accept dispatches it
 * to the visitor's HandleAuthRDMRequest.
 */
namespace Com.Jalsarix.SmartCard.Impl.Commands {
    internal class AuthRDMRequest : SupportsVisitor<CommandVisitorV01_00> {

        private readonly string _rdmId;

        public AuthRDMRequest(string rdmID) {
            this._rdmId = rdmID;
        }

        public string RdmId {
            get {
                return _rdmId;
            }
        }

        public void Accept(CommandVisitorV01_00 visitor) {
            visitor.HandleAuthRDMRequest(this);
        }
    }
}
