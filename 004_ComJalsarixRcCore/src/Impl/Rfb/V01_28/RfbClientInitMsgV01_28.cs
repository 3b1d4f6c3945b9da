/*
 * Writes client init as the bytes 7 and 0 followed by a 16-bit flag word. Bit value 2 is set only
 * when the session properties contain the scan reference ID key, so the flag word is 2 in that
 * case and 0 otherwise.
 */
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

using Com.Jalsarix.Core.Impl;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbClientInitMsgV01_28 : RfbClientInitMsg
    {
        public override void Write(MonitoringDataOutputStream sOut)
        {
            ushort flag = 0;
            if (ClientSessionInitProps != null && ClientSessionInitProps.ContainsKey(RcCoreConstants.ClientSessionInitProperties.SCAN_REFEENCE_ID))
                flag = (ushort)(flag | 2);

            WriteByte((byte)7);
            WriteByte((byte)0);
            WriteUnsignedShort(flag);
            
            sOut.Write(this);
        }
    }
}
