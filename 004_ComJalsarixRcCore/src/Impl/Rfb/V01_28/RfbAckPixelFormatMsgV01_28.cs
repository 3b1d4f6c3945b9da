/*
 * Reads the server's acknowledgement of a pixel format and turns it into a shared RfbPixelFormat.
 * After the optional sub-type byte the body is 3 padding bytes, bits per pixel, depth, two boolean
 * bytes, three 16-bit maxima, three shift bytes and 3 more padding bytes, 19 bytes in all.
 */
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbAckPixelFormatMsgV01_28 : RfbAckPixelFormatMsg
    {
        /// <summary>
        /// One 3-byte scratch buffer serves both padding runs; its contents are never inspected.
        /// </summary>
        byte[] pad = new byte[3];

        public override void Read(MonitoringDataInputStream sIn, bool skipType)
        {
            if (!skipType)
                sIn.ReadByte(); // subType

            sIn.ReadFully(pad);

            int bitsPerPixel = sIn.ReadByte();
            int depth = sIn.ReadByte();
            bool bigEndian = sIn.ReadBoolean();
            bool trueColour = sIn.ReadBoolean();
            int redMax = sIn.ReadUnsignedShort();
            int greenMax = sIn.ReadUnsignedShort();
            int blueMax = sIn.ReadUnsignedShort();
            int redShift = sIn.ReadByte();
            int greenShift = sIn.ReadByte();
            int blueShift = sIn.ReadByte();

            sIn.ReadFully(pad);

            // Goes through GetInstance, so an acknowledged format equal to a preset yields that
            // same preset object.
            this.PixelFormat = RfbPixelFormat.GetInstance(bitsPerPixel, depth, bigEndian, trueColour,
                redMax, greenMax, blueMax, redShift, greenShift, blueShift);
        }
    }
}
