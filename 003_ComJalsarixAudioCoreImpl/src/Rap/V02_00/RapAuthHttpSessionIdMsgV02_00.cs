/*
 * Writes the HTTP session ID message as the single type byte 5, buffered in the message itself and
 * then written to sOut.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.AudioCore.Impl.Rap.Pdu;

namespace Com.Jalsarix.AudioCore.Impl.Rap.V02_00
{
    class RapAuthHttpSessionIdMsgV02_00 : RapAuthHttpSessionIdMsg
    {
        public override void Write(MonitoringDataOutputStream sOut)
        {
            base.WriteByte(5);
            sOut.Write(this);
        }
    }
}
