/*
 * Client command carrying only a session id string. Visiting it makes the handler write an
 * AUTH_REQUEST, under the same state checks as other authentication commands.
 */
namespace Com.Jalsarix.RcCore.Scan.Impl.Commands
{
    using Com.Jalsarix.RcCore.Scan.Impl.Rsp;

    internal class AuthRDMRequest : SupportsVisitor<CommandVisitorV01_00>
    {
        public string RdmSessionId { get; private set; }

        public AuthRDMRequest(string rdmSessionId)
        {
            RdmSessionId = rdmSessionId;
        }

        public void Accept(CommandVisitorV01_00 visitor)
        {
            visitor.HandleAuthRDMRequest(this);
        }
    }
}
