/*
 * Converts YCbCr framebuffer-update data into 32-bit ARGB ints written into a caller's framebuffer
 * array. The input is either three 8-bit planes (4:2:0, 4:2:2 or 4:4:4) or quantized Y levels plus
 * one packed chroma index per sample. Static conversion tables are built once, on the first
 * construction, and shared by all instances. Per-instance contrast tables are rebuilt whenever
 * ContrastEnhance changes. Each draw call sizes the line buffers, stretches Y through a contrast
 * table, and converts pixels while skipping 16x16 tiles flagged in skipTiles; the unquantized
 * paths then let AdjustRgb rescale colors toward the enhanced Y when client postprocessing is
 * enabled.
 */
using Com.Jalsarix.RcCore;
using Com.Jalsarix.RcCore.Impl.Rfb.Encodings;
using log4net;
using System;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings
{
    /// \brief YCbCr encoding renderer in C#
    ///
    internal class YCbCrRendererCs : YCbCrRenderer
    {
        /// <summary>
        /// Starts at -1 so that the constructor's assignment of 0 differs from it and gets past the
        /// setter's equality check, which fills every contrast table. After that it holds the 8-bit
        /// level, 0..100. ApplyContrastEnhancement shifts it down to each Y depth to decide whether
        /// any work is needed.
        /// </summary>
        private int contrastEnhancement = -1;
        /// <summary>
        /// One contrast table per Y bit depth (8, 6, 5, 4, 3 and 2 bits), each with 2^bits entries.
        /// The ContrastEnhance setter rebuilds all of them. ApplyContrastEnhancement picks one by
        /// ySize and remaps Y samples in place through it.
        /// </summary>
        private byte[] contrastLookupTable8 = new byte[256];
        private byte[] contrastLookupTable6 = new byte[64];
        private byte[] contrastLookupTable5 = new byte[32];
        private byte[] contrastLookupTable4 = new byte[16];
        private byte[] contrastLookupTable3 = new byte[8];
        private byte[] contrastLookupTable2 = new byte[4];

        /// <summary>
        /// Fixed-point conversion: coefficients are scaled by 2^10 = 1024, and adding
        /// YCC_RGB_ROUNDER (512) before shifting right by 10 rounds to nearest. For example,
        /// MUL_FACTOR_CR_R = (int)(1.402 * 1024) = 1435, so Cr = 200 gives ((72 * 1435) + 512)
        /// &gt;&gt; 10 = 101.
        /// </summary>
        private const int YCC_RGB_SHIFTER = 10;
        private const int YCC_RGB_ROUNDER = ((int)(1 << (YCC_RGB_SHIFTER - 1)));
        private const int MUL_FACTOR_Y = ((int)(1 << YCC_RGB_SHIFTER));
        /// <summary>
        /// Chroma samples are centered on 128, so every term uses (c - 128) and can be negative.
        /// Shifting a negative int right is arithmetic and rounds toward negative infinity, so Cb =
        /// 0 in the green term gives -44, not -43.
        /// </summary>
        private const int SUB_FACTOR_C = 128;
        /// <summary>
        /// The usual full-range coefficients: R = Y + 1.402 Cr', G = Y - 0.344 Cb' - 0.714 Cr', B =
        /// Y + 1.772 Cb', where Cr' and Cb' are the chroma values minus 128. Truncating them to
        /// ints gives 1435, 352, 731 and 1814.
        /// </summary>
        private const int MUL_FACTOR_CR_R = ((int)(1.402f * MUL_FACTOR_Y));
        private const int MUL_FACTOR_CB_G = ((int)(0.344140625f * MUL_FACTOR_Y));
        private const int MUL_FACTOR_CR_G = ((int)(0.714140625f * MUL_FACTOR_Y));
        private const int MUL_FACTOR_CB_B = ((int)(1.772f * MUL_FACTOR_Y));

        /// <summary>
        /// Set through ClientPostprocessingEnabled. AdjustRgb returns without touching the image
        /// unless it is true.
        /// </summary>
        private bool clientPostprocessingEnabled;
        /// <summary>
        /// Last framebuffer size seen by SetFramebufferSize, which reallocates the line buffers
        /// only when this changes. Both start at 0, so a first call with a nonzero size always
        /// allocates.
        /// </summary>
        private int framebufferWidth;
        private int framebufferHeight;

        private readonly log4net.ILog logger;
        
        // Lookup tables
        private static readonly byte[] y2DequantTable = new byte[4];
        /// <summary>
        /// Y dequantization tables for 2 to 6 bits, filled by HookupYDequantLut on first
        /// construction. The index is a quantized Y level and the value is that level spread over
        /// 0..255.
        /// </summary>
        private static readonly byte[] y3DequantTable = new byte[8];
        private static readonly byte[] y4DequantTable = new byte[16];
        private static readonly byte[] y5DequantTable = new byte[32];
        private static readonly byte[] y6DequantTable = new byte[64];

        /// <summary>
        /// Chroma dequantization tables for 3, 4 and 5 bits, each with 2^cSize entries.
        /// HookupQuantizedTransLut masks its index to cSize bits, so every entry is reachable and
        /// none beyond.
        /// </summary>
        private static readonly byte[] c3DequantTable =
        new byte[] {(byte)128,(byte)170,(byte)213,(byte)255,
                (byte)0,(byte)1,(byte)43,(byte)86
        };
        private static readonly byte[] c4DequantTable =
        new byte[] {(byte)128,(byte)146,(byte)164,(byte)182,(byte)201,(byte)219,(byte)237,(byte)255,
                (byte)0,(byte)1,(byte)19,(byte)37,(byte)55,(byte)74,(byte)92,(byte)110
        };
        private static readonly byte[] c5DequantTable =
        new byte[] {(byte)128,(byte)136,(byte)145,(byte)153,(byte)162,(byte)170,(byte)179,(byte)187,
        (byte)196,(byte)204,(byte)213,(byte)221,(byte)230,(byte)238,(byte)247,(byte)255,
        (byte)0,(byte)1,(byte) 9,(byte)18,(byte)26,(byte)35,(byte)43,(byte)52,
        (byte)60,(byte)69,(byte)77,(byte)86,(byte)94,(byte)103,(byte)111,(byte)120
        };

        // duplicate Y, Cr, Cb, G lookup tables for unquantized 8bit colors
        private static short[] m_y_cr_r;
        /// <summary>
        /// Shared color tables built by HookUpColorTransLuts. m_y_cr_r and m_y_cb_b have 65536
        /// entries indexed by (Y &lt;&lt; 8) | chroma and already hold the clipped R or B channel.
        /// m_cb_g and m_cr_g have 256 entries holding the rounded green offsets; callers add the
        /// two and subtract the sum from Y through clip.
        /// </summary>
        private static short[] m_cb_g;
        private static short[] m_cr_g;
        private static short[] m_y_cb_b;

        // line buffers are used to cache each rows Cr, Cb, and Cb*G + Cr*G values.
        private short[] m_plineCrr;
        /// <summary>
        /// Used only by DrawDataYCbCr420: for each chroma column of the current pair of rows they
        /// hold Cr, the combined green offset and Cb. They are filled while drawing the first row
        /// and reread for the second. SetFramebufferSize sizes them to half the framebuffer width,
        /// so an update wider than the framebuffer would overrun them.
        /// </summary>
        private short[] m_plineCbCrg;
        private short[] m_plineCbb;

        /// <summary>
        /// 256 is both the table width for 8-bit samples and the offset into clip. In the tile
        /// arithmetic, 16 * w / CLIP_RANGE equals w / 16, the number of 16-pixel tiles per update
        /// row.
        /// </summary>
        private const int CLIP_RANGE = 256;
        /// <summary>
        /// Has 3 * 256 entries. Reading index v + 256 clamps any v in -256..511 to 0..255. The
        /// conversion terms stay inside that range: Y plus the red offset spans -179..433, and Y
        /// plus the blue offset spans -227..480.
        /// </summary>
        private static short[] clip;

        /// <summary>
        /// Quantized ARGB tables, each built by HookupQuantizedTransLut with the (ySize, cSize)
        /// pair used for it in HookUpQuantizedTransLuts. Each is sized [2^ySize, 2^(2*cSize)], so
        /// lookupTable444 is 16 x 256. GetLookupTable chooses among them.
        /// </summary>
        private static int[,] lookupTable233;
        private static int[,] lookupTable244;
        private static int[,] lookupTable333;
        private static int[,] lookupTable344;
        private static int[,] lookupTable433;
        private static int[,] lookupTable444;
        private static int[,] lookupTable544;
        private static int[,] lookupTable644;
        private static int[,] lookupTable555;
        private static int[,] lookupTable655;
        
        public YCbCrRendererCs(log4net.ILog logger)
        {
            this.logger = logger;

            // The static tables are built only when the first instance is constructed. The color
            // tables must come first because HookupQuantizedTransLut reads m_cb_g, m_cr_g,
            // m_y_cr_r, m_y_cb_b and clip.
            if (m_y_cr_r == null)
              HookUpColorTransLuts();

            if (lookupTable233 == null)
              HookUpQuantizedTransLuts();

            // 0 differs from the initial -1, so all contrast tables get filled. At level 0 every
            // table maps each level to itself; for 8 bits, i = 200 gives 256 * 200 / 255 = 200.
            ContrastEnhance = 0;
        }
        
        public override int ContrastEnhance
        {
            set {
                // Values outside 0..100 and repeats of the current level are ignored, so the
                // tables are never rebuilt needlessly. Capping at 100 keeps 255 - 2 * value at 55
                // or more.
                if (value == contrastEnhancement || value < 0 || value > 100) {
                    return;
                }
                
                contrastEnhancement = value;
                
                // 8-bit table: levels at or below value map to 0, levels at or above 255 - value
                // map to 255, and levels in between are stretched linearly. For example, value 20
                // and i = 100 give 256 * 80 / 215 = 95.
                for (int i = 0; i < CLIP_RANGE; i++) {
                    if (i <= value) {
                        contrastLookupTable8[i] = 0;
                    } else if (i >= (255 - value)) {
                        contrastLookupTable8[i] = 255;
                    } else {
                        int r = (CLIP_RANGE * (i - value) / (255 - (2 * value))) & 0xff;
                        contrastLookupTable8[i] = (byte)r;
                    }
                }
                
                // For the 6-bit table the level is divided by 4, then halved again for each lower
                // depth. Level 20 becomes 5, then 2, 1, 0 and 0; a zero level leaves a table as
                // identity. At the maximum of 100 the levels are 25, 12, 6, 3 and 1, so every
                // denominator stays at least 1.
                value >>= (8 - 6);
                for (int i = 0; i < 64; i++) {
                    if (i <= value) {
                        contrastLookupTable6[i] = 0;
                    } else if (i >= (63 - value)) {
                        contrastLookupTable6[i] = 63;
                    } else {
                        int r = (64 * (i - value) / (63 - (2 * value))) & 0xff;
                        contrastLookupTable6[i] = (byte)r;
                    }
                }
                
                value >>= 1;
                for (int i = 0; i < 32; i++) {
                    if (i <= value) {
                        contrastLookupTable5[i] = 0;
                    } else if (i >= (31 - value)) {
                        contrastLookupTable5[i] = 31;
                    } else {
                        int r = (32 * (i - value) / (31 - (2 * value))) & 0xff;
                        contrastLookupTable5[i] = (byte)r;
                    }
                }
                
                value >>= 1;
                for (int i = 0; i < 16; i++) {
                    if (i <= value) {
                        contrastLookupTable4[i] = 0;
                    } else if (i >= (15 - value)) {
                        contrastLookupTable4[i] = 15;
                    } else {
                        int r = (16 * (i - value) / (15 - (2 * value))) & 0xff;
                        contrastLookupTable4[i] = (byte)r;
                    }
                }
                
                value >>= 1;
                for (int i = 0; i < 8; i++) {
                    if (i <= value) {
                        contrastLookupTable3[i] = 0;
                    } else if (i >= (7 - value)) {
                        contrastLookupTable3[i] = 7;
                    } else {
                        int r = (8 * (i - value) / (7 - (2 * value))) & 0xff;
                        contrastLookupTable3[i] = (byte)r;
                    }
                }
                
                value >>= 1;
                for (int i = 0; i < 4; i++) {
                    if (i <= value) {
                        contrastLookupTable2[i] = 0;
                    } else if (i >= (3 - value)) {
                        contrastLookupTable2[i] = 3;
                    } else {
                        int r = (4 * (i - value) / (3 - (2 * value))) & 0xff;
                        contrastLookupTable2[i] = (byte)r;
                    }
                }
            }
        }

        public override bool ClientPostprocessingEnabled
        {
            set {
                // Only stored here; it takes effect on the next unquantized draw, through
                // AdjustRgb.
                clientPostprocessingEnabled = value;
            }
        }

        public override void Dispose()
        {
            // Releases only the per-instance line buffers. The static tables stay for later
            // instances.
            m_plineCrr = null;
            m_plineCbCrg = null;
            m_plineCbb = null;
            base.Dispose();
        }

        /// Hook up the lookup tables for converting YCbCr to RGB
        ///
        private static void HookUpColorTransLuts()
        {
            // clip layout: entries 0..255 are 0, entries 256..511 are 0..255, and entries 512..767
            // are 255. A caller adds 256 to a possibly out-of-range channel value to clamp it.
            clip = new short[3 * CLIP_RANGE];

            // the clip buffer is used to clip r, g, and b from
            // -->  CLIP_RANGE .. 0 .. 255
            // to    0           .. 0 .. 255

            for (int i = 0; i < CLIP_RANGE; i++)
            {
                clip[i] = 0;
            }

            for (int i = CLIP_RANGE; i < 2 * CLIP_RANGE; i++)
            {
                clip[i] = (short)(i - CLIP_RANGE);
            }

            for (int i = 2 * CLIP_RANGE; i < 3 * CLIP_RANGE; i++)
            {
                clip[i] = 255;
            }

            // Index (Y << 8) | chroma needs 65536 entries. The green tables depend on chroma only,
            // so 256 entries are enough.
            m_y_cr_r = new short[1 << 16];
            m_cb_g = new short[CLIP_RANGE];
            m_cr_g = new short[CLIP_RANGE];
            m_y_cb_b = new short[1 << 16];

            // preload  the g terms

            for (int j = 0; j < CLIP_RANGE; j++)
            {
                // Example for 200: m_cb_g = (72 * 352 + 512) >> 10 = 25 and m_cr_g = (72 * 731 +
                // 512) >> 10 = 51. Their sum, 76, is subtracted from Y to get green.
                m_cb_g[j] = (short)((((j - SUB_FACTOR_C) * MUL_FACTOR_CB_G) + YCC_RGB_ROUNDER) >> YCC_RGB_SHIFTER);
                m_cr_g[j] = (short)((((j - SUB_FACTOR_C) * MUL_FACTOR_CR_G) + YCC_RGB_ROUNDER) >> YCC_RGB_SHIFTER);
            }

            // preload  first two terms of r and b

            for (int i = 0; i < CLIP_RANGE; i++)
            {
                for (int j = 0; j < CLIP_RANGE; j++)
                {
                    // Y goes in the high byte and chroma in the low byte. Y = 100 with Cr = 200
                    // gives 100 + 101 = 201, so entry 25800 holds 201.
                    m_y_cr_r[(i << 8) | j] = clip[i + ((((j - SUB_FACTOR_C) * MUL_FACTOR_CR_R) + YCC_RGB_ROUNDER) >> YCC_RGB_SHIFTER) + CLIP_RANGE];
                    // Y = 100 with Cb = 40 gives 100 + ((-88 * 1814 + 512) >> 10) = 100 - 156 =
                    // -56. clip[200] clamps that to 0.
                    m_y_cb_b[(i << 8) | j] = clip[i + ((((j - SUB_FACTOR_C) * MUL_FACTOR_CB_B) + YCC_RGB_ROUNDER) >> YCC_RGB_SHIFTER) + CLIP_RANGE];
                }
            }
        }

        /// Hook up the lookup tables for quantized colors
        ///
        private static void HookUpQuantizedTransLuts()
        {
            // The Y tables are filled first because HookupQuantizedTransLut reads them in its
            // ySize switch.
            HookupYDequantLut(y2DequantTable, 2);
            HookupYDequantLut(y3DequantTable, 3);
            HookupYDequantLut(y4DequantTable, 4);
            HookupYDequantLut(y5DequantTable, 5);
            HookupYDequantLut(y6DequantTable, 6);

            lookupTable233 = HookupQuantizedTransLut(2, 3);
            lookupTable244 = HookupQuantizedTransLut(2, 4);
            lookupTable333 = HookupQuantizedTransLut(3, 3);
            lookupTable344 = HookupQuantizedTransLut(3, 4);
            lookupTable433 = HookupQuantizedTransLut(4, 3);
            lookupTable444 = HookupQuantizedTransLut(4, 4);
            lookupTable544 = HookupQuantizedTransLut(5, 4);
            lookupTable644 = HookupQuantizedTransLut(6, 4);
            lookupTable555 = HookupQuantizedTransLut(5, 5);
            lookupTable655 = HookupQuantizedTransLut(6, 5);
        }

        /// Populates a dequantization lookup table for Y
        ///
        /// @param[out] lut lookup table to populate
        /// @param[in] ySize Y quantization bits
        private static void HookupYDequantLut(byte[] lut, int ySize)
        {
            // Spreads the 2^ySize levels evenly over 0..255 and truncates each. For ySize 2,
            // factor 85 gives 0, 85, 170, 255.
            int nelem = 1 << ySize;
            double factor = 255.0 / (nelem - 1);
            for (int i = 0; i < nelem; ++i)
                lut[i] = (byte) (i * factor);
        }
        
        /// Populates a quantization lookup table to quantized YCbCr to RGB
        ///
        /// @param[in] ySize Y quantization bits
        /// @param[in] cSize C quantization bits
        /// @return the lookup table
        private static int[,] HookupQuantizedTransLut(int ySize, int cSize)
        {
            // One row per quantized Y level and one column per chroma index of 2 * cSize bits. For
            // an unsupported size the default branches return it all zeros, but GetLookupTable
            // only hands out tables built with supported sizes.
            int[,] result = new int[1 << ySize, 1 << (cSize * 2)];

            byte[] yLut;
            switch (ySize) {
                case 2:
                    yLut = y2DequantTable;
                    break;
                case 3:
                    yLut = y3DequantTable;
                    break;
                case 4:
                    yLut = y4DequantTable;
                    break;
                case 5:
                    yLut = y5DequantTable;
                    break;
                case 6:
                    yLut = y6DequantTable;
                    break;
                default:
                    return result;
            }

            byte[] cLut;
            int cMask;
            switch (cSize) {
                case 3:
                    cLut = c3DequantTable;
                    cMask = 0x7;
                    break;
                case 4:
                    cLut = c4DequantTable;
                    cMask = 0xf;
                    break;
                case 5:
                    cLut = c5DequantTable;
                    cMask = 0x1f;
                    break;
                default:
                    return result;
            }

            // Each cell is the ARGB result of dequantizing the Y level and both chroma values,
            // then running them through the same shared tables as the unquantized paths.
            for (int yIndex = 0; yIndex < (1 << ySize); ++yIndex)
            {
                short y = (short) (yLut[yIndex] & 0xff);
                for (int cIndex = 0; cIndex < (1 << (cSize * 2)); ++cIndex)
                {
                    // The upper cSize bits of cIndex select the value held in cr and the lower
                    // bits the value held in cb. With cSize 4, cIndex 0x5A reads table entries 5
                    // and 10.
                    short cr = (short) (cLut[(cIndex >> cSize) & cMask] & 0xff);
                    short cb = (short) (cLut[cIndex & cMask] & 0xff);
                    // Here the value from the low bits indexes m_cr_g and the red table, and the
                    // value from the high bits indexes m_cb_g and the blue table.
                    short g = (short) (m_cb_g[cr] + m_cr_g[cb]);
                    int r = m_y_cr_r[(y << 8)|cb] & 0xff;
                    // b is Y minus the green offset, clamped through clip, and is packed into bits
                    // 8..15. bb is packed into bits 0..7.
                    int b = clip[(int)(y - g + CLIP_RANGE)] & 0xff;
                    int bb = m_y_cb_b[(y << 8)|cr] & 0xff;
                    // Alpha 0xFF goes in bits 24..31, then r, b and bb. The long constant keeps
                    // the shift in 64 bits; the cast to int yields a negative value because the
                    // top bit is set.
                    result[yIndex, cIndex] = (int)(((255L & 0xff) << 24) + ((r & 0xff) << 16) + ((b & 0xff) << 8) + (bb & 0xff));
                }
            }

            return result;
        }

        private void SetFramebufferSize(int framebufferWidth, int framebufferHeight)
        {
            // Reallocates only when the size changes, so repeated draws at one size reuse the same
            // buffers.
            if (this.framebufferWidth != framebufferWidth || 
                this.framebufferHeight != framebufferHeight)
            {
                this.framebufferWidth = framebufferWidth;
                this.framebufferHeight = framebufferHeight;
            
                int w = this.framebufferWidth;
            
                // Half the framebuffer width, because DrawDataYCbCr420 indexes them by pixel pair
                // i < w / 2.
                m_plineCrr = new short[w / 2];
                m_plineCbCrg = new short[w / 2];
                m_plineCbb = new short[w / 2];
            }
        }
        
        /// <summary>
        /// pY holds the update's Y samples with row stride updateWidth and is modified in place.
        /// ySize selects the table: 8 for plain planes, or the quantization depth, whose levels are
        /// table indexes.
        /// </summary>
        private void ApplyContrastEnhancement(int w, int h, int updateWidth, byte[] pY, int ySize, byte[] skipTiles) {
            byte[] cLut;
            switch (ySize) {
            case 8:
                cLut = contrastLookupTable8;
                break;
            case 6:
                cLut = contrastLookupTable6;
                break;
            case 5:
                cLut = contrastLookupTable5;
            break;
            case 4:
                cLut = contrastLookupTable4;
                break;
            case 3:
                cLut = contrastLookupTable3;
                break;
            case 2:
                cLut = contrastLookupTable2;
                break;
            default:
                throw new ArgumentException("ySize");
            }
            
            // Skips all work when the level shifted to this depth is 0, since that table is the
            // identity. For example, level 20 with ySize 3 gives 20 >> 5 = 0.
            if ((contrastEnhancement >> (8 - ySize)) != 0) {
                int currSrc = 0;
                for (int j = 0; j < h; ++ j) {
                    // Tiles are 16x16 with one skipTiles byte each, stored row by row. The index
                    // is (j / 16) times the w / 16 tiles per row, plus i / 16; a nonzero byte
                    // means the tile is left untouched.
                    int tileRow = (j / 16) * 16 * w / CLIP_RANGE;
                    for (int i = 0; i < w; i += 16) {
                        int tile = tileRow + (i / 16);
                        if (skipTiles != null && skipTiles[tile] != 0) {
                            currSrc += 16;
                            continue;
                        }
                        // Handles the 16 samples of one tile row unrolled, so w is assumed to be a
                        // multiple of 16.
                        pY[currSrc] = cLut[(pY[currSrc] & 0xff)];
                        ++currSrc;
                        pY[currSrc] = cLut[(pY[currSrc] & 0xff)];
                        ++currSrc;
                        pY[currSrc] = cLut[(pY[currSrc] & 0xff)];
                        ++currSrc;
                        pY[currSrc] = cLut[(pY[currSrc] & 0xff)];
                        ++currSrc;
                        pY[currSrc] = cLut[(pY[currSrc] & 0xff)];
                        ++currSrc;
                        pY[currSrc] = cLut[(pY[currSrc] & 0xff)];
                        ++currSrc;
                        pY[currSrc] = cLut[(pY[currSrc] & 0xff)];
                        ++currSrc;
                        pY[currSrc] = cLut[(pY[currSrc] & 0xff)];
                        ++currSrc;
                        pY[currSrc] = cLut[(pY[currSrc] & 0xff)];
                        ++currSrc;
                        pY[currSrc] = cLut[(pY[currSrc] & 0xff)];
                        ++currSrc;
                        pY[currSrc] = cLut[(pY[currSrc] & 0xff)];
                        ++currSrc;
                        pY[currSrc] = cLut[(pY[currSrc] & 0xff)];
                        ++currSrc;
                        pY[currSrc] = cLut[(pY[currSrc] & 0xff)];
                        ++currSrc;
                        pY[currSrc] = cLut[(pY[currSrc] & 0xff)];
                        ++currSrc;
                        pY[currSrc] = cLut[(pY[currSrc] & 0xff)];
                        ++currSrc;
                        pY[currSrc] = cLut[(pY[currSrc] & 0xff)];
                        ++currSrc;
                    }
                    // Steps over the source columns between w and updateWidth to reach the next
                    // row.
                    currSrc += updateWidth - w;
                }
            }
        }

        /// Draws YCbCr420 (I420) encoded data. Y has full resolution,
        /// each chroma component has both vertical and horizontal resolution halved. 
        /// 
        public override void DrawDataYCbCr420(int[] buffer, int framebufwidth, int framebufheight, int x, int y, int w, int h, int updateWidth,
            byte[] pY, byte[] pCb, byte[] pCr, byte[] skipTiles)
        {
            SetFramebufferSize(framebufwidth, framebufheight);

            // The destination starts at (x, y) with the framebuffer's row stride. The source
            // planes start at 0 because they hold only the update region, Y with stride
            // updateWidth and chroma with stride updateWidth / 2.
            int currFb = y * framebufferWidth + x;
            int currSrcY = 0;
            int currSrcC = 0;
            int currSrcCr = 0;
            
            // Y is enhanced before conversion, so both the RGB values and AdjustRgb's comparison
            // use the enhanced Y.
            ApplyContrastEnhancement(w, h, updateWidth, pY, 8, skipTiles);

            int halfWidth = w / 2;

            // Each iteration draws two Y rows that share one chroma row. With an odd h, the last Y
            // row is not drawn.
            for (int j = 0; j < (h / 2); ++j)
            {
                // The tile row comes from the Y row index j * 2, not from the chroma row j.
                int currTileRow = (((j * 2) / 16) * 16) * w / CLIP_RANGE;
                int tile = currTileRow;
                for (int i = 0; i < halfWidth; ++i)
                {
                    tile = currTileRow + ((2 * i) / 16);
                    // A skipped tile advances 16 Y samples, 8 samples of each chroma plane and 16
                    // framebuffer pixels. i += 7 plus the loop's ++ moves 8 pixel pairs. The line
                    // buffers for those columns stay unwritten, but the second row skips the same
                    // tile and so never reads them.
                    if (skipTiles != null && skipTiles[tile] != 0) {
                        currSrcY += 16;
                        currSrcC += 8;
                        currSrcCr += 8;
                        currFb += 16;
                        i += 7;
                        continue;
                    }
                    short y1 = (short)(pY[currSrcY] & 0xff);
                    currSrcY++;
                    short y2 = (short)(pY[currSrcY] & 0xff);
                    currSrcY++;
                    short crVal = (short)(pCr[currSrcCr] & 0xff);
                    short cbVal = (short)(pCb[currSrcC] & 0xff);
                    // These cached values let the second row of the pair reuse this chroma without
                    // reading the planes again.
                    m_plineCrr[i] = crVal;
                    m_plineCbb[i] = cbVal;
                    m_plineCbCrg[i] = (short)(m_cb_g[cbVal] + m_cr_g[crVal]);
                    currSrcC++;
                    currSrcCr++;
                    byte r1 = (byte)(m_y_cr_r[(y1 << 8) | m_plineCrr[i]] & 0xff);
                    byte r2 = (byte)(m_y_cr_r[(y2 << 8) | m_plineCrr[i]] & 0xff);
                    // Green is Y minus the cached offset, shifted by 256 into clip. Y = 100 with
                    // Cb = Cr = 200 gives offset 76 and clip[280] = 24.
                    byte g1 = (byte)(clip[(int)(y1 - m_plineCbCrg[i]) + CLIP_RANGE] & 0xff);
                    byte g2 = (byte)(clip[(int)(y2 - m_plineCbCrg[i]) + CLIP_RANGE] & 0xff);
                    byte b1 = (byte)(m_y_cb_b[(y1 << 8) | m_plineCbb[i]] & 0xff);
                    byte b2 = (byte)(m_y_cb_b[(y2 << 8) | m_plineCbb[i]] & 0xff);

                    // Alpha 255 in the top byte, then red, green and blue. Using | for the last
                    // field gives the same result as +, because the fields never overlap.
                    buffer[currFb++] = (int)(((255L & 0xff) << 24) + ((r1 & 0xff) << 16) + ((g1 & 0xff) << 8) | (b1 & 0xff));
                    buffer[currFb++] = (int)(((255L & 0xff) << 24) + ((r2 & 0xff) << 16) + ((g2 & 0xff) << 8) | (b2 & 0xff));
                }

                // first row complete, continue
                currFb += framebufferWidth - w;
                currSrcY += updateWidth - w;

                // The second row reuses the cached chroma, so only the Y and framebuffer positions
                // move.
                for (int i = 0; i < halfWidth; ++i)
                {
                    tile = currTileRow + ((2 * i) / 16);
                    // The chroma positions are not advanced here, because the first row has
                    // already stepped past this tile's chroma.
                    if (skipTiles != null && skipTiles[tile] != 0) {
                        currSrcY += 16;
                        currFb += 16;
                        i += 7;
                        continue;
                    }
                    short y1 = (short) (pY[currSrcY] & 0xff);
                    currSrcY++;
                    short y2 = (short) (pY[currSrcY] & 0xff);
                    currSrcY++;

                    byte r1 = (byte)(m_y_cr_r[(y1 << 8) | m_plineCrr[i]] & 0xff);
                    byte r2 = (byte)(m_y_cr_r[(y2 << 8) | m_plineCrr[i]] & 0xff);
                    byte g1 = (byte)(clip[(int)(y1 - m_plineCbCrg[i]) + CLIP_RANGE] & 0xff);
                    byte g2 = (byte)(clip[(int)(y2 - m_plineCbCrg[i]) + CLIP_RANGE] & 0xff);
                    byte b1 = (byte)(m_y_cb_b[(y1 << 8) | m_plineCbb[i]] & 0xff);
                    byte b2 = (byte)(m_y_cb_b[(y2 << 8) | m_plineCbb[i]] & 0xff);

                    buffer[currFb++] = (int)(((255L & 0xff) << 24) + ((r1 & 0xff) << 16) + ((g1 & 0xff) << 8) + (b1 & 0xff));
                    buffer[currFb++] = (int)(((255L & 0xff) << 24) + ((r2 & 0xff) << 16) + ((g2 & 0xff) << 8) + (b2 & 0xff));
                }

                // second row complete, continue
                currFb += framebufferWidth - w;
                currSrcY += updateWidth - w;

                // The chroma padding is skipped once per pair of rows and is half the Y padding,
                // matching the half-width chroma plane.
                currSrcC += (updateWidth - w) / 2;
                currSrcCr += (updateWidth - w) / 2;
            }

            // Runs after conversion and only changes pixels when client postprocessing is enabled.
            AdjustRgb(x, y, w, h, updateWidth, framebufwidth, pY, buffer, skipTiles);
        }

        /// Draw YCbCr422 encoded data. Y has full resolution,
        /// each chroma component has full vertical, but halved horizontal
        /// resolution.
        ///
        public override void DrawDataYCbCr422(int[] buffer, int framebufwidth, int framebufheight, int x, int y, int w, int h, int updateWidth, 
            byte[] pY, byte[] pCb, byte[] pCr, byte[] skipTiles)
        {
            SetFramebufferSize(framebufwidth, framebufheight);
            
            int currFb = y * framebufferWidth + x;
            int currSrcY = 0;
            int currSrcC = 0;
            int currSrcCr = 0;
            
            ApplyContrastEnhancement(w, h, updateWidth, pY, 8, skipTiles);

            int halfWidth = w / 2;

            // Each row has its own chroma row, so one chroma sample is read per pixel pair and
            // used straight away; no line buffer is needed.
            for (int j = 0; j < h; ++j)
            {
                int currTileRow = ((j / 16) * 16) * w / CLIP_RANGE;
                int tile = currTileRow;
                for (int i = 0; i < halfWidth; ++i)
                {
                    tile = currTileRow + ((2 * i) / 16);
                    if (skipTiles != null && skipTiles[tile] != 0) {
                        currSrcY += 16;
                        currSrcC += 8;
                        currSrcCr += 8;
                        currFb += 16;
                        i += 7;
                        continue;
                    }

                    short y1 = (short) (pY[currSrcY] & 0xff);
                    currSrcY++;
                    short y2 = (short) (pY[currSrcY] & 0xff);
                    currSrcY++;
                    short crVal = (short) (pCr[currSrcCr] & 0xff);
                    short cbVal = (short) (pCb[currSrcC] & 0xff);
                    // Same green offset as in the 4:2:0 path, computed inline because it is used
                    // for just these two pixels.
                    short cbcrg = (short)(m_cb_g[cbVal] + m_cr_g[crVal]);
                    currSrcC++;
                    currSrcCr++;

                    byte r1 = (byte)(m_y_cr_r[(y1 << 8) | crVal] & 0xff);
                    byte r2 = (byte)(m_y_cr_r[(y2 << 8) | crVal] & 0xff);
                    byte g1 = (byte)(clip[(int)(y1 - cbcrg) + CLIP_RANGE] & 0xff);
                    byte g2 = (byte)(clip[(int)(y2 - cbcrg) + CLIP_RANGE] & 0xff);
                    byte b1 = (byte)(m_y_cb_b[(y1 << 8) | cbVal] & 0xff);
                    byte b2 = (byte)(m_y_cb_b[(y2 << 8) | cbVal] & 0xff);

                    buffer[currFb++] = (int)(((255L & 0xff) << 24) + ((r1 & 0xff) << 16) + ((g1 & 0xff) << 8) | (b1 & 0xff));
                    buffer[currFb++] = (int)(((255L & 0xff) << 24) + ((r2 & 0xff) << 16) + ((g2 & 0xff) << 8) | (b2 & 0xff));

                }

                // fill in the gap
                currFb += framebufferWidth - w;
                currSrcY += updateWidth - w;

                // The chroma planes are half width, so their row padding is half of Y's.
                currSrcC += (updateWidth - w) / 2;
                currSrcCr += (updateWidth - w) / 2;
            }

            AdjustRgb(x, y, w, h, updateWidth, framebufwidth, pY, buffer, skipTiles);
        }
        
        
        /// Draw YCbCr444 encoded data. Y has full resolution,
        /// chroma components have the same resolution
        ///
        public override void DrawDataYCbCr444(int[] buffer, int framebufwidth, int framebufheight, int x, int y, int w, int h, int updateWidth, 
            byte[] pY, byte[] pCb, byte[] pCr, byte[] skipTiles)
        {
            SetFramebufferSize(framebufwidth, framebufheight);
            
            int currFb = y * framebufferWidth + x;
            int currSrcY = 0;
            int currSrcC = 0;
            int currSrcCr = 0;
            
            ApplyContrastEnhancement(w, h, updateWidth, pY, 8, skipTiles);

            for (int row = 0; row < h; ++row)
            {
                int currTileRow = (row / 16) * 16 * w / CLIP_RANGE;
                int tile = currTileRow;
                for (int col = 0; col < w; ++col)
                {
                    tile = currTileRow + (col / 16);
                    // A skipped tile advances 16 samples in each of the three full-width planes
                    // and 16 framebuffer pixels. col += 15 plus the loop's ++ covers the tile's 16
                    // columns.
                    if (skipTiles != null && skipTiles[tile] != 0) {
                        currSrcY += 16;
                        currSrcC += 16;
                        currSrcCr += 16;
                        currFb += 16;
                        col += 15;
                        continue;
                    }

                    short yVal = (short) (pY[currSrcY] & 0xff);
                    short crVal = (short) (pCr[currSrcCr] & 0xff);
                    short cbVal = (short) (pCb[currSrcC] & 0xff);
                    short cbcrg = (short) (m_cb_g[cbVal] + m_cr_g[crVal]);
                    currSrcY++;
                    currSrcC++;
                    currSrcCr++;

                    byte r = (byte)(m_y_cr_r[(yVal << 8) | crVal] & 0xff);
                    byte g = (byte)(clip[(int)(yVal - cbcrg) + CLIP_RANGE] & 0xff);
                    byte b = (byte)(m_y_cb_b[(yVal << 8) | cbVal] & 0xff);

                    buffer[currFb++] = (int)(((255L & 0xff) << 24) + ((r & 0xff) << 16) + ((g & 0xff) << 8) | (b & 0xff));
                }
                // fill in the gap
                currFb += framebufferWidth - w;
                currSrcY += updateWidth - w;

                // The chroma planes have the same stride as Y, so they skip the same padding.
                currSrcC += updateWidth - w;
                currSrcCr += updateWidth - w;
            }

            AdjustRgb(x, y, w, h, updateWidth, framebufwidth, pY, buffer, skipTiles);
        }
        
        /// <summary>
        /// Ten (ySize, cSize) pairs are supported. An unsupported cSize breaks out of the inner
        /// switch and, like an unsupported ySize, reaches the RcException.
        /// </summary>
        private int[,] GetLookupTable(int ySize, int cSize) {
            switch (ySize) {
            case 2:
                switch (cSize) {
                case 3: return lookupTable233;
                case 4: return lookupTable244;
                }
                break;
            case 3:
                switch (cSize) {
                case 3: return lookupTable333;
                case 4: return lookupTable344;
                }
                break;
            case 4:
                switch (cSize) {
                case 3: return lookupTable433;
                case 4: return lookupTable444;
                }
                break;
            case 5:
                switch (cSize) {
                case 4: return lookupTable544;
                case 5: return lookupTable555;
                }
                break;
            case 6:
                switch (cSize) {
                case 4: return lookupTable644;
                case 5: return lookupTable655;
                }
                break;
            }
            throw new RcException("Unknown Quantization");
        }

        /// Draw YCbCr420 (I420) with Quantized Color encoding. Y has full resolution,
        /// each chroma component has both vertical and horizontal resolution halved. 
        ///
        public override void DrawDataYCbCr420Quantized(int[] buffer, int framebufwidth, int framebufheight, int ySize, int cSize,
            int x, int y, int w, int h, int updateWidth, byte[] pY, ushort[] pC, byte[] skipTiles)
        {
            // Fetching the table first means unsupported sizes throw before the line buffers or
            // the Y samples are touched.
            int[,] lut = GetLookupTable(ySize, cSize);
            SetFramebufferSize(framebufwidth, framebufheight);

            int currFb = y * framebufferWidth + x;
            int currSrcY = 0;
            int currSrcC = 0;
            
            // The contrast tables keep each level below 2^ySize, so enhanced Y values stay valid
            // row indexes into lut.
            ApplyContrastEnhancement(w, h, updateWidth, pY, ySize, skipTiles);

            for (int j = 0; j < h / 2; ++j)
            {
                // In the quantized paths, tile coordinates include the update's y and x offsets.
                // Here the framebuffer row is j * 2 + y.
                int currTileRow = ((j * 2 + y) / 16) * 16 * w / CLIP_RANGE;
                int tile = currTileRow;
                for (int i = 0; i < w / 2; ++i)
                {
                    tile = currTileRow + ((x + 2 * i) / 16);
                    if (skipTiles != null && skipTiles[tile] != 0) {
                        currSrcY += 16;
                        currSrcC += 8;
                        currFb += 16;
                        i += 7;
                        continue;
                    }
                    // Each pC entry is already the packed chroma index and is used directly as the
                    // lut column, so it must be below 2^(2 * cSize).
                    short c = (short) pC[currSrcC];
                    currSrcC++;
                    short y1 = (short) (pY[currSrcY] & 0xff);
                    // Each chroma sample colors a 2x2 block. The pixel below is read at source
                    // offset updateWidth and written at framebuffer offset framebufferWidth.
                    buffer[currFb] = lut[y1, c];
                    y1 = (short) (pY[currSrcY + updateWidth] & 0xff);
                    buffer[currFb + framebufferWidth] = lut[y1, c];
                    currSrcY++;
                    currFb++;
                    y1 = (short) (pY[currSrcY] & 0xff);
                    buffer[currFb] = lut[y1, c] ;
                    y1 = (short) (pY[currSrcY + updateWidth] & 0xff);
                    buffer[currFb + framebufferWidth] = lut[y1, c];
                    currSrcY++;
                    currFb++;
                }

                // Skips the row already written as the lower half of the blocks, plus the padding
                // of both rows.
                currFb += 2 * framebufferWidth - w;
                currSrcY += 2 * updateWidth - w;
                // The chroma stride is half of updateWidth, advanced once per pair of rows. The
                // quantized paths never call AdjustRgb.
                currSrcC += (updateWidth - w) / 2;
            }
        }

        /// Draw YCbCr422 with Quantized Color encoded data. Y has full resolution,
        /// each chroma component has full vertical, but halved horizontal
        /// resolution.
        ///
        public override void DrawDataYCbCr422Quantized(int[] buffer, int framebufwidth, int framebufheight, int ySize, int cSize,
            int x, int y, int w, int h, int updateWidth, byte[] pY, ushort[] pC, byte[] skipTiles)
        {
            int[,] lut = GetLookupTable(ySize, cSize);
            SetFramebufferSize(framebufwidth, framebufheight);

            int currFb = y * framebufferWidth + x;
            int currSrcY = 0;
            int currSrcC = 0;
            
            ApplyContrastEnhancement(w, h, updateWidth, pY, ySize, skipTiles);

            for (int j = 0; j < h; ++j)
            {
                int currTileRow = ((j + y) / 16) * 16 * w / CLIP_RANGE;
                int tile = currTileRow;
                for (int i = 0; i < w / 2; ++i)
                {
                    tile = currTileRow + ((x + 2 * i) / 16);
                    if (skipTiles != null && skipTiles[tile] != 0) {
                        currSrcY += 16;
                        currSrcC += 8;
                        currFb += 16;
                        i += 7;
                        continue;
                    }
                    // One chroma index serves two horizontally adjacent pixels, each colored by
                    // its own Y level.
                    short c = (short) pC[currSrcC];
                    currSrcC++;
                    short y1 = (short) (pY[currSrcY] & 0xff);
                    buffer[currFb] = lut[y1, c];
                    currSrcY++;
                    currFb++;
                    y1 = (short) (pY[currSrcY] & 0xff);
                    buffer[currFb] = lut[y1, c];
                    currSrcY++;
                    currFb++;
                }
                currFb += framebufferWidth - w;
                currSrcY += updateWidth - w;
                
                currSrcC += (updateWidth - w) / 2;
            }
        }
        
        /// Draw YCbCr444 with Quantized Color encoded data. Y has full resolution,
        /// chroma components have the same resolution
        ///
        public override void DrawDataYCbCr444Quantized(int[] buffer, int framebufwidth, int framebufheight, int ySize, int cSize,
            int x, int y, int w, int h, int updateWidth, byte[] pY, ushort[] pC, byte[] skipTiles)
        {
            int[,] lut = GetLookupTable(ySize, cSize);

            SetFramebufferSize(framebufwidth, framebufheight);
            
            int currFb = y * framebufferWidth + x;
            int currSrcY = 0;
            int currSrcC = 0;
            
            ApplyContrastEnhancement(w, h, updateWidth, pY, ySize, skipTiles);

            for (int row = 0; row < h; ++row)
            {
                int currTileRow = ((row + y) / 16) * 16 * w / CLIP_RANGE;
                int tile = currTileRow;
                for (int col = 0; col < w; ++col)
                {
                    tile = currTileRow + ((x + col) / 16);
                    if (skipTiles != null && skipTiles[tile] != 0) {
                        currSrcY += 16;
                        currSrcC += 16;
                        currFb += 16;
                        col += 15;
                        continue;
                    }
                    short y1 = (short) (pY[currSrcY] & 0xff);
                    // Full-resolution chroma: one packed index per pixel.
                    short c = (short) pC[currSrcC];
                    buffer[currFb] = lut[y1, c];
                    currSrcY++;
                    currSrcC++;
                    currFb++;
                }

                currFb += framebufferWidth - w;
                currSrcY += updateWidth - w;

                currSrcC += updateWidth - w;
            }
        }

        /// <summary>
        /// sourceWidth is the Y row stride. pImage is the framebuffer written by the draw, starting
        /// at (x, y) with stride fbImageWidth. Tiles are located from j and i only, as in the
        /// unquantized draws.
        /// </summary>
        private void AdjustRgb(int x, int y, int w, int h, int sourceWidth, int fbImageWidth, byte[] pY, int[] pImage, byte[] skipTiles)
        {
            bool r = clientPostprocessingEnabled;

            if (r)
            {
                int currSrc = 0;
                int currDest = (y * fbImageWidth) + x;
                for (int j = 0; j < h; ++j)
                {
                    int currTileRow = ((j / 16) * 16) * w / CLIP_RANGE;
                    int tile = currTileRow;
                    for (int i = 0; i < w; ++i)
                    {
                        tile = currTileRow + ((i) / 16);
                        if (skipTiles != null && skipTiles[tile] != 0) {
                            currSrc += 16;
                            currDest += 16;
                            i += 15;
                            continue;
                        }
                        int srcPixel = pImage[currDest];
                        int red = (srcPixel >> 16) & 0xff;
                        int green = (srcPixel >> 8) & 0xff;
                        int blue = srcPixel & 0xff;
                        int destPixel = pY[currSrc++] & 0xff;

                        // Integer luma of the converted pixel. The weights 77, 150 and 29 sum to
                        // 256 and approximate the BT.601 factors 0.299, 0.587 and 0.114.
                        int mult = (77 * red + 150 * green + 29 * blue) / 256; 
                        // Pixel brighter than Y by more than 1: scale all channels by destPixel /
                        // mult. mult is at least 2 here. Gray 200 with Y 150 becomes 200 * 150 /
                        // 200 = 150.
                        if ((mult - destPixel) > 1)
                        {
                            red = red * destPixel / mult;
                            green = green * destPixel / mult;
                            blue = blue * destPixel / mult;
                        }
                        else if ((destPixel - mult) > 1)
                        {
                            // Pixel darker than Y by more than 1: scale each channel's distance
                            // from white instead. mult is at most 253 here, so 255 - mult is at
                            // least 2. Gray 100 with Y 150 becomes 255 - 155 * 105 / 155 = 150.
                            destPixel = (255 - destPixel);
                            mult = (255 - mult);
                            
                            red = 255 - (255 - red) * destPixel / mult;
                            green = 255 - (255 - green) * destPixel / mult;
                            blue = 255 - (255 - blue) * destPixel / mult;
                        }
                        else
                        {
                            // Within 1 of Y the pixel is left as it is. currSrc has already
                            // advanced, so only the destination needs moving.
                            currDest++;
                            continue;
                        }
                        // Rewritten with alpha 255. The & 0xff masks keep each channel in its own
                        // byte.
                        pImage[currDest++] = (int)(((255L & 0xff) << 24) + ((red & 0xff) << 16) + ((green & 0xff) << 8)+ (blue & 0xff));
                    }

                    // Skips the padding of the Y plane and of the framebuffer row to reach the
                    // next row.
                    currSrc += sourceWidth - w;
                    currDest += fbImageWidth - w;
                }
            }
       }
    }
}
