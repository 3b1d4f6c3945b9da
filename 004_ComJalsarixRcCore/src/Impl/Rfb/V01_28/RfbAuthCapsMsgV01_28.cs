/*
 * Reads the authentication capabilities message: an optional sub-type byte, then one byte stored
 * as the Capabilities mask.
 */
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

using Com.Jalsarix.Core.Impl;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbAuthCapsMsgV01_28 : RfbAuthCapsMsg
    {
        public override void Read(MonitoringDataInputStream sIn, bool skipType)
        {
            if (!skipType)
                sIn.ReadByte();
            this.Capabilities = sIn.ReadByte();
        }
    }
}
