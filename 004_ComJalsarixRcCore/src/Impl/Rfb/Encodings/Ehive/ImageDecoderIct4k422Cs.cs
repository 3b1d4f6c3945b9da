/*
 * Decodes one ICT-coded rectangle whose chroma is halved horizontally but keeps every row. The
 * rectangle is walked in 16x16 tiles. A skip count read from the stream says how many tiles to
 * pass over before the next coded one. Each coded tile yields eight 8x8 blocks (four Y, two Cb,
 * two Cr). Each block is Huffman-decoded into icttiles and inverse transformed into the pY, pCb
 * and pCr planes. The planes are converted to ARGB in one call at the end. The DC predictors, the
 * read-ahead bit buffers and skipTiles are base-class fields that this method resets at the start
 * of every update. On return, rect is narrowed to the box of tiles that were actually decoded.
 */
using System.Drawing;
using System.Windows.Forms;

using Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Ehive
{
    class ImageDecoderIct4k422Cs : ImageDecoderIct4kCs
    {
        /// <summary>
        /// Sub-block indices within a tile: Cb upper and lower halves are blocks 4 and 5, Cr upper
        /// and lower halves are 6 and 7.
        /// </summary>
        const int TYPE_CB1 = 4;
        const int TYPE_CB2 = 5;

        const int TYPE_CR1 = 6;
        const int TYPE_CR2 = 7;

        public ImageDecoderIct4k422Cs(log4net.ILog logger, RfbHandler rfbHandler) :
            base(logger, rfbHandler)
        {
        }

        /// <summary>
        /// Chroma keeps full vertical resolution, so each chroma plane is rect.Width/2 wide and
        /// rect.Height tall.
        /// </summary>
        protected override int GetDivisorForCY()
        {
            return 1;
        }

        /// <summary>
        /// Eight 8x8 blocks per tile: four luma blocks plus two blocks each of Cb and Cr, matching
        /// the sub-block loop in HandleUpdate.
        /// </summary>
        protected override int GetNumberOfColorsPerHextile()
        {
            return 8;
        }

        protected override void HandleUpdate(uint subencoding, ref Rectangle rect)
        {
            // For example, a width of 64 gives 4 tiles per row; tileInRow is compared against this
            // value to detect a row wrap.
            int tilesInRow = rect.Width/16;
            // ccr is the low four bits of subencoding, and the quant tables are rebuilt only when
            // it changes. For example, 0x13 and 0x23 both give 3, so the second update reuses the
            // existing tables.
            if (ccr != (0xf & subencoding))
            {
                ccr = (int)(0xf & subencoding);
                HookUpQuanttable();
            }

            // reset read ahead buffer as DC value changes with each hextile and may not be included in preload
            readAheadBitBuffer = 0;
            readAheadBitCount = 0;

            // reset any remaining data of a previous overhang
            readAheadOverhangBitBuffer = 0;
            readAheadOverhangBitCount = 0;

            byte[] pCDst = null;
            int startOffsetDst = 0;
            int linewidthYDst = rect.Width;
            int linewidthCDst = rect.Width / 2;

            int offsetYDst1 = 0;
            // The lower pair of luma blocks starts 8 lines below the upper pair in the same tile.
            int offsetYDst2 = 8 * rect.Width;

            int offsetCDst1 = 0;
            // The chroma plane is half as wide, so 8 lines down is 8 * Width / 2 bytes.
            int offsetCDst2 = 8 * rect.Width / 2;

            // Across a tile row, each cursor moves one line in total: 16 per tile in Y, 8 per tile
            // in C. Adding 15 more lines lands on the next tile row. With width 64: Y reaches 64,
            // plus 960 gives 1024 = 16*64; C reaches 32, plus 480 gives 512 = 16*32.
            int updYLineOffset = 15 * rect.Width;
            int updCLineOffset = 15 * (rect.Width / 2);

            int tileInRow = 0;

            int linewidthCOrY;
            HuffEntry[] huffDcTable = null;
            HuffEntry[] huffAcTable = null;
            int[] quantTable = null;

            // lastDc is a working copy of one component's predictor. dctType (0 = Y, 1 = Cb, 2 =
            // Cr) selects which field receives the value DecodeHuffmann returns.
            int lastDc = 0;
            int dctType = -1;

            // reset last dc, should be independent for each hextile
            lastDcY = lastDcCb = lastDcCr = 0;

            // A positive count means that many tiles are skipped before the next coded tile; a
            // negative count ends the coded data for this rectangle.
            int skipCount = ReadHextileSkipCount();
            // For example, 64x32 gives 8 tiles; this bound is used for marking the trailing tiles
            // as skipped.
            int numTiles = (rect.Width * rect.Height) / (16 * 16);
            // The minimums start at int.MaxValue so that the check at the end can tell when no
            // tile was decoded.
            int minWrittenX = int.MaxValue;
            int minWrittenY = int.MaxValue;
            int maxWrittenX = 0;
            int maxWrittenY = 0;
            int tileIdx = 0;
            // All tiles start unmarked; a skipped tile is set to 1 here or by the trailing fill
            // after the loops.
            ImageDecoderHive.Fill(skipTiles, (byte)0);

            for (int lineOffset = 0; lineOffset < rect.Height; lineOffset += 16)
            {
                for (int x = 0; x < rect.Width; x += 16)
                {
                    // If this returns false, the predictors are reset only once per update, above,
                    // and carry over from tile to tile.
                    if (NeedResetDcForEachTile())
                    {
                        // ISO JPEG / ITU T-81:
                        // there are two techniques allowed for resetting the DC, first one is make sure before each MCU row
                        // and the second is make sure before each MCU.
                        lastDcY = lastDcCb = lastDcCr = 0;
                    }

                    // A negative count leaves the inner loop, and the same check after it leaves
                    // the outer loop.
                    if (skipCount < 0)
                        break;

                    // A skipped tile still moves every cursor by a coded tile's net advance (Y
                    // +16, C +8) and bumps tileIdx. This keeps later tiles at the right plane
                    // offsets and coefficient slots.
                    if (skipCount > 0)
                    {
                        // skip tile(s), but increment surrounding members
                        if (tileInRow == tilesInRow)
                        {
                            tileInRow = 0;
                            offsetYDst1 += updYLineOffset;
                            offsetYDst2 += updYLineOffset;

                            offsetCDst1 += updCLineOffset;
                            offsetCDst2 += updCLineOffset;
                        }
                        offsetYDst1 += 16;
                        offsetYDst2 += 16;

                        offsetCDst1 += 8;
                        offsetCDst2 += 8;

                        tileInRow++;
                        skipCount--;

                        skipTiles[tileIdx] = 1;
                        tileIdx++;
                        continue;
                    }

                    // The byte count is read and its value not used.
                    ReadHextileByteCount();

                    // Track the outermost origins of the coded tiles for the dirty rectangle
                    // returned in rect.
                    if (x < minWrittenX)
                    {
                        minWrittenX = x;
                    }
                    if (lineOffset < minWrittenY)
                    {
                        minWrittenY = lineOffset;
                    }

                    if (x > maxWrittenX)
                    {
                        maxWrittenX = x;
                    }
                    if (lineOffset > maxWrittenY)
                    {
                        maxWrittenY = lineOffset;
                    }

                    for (int subTileCount = 0; subTileCount <= 7; subTileCount++)
                    {
                        // Each tile owns 8 blocks of 64 coefficients, indexed by tileIdx including
                        // skipped tiles. For example, tileIdx 2 and block 5 give (16 + 5) * 64 =
                        // 1344.
                        int offsetSrc = (8 * tileIdx + subTileCount) * 64;

                        // Clear this block's 64 coefficients before DecodeHuffmann fills it.
                        ImageDecoderHive.Fill(icttiles, offsetSrc, offsetSrc + 64, (short)0);

                        // Only the tile's first block can see a wrap, because tileInRow is
                        // incremented after all eight blocks.
                        if (tileInRow == tilesInRow)
                        {
                            tileInRow = 0;
                            offsetYDst1 += updYLineOffset;
                            offsetYDst2 += updYLineOffset;

                            offsetCDst1 += updCLineOffset;
                            offsetCDst2 += updCLineOffset;
                        }

                        // Luma blocks are laid out as 0 1 above 2 3; each cursor steps 8 twice,
                        // moving 16 to the next tile.
                        if (subTileCount <= 3)
                        {
                            quantTable = currentYQTable;
                            huffDcTable = pHuffDcL;
                            huffAcTable = pHuffAcL;
                            linewidthCOrY = linewidthYDst;
                            lastDc = lastDcY;
                            dctType = 0;
                            pCDst = pY;

                            switch (subTileCount)
                            {
                                case 0:
                                case 1:
                                    startOffsetDst = offsetYDst1;
                                    offsetYDst1 += 8;
                                    break;
                                case 2:
                                case 3:
                                    startOffsetDst = offsetYDst2;
                                    offsetYDst2 += 8;
                                    break;
                            }
                        }
                        else
                        {
                            quantTable = currentCQTable;
                            huffDcTable = pHuffDcC;
                            huffAcTable = pHuffAcC;
                            linewidthCOrY = linewidthCDst;

                            // Blocks 4 and 5 feed Cb; blocks 6 and 7 feed Cr.
                            if (subTileCount <= 5)
                            {
                                pCDst = pCb;
                                lastDc = lastDcCb;
                                dctType = 1;
                            }
                            else
                            {
                                pCDst = pCr;
                                lastDc = lastDcCr;
                                dctType = 2;
                            }

                            // Cb blocks use the cursors without moving them, so Cr lands at the
                            // same offset in pCr. Cr then advances each cursor by 8, which is one
                            // tile width in chroma.
                            switch (subTileCount)
                            {
                                case TYPE_CB1:
                                    startOffsetDst = offsetCDst1;
                                    break;
                                case TYPE_CB2:
                                    startOffsetDst = offsetCDst2;
                                    break;
                                case TYPE_CR1:
                                    startOffsetDst = offsetCDst1;
                                    offsetCDst1 += 8;
                                    break;
                                case TYPE_CR2:
                                    startOffsetDst = offsetCDst2;
                                    offsetCDst2 += 8;
                                    break;
                            }
                        }

                        // Block decoding chains through DC: the returned predictor is written back
                        // to its component's field for the next block of that component.
                        lastDc = DecodeHuffmann(icttiles, offsetSrc, lastDc, quantTable, huffDcTable, huffAcTable);
                        switch (dctType)
                        {
                            case 0:
                                lastDcY = lastDc;
                                break;
                            case 1:
                                lastDcCb = lastDc;
                                break;
                            case 2:
                                lastDcCr = lastDc;
                                break;
                        }

                        // The inverse transform writes the 8x8 block at startOffsetDst, using a
                        // row stride of the Y or C plane width.
                        transform.Transform(icttiles, offsetSrc, pCDst, startOffsetDst, linewidthCOrY);
                    }
                    tileInRow++;

                    // The padding is consumed after each coded tile, and then the skip count
                    // before the next tile is read.
                    ReadHextilePadding();
                    skipCount = ReadHextileSkipCount();
                    tileIdx++;
                }
                if (skipCount < 0)
                    break;
            }
            // Tiles never reached because the stream ended early are marked as skipped.
            ImageDecoderHive.Fill(skipTiles, tileIdx, numTiles, (byte)1);

            // Whole bytes still held in the two read-ahead bit buffers are reported to
            // stream.Stall.
            stream.Stall((readAheadBitCount + readAheadOverhangBitCount) / 8);

            // Converts the planes to ARGB in argbDecodeBuffer at the rectangle's position, passing
            // skipTiles along.
            ycrcb.DrawDataYCbCr422(argbDecodeBuffer, fbImageWidth, fbImageHeight, rect.Left, rect.Top, rect.Width, rect.Height, rect.Width, pY, pCb, pCr, skipTiles);

            // use tile values and client framebuffer to determine actually updated parts of area

            if (minWrittenX == int.MaxValue)
            {
                // No tile was decoded, so the caller receives an empty rectangle.
                rect = Rectangle.Empty;
                return;
            }

            // The result covers the coded tiles. For example, tiles at (16, 0) and (48, 32) give
            // offset (16, 0) with width 48 - 16 + 16 = 48 and height 32 - 0 + 16 = 48.
            rect = new Rectangle(rect.Left + minWrittenX,
                                 rect.Top + minWrittenY,
                                 maxWrittenX - minWrittenX + 16,
                                 maxWrittenY - minWrittenY + 16);
        }
    }
}
