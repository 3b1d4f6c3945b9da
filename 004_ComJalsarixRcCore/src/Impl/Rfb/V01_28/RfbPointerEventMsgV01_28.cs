using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbPointerEventMsgV01_28 : RfbPointerEventMsg
    {
        public override void Write( MonitoringDataOutputStream sOut )
        {
            //
            // make sure the pointer position is not negative. Negative pointer position
            // will cause problems on the other side. This logic only applies to absolute pointer event message.
            //
            if ( Relative == false )
            {
                if (x < 0)
                    x = 0;
                if (y < 0)
                    y = 0;
            }

            // The message type sets how the coordinates are read, absolute or relative; relative
            // moves may be negative.
            WriteByte( (byte)( ( Relative )? RfbMessageType.rfbMsgRLVPointerEvent: RfbMessageType.rfbMsgPointerEvent )); // type
            WriteByte( (byte)mask );

            // Coordinates go out as signed 16-bit values, so anything outside -32768..32767 wraps.
            WriteShort( (short)x );
            WriteShort( (short)y );
            WriteShort( (short)z );

            sOut.Write( this );
        }
    }
}
