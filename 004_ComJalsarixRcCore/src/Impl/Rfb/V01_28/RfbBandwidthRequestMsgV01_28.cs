/*
 * Consumes a bandwidth request without keeping it: the stage byte and the body with its 16-bit
 * length prefix are read and discarded, which leaves the stream at the start of the next message.
 */
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

using Com.Jalsarix.Core.Impl;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbBandwidthRequestMsgV01_28 : RfbBandwidthRequestMsg
    {
        public override void Read(MonitoringDataInputStream sIn, bool skipType)
        {
            if (!skipType)
                sIn.ReadByte();
            sIn.ReadByte(); // stage
            int length = (int)sIn.ReadUnsignedShort();
            byte[] req = new byte[length];
            sIn.ReadFully(req);
        }
    }
}
