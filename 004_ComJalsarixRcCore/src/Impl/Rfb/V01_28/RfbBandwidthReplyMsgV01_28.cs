/*
 * Serialises the bandwidth reply as the type byte 151 followed by Stage in one byte, then writes
 * the assembled message to sOut.
 */
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;
using Com.Jalsarix.Core.Impl;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbBandwidthReplyMsgV01_28 : RfbBandwidthReplyMsg
    {
        public override void Write(MonitoringDataOutputStream sOut)
        {
            WriteByte((byte)151);
            WriteByte((byte)this.Stage);
            sOut.Write(this);
        }
    }
}
