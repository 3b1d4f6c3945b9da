/*
 * Reads the server's on-screen display state. It reads a blanking flag, a 16-bit timeout and a
 * length-prefixed message whose bytes are decoded with the shared Charset.
 */
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;
using JalsarixCommon = Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    class RfbOSDStateMsgV01_28 : RfbOSDStateMsg
    {
        public override void Read( JalsarixCommon.MonitoringDataInputStream sIn, bool skipType )
        {
            if( !skipType )
            {
                sIn.ReadByte();  //  type
            }

            Blanking = sIn.ReadBoolean();
            Timeout = sIn.ReadUnsignedShort();
            // The buffer is sized from the 16-bit length, so the text is at most 65535 bytes, and
            // ReadFully fills all of it.
            byte[] txt = new byte[sIn.ReadUnsignedShort()];
            sIn.ReadFully( txt );
            Message = JalsarixCommon.StringEncoding.StringFromEncoding( txt, Com.Jalsarix.Core.T.Charset );
        }
    }
}
