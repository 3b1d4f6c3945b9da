/*
 * Client command holding only an HTTP session id. The handler writes it as an AUTH_REQUEST, then
 * reads the server's challenge and answers it.
 */
namespace Com.Jalsarix.RcCore.Scan.Impl.Commands
{
    using Com.Jalsarix.RcCore.Scan.Impl.Rsp;

    internal class AuthHttpIDGetChallenge : SupportsVisitor<CommandVisitorV01_00>
    {
        public string HttpSessionId { get; private set; }

        public AuthHttpIDGetChallenge(string httpSessionId)
        {
            HttpSessionId = httpSessionId;
        }

        public void Accept(CommandVisitorV01_00 visitor)
        {
            visitor.HandleHttpIDGetChallenge(this);
        }
    }
}
