/*
 * Carries a UTF-8 text message in both directions as a type byte and a pad byte followed by the
 * text in the stream's UTF format. Reading fills Text. Writing sends Text, or an empty string when
 * Text is null.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbUtf8StringMsgV01_28 : RfbUtf8StringMsg
    {
        public override void Read( MonitoringDataInputStream sIn, bool skipType )
        {
            if( !skipType )
            {
                sIn.ReadByte(); //  type
            }

            sIn.ReadByte(); // pad
            Text = sIn.ReadUTF();
        }
        public override void Write(MonitoringDataOutputStream sOut)
        {
            const byte pad = 0;
            WriteByte( (byte)RfbMessageType.rfbMsgUtf8String );  //  type
            WriteByte( pad );                                    //  pad
            WriteUTF( this.Text ?? "" );
            sOut.Write( this );
        }
    }
}
