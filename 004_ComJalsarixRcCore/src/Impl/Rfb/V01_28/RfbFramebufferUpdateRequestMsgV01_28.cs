/*
 * Builds the 10-byte framebuffer update request and hands the finished message to the output
 * stream. It holds a type byte and the incremental flag, then x, y, width and height as 16-bit
 * values.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbFramebufferUpdateRequestMsgV01_28 : RfbFramebufferUpdateRequestMsg
    {
        public override void Write( MonitoringDataOutputStream sOut )
        {
            WriteByte( (byte)RfbMessageType.rfbMsgGetFrameBufferUpdate ); // type
            WriteBoolean( Incremental );            
            WriteUnsignedShort( (ushort) rect.X );
            WriteUnsignedShort( (ushort) rect.Y );
            WriteUnsignedShort( (ushort) rect.Width );
            WriteUnsignedShort( (ushort) rect.Height );

            sOut.Write( this );

        }
    }
}
