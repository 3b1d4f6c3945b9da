/*
 * Reads the keyboard layout the server announces. After the optional type byte and a pad byte
 * comes a 16-bit length, and a string of that length is read into Layout.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbKeyboardLayoutMsgV01_28 : RfbKeyboardLayoutMsg
    {
        public override void Read( MonitoringDataInputStream sIn, bool skipType )
        {
            if( !skipType )
            {
                sIn.ReadByte(); //  type
            }

            sIn.ReadByte(); //  pad
            int strLen = sIn.ReadUnsignedShort();
            Layout = sIn.ReadString( strLen );
        }
   }
}
