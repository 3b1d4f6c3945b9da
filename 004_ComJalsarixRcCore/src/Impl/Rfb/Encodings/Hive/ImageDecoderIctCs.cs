/*
 * Decodes one ICT-coded rectangle per HandleUpdate call. The low four subencoding bits select the
 * quantisation tables, the bit reader is reset, and the tiles are walked row by row, with a skip
 * count read before each coded tile. Each coded tile's six blocks are Huffman-decoded into
 * icttiles and inverse-transformed by InverseDct straight into the Y, Cb and Cr planes. The planes
 * and the per-tile skip flags then go to the YCbCr renderer. SetResolution sizes these buffers and
 * keeps them for later updates, and the rectangle passed in comes back shrunk to the tiles
 * actually decoded.
 */
using System;
using System.Drawing;
using System.Linq;
using Com.Jalsarix.Core;
using log4net;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive
{
    /// <summary>
    /// The managed ICT decoder, 4:2:0: each 16x16 tile carries 4 luma blocks and one Cb and one Cr
    /// block of 8x8 DCT coefficients, Huffman coded as in baseline JPEG (DC difference, then the AC
    /// run/size codes in zig-zag order), dequantised by the tables of the tile's quality level (the
    /// low four bits of the subencoding) and turned into pixels by the inverse DCT. Subclasses change
    /// the chroma layout. The tables are those of baseline JPEG (IctTables).
    /// </summary>
    class ImageDecoderIctCs : ImageDecoderIct
    {
        /// <summary>One Huffman code: its length in bits, its bits, and the symbol it stands for.</summary>
        protected class HuffEntry
        {
            public int Length;
            public int Code;
            public int Symbol;
        }

        /// <summary>
        /// Starts at -1, outside the 0..15 range of the subencoding's low four bits, so the first
        /// update always loads tables.
        /// </summary>
        protected int ccr = -1;
        protected int[] currentYQTable;
        protected int[] currentCQTable;
        /// <summary>
        /// These four tables do not depend on the quality level, so HookUpQuanttable builds them
        /// only on its first call.
        /// </summary>
        protected HuffEntry[] pHuffDcL, pHuffAcL, pHuffDcC, pHuffAcC;
        /// <summary>
        /// Coefficients, six 64-entry blocks per tile, addressed by tile index; each block is
        /// zeroed before it is decoded.
        /// </summary>
        protected short[] icttiles;
        /// <summary>
        /// pY is full resolution; pCb and pCr are reduced by both chroma divisors. skipTiles holds
        /// one flag per 16x16 tile.
        /// </summary>
        protected byte[] pY, pCb, pCr, skipTiles;
        /// <summary>
        /// DC predictions per component; each block's DC is coded as a difference from the previous
        /// block of the same component.
        /// </summary>
        protected int lastDcY, lastDcCb, lastDcCr;
        protected readonly InverseDct transform = new InverseDct();
        protected readonly YCbCrRenderer ycrcb;

        public ImageDecoderIctCs(ILog logger, RfbHandler rfbHandler) : this(logger, rfbHandler, BITSTREAM_VERSION_HIVE)
        {
        }

        public ImageDecoderIctCs(ILog logger, RfbHandler rfbHandler, int bitstreamVersion) : base(logger, rfbHandler, bitstreamVersion)
        {
            ycrcb = YCbCrRenderer.GetYCbCrRenderer(logger);
        }

        public override int ContrastEnhance { set { ycrcb.ContrastEnhance = value; } }
        public override bool ClientPostprocessingEnabled { set { ycrcb.ClientPostprocessingEnabled = value; } }

        protected virtual int GetDivisorForCX() { return 2; }
        protected virtual int GetDivisorForCY() { return 2; }

        /// <summary>8x8 blocks in a tile: 4 luma, then the chroma blocks.</summary>
        protected virtual int GetNumberOfColorsPerHextile() { return 6; }

        /// <summary>The eHive bitstreams restart the DC prediction at every tile.</summary>
        protected virtual bool NeedResetDcForEachTile() { return bitstreamVersion != BITSTREAM_VERSION_HIVE; }

        /// <summary>
        /// Reallocates only when the size changes, so updates at the same resolution reuse the
        /// buffers. For example, 1024x768 gives 3072 tiles, a 196608-byte pCb and 3072*6*64 =
        /// 1179648 coefficients.
        /// </summary>
        protected override void SetResolution(int w, int h)
        {
            if (fbImageWidth != w || fbImageHeight != h)
            {
                int tiles = w * h / 256;
                pY = new byte[w * h];
                pCb = new byte[w * h / GetDivisorForCX() / GetDivisorForCY()];
                pCr = new byte[pCb.Length];
                skipTiles = new byte[tiles];
                icttiles = new short[tiles * GetNumberOfColorsPerHextile() * 64];
            }
            base.SetResolution(w, h);
        }

        /// <summary>Selects the quantisation and Huffman tables of the quality level ccr.</summary>
        protected void HookUpQuanttable()
        {
            currentYQTable = IctTables.Quantisation(ccr, false);
            currentCQTable = IctTables.Quantisation(ccr, true);
            if (pHuffDcL == null)
            {
                pHuffDcL = Huffman(IctTables.DcLuminanceBits, IctTables.DcValues);
                pHuffAcL = Huffman(IctTables.AcLuminanceBits, IctTables.AcLuminanceValues);
                pHuffDcC = Huffman(IctTables.DcChrominanceBits, IctTables.DcValues);
                pHuffAcC = Huffman(IctTables.AcChrominanceBits, IctTables.AcChrominanceValues);
            }
        }

        private static HuffEntry[] Huffman(byte[] bits, byte[] values)
        {
            // Each triple from IctTables.Codes is read as length, code and symbol, in that order.
            return IctTables.Codes(bits, values).Select(c => new HuffEntry { Length = c[0], Code = c[1], Symbol = c[2] }).ToArray();
        }

        /// <summary>
        /// Reads one bit at a time, most significant first, and after each bit scans the whole
        /// table for an entry of that length and value. If no code matches within 16 bits, an
        /// RcException is thrown.
        /// </summary>
        private int DecodeSymbol(HuffEntry[] table)
        {
            int code = 0;
            for (int length = 1; length <= 16; length++)
            {
                code = (code << 1) | GetNextBits(1);
                foreach (HuffEntry e in table)
                {
                    if (e.Length == length && e.Code == code)
                    {
                        return e.Symbol;
                    }
                }
            }
            throw new RcException(T._("ICT: invalid Huffman code"));
        }

        /// <summary>A coefficient of `size` bits, in the JPEG one's-complement form for negative values.</summary>
        private int Extend(int size)
        {
            if (size == 0) return 0;
            int v = GetNextBits(size);
            // When the top bit is clear the value is negative. With size 3, v=1 gives 1-8+1 = -6,
            // v=0 gives -7, and v=5 stays 5.
            return v < (1 << (size - 1)) ? v - (1 << size) + 1 : v;
        }

        /// <summary>
        /// Decodes one block into coef[ofs..ofs+63] (row order, dequantised) and returns its DC value,
        /// the prediction for the next block of the component.
        /// </summary>
        protected int DecodeHuffmann(short[] coef, int ofs, int lastDc, int[] q, HuffEntry[] dc, HuffEntry[] ac)
        {
            // The DC symbol is a bit size; the bits read for it are a difference added to the
            // prediction.
            int dcValue = lastDc + Extend(DecodeSymbol(dc));
            // Only non-zero coefficients are written, so the caller must zero the block
            // beforehand.
            coef[ofs] = (short)(dcValue * q[0]);
            for (int k = 1; k < 64; )
            {
                int rs = DecodeSymbol(ac);
                // High nibble: the number of zero coefficients to skip. Low nibble: the bit size
                // of the next coefficient.
                int run = rs >> 4, size = rs & 0xF;
                if (size == 0)
                {
                    // Run 0 with size 0 ends the block. Run 15 with size 0 stands for 16 zeros.
                    if (run != 15) break;
                    k += 16;
                    continue;
                }
                k += run;
                // Stops a run that would go past the 64th coefficient instead of writing outside
                // the block.
                if (k > 63) break;
                // q is indexed by the zig-zag position k, while the value goes to its row-order
                // slot ZigZag[k].
                coef[ofs + IctTables.ZigZag[k]] = (short)(Extend(size) * q[k]);
                k++;
            }
            return dcValue;
        }

        protected override void HandleUpdate(uint subencoding, ref Rectangle rect)
        {
            if (ccr != (0xf & subencoding))
            {
                ccr = (int)(0xf & subencoding);
                HookUpQuanttable();
            }
            // Clears any buffered bits, including the overhang, so that this rectangle's bitstream
            // is read from its start.
            readAheadBitBuffer = readAheadBitCount = 0;
            readAheadOverhangBitBuffer = readAheadOverhangBitCount = 0;
            // Row stride of the chroma planes for this rectangle.
            int cWidth = rect.Width / 2;
            int numTiles = rect.Width * rect.Height / 256;
            int tileIdx = 0;
            // int.MaxValue marks that no tile has been decoded yet; the final rectangle is then
            // empty.
            int minX = int.MaxValue, minY = int.MaxValue, maxX = 0, maxY = 0;
            lastDcY = lastDcCb = lastDcCr = 0;
            ImageDecoderHive.Fill(skipTiles, (byte)0);
            // A negative count ends both loops; tiles not reached are flagged as skipped after the
            // loops.
            int skipCount = ReadHextileSkipCount();
            for (int y = 0; y < rect.Height && skipCount >= 0; y += 16)
            {
                for (int x = 0; x < rect.Width && skipCount >= 0; x += 16, tileIdx++)
                {
                    // Runs before the skip test, so under eHive a skipped tile also restarts the
                    // prediction.
                    if (NeedResetDcForEachTile())
                    {
                        lastDcY = lastDcCb = lastDcCr = 0;
                    }
                    if (skipCount > 0)
                    {
                        skipCount--;
                        skipTiles[tileIdx] = 1;
                        continue;
                    }
                    // The byte count is read and not used; decoding relies on the Huffman codes
                    // alone.
                    ReadHextileByteCount();
                    minX = Math.Min(minX, x);
                    minY = Math.Min(minY, y);
                    maxX = Math.Max(maxX, x);
                    maxY = Math.Max(maxY, y);
                    for (int block = 0; block < 6; block++)
                    {
                        // Blocks are stored tile by tile. Tile 2, block 5 starts at (12+5)*64 =
                        // 1088.
                        int ofs = (6 * tileIdx + block) * 64;
                        ImageDecoderHive.Fill(icttiles, ofs, ofs + 64, (short)0);
                        if (block < 4)
                        {
                            lastDcY = DecodeHuffmann(icttiles, ofs, lastDcY, currentYQTable, pHuffDcL, pHuffAcL);
                            // Blocks 0 to 3 are the top-left, top-right, bottom-left and
                            // bottom-right 8x8 quarters of the tile. At x=32, y=16, width 64,
                            // block 3 lands at (16+8)*64+32+8 = 1576.
                            int dst = (y + (block / 2) * 8) * rect.Width + x + (block % 2) * 8;
                            transform.Transform(icttiles, ofs, pY, dst, rect.Width);
                        }
                        else
                        {
                            bool cb = block == 4;
                            int last = DecodeHuffmann(icttiles, ofs, cb ? lastDcCb : lastDcCr, currentCQTable, pHuffDcC, pHuffAcC);
                            if (cb) lastDcCb = last; else lastDcCr = last;
                            // A single 8x8 chroma block covers the whole 16x16 tile at half
                            // resolution in both directions.
                            transform.Transform(icttiles, ofs, cb ? pCb : pCr, (y / 2) * cWidth + x / 2, cWidth);
                        }
                    }
                    ReadHextilePadding();
                    // The next count is read only after the tile's padding.
                    skipCount = ReadHextileSkipCount();
                }
            }
            // When the loops end early, every tile from the current index to the end is marked as
            // skipped.
            ImageDecoderHive.Fill(skipTiles, tileIdx, numTiles, (byte)1);
            // Passes the number of whole bytes read ahead but not used by the bit reader to
            // stream.Stall; 13 unused bits make 1 byte.
            stream.Stall((readAheadBitCount + readAheadOverhangBitCount) / 8);
            ycrcb.DrawDataYCbCr420(argbDecodeBuffer, fbImageWidth, fbImageHeight, rect.Left, rect.Top, rect.Width, rect.Height, rect.Width, pY, pCb, pCr, skipTiles);
            // For example, minX 16 and maxX 48 give a width of 48, because the maximums are tile
            // origins and 16 is added for the last tile.
            rect = minX == int.MaxValue ? Rectangle.Empty
                 : new Rectangle(rect.Left + minX, rect.Top + minY, maxX - minX + 16, maxY - minY + 16);
        }

        /// <summary>
        /// The two-dimensional inverse DCT of an 8x8 block, with the level shift of 128 and the
        /// samples clamped to 0..255.
        /// </summary>
        protected class InverseDct
        {
            /// <summary>
            /// A separable transform: the first pass combines each column over the coefficient rows
            /// v, the second combines each row over the columns u. The result is rounded, so 300.4
            /// is written as 255 and -3 as 0.
            /// </summary>
            public void Transform(short[] coef, int ofs, byte[] dst, int dstOfs, int lineWidth)
            {
                double[] tmp = new double[64];
                for (int y = 0; y < 8; y++)
                {
                    for (int u = 0; u < 8; u++)
                    {
                        double s = 0;
                        for (int v = 0; v < 8; v++) s += IctTables.Basis[y, v] * coef[ofs + v * 8 + u];
                        tmp[y * 8 + u] = s;
                    }
                }
                for (int y = 0; y < 8; y++)
                {
                    for (int x = 0; x < 8; x++)
                    {
                        double s = 128;
                        for (int u = 0; u < 8; u++) s += IctTables.Basis[x, u] * tmp[y * 8 + u];
                        dst[dstOfs + y * lineWidth + x] = (byte)Math.Max(0, Math.Min(255, (int)Math.Round(s)));
                    }
                }
            }
        }
    }
}
