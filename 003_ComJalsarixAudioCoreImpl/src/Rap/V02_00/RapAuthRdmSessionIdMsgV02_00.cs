/*
 * Writes type 6, a one-byte length, then the ANSI session ID with a terminating zero byte that
 * counts toward the length. For example, "abcd" is sent with length 5 followed by 5 bytes.
 */
using Com.Jalsarix.AudioCore.Impl.Rap.Pdu;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.AudioCore.Impl.Rap.V02_00
{
    class RapAuthRdmSessionIdMsgV02_00 : RapAuthRdmSessionIdMsg
    {
        public override void Write(MonitoringDataOutputStream sOut)
        {
            // add \0, so that length includes the trailing \0
            byte[] sessionId = StringEncoding.StringToAnsi(RdmSessionId + "\x0");

            WriteByte(6);
            WriteByte((byte)sessionId.Length);
            Write(sessionId);

            sOut.Write(this);
        }
    }
}
