/*
 * Decodes LBE rectangles in managed code and renders them through a YCbCrRenderer. HandleUpdate
 * walks the rectangle in 16x16 tiles in row order, reading a skip count before each run of tiles.
 * Each tile that is not skipped is decoded by decodeTile from the bit reader into a luma array and
 * a subsampled chroma array, then copied into the framebuffer-sized planes pY and pC, and its flag
 * in skipTiles stays 0. Render then hands both planes and the flags to the renderer. SetResolution
 * must have sized the planes before HandleUpdate writes into them, and the virtual size and
 * divisor methods define the chroma layout.
 */
using System;
using System.Drawing;
using log4net;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive
{
    class ImageDecoderLbeCs : ImageDecoderLbe
    {
        /// <summary>
        /// Luma plane with one byte per framebuffer pixel, written with row stride fbImageWidth.
        /// </summary>
        protected byte[] pY = null;
        /// <summary>
        /// Chroma plane with one ushort per subsampled position, sized by dividing the pixel count
        /// by both chroma divisors; rows are written with stride fbImageWidth / GetDivisorForCX.
        /// </summary>
        protected ushort[] pC = null;
        /// <summary>
        /// One flag per 16x16 tile of the current update in row order: 1 marks a tile the stream
        /// skipped or never reached, 0 a tile decoded in this update.
        /// </summary>
        protected byte[] skipTiles = null;

        protected YCbCrRenderer ycrcb;

        protected ImageDecoderLbeCs(ILog logger, RfbHandler rfbHandler, int bitstreamFormat)
            : base(logger, rfbHandler, bitstreamFormat)
        {
            this.ycrcb = YCbCrRenderer.GetYCbCrRenderer(logger);
        }

        // default bit-stream coding
        public ImageDecoderLbeCs(ILog logger, RfbHandler rfbHandler) :
            this(logger, rfbHandler, 0) { }

        public override int ContrastEnhance
        {
            set
            {
                ycrcb.ContrastEnhance = value;
            }
        }

        public override bool ClientPostprocessingEnabled
        {
            set
            {
                ycrcb.ClientPostprocessingEnabled = value;
            }
        }
        /// <summary>
        /// Reallocates the three buffers only when the size differs from fbImageWidth and
        /// fbImageHeight as they stand before base.SetResolution runs. For 1920x1088 this gives
        /// 2,088,960 luma bytes, 522,240 chroma entries with the 2x2 divisors, and 8,160 tile
        /// flags.
        /// </summary>
        protected override void SetResolution(int w, int h)
        {
            if (fbImageWidth != w || fbImageHeight != h)
            {
                int numberOfPixels = w * h;
                int numberOfTiless = numberOfPixels / 256;
                pY = new byte[numberOfPixels];
                pC = new ushort[numberOfPixels / GetDivisorForCX() / GetDivisorForCY()];
                skipTiles = new byte[numberOfTiless];

            }
            base.SetResolution(w, h);
        }

        /// <summary>
        /// Luma sample width in bits from the low three bits of subencoding: 2 and 3 give 2, 4 and
        /// 5 give 3, 6 and 7 give 4, and 0 or 1 throws. With at most 4 bits, every luma value fits
        /// the byte plane.
        /// </summary>
        protected virtual int GetYSize(uint subencoding)
        {
            switch (subencoding & 0x07)
            {
                case 2:
                case 3:
                    return 2;

                case 4:
                case 5:
                    return 3;

                case 6:
                case 7:
                    return 4;

                default:
                    throw new RcException("LBE: unknown subencoding");
            }
        }

        /// <summary>
        /// Chroma width in bits from the same three bits: 2, 4 and 6 give 3, while 3, 5 and 7 give
        /// 4, and 0 or 1 throws. HandleUpdate doubles it, so subencoding 5 reads 8-bit chroma
        /// samples.
        /// </summary>
        protected virtual int GetCSize(uint subencoding)
        {
            switch (subencoding & 0x07)
            {
                case 2:
                case 4:
                case 6:
                    return 3;

                case 3:
                case 5:
                case 7:
                    return 4;

                default:
                    throw new RcException("LBE: unknown subencoding");
            }
        }

        /// <summary>
        /// Bit width of the explicit run length after escape code 14 for luma. That allows up to
        /// 255 + 3 = 258, so the length check in decodeTile rejects runs past the 256 samples of a
        /// tile.
        /// </summary>
        protected int GetRunSizeForY()
        {
            return 8;
        }

        /// <summary>
        /// Same for chroma: 6 bits under bitstream version 0, giving runs up to 66 against 64
        /// samples, otherwise 8 bits.
        /// </summary>
        protected int GetRunSizeForC()
        {
            if (this.bitstreamVersion == 0)
            {
                return 6;
            }
            else
            {
                return 8;
            }
        }

        protected virtual int GetPixelsPerTileY()
        {
            return 16 * 16;
        }

        /// <summary>
        /// 64 matches 8x8 for the default 2x2 divisors. The copy loop in HandleUpdate reads 16 /
        /// GetDivisorForCY rows of 16 / GetDivisorForCX samples from the array sized by this value.
        /// </summary>
        protected virtual int GetPixelsPerTileC()
        {
            return 4 * 16;
        }

        protected virtual int GetDivisorForCX()
        {
            return 2;
        }

        protected virtual int GetDivisorForCY()
        {
            return 2;
        }

        /// <summary>
        /// Decodes one rectangle into pY, pC and skipTiles, renders it, and replaces rect with a
        /// region derived from the decoded tiles. A negative skip count ends the rectangle early,
        /// and every tile not visited is then flagged as skipped.
        /// </summary>
        protected override void HandleUpdate(uint subencoding, ref Rectangle rect)
        {
            // Reset read-ahead bit buffer
            readAheadBitBuffer = 0;
            readAheadBitCount = 0;

            // Reset read-ahead overhang bit buffer
            readAheadOverhangBitBuffer = 0;
            readAheadOverhangBitCount = 0;

            int tileWidthScaleDownForC = GetDivisorForCX();
            int tileHeightScaleDownForC = GetDivisorForCY();
            int ySize = GetYSize(subencoding);
            int cSize = GetCSize(subencoding);
            int tileOffsetY = 0;
            int tileOffsetC = 0;
            int numberOfTilesX = rect.Width / 16;
            // After a full row of tiles the offset has advanced only one pixel row (16 per tile),
            // so 15 more rows reach the next tile row. With width 64, four tiles bring it to 64,
            // and adding 960 gives 1024, which is 16 * 64.
            int additionalRowPointerOffsetForY = (16 - 1) * rect.Width;
            // Same for chroma. With 2x2 divisors and width 64, a tile row advances 4 * 8 = 32, and
            // 7 * 32 = 224 more lands on 256, the start of chroma row 8.
            int additionalRowPointerOffsetForC = (16 / tileHeightScaleDownForC - 1) * (rect.Width / tileWidthScaleDownForC);
            int tileCount = 0;
            int numberOfTilesToSkip = ReadHextileSkipCount();
            int numberOfTiles = rect.Width * rect.Height / 256;

            // Extent of decoded tile origins relative to rect; xMin still at int.MaxValue
            // afterwards means no tile was decoded.
            int xMin = int.MaxValue;
            int yMin = int.MaxValue;
            int xMax = 0;
            int yMax = 0;

            // Flags are cleared for every update, so a 1 only ever marks a tile skipped or not
            // reached in this one.
            Fill(this.skipTiles, (byte)0);
            int skipTilesOffset = 0;

            for (int tileRow = 0; tileRow < rect.Height; tileRow += 16 /* Hive: 16x16 "macro" */)
            {
                for (int tileCol = 0; tileCol < rect.Width; tileCol += 16)
                {
                    // A negative skip count marks the end of tile data; the matching check after
                    // the inner loop stops the outer loop too.
                    if (numberOfTilesToSkip < 0)
                    {
                        break;
                    }
                    
                    if (numberOfTilesToSkip > 0)
                    {
                        // determine the next tile to work on
                        if (tileCount == numberOfTilesX)
                        {
                            tileCount = 0;
                            tileOffsetY += additionalRowPointerOffsetForY;
                            tileOffsetC += additionalRowPointerOffsetForC;
                        }

                        // point to the next tile
                        tileOffsetY += 16;
                        tileOffsetC += (16 / tileWidthScaleDownForC);

                        tileCount++;

                        numberOfTilesToSkip--;

                        // The row wrap above runs at the start of each tile, skipped or decoded,
                        // so offsets stay in step either way.
                        this.skipTiles[skipTilesOffset] = 1;
                    }
                    else
                    {
                        // The returned byte count is not used; the tile is decoded from the bit
                        // stream itself.
                        ReadHextileByteCount();

                        // determine the next tile to work on
                        if (tileCount == numberOfTilesX)
                        {
                            tileCount = 0;
                            tileOffsetY += additionalRowPointerOffsetForY;
                            tileOffsetC += additionalRowPointerOffsetForC;
                        }

                        if (tileCol < xMin)
                        {
                            xMin = tileCol;
                        }
                        if (tileRow < yMin)
                        {
                            yMin = tileRow;
                        }
                        if (tileCol > xMax)
                        {
                            xMax = tileCol;
                        }
                        if (tileRow > yMax)
                        {
                            yMax = tileRow;
                        }

                        // decodeTile writes every entry of both arrays before the copies below.
                        // Passing cSize * 2 makes each chroma read twice the chroma width, held in
                        // one ushort.
                        UInt16[] Y = new UInt16[GetPixelsPerTileY()]; // Y
                        UInt16[] C = new UInt16[GetPixelsPerTileC()]; // CRCB
                        decodeTile(ySize, cSize * 2, Y, C);

                        // Copy the Y-values
                        for (int yRow = 0; yRow < 16; yRow++)
                        {
                            // pos uses fbImageWidth as the row stride, while tile offsets advance
                            // by rect.Width; the two agree when the rectangle spans the
                            // framebuffer width.
                            int pos = tileOffsetY + (yRow * fbImageWidth);
                            int tileRowPos = yRow * 16;

                            for (int xCol = 0; xCol < 16; xCol++)
                            {
                                // Luma values are at most 4 bits wide, so narrowing to byte keeps
                                // them whole.
                                this.pY[pos + xCol] = (byte)Y[tileRowPos + xCol];
                            }
                        }

                        // copy the CrCb-values
                        for (int tileRowC = 0; tileRowC < (16 / tileHeightScaleDownForC); tileRowC++)
                        {
                            // Copies one chroma row of 16 / divisorX samples. With 2x2 divisors,
                            // row r of the 8x8 tile goes to tileOffsetC + r * fbImageWidth / 2.
                            Array.Copy(C, tileRowC * 16 / tileWidthScaleDownForC, this.pC, tileOffsetC + (tileRowC * this.fbImageWidth / tileWidthScaleDownForC), 16 / tileWidthScaleDownForC);
                        }

                    	// update to the next tile
                        tileOffsetY += 16;
                        tileOffsetC += (16 / tileWidthScaleDownForC);

                        tileCount++;

                        // Padding follows each tile's data, and the skip count for the next run of
                        // tiles comes after it.
                        ReadHextilePadding();
                        numberOfTilesToSkip = ReadHextileSkipCount();
                    }
                    skipTilesOffset++;
                }
                if (numberOfTilesToSkip < 0)
                {
                    break;
                }
            }

            // Tiles from skipTilesOffset on were not visited because of the end marker, and are
            // flagged for Render like skipped tiles.
            Fill(this.skipTiles, skipTilesOffset, numberOfTiles, (byte)1);


            // now wait until all the data is there
            stream.Stall((readAheadBitCount/* bits*/ +
                          readAheadOverhangBitCount/* bits */) / 8/* to bytes */);

            this.Render(rect, ySize, cSize);

            // When no tile was decoded, the caller receives an empty rectangle.
            if (xMin == int.MaxValue)
            {
                rect = Rectangle.Empty;
            }
            else
            {
                rect = new Rectangle(rect.Left + xMin, rect.Top + yMin, rect.Left + xMax - xMin + 16, rect.Top + yMax - yMin + 16);
            }
        }

        /// <summary>
        /// Passes rect.Width as the stride of both planes, along with the tile flags from this
        /// update.
        /// </summary>
        protected virtual void Render(Rectangle rect, int ySize, int cSize)
        {
            ycrcb.DrawDataYCbCr420Quantized(argbDecodeBuffer, fbImageWidth, fbImageHeight, ySize, cSize, rect.Left, rect.Top, rect.Width, rect.Height, rect.Width, pY, pC, skipTiles);
        }

        /// <summary>
        /// Reads one tile from the bit stream: all luma samples first, then all chroma samples. pY
        /// and pC here are the per-tile arrays from HandleUpdate, not the plane fields of the same
        /// names.
        /// </summary>
        private void decodeTile(int ySize, int cSize, UInt16[] pY, UInt16[] pC)
        {
            int outwardCBits;
            int blockAllocation;
            UInt16[] outputPageBuffer;
            int tileRunSize;
            int tileSetSize;

            // Execute this method for Y-values and C-values
            for (int decodeYC = 0; decodeYC <= 1; decodeYC++)
            {
                if (decodeYC == 0) // Y-Values
                {
                    outwardCBits = ySize;
                    // blockAllocation is the row length inside the tile, so p = blockAllocation
                    // copies the sample directly above: 16 for luma, 8 for chroma with the default
                    // divisor.
                    blockAllocation = 16;
                    outputPageBuffer = pY;
                    tileRunSize = GetRunSizeForY();
                    tileSetSize = GetPixelsPerTileY();
                }
                else // C-Valuess
                {
                    outwardCBits = cSize;
                    blockAllocation = 16 / GetDivisorForCX();
                    outputPageBuffer = pC;
                    tileRunSize = GetRunSizeForC();
                    tileSetSize = GetPixelsPerTileC();
                }

                int i = 0;
                while (i < tileSetSize)
                {
                    // Flag bit 0 means one literal sample of outwardCBits bits.
                    if (GetNextBits(1) == 0)
                    {
                        outputPageBuffer[i++] = (UInt16)GetNextBits(outwardCBits);
                    }
                    else
                    {
                        int j = 0, code, p;

                        // Bit 1 of the 2-bit code picks the source: when set, the run copies the
                        // previous sample (p = 1); when clear, it copies the sample one tile row
                        // above.
                        code = GetNextBits(2);
                        if ((code & 2) != 0)
                        {
                            p = 1;
                        }
                        else
                        {
                            p = blockAllocation;
                        }

                        // Bit 0 clear gives a run of 1 or 2 from one more bit. Set reads a 4-bit
                        // code: 0 to 13 give 3 to 16, 14 an explicit length of tileRunSize bits
                        // plus 3, and 15 the rest of the tile. For example, code 3 followed by 5
                        // repeats the previous sample 8 times.
                        if ((code & 1) == 0)
                        {
                            j = 1 + GetNextBits(1);
                        }
                        else
                        {
                            code = GetNextBits(4);

                            if (code <= 13)
                            {
                                j = code + 3;
                            }
                            else if (code == 14)
                            {
                                j = GetNextBits(tileRunSize) + 3;
                            }
                            else
                            {
                                j = tileSetSize - i;
                            }
                        }

                        // A run must fit the samples still left in this tile's luma or chroma
                        // part.
                        if (j > tileSetSize - i)
                        {
                            throw new RcException("LBE: run length exceeds tile");
                        }
                        
                        do
                        {
                            // Positions with no sample p back, such as the first tile row under p
                            // = blockAllocation, get 0. Each copy may read an entry written
                            // earlier in the same run, which is how p = 1 repeats one value.
                            outputPageBuffer[i] = i < p ? (UInt16)0 : outputPageBuffer[i - p];
                            i++;
                            j--;
                        }
                        while (j > 0);
                    }
                }
            }
        }
    }
}
