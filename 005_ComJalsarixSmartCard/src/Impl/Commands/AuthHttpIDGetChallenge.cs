/*
 * Immutable command carrying only an HTTP session id, fixed at construction. Accept routes it to
 * the visitor's HandleHttpIDGetChallenge, beside the challenge-response command in the same
 * visitor.
 */
namespace Com.Jalsarix.SmartCard.Impl.Commands {
    internal class AuthHttpIDGetChallenge : SupportsVisitor<CommandVisitorV01_00> {

        private readonly string _httpSessionID;

        public AuthHttpIDGetChallenge(string httpSessionID) {
            this._httpSessionID = httpSessionID;
        }

        public string HttpSessionId {
            get {
                return _httpSessionID;
            }
        }

        public void Accept(CommandVisitorV01_00 visitor) {
            visitor.HandleHttpIDGetChallenge(this);
        }
    }
}
