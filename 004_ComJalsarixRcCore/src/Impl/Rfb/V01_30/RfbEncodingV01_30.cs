/*
 * Defines how protocol level 1.30 reads a framebuffer chunk rectangle header and which compression
 * and colour-depth choices the ICT encoding offers. The chunk header reader takes four unsigned
 * shorts for the rectangle, then a 32-bit encoding value. RfbEncodingV01_30 overrides three hooks
 * of its base class. AddIctEncodings fills the predefine, compression and colour-depth tables,
 * ConvertIctCompression rewrites the older level names in the compression field as JPEG qualities,
 * and GetIctEnc turns a compression and colour-depth pair into an encoding number. The tables and
 * GetIctEnc have to stay in step: each pair the tables allow has a case in GetIctEnc, and any
 * other pair makes it throw.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;
using Com.Jalsarix.RcCore.Impl.Rfb.V01_29;
using log4net;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.RcCore.Impl.Rfb.V01_28;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_30
{
    /// <summary>
    /// Chunk rectangle header for this protocol level; fields are read strictly in wire order, with
    /// no type byte in front.
    /// </summary>
    class RfbFramebufferUpdateChunkRectHeaderMsgV01_30 : RfbFramebufferUpdateChunkRectHeaderMsg
    {
        /// <summary>
        /// Reads x, y, width and height as unsigned 16-bit values and passes them to SetRect
        /// together, then reads the rectangle's encoding as an unsigned 32-bit value.
        /// </summary>
        public override void Read(IRfbFbUpdateDataStream sIn)
        {
            int x = sIn.ReadUnsignedShort();
            int y = sIn.ReadUnsignedShort();
            int w = sIn.ReadUnsignedShort();
            int h = sIn.ReadUnsignedShort();
            SetRect(x, y, w, h);
            // The encoding follows the four rectangle fields, so it must stay the last read;
            // moving it ahead would shift every field by four bytes.
            Encoding = sIn.ReadUnsignedInt();
        }
    }

    /// <summary>
    /// Offers the ICT encoding as sixteen JPEG quality steps on 24-bit colour, plus one
    /// LOW_BANDWIDTH_MODE that picks its sub-encoding from nine YCbCr and grey depths; everything
    /// else comes from the 1.28 encoding.
    /// </summary>
    internal class RfbEncodingV01_30 : RfbEncodingV01_28
    {
        public RfbEncodingV01_30(ILog logger, RcCoreImpl rcCoreImpl)
            : base(logger, rcCoreImpl)
        {
        }

        /// <summary>
        /// Replaces the three ICT tables with fresh lists, so nothing added by a base class
        /// survives the call. Each compression names the depths it allows and each depth names the
        /// compressions it allows, and both directions have to agree.
        /// </summary>
        protected override void AddIctEncodings()
        {
            // define predefined settings
            predefinesIct = new List<Predefine>();
            // Every named preset pairs a JPEG quality with 24-bit colour and passes false as the
            // last argument; none of them selects LOW_BANDWIDTH_MODE. Several presets share one
            // quality, e.g. VIDEO and UMTS both use JPEG_75.
            predefinesIct.Add(new Predefine(RcCoreConstants.Predefine.VIDEO, RcCoreConstants.Compression.JPEG_75, RcCoreConstants.ColorDepth.COLOR_24_BIT, false));
            predefinesIct.Add(new Predefine(RcCoreConstants.Predefine.LAN_HICOLOR, RcCoreConstants.Compression.JPEG_90, RcCoreConstants.ColorDepth.COLOR_24_BIT, false));
            predefinesIct.Add(new Predefine(RcCoreConstants.Predefine.LAN, RcCoreConstants.Compression.JPEG_90, RcCoreConstants.ColorDepth.COLOR_24_BIT, false));
            predefinesIct.Add(new Predefine(RcCoreConstants.Predefine.DSL, RcCoreConstants.Compression.JPEG_80, RcCoreConstants.ColorDepth.COLOR_24_BIT, false));
            predefinesIct.Add(new Predefine(RcCoreConstants.Predefine.UMTS, RcCoreConstants.Compression.JPEG_75, RcCoreConstants.ColorDepth.COLOR_24_BIT, false));
            predefinesIct.Add(new Predefine(RcCoreConstants.Predefine.ISDN, RcCoreConstants.Compression.JPEG_50, RcCoreConstants.ColorDepth.COLOR_24_BIT, false));
            predefinesIct.Add(new Predefine(RcCoreConstants.Predefine.MODEM, RcCoreConstants.Compression.JPEG_25, RcCoreConstants.ColorDepth.COLOR_24_BIT, false));
            predefinesIct.Add(new Predefine(RcCoreConstants.Predefine.MODEM_4BIT, RcCoreConstants.Compression.JPEG_25, RcCoreConstants.ColorDepth.COLOR_24_BIT, false));
            predefinesIct.Add(new Predefine(RcCoreConstants.Predefine.GPRS, RcCoreConstants.Compression.JPEG_18, RcCoreConstants.ColorDepth.COLOR_24_BIT, false));
            predefinesIct.Add(new Predefine(RcCoreConstants.Predefine.GSM, RcCoreConstants.Compression.JPEG_18, RcCoreConstants.ColorDepth.COLOR_24_BIT, false));

            // Single-entry depth list shared by all sixteen JPEG compressions: those compressions
            // only combine with COLOR_24_BIT.
            List<RcCoreConstants.ColorDepth> ictCompressionDepths_0_2 = new List<RcCoreConstants.ColorDepth>
            {
                RcCoreConstants.ColorDepth.COLOR_24_BIT
            };
            // The nine depths that only LOW_BANDWIDTH_MODE accepts; GetIctEnc has a case for each
            // of them.
            List<RcCoreConstants.ColorDepth> ictCompressionDepths_130 = new List<RcCoreConstants.ColorDepth>
            {
                RcCoreConstants.ColorDepth.SUB_YCBCR_444,
                RcCoreConstants.ColorDepth.SUB_YCBCR_433,
                RcCoreConstants.ColorDepth.SUB_YCBCR_344,
                RcCoreConstants.ColorDepth.SUB_YCBCR_333,
                RcCoreConstants.ColorDepth.SUB_YCBCR_244,
                RcCoreConstants.ColorDepth.SUB_YCBCR_233,
                RcCoreConstants.ColorDepth.GREY_4_BIT,
                RcCoreConstants.ColorDepth.GREY_3_BIT,
                RcCoreConstants.ColorDepth.GREY_2_BIT,
            };

            // define JPEG compressions
            compressionsIct = new List<Compression>();
            // All JPEG steps are listed from highest to lowest quality with base value 129 and 0
            // as the last argument; the per-quality sub-encoding is added later in GetIctEnc, not
            // here.
            compressionsIct.Add(new Compression(RcCoreConstants.Compression.JPEG_92_5, ictCompressionDepths_0_2, 129u, 0u));
            compressionsIct.Add(new Compression(RcCoreConstants.Compression.JPEG_90, ictCompressionDepths_0_2, 129u, 0u));
            compressionsIct.Add(new Compression(RcCoreConstants.Compression.JPEG_85, ictCompressionDepths_0_2, 129u, 0u));
            compressionsIct.Add(new Compression(RcCoreConstants.Compression.JPEG_80, ictCompressionDepths_0_2, 129u, 0u));
            compressionsIct.Add(new Compression(RcCoreConstants.Compression.JPEG_75, ictCompressionDepths_0_2, 129u, 0u));
            compressionsIct.Add(new Compression(RcCoreConstants.Compression.JPEG_70, ictCompressionDepths_0_2, 129u, 0u));
            compressionsIct.Add(new Compression(RcCoreConstants.Compression.JPEG_65, ictCompressionDepths_0_2, 129u, 0u));
            compressionsIct.Add(new Compression(RcCoreConstants.Compression.JPEG_60, ictCompressionDepths_0_2, 129u, 0u));
            compressionsIct.Add(new Compression(RcCoreConstants.Compression.JPEG_50, ictCompressionDepths_0_2, 129u, 0u));
            compressionsIct.Add(new Compression(RcCoreConstants.Compression.JPEG_42, ictCompressionDepths_0_2, 129u, 0u));
            compressionsIct.Add(new Compression(RcCoreConstants.Compression.JPEG_36, ictCompressionDepths_0_2, 129u, 0u));
            compressionsIct.Add(new Compression(RcCoreConstants.Compression.JPEG_31, ictCompressionDepths_0_2, 129u, 0u));
            compressionsIct.Add(new Compression(RcCoreConstants.Compression.JPEG_25, ictCompressionDepths_0_2, 129u, 0u));
            compressionsIct.Add(new Compression(RcCoreConstants.Compression.JPEG_18, ictCompressionDepths_0_2, 129u, 0u));
            compressionsIct.Add(new Compression(RcCoreConstants.Compression.JPEG_12_5, ictCompressionDepths_0_2, 129u, 0u));
            compressionsIct.Add(new Compression(RcCoreConstants.Compression.JPEG_9, ictCompressionDepths_0_2, 129u, 0u));

            // The only compression with base value 130, and the only one tied to the YCbCr and
            // grey depth list.
            compressionsIct.Add(new Compression(RcCoreConstants.Compression.LOW_BANDWIDTH_MODE, ictCompressionDepths_130, 130u, 0u));

            // Reverse mapping for COLOR_24_BIT: it accepts every JPEG step, in the same order as
            // the compression list above.
            List<RcCoreConstants.Compression> jpegDepths_0 = new List<RcCoreConstants.Compression>
            {
                RcCoreConstants.Compression.JPEG_92_5,
                RcCoreConstants.Compression.JPEG_90,
                RcCoreConstants.Compression.JPEG_85,
                RcCoreConstants.Compression.JPEG_80,
                RcCoreConstants.Compression.JPEG_75,
                RcCoreConstants.Compression.JPEG_70,
                RcCoreConstants.Compression.JPEG_65,
                RcCoreConstants.Compression.JPEG_60,
                RcCoreConstants.Compression.JPEG_50,
                RcCoreConstants.Compression.JPEG_42,
                RcCoreConstants.Compression.JPEG_36,
                RcCoreConstants.Compression.JPEG_31,
                RcCoreConstants.Compression.JPEG_25,
                RcCoreConstants.Compression.JPEG_18,
                RcCoreConstants.Compression.JPEG_12_5,
                RcCoreConstants.Compression.JPEG_9,
            };

            // Reverse mapping for the nine low-bandwidth depths: each of them accepts only
            // LOW_BANDWIDTH_MODE.
            List<RcCoreConstants.Compression> cdDepths = new List<RcCoreConstants.Compression>
            {
                RcCoreConstants.Compression.LOW_BANDWIDTH_MODE,
            };

            // Colour-depth table. Every entry uses zeros for the three numeric arguments and the
            // 16-bit pixel format, and differs only in the depth and its allowed compressions.
            colorDepthsIct = new List<ColorDepth>();
            colorDepthsIct.Add(new ColorDepth(RcCoreConstants.ColorDepth.COLOR_24_BIT, jpegDepths_0, 0, 0, 0, RfbPixelFormat.rfbPixelFormat16Bit));
            // Each YCbCr and grey depth points at the one-entry LOW_BANDWIDTH_MODE list, so
            // picking one of them also fixes the compression.
            colorDepthsIct.Add(new ColorDepth(RcCoreConstants.ColorDepth.SUB_YCBCR_444, cdDepths, 0, 0, 0, RfbPixelFormat.rfbPixelFormat16Bit));
            colorDepthsIct.Add(new ColorDepth(RcCoreConstants.ColorDepth.SUB_YCBCR_433, cdDepths, 0, 0, 0, RfbPixelFormat.rfbPixelFormat16Bit));
            colorDepthsIct.Add(new ColorDepth(RcCoreConstants.ColorDepth.SUB_YCBCR_344, cdDepths, 0, 0, 0, RfbPixelFormat.rfbPixelFormat16Bit));
            colorDepthsIct.Add(new ColorDepth(RcCoreConstants.ColorDepth.SUB_YCBCR_333, cdDepths, 0, 0, 0, RfbPixelFormat.rfbPixelFormat16Bit));
            colorDepthsIct.Add(new ColorDepth(RcCoreConstants.ColorDepth.SUB_YCBCR_244, cdDepths, 0, 0, 0, RfbPixelFormat.rfbPixelFormat16Bit));
            colorDepthsIct.Add(new ColorDepth(RcCoreConstants.ColorDepth.SUB_YCBCR_233, cdDepths, 0, 0, 0, RfbPixelFormat.rfbPixelFormat16Bit));
            colorDepthsIct.Add(new ColorDepth(RcCoreConstants.ColorDepth.GREY_4_BIT, cdDepths, 0, 0, 0, RfbPixelFormat.rfbPixelFormat16Bit));
            colorDepthsIct.Add(new ColorDepth(RcCoreConstants.ColorDepth.GREY_3_BIT, cdDepths, 0, 0, 0, RfbPixelFormat.rfbPixelFormat16Bit));
            colorDepthsIct.Add(new ColorDepth(RcCoreConstants.ColorDepth.GREY_2_BIT, cdDepths, 0, 0, 0, RfbPixelFormat.rfbPixelFormat16Bit));

        }

        /// <summary>
        /// Rewrites the inherited compression field in place, mapping the older level names onto
        /// JPEG qualities. Values already named JPEG_ are kept, and values with no case are left as
        /// they are (e.g. LOW_BANDWIDTH_MODE).
        /// </summary>
        protected override void ConvertIctCompression()
        {
            // The test is on the enum member's name, so a new JPEG_ member passes through without
            // a case here, and renaming a member changes which branch it takes.
            if (compression.ToString().StartsWith("JPEG_")) return;

            switch (compression)
            {
                // The least compressed setting maps to the top quality step, and the levels then
                // walk down the JPEG ladder, skipping some steps.
                case RcCoreConstants.Compression.UNCOMPRESSED:
                    compression = RcCoreConstants.Compression.JPEG_92_5;
                    break;
                case RcCoreConstants.Compression.LEVEL_1:
                    compression = RcCoreConstants.Compression.JPEG_90;
                    break;
                case RcCoreConstants.Compression.LEVEL_2:
                    compression = RcCoreConstants.Compression.JPEG_80;
                    break;
                // VIDEO_OPTIMIZED and LEVEL_3 share one target, so both end up as JPEG_75.
                case RcCoreConstants.Compression.VIDEO_OPTIMIZED:
                case RcCoreConstants.Compression.LEVEL_3:
                    compression = RcCoreConstants.Compression.JPEG_75;
                    break;
                case RcCoreConstants.Compression.LEVEL_4:
                    compression = RcCoreConstants.Compression.JPEG_50;
                    break;
                case RcCoreConstants.Compression.LEVEL_5:
                    compression = RcCoreConstants.Compression.JPEG_42;
                    break;
                case RcCoreConstants.Compression.LEVEL_6:
                    compression = RcCoreConstants.Compression.JPEG_36;
                    break;
                case RcCoreConstants.Compression.LEVEL_7:
                    compression = RcCoreConstants.Compression.JPEG_31;
                    break;
                case RcCoreConstants.Compression.LEVEL_8:
                    compression = RcCoreConstants.Compression.JPEG_25;
                    break;
                // LEVEL_9 stops at JPEG_18; JPEG_12_5 and JPEG_9 are never produced by this
                // conversion.
                case RcCoreConstants.Compression.LEVEL_9:
                    compression = RcCoreConstants.Compression.JPEG_18;
                    break;
            }
        }

        /// <summary>
        /// Builds the encoding number by ORing a base value with the result of
        /// rfbEncodingParamSubenc for a small index. For JPEG only the compression matters and
        /// colorDepth is ignored. For LOW_BANDWIDTH_MODE the depth chooses the index.
        /// </summary>
        protected override uint GetIctEnc(RcCoreConstants.Compression compression, RcCoreConstants.ColorDepth colorDepth)
        {
            switch (compression)
            {
                // The JPEG indices count down from 15 to 0 as quality falls. For example, JPEG_75
                // gives 129 | rfbEncodingParamSubenc(11), and JPEG_9 gives 129 |
                // rfbEncodingParamSubenc(0).
                case RcCoreConstants.Compression.JPEG_92_5:
                    return 129u | RfbConstants.rfbEncodingParamSubenc(15);
                case RcCoreConstants.Compression.JPEG_90:
                    return 129u | RfbConstants.rfbEncodingParamSubenc(14);
                case RcCoreConstants.Compression.JPEG_85:
                    return 129u | RfbConstants.rfbEncodingParamSubenc(13);
                case RcCoreConstants.Compression.JPEG_80:
                    return 129u | RfbConstants.rfbEncodingParamSubenc(12);
                case RcCoreConstants.Compression.JPEG_75:
                    return 129u | RfbConstants.rfbEncodingParamSubenc(11);
                case RcCoreConstants.Compression.JPEG_70:
                    return 129u | RfbConstants.rfbEncodingParamSubenc(10);
                case RcCoreConstants.Compression.JPEG_65:
                    return 129u | RfbConstants.rfbEncodingParamSubenc(9);
                case RcCoreConstants.Compression.JPEG_60:
                    return 129u | RfbConstants.rfbEncodingParamSubenc(8);
                case RcCoreConstants.Compression.JPEG_50:
                    return 129u | RfbConstants.rfbEncodingParamSubenc(7);
                case RcCoreConstants.Compression.JPEG_42:
                    return 129u | RfbConstants.rfbEncodingParamSubenc(6);
                case RcCoreConstants.Compression.JPEG_36:
                    return 129u | RfbConstants.rfbEncodingParamSubenc(5);
                case RcCoreConstants.Compression.JPEG_31:
                    return 129u | RfbConstants.rfbEncodingParamSubenc(4);
                case RcCoreConstants.Compression.JPEG_25:
                    return 129u | RfbConstants.rfbEncodingParamSubenc(3);
                case RcCoreConstants.Compression.JPEG_18:
                    return 129u | RfbConstants.rfbEncodingParamSubenc(2);
                case RcCoreConstants.Compression.JPEG_12_5:
                    return 129u | RfbConstants.rfbEncodingParamSubenc(1);
                case RcCoreConstants.Compression.JPEG_9:
                    return 129u | RfbConstants.rfbEncodingParamSubenc(0);
                case RcCoreConstants.Compression.LOW_BANDWIDTH_MODE:
                    // Only the nine low-bandwidth depths have cases; COLOR_24_BIT or any other
                    // depth falls through to the break and the exception.
                    switch (colorDepth)
                    {
                        // The YCbCr depths take indices 7 down to 2, in the same order as the
                        // depth list above.
                        case RcCoreConstants.ColorDepth.SUB_YCBCR_444:
                            return 130u | RfbConstants.rfbEncodingParamSubenc(7);

                        case RcCoreConstants.ColorDepth.SUB_YCBCR_433:
                            return 130u | RfbConstants.rfbEncodingParamSubenc(6);

                        case RcCoreConstants.ColorDepth.SUB_YCBCR_344:
                            return 130u | RfbConstants.rfbEncodingParamSubenc(5);

                        case RcCoreConstants.ColorDepth.SUB_YCBCR_333:
                            return 130u | RfbConstants.rfbEncodingParamSubenc(4);

                        case RcCoreConstants.ColorDepth.SUB_YCBCR_244:
                            return 130u | RfbConstants.rfbEncodingParamSubenc(3);

                        case RcCoreConstants.ColorDepth.SUB_YCBCR_233:
                            return 130u | RfbConstants.rfbEncodingParamSubenc(2);

                        // The grey depths take the even indices 14, 12 and 10, above the YCbCr
                        // range, so the two groups never share an index.
                        case RcCoreConstants.ColorDepth.GREY_4_BIT:
                            return 130u | RfbConstants.rfbEncodingParamSubenc(14);

                        case RcCoreConstants.ColorDepth.GREY_3_BIT:
                            return 130u | RfbConstants.rfbEncodingParamSubenc(12);

                        case RcCoreConstants.ColorDepth.GREY_2_BIT:
                            return 130u | RfbConstants.rfbEncodingParamSubenc(10);
                    }
                    // Reached only for LOW_BANDWIDTH_MODE with an unlisted depth; leaving the
                    // outer switch ends in the throw below.
                    break;
            }
            // Any compression without a case also ends here, e.g. UNCOMPRESSED when
            // ConvertIctCompression has not rewritten it first.
            throw new ArgumentException();
        }
    }
}
