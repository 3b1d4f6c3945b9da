/*
 * Client command carrying a challenge byte array and an HTTP session id. It is built after the
 * challenge is read, and the handler writes it as another AUTH_REQUEST.
 */
namespace Com.Jalsarix.RcCore.Scan.Impl.Commands
{
    using Com.Jalsarix.RcCore.Scan.Impl.Rsp;

    internal class AuthHttpIDChallResponse : SupportsVisitor<CommandVisitorV01_00>
    {
        public byte[] Challenge { get; private set; }

        public string HttpSessionId { get; private set; }

        public AuthHttpIDChallResponse(byte[] challenge, string httpSessionId)
        {
            Challenge = challenge;
            HttpSessionId = httpSessionId;
        }

        public void Accept(CommandVisitorV01_00 visitor)
        {
            visitor.HandleHttpIDChallengeResponse(this);
        }
    }
}
