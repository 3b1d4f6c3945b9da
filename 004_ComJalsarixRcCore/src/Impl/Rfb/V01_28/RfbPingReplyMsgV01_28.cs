/*
 * Reads and writes the 8-byte ping reply: a type byte, three pad bytes and the 32-bit Serial. Read
 * and Write use the same layout, so a reply written here, with rfbMsgClientPong as its type, has
 * the shape Read expects.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbPingReplyMsgV01_28 : RfbPingReplyMsg
    {
        public override void Read( MonitoringDataInputStream sIn, bool skipType )
        {
            if( !skipType )
            {
                sIn.ReadByte(); //  type
            }

            sIn.ReadByte();	//  pad
            sIn.ReadByte();	//  pad
            sIn.ReadByte();	//  pad

            Serial = sIn.ReadUnsignedInt();
        }
        public override void Write(MonitoringDataOutputStream sOut)
        {
            WriteByte( (byte ) RfbMessageType.rfbMsgClientPong);
            WriteByte( 0 );	//  pad
            WriteByte( 0 );	//  pad
            WriteByte( 0 );	//  pad
            WriteUnsignedInt(this.Serial);

            sOut.Write( this );
        }

    }
}
