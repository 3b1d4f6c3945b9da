/*
 * Reads the server's framebuffer size and pixel format. It reads an unsupported flag, the width
 * and height, the pixel format fields and three trailing pad bytes, which make 21 bytes after the
 * type.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbServerFBFormatMsgV01_28 : RfbServerFBFormatMsg
    {
        /// <summary>
        /// Scratch buffer reused on every read to consume the trailing padding; its contents are
        /// never used.
        /// </summary>
        byte[]	pad = new byte[3];

        public override void Read( MonitoringDataInputStream sIn, bool skipType )
        {
            if( !skipType )
            {
                sIn.ReadByte();  //  type
            }

            IsUnsupported = sIn.ReadBoolean();                //  unsopported
            FrameBufferWidth = sIn.ReadUnsignedShort();        //  fb_dim.width

            FrameBufferHeight = sIn.ReadUnsignedShort();        //  fb_dim.height
            BitsPerPixel = sIn.ReadByte();            //  bits_per_pixel
            Depth = sIn.ReadByte();                //  depth
            isBigEndian = sIn.ReadBoolean();                //  isBigEndian
            isTrueColour = sIn.ReadBoolean();            //  isTrueColour
            // Colour maxima are 16-bit values and shifts are 8-bit values. For example, a 5-6-5
            // layout gives maxima 31, 63 and 31 with shifts 11, 5 and 0.
            RedMax = sIn.ReadUnsignedShort();                //  red_max
            GreenMax = sIn.ReadUnsignedShort();                //  green_max
            BlueMax = sIn.ReadUnsignedShort();                //  blue_max
            RedShift = sIn.ReadByte();                //  red_shift
            GreenShift = sIn.ReadByte();                //  green_shift
            BlueShift = sIn.ReadByte();                //  blue_shift
            sIn.ReadFully( pad );                //  pad
        }
    }
}
