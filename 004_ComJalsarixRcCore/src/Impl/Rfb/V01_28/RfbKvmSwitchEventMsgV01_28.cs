/*
 * Sends the KVM switch event that selects a port. It holds a type byte and a pad byte, then the
 * port ID as a length-prefixed ANSI string.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbKvmSwitchEventMsgV01_28 : RfbKvmSwitchEventMsg
    {
        public override void Write( MonitoringDataOutputStream sOut )
        {
            WriteByte( (byte)RfbMessageType.rfbMsgKvmSwitch );
            WriteByte( (byte)0 ); // pad
            // A null PortId is sent as a zero length with no bytes after it, so the message is
            // then four bytes long.
            if( PortId != null )
            {
               byte[] tempByte = StringEncoding.StringToAnsi( PortId );
               WriteUnsignedShort( (ushort)tempByte.Length );
               Write( tempByte );
            }
            else
            {
               WriteShort( (short)0 ); // length
            }
            sOut.Write( this );
        }
    }
}
