/*
 * Represents the first monitor of a multi-monitor target and owns its secondary monitors. Each
 * port keeps its own permissions, and the effective permissions come from combining the values of
 * all ports.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Com.Jalsarix.RcCore;

namespace Com.Jalsarix.KxGui
{
    public class PrimaryPort : MultiMonitorKvmPort
    {
        private List<SecondaryPort> _secondaryPorts;
        public List<SecondaryPort> SecondaryPorts { get { return _secondaryPorts; } private set { _secondaryPorts = value; } }

        /// <summary>
        /// Builds a new list on each call, with this port first and then the secondaries in the
        /// order they were added.
        /// </summary>
        public List<MultiMonitorKvmPort> AllPorts {
            get {
                var enumerables = new List<MultiMonitorKvmPort>(SecondaryPorts.Count + 1) { this };
                enumerables.AddRange(SecondaryPorts.Cast<MultiMonitorKvmPort>());
                return enumerables;
            }
        }

        public override KvmPermissions KvmPermission
        {
            get {
                // PortKvmPermission reads KvmPort's own value, so this combines per-port values
                // without calling back into the override.
                return ConnectUtils.GetMostRestrictiveKvmPermission(AllPorts.Select(port => port.PortKvmPermission).ToList());
            }
        }

        public override VmPermissions VmPermission
        {
            get {
                return ConnectUtils.GetMostRestrictiveVmPermission(AllPorts.Select(port => port.PortVmPermission).ToList());
            }
        }

        public PrimaryPort(string portNo, string uniquePortId, string portName, KvmPermissions kvmPermission, VmPermissions vmPermission, bool vmPortType, int monitorIndex, Point? monitorPosition)
            : base(portNo, uniquePortId, portName, kvmPermission, vmPermission, vmPortType, monitorIndex, monitorPosition)
        {
            SecondaryPorts = new List<SecondaryPort>();
        }

    }
}
