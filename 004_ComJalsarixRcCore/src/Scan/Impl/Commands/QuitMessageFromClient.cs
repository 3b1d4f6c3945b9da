/*
 * Client command that ends the session. The handler writes it as QUIT_REQ and, on success, reports
 * a disconnect to the listeners.
 */
namespace Com.Jalsarix.RcCore.Scan.Impl.Commands
{
    using Com.Jalsarix.RcCore.Scan.Impl.Rsp;

    internal class QuitMessageFromClient : SupportsVisitor<CommandVisitorV01_00>
    {
        public int Reason { get; private set; }

        public QuitMessageFromClient()
        {
            Reason = -1576927229;
        }

        public void Accept(CommandVisitorV01_00 visitor)
        {
            visitor.HandleQuitMessageFromClient(this);
        }
    }
}
