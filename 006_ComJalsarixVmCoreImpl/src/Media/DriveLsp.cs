/*
 * A Drive that also carries an LSP client and a native pointer, both set once in the constructor
 * and exposed read-only, while name and type go to the base Drive.
 */
using log4net;

namespace Com.Jalsarix.VmCore.Impl.Media
{
    internal class DriveLsp: Drive
    {
        public Impl.Lsp.LspClient Client { get; private set; }
        public System.IntPtr LspNativePtr { get; private set; }

        public DriveLsp(string driveName, VmCoreConstants.DriveType driveType, Impl.Lsp.LspClient client, System.IntPtr lspNativePtr, ILog logger)
            : base(driveName, driveType, logger)
        {
            Client = client;
            LspNativePtr= lspNativePtr;
        }
    }
}
