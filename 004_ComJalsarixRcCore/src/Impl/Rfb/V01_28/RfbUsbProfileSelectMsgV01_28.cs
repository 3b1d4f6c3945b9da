/*
 * Sends a 4-byte request to select a USB profile: a type byte, a pad byte and the profile ID as a
 * 16-bit value.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbUsbProfileSelectMsgV01_28 : RfbUsbProfileSelectMsg
    {
        public override void Write(MonitoringDataOutputStream sOut)
        {
            WriteByte        ( ( byte )RfbMessageType.rfbMsgUsbProfileSelect ); // type
            WriteByte        ( 0 );	
            WriteUnsignedShort( (ushort)ProfileId );
            sOut.Write( this );
        }
    }
}
