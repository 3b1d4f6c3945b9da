/*
 * Empty client command that the handler writes as a PONG message after a PING.
 */
namespace Com.Jalsarix.RcCore.Scan.Impl.Commands
{
    using Com.Jalsarix.RcCore.Scan.Impl.Rsp;
    

    internal class PongResponse : SupportsVisitor<CommandVisitorV01_00>
    {
        public void Accept(CommandVisitorV01_00 visitor)
        {
            visitor.HandlePongResponse(this);
        }
    }
}
