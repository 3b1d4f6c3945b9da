/*
 * Sends the pixel format the client wants, falling back to the 16-bit format when none is set. It
 * holds a type byte and three pad bytes, then 16 bytes of format fields that end in three more pad
 * bytes, 20 bytes in all.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbSetPixelFormatMsgV01_28 : RfbSetPixelFormatMsg
    {
        /// <summary>
        /// Shared padding written twice per message, once after the type and once after the shifts.
        /// The fields between the two pads follow the order RfbServerFBFormatMsgV01_28 reads.
        /// </summary>
        byte[]	pad = new byte[3];

        public override void Write( MonitoringDataOutputStream sOut )
        {
            if( this.PixelFormat == null )
            {
                this.PixelFormat = RfbPixelFormat.rfbPixelFormat16Bit;
            }

            WriteByte( (byte)RfbMessageType.rfbMsgSetPixelFormat ); //  type
            Write( pad ); //  pad

            WriteByte( (byte)  PixelFormat.BitsPerPixel );
            WriteByte( (byte)  PixelFormat.Depth );
            WriteBoolean( PixelFormat.isBigEndian);
            WriteBoolean( PixelFormat.isTrueColour);
            WriteUnsignedShort( (ushort) PixelFormat.RedMax );
            WriteUnsignedShort( (ushort) PixelFormat.GreenMax);
            WriteUnsignedShort( (ushort) PixelFormat.BlueMax );
            WriteByte( (byte)  PixelFormat.RedShift );
            WriteByte( (byte)  PixelFormat.GreenShift );
            WriteByte( (byte)  PixelFormat.BlueShift );
            Write( pad );

            sOut.Write( this );
        }
    }
}
