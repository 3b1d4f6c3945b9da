/*
 * Describes, for protocol level 1.32, which image encodings the session can offer, and turns a
 * chosen combination into a wire encoding number. AddIct4kEncodings fills three inherited tables:
 * named presets, each compression with the color depths it allows, and each color depth with the
 * compressions it allows. GetSupportedColorSubsamplings tells callers which subsampling values to
 * offer. GetIct4kEnc maps a compression, color depth and subsampling drawn from those tables to a
 * number. The tables and the switch in GetIct4kEnc must stay in step, because any pair the tables
 * offer but the switch lacks ends in an ArgumentException.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_32
{
    /// <summary>
    /// Inherits the 1.30 encoding class and overrides only the subsampling list, the table
    /// construction and the encoding-number mapping.
    /// </summary>
    class RfbEncodingV01_32 : V01_30.RfbEncodingV01_30
    {
        /// <summary>
        /// Passes the logger and core object straight to the base class and sets no state of its
        /// own.
        /// </summary>
        public RfbEncodingV01_32(ILog logger, RcCoreImpl rcCoreImpl) : base(logger, rcCoreImpl)
        {
        }

        /// <summary>
        /// Returns a new list on each call, so callers may change it freely. With supportIct4kEnc
        /// set, the list holds SUB_420, SUB_422 and SUB_444 in that order. Otherwise it holds only
        /// UNSPECIFIED, so it is never empty.
        /// </summary>
        public override List<RcCoreConstants.ColorSubsampling> GetSupportedColorSubsamplings()
        {
            var ret = new List<RcCoreConstants.ColorSubsampling>();
            // supportIct4kEnc is inherited state that is read on every call, so the result follows
            // the flag's current value.
            if (supportIct4kEnc)
            {
                ret.Add(RcCoreConstants.ColorSubsampling.SUB_420);
                ret.Add(RcCoreConstants.ColorSubsampling.SUB_422);
                ret.Add(RcCoreConstants.ColorSubsampling.SUB_444);
            }
            else
            {
                // UNSPECIFIED takes the place of a real subsampling choice when the flag is off.
                // GetIct4kEnc sends it through its default branch, which is the same branch as
                // SUB_420.
                ret.Add(RcCoreConstants.ColorSubsampling.UNSPECIFIED);
            }
            return ret;
        }

        /// <summary>
        /// Rebuilds the three inherited tables from scratch. Each assignment replaces whatever list
        /// an earlier call left instead of appending to it.
        /// </summary>
        protected override void AddIct4kEncodings()
        {
            // Ten presets, each tying a named link type to one compression and one color depth,
            // with the flag false in all of them. Every pair used here also appears in the tables
            // below and has a case in GetIct4kEnc, so no preset leads to the ArgumentException
            // there. For example, GSM uses LOW_BANDWIDTH_MODE with GREY_2_BIT, which maps to 137u
            // with parameter 2.
            predefinesIct4k = new List<V01_28.RfbEncodingV01_28.Predefine>();
            predefinesIct4k.Add(new V01_28.RfbEncodingV01_28.Predefine(RcCoreConstants.Predefine.VIDEO, RcCoreConstants.Compression.JPEG_75, RcCoreConstants.ColorDepth.COLOR_24_BIT, false));
            predefinesIct4k.Add(new V01_28.RfbEncodingV01_28.Predefine(RcCoreConstants.Predefine.LAN_HICOLOR, RcCoreConstants.Compression.JPEG_90, RcCoreConstants.ColorDepth.COLOR_24_BIT, false));
            predefinesIct4k.Add(new V01_28.RfbEncodingV01_28.Predefine(RcCoreConstants.Predefine.LAN, RcCoreConstants.Compression.JPEG_90, RcCoreConstants.ColorDepth.COLOR_24_BIT, false));
            predefinesIct4k.Add(new V01_28.RfbEncodingV01_28.Predefine(RcCoreConstants.Predefine.DSL, RcCoreConstants.Compression.JPEG_80, RcCoreConstants.ColorDepth.COLOR_24_BIT, false));
            predefinesIct4k.Add(new V01_28.RfbEncodingV01_28.Predefine(RcCoreConstants.Predefine.UMTS, RcCoreConstants.Compression.JPEG_75, RcCoreConstants.ColorDepth.COLOR_24_BIT, false));
            // From ISDN on, every preset uses LOW_BANDWIDTH_MODE with a reduced color depth
            // instead of a JPEG level with COLOR_24_BIT.
            predefinesIct4k.Add(new V01_28.RfbEncodingV01_28.Predefine(RcCoreConstants.Predefine.ISDN, RcCoreConstants.Compression.LOW_BANDWIDTH_MODE, RcCoreConstants.ColorDepth.SUB_YCBCR_444, false));
            predefinesIct4k.Add(new V01_28.RfbEncodingV01_28.Predefine(RcCoreConstants.Predefine.MODEM, RcCoreConstants.Compression.LOW_BANDWIDTH_MODE, RcCoreConstants.ColorDepth.SUB_YCBCR_344, false));
            predefinesIct4k.Add(new V01_28.RfbEncodingV01_28.Predefine(RcCoreConstants.Predefine.MODEM_4BIT, RcCoreConstants.Compression.LOW_BANDWIDTH_MODE, RcCoreConstants.ColorDepth.GREY_4_BIT, false));
            predefinesIct4k.Add(new V01_28.RfbEncodingV01_28.Predefine(RcCoreConstants.Predefine.GPRS, RcCoreConstants.Compression.LOW_BANDWIDTH_MODE, RcCoreConstants.ColorDepth.GREY_3_BIT, false));
            predefinesIct4k.Add(new V01_28.RfbEncodingV01_28.Predefine(RcCoreConstants.Predefine.GSM, RcCoreConstants.Compression.LOW_BANDWIDTH_MODE, RcCoreConstants.ColorDepth.GREY_2_BIT, false));

            // Forward table, compression to allowed depths: each of the sixteen JPEG levels allows
            // only COLOR_24_BIT. The one list object colorDepths is passed to all sixteen entries.
            var colorDepths = new List<RcCoreConstants.ColorDepth>();
            colorDepths.Add(RcCoreConstants.ColorDepth.COLOR_24_BIT);
            compressionsIct4k = new List<V01_28.RfbEncodingV01_28.Compression>();
            // Entries run from JPEG_92_5 down to JPEG_9, the same order GetIct4kEnc follows when
            // it assigns parameters 15 down to 0.
            compressionsIct4k.Add(new V01_28.RfbEncodingV01_28.Compression(RcCoreConstants.Compression.JPEG_92_5, colorDepths));
            compressionsIct4k.Add(new V01_28.RfbEncodingV01_28.Compression(RcCoreConstants.Compression.JPEG_90, colorDepths));
            compressionsIct4k.Add(new V01_28.RfbEncodingV01_28.Compression(RcCoreConstants.Compression.JPEG_85, colorDepths));
            compressionsIct4k.Add(new V01_28.RfbEncodingV01_28.Compression(RcCoreConstants.Compression.JPEG_80, colorDepths));
            compressionsIct4k.Add(new V01_28.RfbEncodingV01_28.Compression(RcCoreConstants.Compression.JPEG_75, colorDepths));
            compressionsIct4k.Add(new V01_28.RfbEncodingV01_28.Compression(RcCoreConstants.Compression.JPEG_70, colorDepths));
            compressionsIct4k.Add(new V01_28.RfbEncodingV01_28.Compression(RcCoreConstants.Compression.JPEG_65, colorDepths));
            compressionsIct4k.Add(new V01_28.RfbEncodingV01_28.Compression(RcCoreConstants.Compression.JPEG_60, colorDepths));
            compressionsIct4k.Add(new V01_28.RfbEncodingV01_28.Compression(RcCoreConstants.Compression.JPEG_50, colorDepths));
            compressionsIct4k.Add(new V01_28.RfbEncodingV01_28.Compression(RcCoreConstants.Compression.JPEG_42, colorDepths));
            compressionsIct4k.Add(new V01_28.RfbEncodingV01_28.Compression(RcCoreConstants.Compression.JPEG_36, colorDepths));
            compressionsIct4k.Add(new V01_28.RfbEncodingV01_28.Compression(RcCoreConstants.Compression.JPEG_31, colorDepths));
            compressionsIct4k.Add(new V01_28.RfbEncodingV01_28.Compression(RcCoreConstants.Compression.JPEG_25, colorDepths));
            compressionsIct4k.Add(new V01_28.RfbEncodingV01_28.Compression(RcCoreConstants.Compression.JPEG_18, colorDepths));
            compressionsIct4k.Add(new V01_28.RfbEncodingV01_28.Compression(RcCoreConstants.Compression.JPEG_12_5, colorDepths));
            compressionsIct4k.Add(new V01_28.RfbEncodingV01_28.Compression(RcCoreConstants.Compression.JPEG_9, colorDepths));

            // LOW_BANDWIDTH_MODE is the only compression that allows the reduced depths: ten
            // SUB_YCBCR variants followed by five grey levels, fifteen in all.
            var colorDepths1 = new List<RcCoreConstants.ColorDepth>();
            colorDepths1.Add(RcCoreConstants.ColorDepth.SUB_YCBCR_655);
            colorDepths1.Add(RcCoreConstants.ColorDepth.SUB_YCBCR_644);
            colorDepths1.Add(RcCoreConstants.ColorDepth.SUB_YCBCR_555);
            colorDepths1.Add(RcCoreConstants.ColorDepth.SUB_YCBCR_544);
            colorDepths1.Add(RcCoreConstants.ColorDepth.SUB_YCBCR_444);
            colorDepths1.Add(RcCoreConstants.ColorDepth.SUB_YCBCR_433);
            colorDepths1.Add(RcCoreConstants.ColorDepth.SUB_YCBCR_344);
            colorDepths1.Add(RcCoreConstants.ColorDepth.SUB_YCBCR_333);
            colorDepths1.Add(RcCoreConstants.ColorDepth.SUB_YCBCR_244);
            colorDepths1.Add(RcCoreConstants.ColorDepth.SUB_YCBCR_233);

            colorDepths1.Add(RcCoreConstants.ColorDepth.GREY_6_BIT);
            colorDepths1.Add(RcCoreConstants.ColorDepth.GREY_5_BIT);
            colorDepths1.Add(RcCoreConstants.ColorDepth.GREY_4_BIT);
            colorDepths1.Add(RcCoreConstants.ColorDepth.GREY_3_BIT);
            colorDepths1.Add(RcCoreConstants.ColorDepth.GREY_2_BIT);
            // Appended last, so compressionsIct4k ends up with seventeen entries.
            compressionsIct4k.Add(new V01_28.RfbEncodingV01_28.Compression(RcCoreConstants.Compression.LOW_BANDWIDTH_MODE, colorDepths1));

            // Reverse table, depth to allowed compressions, built to mirror the one above. The
            // same sixteen JPEG levels, in the same order, become the list for COLOR_24_BIT.
            var compressions = new List<RcCoreConstants.Compression>();
            compressions.Add(RcCoreConstants.Compression.JPEG_92_5);
            compressions.Add(RcCoreConstants.Compression.JPEG_90);
            compressions.Add(RcCoreConstants.Compression.JPEG_85);
            compressions.Add(RcCoreConstants.Compression.JPEG_80);
            compressions.Add(RcCoreConstants.Compression.JPEG_75);
            compressions.Add(RcCoreConstants.Compression.JPEG_70);
            compressions.Add(RcCoreConstants.Compression.JPEG_65);
            compressions.Add(RcCoreConstants.Compression.JPEG_60);
            compressions.Add(RcCoreConstants.Compression.JPEG_50);
            compressions.Add(RcCoreConstants.Compression.JPEG_42);
            compressions.Add(RcCoreConstants.Compression.JPEG_36);
            compressions.Add(RcCoreConstants.Compression.JPEG_31);
            compressions.Add(RcCoreConstants.Compression.JPEG_25);
            compressions.Add(RcCoreConstants.Compression.JPEG_18);
            compressions.Add(RcCoreConstants.Compression.JPEG_12_5);
            compressions.Add(RcCoreConstants.Compression.JPEG_9);
            colorDepthsIct4k = new List<V01_28.RfbEncodingV01_28.ColorDepth>();
            colorDepthsIct4k.Add(new V01_28.RfbEncodingV01_28.ColorDepth(RcCoreConstants.ColorDepth.COLOR_24_BIT, compressions));

            // Each of the fifteen reduced depths gets the same one-item list holding
            // LOW_BANDWIDTH_MODE, so colorDepthsIct4k ends up with sixteen entries. Adding a depth
            // means adding it here, to colorDepths1 above and to the LOW_BANDWIDTH_MODE switch in
            // GetIct4kEnc.
            var compressions1 = new List<RcCoreConstants.Compression>();
            compressions1.Add(RcCoreConstants.Compression.LOW_BANDWIDTH_MODE);

            colorDepthsIct4k.Add(new V01_28.RfbEncodingV01_28.ColorDepth(RcCoreConstants.ColorDepth.SUB_YCBCR_655, compressions1));
            colorDepthsIct4k.Add(new V01_28.RfbEncodingV01_28.ColorDepth(RcCoreConstants.ColorDepth.SUB_YCBCR_644, compressions1));
            colorDepthsIct4k.Add(new V01_28.RfbEncodingV01_28.ColorDepth(RcCoreConstants.ColorDepth.SUB_YCBCR_555, compressions1));
            colorDepthsIct4k.Add(new V01_28.RfbEncodingV01_28.ColorDepth(RcCoreConstants.ColorDepth.SUB_YCBCR_544, compressions1));
            colorDepthsIct4k.Add(new V01_28.RfbEncodingV01_28.ColorDepth(RcCoreConstants.ColorDepth.SUB_YCBCR_444, compressions1));
            colorDepthsIct4k.Add(new V01_28.RfbEncodingV01_28.ColorDepth(RcCoreConstants.ColorDepth.SUB_YCBCR_433, compressions1));
            colorDepthsIct4k.Add(new V01_28.RfbEncodingV01_28.ColorDepth(RcCoreConstants.ColorDepth.SUB_YCBCR_344, compressions1));
            colorDepthsIct4k.Add(new V01_28.RfbEncodingV01_28.ColorDepth(RcCoreConstants.ColorDepth.SUB_YCBCR_333, compressions1));
            colorDepthsIct4k.Add(new V01_28.RfbEncodingV01_28.ColorDepth(RcCoreConstants.ColorDepth.SUB_YCBCR_244, compressions1));
            colorDepthsIct4k.Add(new V01_28.RfbEncodingV01_28.ColorDepth(RcCoreConstants.ColorDepth.SUB_YCBCR_233, compressions1));
            colorDepthsIct4k.Add(new V01_28.RfbEncodingV01_28.ColorDepth(RcCoreConstants.ColorDepth.GREY_6_BIT, compressions1));
            colorDepthsIct4k.Add(new V01_28.RfbEncodingV01_28.ColorDepth(RcCoreConstants.ColorDepth.GREY_5_BIT, compressions1));
            colorDepthsIct4k.Add(new V01_28.RfbEncodingV01_28.ColorDepth(RcCoreConstants.ColorDepth.GREY_4_BIT, compressions1));
            colorDepthsIct4k.Add(new V01_28.RfbEncodingV01_28.ColorDepth(RcCoreConstants.ColorDepth.GREY_3_BIT, compressions1));
            colorDepthsIct4k.Add(new V01_28.RfbEncodingV01_28.ColorDepth(RcCoreConstants.ColorDepth.GREY_2_BIT, compressions1));
        }

        /// <summary>
        /// Builds the encoding number in two steps. First the subsampling picks two base values.
        /// Then the compression (and, for LOW_BANDWIDTH_MODE, also the color depth) picks a
        /// parameter that is OR-ed onto one of those bases. Worked example: JPEG_50 with SUB_422
        /// takes colorSubEnc 132u and returns 132u | rfbEncodingParamSubenc(7). colorDepth is not
        /// looked at on the JPEG path.
        /// </summary>
        protected override uint GetIct4kEnc(RcCoreConstants.Compression compression, RcCoreConstants.ColorDepth colorDepth, RcCoreConstants.ColorSubsampling subsampling)
        {
            uint colorSubEnc;
            uint grayscaleSubEnc;
            // colorSubEnc serves the JPEG levels and grayscaleSubEnc serves the SUB_YCBCR depths,
            // and each subsampling has its own pair. Any value without its own case, UNSPECIFIED
            // included, gets the SUB_420 pair, so this switch never fails.
            switch (subsampling)
            {
                case RcCoreConstants.ColorSubsampling.SUB_444:
                    colorSubEnc = 133u;
                    grayscaleSubEnc = 136u;
                    break;
                case RcCoreConstants.ColorSubsampling.SUB_422:
                    colorSubEnc = 132u;
                    grayscaleSubEnc = 135u;
                    break;
                case RcCoreConstants.ColorSubsampling.SUB_420:
                default:
                    colorSubEnc = 131u;
                    grayscaleSubEnc = 134u;
                    break;
            }

            // JPEG levels map to parameters from 15 for JPEG_92_5 down to 0 for JPEG_9, one step
            // per level, in the order the tables list them.
            switch (compression)
            {
                case RcCoreConstants.Compression.JPEG_92_5:
                    return colorSubEnc | RfbConstants.rfbEncodingParamSubenc(15);
                case RcCoreConstants.Compression.JPEG_90:
                    return colorSubEnc | RfbConstants.rfbEncodingParamSubenc(14);
                case RcCoreConstants.Compression.JPEG_85:
                    return colorSubEnc | RfbConstants.rfbEncodingParamSubenc(13);
                case RcCoreConstants.Compression.JPEG_80:
                    return colorSubEnc | RfbConstants.rfbEncodingParamSubenc(12);
                case RcCoreConstants.Compression.JPEG_75:
                    return colorSubEnc | RfbConstants.rfbEncodingParamSubenc(11);
                case RcCoreConstants.Compression.JPEG_70:
                    return colorSubEnc | RfbConstants.rfbEncodingParamSubenc(10);
                case RcCoreConstants.Compression.JPEG_65:
                    return colorSubEnc | RfbConstants.rfbEncodingParamSubenc(9);
                case RcCoreConstants.Compression.JPEG_60:
                    return colorSubEnc | RfbConstants.rfbEncodingParamSubenc(8);
                case RcCoreConstants.Compression.JPEG_50:
                    return colorSubEnc | RfbConstants.rfbEncodingParamSubenc(7);
                case RcCoreConstants.Compression.JPEG_42:
                    return colorSubEnc | RfbConstants.rfbEncodingParamSubenc(6);
                case RcCoreConstants.Compression.JPEG_36:
                    return colorSubEnc | RfbConstants.rfbEncodingParamSubenc(5);
                case RcCoreConstants.Compression.JPEG_31:
                    return colorSubEnc | RfbConstants.rfbEncodingParamSubenc(4);
                case RcCoreConstants.Compression.JPEG_25:
                    return colorSubEnc | RfbConstants.rfbEncodingParamSubenc(3);
                case RcCoreConstants.Compression.JPEG_18:
                    return colorSubEnc | RfbConstants.rfbEncodingParamSubenc(2);
                case RcCoreConstants.Compression.JPEG_12_5:
                    return colorSubEnc | RfbConstants.rfbEncodingParamSubenc(1);
                case RcCoreConstants.Compression.JPEG_9:
                    return colorSubEnc | RfbConstants.rfbEncodingParamSubenc(0);
                // Only this compression consults colorDepth.
                case RcCoreConstants.Compression.LOW_BANDWIDTH_MODE:
                    switch (colorDepth)
                    {
                        // SUB_YCBCR depths use grayscaleSubEnc with parameters from 11 for
                        // SUB_YCBCR_655 down to 2 for SUB_YCBCR_233, so their result depends on
                        // the chosen subsampling.
                        case RcCoreConstants.ColorDepth.SUB_YCBCR_655:
                            return grayscaleSubEnc | RfbConstants.rfbEncodingParamSubenc(11);
                        case RcCoreConstants.ColorDepth.SUB_YCBCR_644:
                            return grayscaleSubEnc | RfbConstants.rfbEncodingParamSubenc(10);
                        case RcCoreConstants.ColorDepth.SUB_YCBCR_555:
                            return grayscaleSubEnc | RfbConstants.rfbEncodingParamSubenc(9);
                        case RcCoreConstants.ColorDepth.SUB_YCBCR_544:
                            return grayscaleSubEnc | RfbConstants.rfbEncodingParamSubenc(8);
                        case RcCoreConstants.ColorDepth.SUB_YCBCR_444:
                            return grayscaleSubEnc | RfbConstants.rfbEncodingParamSubenc(7);
                        case RcCoreConstants.ColorDepth.SUB_YCBCR_433:
                            return grayscaleSubEnc | RfbConstants.rfbEncodingParamSubenc(6);
                        case RcCoreConstants.ColorDepth.SUB_YCBCR_344:
                            return grayscaleSubEnc | RfbConstants.rfbEncodingParamSubenc(5);
                        case RcCoreConstants.ColorDepth.SUB_YCBCR_333:
                            return grayscaleSubEnc | RfbConstants.rfbEncodingParamSubenc(4);
                        case RcCoreConstants.ColorDepth.SUB_YCBCR_244:
                            return grayscaleSubEnc | RfbConstants.rfbEncodingParamSubenc(3);
                        case RcCoreConstants.ColorDepth.SUB_YCBCR_233:
                            return grayscaleSubEnc | RfbConstants.rfbEncodingParamSubenc(2);
                        // Grey depths ignore subsampling. They always use the fixed base 137u with
                        // even parameters, from 10 for GREY_6_BIT down to 2 for GREY_2_BIT.
                        // GREY_5_BIT, for instance, gives 137u | rfbEncodingParamSubenc(8)
                        // whatever subsampling was passed.
                        case RcCoreConstants.ColorDepth.GREY_6_BIT:
                            return 137u | RfbConstants.rfbEncodingParamSubenc(10);
                        case RcCoreConstants.ColorDepth.GREY_5_BIT:
                            return 137u | RfbConstants.rfbEncodingParamSubenc(8);
                        case RcCoreConstants.ColorDepth.GREY_4_BIT:
                            return 137u | RfbConstants.rfbEncodingParamSubenc(6);
                        case RcCoreConstants.ColorDepth.GREY_3_BIT:
                            return 137u | RfbConstants.rfbEncodingParamSubenc(4);
                        case RcCoreConstants.ColorDepth.GREY_2_BIT:
                            return 137u | RfbConstants.rfbEncodingParamSubenc(2);
                    }
                    // A color depth not listed above, such as COLOR_24_BIT paired with
                    // LOW_BANDWIDTH_MODE, leaves the inner switch and reaches the throw below.
                    break;
            }

            // Reached by any compression without a case here, or by an unhandled depth under
            // LOW_BANDWIDTH_MODE. The exception carries no message, so callers see only its type.
            throw new ArgumentException();
        }
    }
}
