using System;
using System.Drawing;
using Com.Jalsarix.RcCore;

namespace Com.Jalsarix.KxGui
{
    // Represesnts a single monitor from a server managed device GUI perspective.
    public abstract class MultiMonitorKvmPort : KvmPort
    {
        public int MonitorIndex { get; private set; }
        // Monitor Position in the Target Server's Coordinate system
        // Can be null in case of non multi monitor math targets
        public Point? MonitorPosition { get; private set; }

        /// <summary>
        /// Always reads the base value, which a subclass override of KvmPermission cannot change.
        /// </summary>
        public KvmPermissions PortKvmPermission
        {
            get { return base.KvmPermission; }
        }

        public VmPermissions PortVmPermission
        {
            get { return base.VmPermission; }
        }

        protected MultiMonitorKvmPort(string portNo, string uniquePortId, string portName, KvmPermissions kvmPermission, VmPermissions vmPermission, Boolean vmPortType, int monitorIndex, Point? monitorPosition)
            : base(portNo, uniquePortId, portName, kvmPermission, vmPermission, vmPortType)
        {
            MonitorIndex = monitorIndex;
            MonitorPosition = monitorPosition;
        }
    }
}
