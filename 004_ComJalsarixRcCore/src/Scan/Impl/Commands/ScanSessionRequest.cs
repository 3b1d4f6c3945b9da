/*
 * Client command listing port ids. The handler holds it until authentication completes, then
 * writes it as SCAN_REQUEST.
 */
namespace Com.Jalsarix.RcCore.Scan.Impl.Commands
{
    using Com.Jalsarix.RcCore.Scan.Impl.Rsp;

    internal class ScanSessionRequest : SupportsVisitor<CommandVisitorV01_00>
    {
        public string[] PortIds {get; private set;}

        public ScanSessionRequest(string[] portIds)
        {
            PortIds = portIds;
        }

        public void Accept(CommandVisitorV01_00 visitor)
        {
            visitor.HandleScanSessionRequest(this);
        }
    }
}
