/*
 * Immutable command holding a challenge byte array and an HTTP session id. Accept hands it to the
 * visitor's HandleHttpIDChallengeResponse, so each command type reaches its own handler without
 * type checks.
 */
namespace Com.Jalsarix.SmartCard.Impl.Commands {
    internal class AuthHttpIDChallResponse : SupportsVisitor<CommandVisitorV01_00> {

        private readonly byte[] _challenge;
        private readonly string _httpSessionId;

        public AuthHttpIDChallResponse(byte[] challenge, string httpSessionID) {
            this._challenge = challenge;
            this._httpSessionId = httpSessionID;
        }

        public string HttpSessionId {
            get {
                return _httpSessionId;
            }
        }

        /// <summary>
        /// Returns the stored array itself, not a copy, so a caller that modifies it changes this
        /// command's challenge.
        /// </summary>
        public byte[] Challenge {
            get {
                return _challenge;
            }
        }

        public void Accept(CommandVisitorV01_00 visitor) {
            visitor.HandleHttpIDChallengeResponse(this);
        }
    }
}
