/*
 * Reads the list of KVM ports the server offers and builds a KvmPortList from it. After the
 * optional type byte and a pad byte comes a 16-bit port count. Each port then carries two
 * permission bytes, its numeric ID, two string lengths and the two strings.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbPortListMsgV01_28 : RfbPortListMsg
    {
        public override void Read( MonitoringDataInputStream sIn, bool skipType )
        {
            if( !skipType )
            {
                sIn.ReadByte(); //  type
            }

            sIn.ReadByte(); //  pad

            int numPorts = sIn.ReadUnsignedShort();
            PortList = new KvmPortList( numPorts );

            for( int n = 0; n < numPorts; ++n )
            {
                int kvmPermissions = (int)sIn.ReadByte();
                int vmPermissions = (int)sIn.ReadByte();
                KvmPort.KvmPermissions kvmPerm;
                // Permission bytes 2, 1 and 0 map to CONTROL, VIEW and DENY; any other value, such
                // as 3, also yields DENY.
                switch( kvmPermissions )
                {
                    case 2:
                    {
                        kvmPerm = KvmPort.KvmPermissions.CONTROL;
                        break;
                    }
                    case 1:
                    {
                        kvmPerm = KvmPort.KvmPermissions.VIEW;
                        break;
                    }
                    case 0:
                    default:
                    {
                        kvmPerm = KvmPort.KvmPermissions.DENY;
                        break;
                    }
                }

                KvmPort.VmPermissions vmPerm;
                // VM permissions follow the same rule: 2 is READWRITE, 1 is READONLY and anything
                // else is DENY.
                switch( vmPermissions )
                {
                    case 2:
                    {
                        vmPerm = KvmPort.VmPermissions.READWRITE;
                        break;
                    }
                    case 1:
                    {
                        vmPerm = KvmPort.VmPermissions.READONLY;
                        break;
                    }
                    case 0:
                    default:
                    {
                        vmPerm = KvmPort.VmPermissions.DENY;
                        break;
                    }
                }
                int portID = sIn.ReadUnsignedShort();
                // Both lengths are read before either string, so the name and the UI string sit
                // back to back after the three 16-bit fields.
                int length = sIn.ReadUnsignedShort();
                int uiLen = sIn.ReadUnsignedShort();
                string portName = sIn.ReadString( length );
                string uiStr = sIn.ReadString( uiLen );

                // The numeric ID is turned into its decimal string, so port 7 becomes "7".
                KvmPort port = new KvmPort( portID.ToString(), portName, uiStr, kvmPerm, vmPerm );
                PortList.Add( port );
            }
        }
    }
}
