/*
 * Writes "RAP RESP=" followed by the response text in a fixed 73-byte block whose unused tail
 * stays zero. A response longer than 64 ANSI bytes makes Array.Copy throw.
 */
using System;

using Com.Jalsarix.AudioCore.Impl.Rap.Pdu;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.AudioCore.Impl.Rap.V02_00
{
    class RapAuthResponseMsgV02_00 : RapAuthResponseMsg
    {
        public override void Write(MonitoringDataOutputStream sOut)
        {
            // RAP RESP=XXX, where XXX is zero-padded to 64 bytes
            int responseLen = "RAP RESP=".Length;
            byte[] temp = StringEncoding.StringToAnsi("RAP RESP=" + Response);
            byte[] resp = new byte[responseLen + 64];
            Array.Clear(resp, 0, resp.Length);
            Array.Copy(temp, resp, temp.Length);

            Write(resp);

            sOut.Write(this);
        }
    }
}
