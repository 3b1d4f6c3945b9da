using System.Drawing;
using Com.Jalsarix.RcCore;

namespace Com.Jalsarix.KxGui
{
    /// <summary>
    /// The port for another monitor of the same target. It is always tied to its PrimaryPort, and
    /// its effective permissions come only from that primary.
    /// </summary>
    public class SecondaryPort : MultiMonitorKvmPort
    {
        private PrimaryPort _primaryPort;
        public PrimaryPort PrimaryPort { get { return _primaryPort; } private set { _primaryPort = value; } }

        // For a secondary port, KvmPermission and VmPermissions are derived from it's primary sibling.
        // Only way to initialize is in terms of permissions of both ports in selected topology of target.
        public override KvmPermissions KvmPermission
        {
            get { return PrimaryPort.KvmPermission; }
        }

        public override VmPermissions VmPermission
        {
            get { return PrimaryPort.VmPermission; }
        }

        public SecondaryPort(PrimaryPort primaryPort, string portNo, string uniquePortId, string portName, KvmPermissions kvmPermission, VmPermissions vmPermission, bool vmPortType, int monitorIndex, Point? monitorPosition)
            : base(portNo, uniquePortId, portName, kvmPermission, vmPermission, vmPortType, monitorIndex, monitorPosition)
        {
            PrimaryPort = primaryPort;
        }
    }
}
