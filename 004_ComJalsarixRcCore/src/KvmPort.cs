namespace Com.Jalsarix.RcCore
{
    /// <summary>
    /// A port of the device with the user's permissions on it. UniquePortId is what a switch sends
    /// to the device; PortNo is the port's number in the device's list, where it has one.
    /// </summary>
    public class KvmPort
    {
        /// <summary>Wire values of RfbConstants.rfbPortPermissionKvm*.</summary>
        public enum KvmPermissions { DENY = 0, VIEW = 1, CONTROL = 2 }

        /// <summary>Wire values of RfbConstants.rfbPortPermissionVm*.</summary>
        public enum VmPermissions { DENY = 0, READONLY = 1, READWRITE = 2 }

        /// <summary>Wire values of RfbConstants.rfbPortPermissionPower*.</summary>
        public enum PowerPermissions { DENY = 0, ACCESS = 1 }

        public string PortNo { get; private set; }
        public string UniquePortId { get; private set; }
        public string PortName { get; private set; }
        public string Manufacturer { get; private set; }
        public string Model { get; private set; }
        public string LastIp { get; private set; }
        public string CimType { get; set; }
        public bool VmPortType { get; set; }
        public PowerPermissions PowerPermission { get; private set; }
        private readonly KvmPermissions kvmPermission;
        private readonly VmPermissions vmPermission;

        public virtual KvmPermissions KvmPermission { get { return kvmPermission; } }
        public virtual VmPermissions VmPermission { get { return vmPermission; } }

        public KvmPort(KvmPort port)
        {
            PortNo = port.PortNo;
            UniquePortId = port.UniquePortId;
            PortName = port.PortName;
            Manufacturer = port.Manufacturer;
            Model = port.Model;
            LastIp = port.LastIp;
            CimType = port.CimType;
            VmPortType = port.VmPortType;
            PowerPermission = port.PowerPermission;
            kvmPermission = port.KvmPermission;
            vmPermission = port.VmPermission;
        }

        /// <summary>A port of the device's port list: number, name and unique id.</summary>
        public KvmPort(string portNo, string portName, string uniquePortId, KvmPermissions kvmPermission, VmPermissions vmPermission)
            : this(portNo, uniquePortId, portName, kvmPermission, vmPermission, false)
        {
        }

        /// <summary>A port of the extended port list, which names the port only.</summary>
        public KvmPort(string portName, string manufacturer, string model, string lastIp,
                       KvmPermissions kvmPermission, VmPermissions vmPermission, PowerPermissions powerPermission)
            : this(null, portName, portName, kvmPermission, vmPermission, false)
        {
            Manufacturer = manufacturer;
            Model = model;
            LastIp = lastIp;
            PowerPermission = powerPermission;
        }

        public KvmPort(string portNo, string uniquePortId, string portName, KvmPermissions kvmPermission, VmPermissions vmPermission, bool vmPortType)
        {
            PortNo = portNo;
            UniquePortId = uniquePortId;
            PortName = portName;
            this.kvmPermission = kvmPermission;
            this.vmPermission = vmPermission;
            VmPortType = vmPortType;
        }

        public override bool Equals(object obj)
        {
            KvmPort p = obj as KvmPort;
            return p != null && p.UniquePortId == UniquePortId && p.PortNo == PortNo;
        }

        /// <summary>True when the port has this unique port id.</summary>
        public bool Equals(string portId)
        {
            return UniquePortId == portId;
        }

        public override int GetHashCode()
        {
            return (UniquePortId ?? "").GetHashCode() ^ (PortNo ?? "").GetHashCode();
        }

        public override string ToString()
        {
            return "Port " + PortNo + " \"" + PortName + "\" (" + UniquePortId + ") kvm " + KvmPermission + " vm " + VmPermission;
        }
    }
}
