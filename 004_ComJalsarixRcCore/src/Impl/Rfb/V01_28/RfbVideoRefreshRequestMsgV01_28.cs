/*
 * Sends the request for a new video mode; the message is only its type byte and carries no fields.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbVideoRefreshRequestMsgV01_28 : RfbVideoRefreshRequestMsg
    {
        public override void Write( MonitoringDataOutputStream sOut )
        {
            WriteByte( (byte)RfbMessageType.rfbMsgRequestNewVideoMode );
            sOut.Write( this );
        }
    }
}
