/*
 * Reads the server initialization message: the optional type byte, three pad bytes and the 32-bit
 * ServerId.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbServerInitMsgV01_28 : RfbServerInitMsg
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
    		ServerId = sIn.ReadUnsignedInt();
        }
    }
}
