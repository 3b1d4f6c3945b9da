/*
 * Serialises a challenge response as the sub-type, one length byte and the ANSI bytes of Response,
 * with null sent as an empty string; for example "abc" goes out as the sub-type, then 3, then
 * three bytes.
 */
using System;

using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbChallengeResponseMsgV01_28 : RfbChallengeResponseMsg
    {
        public override void Write(MonitoringDataOutputStream sOut)
        {
            Byte[] temp = StringEncoding.StringToAnsi(this.Response ?? "");

            WriteByte((byte)RcRfbConstants.RfbSubType.CHALLENGE_RESPONSE);
            WriteByte((byte)temp.Length);
            Write(temp);

            sOut.Write(this);
        }
    }
}
