/*
 * Decodes one ICT-coded rectangle whose chroma has the same resolution as luma. The rectangle is
 * walked in 16x16 tiles, with skip counts from the stream passing over unchanged tiles. Each coded
 * tile yields twelve 8x8 blocks: four each for Y, Cb and Cr, in that order. Each block is
 * Huffman-decoded into icttiles and inverse transformed into a plane as wide as the rectangle. The
 * planes are then drawn as 4:4:4 into argbDecodeBuffer. The DC predictors, the read-ahead bit
 * buffers and skipTiles are base-class state reset at the start of every update. rect is narrowed
 * to the bounding box of decoded tiles.
 */
using System.Drawing;
using System.Windows.Forms;

using Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Ehive
{
    class ImageDecoderIct4k444Cs : ImageDecoderIct4kCs
    {
        /// <summary>
        /// Sub-block indices 4 to 7 are the Cb quadrants in the order top-left, top-right,
        /// bottom-left, bottom-right.
        /// </summary>
        const int TYPE_CB1 = 4;
        const int TYPE_CB2 = 5;
        const int TYPE_CB3 = 6;
        const int TYPE_CB4 = 7;

        /// <summary>
        /// Indices 8 to 11 are the Cr quadrants in the same order; TYPE_CR4 also bounds the block
        /// loop.
        /// </summary>
        const int TYPE_CR1 = 8;
        const int TYPE_CR2 = 9;
        const int TYPE_CR3 = 10;
        const int TYPE_CR4 = 11;

        public ImageDecoderIct4k444Cs(log4net.ILog logger, RfbHandler rfbHandler) :
            base(logger, rfbHandler)
        {
        }

        /// <summary>
        /// Chroma is not reduced in either direction, so the chroma planes match luma in size.
        /// </summary>
        protected override int GetDivisorForCX()
        {
            return 1;
        }

        protected override int GetDivisorForCY()
        {
            return 1;
        }

        /// <summary>
        /// Twelve blocks per tile: three components with four 8x8 quadrants each.
        /// </summary>
        protected override int GetNumberOfColorsPerHextile()
        {
            return 12;
        }

        protected override void HandleUpdate(uint subencoding, ref Rectangle rect)
        {
            // For example, a width of 48 gives 3 tiles per row, and a fourth tile triggers the row
            // wrap.
            int tilesInRow = rect.Width/16;
            // The quant tables are reloaded only when the low nibble of subencoding differs from
            // the current ccr. For example, 0x05 after 0x15 keeps the existing tables.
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

            int offsetYDst1 = 0;
            // The lower quadrant row starts 8 lines down. Chroma planes share the luma stride, so
            // they use the same 8 * Width.
            int offsetYDst2 = 8 * rect.Width;
            int offsetCDst1 = 0;
            int offsetCDst2 = 8 * rect.Width;

            // Each cursor moves 16 per tile, which is one line per tile row; 15 more lines reach
            // the next tile row. This holds for all four cursors, since every plane is rect.Width
            // wide.
            int updYLineOffset = 15 * rect.Width;

            int tileInRow = 0;

            HuffEntry[] huffDcTable = null;
            HuffEntry[] huffAcTable = null;
            int[] quantTable = null;

            int lastDc = 0;
            int dctType = -1;

            // reset last dc, should be independent for each hextile
            lastDcY = lastDcCb = lastDcCr = 0;

            // A positive count means that many tiles are skipped; a negative count ends the coded
            // data for this rectangle.
            int skipCount = ReadHextileSkipCount();
            // For example, 48x32 gives 6 tiles; this bound is used for marking trailing tiles as
            // skipped after an early end.
            int numTiles = (rect.Width * rect.Height) / (16 * 16);
            int minWrittenX = int.MaxValue;
            int minWrittenY = int.MaxValue;
            int maxWrittenX = 0;
            int maxWrittenY = 0;
            int tileIdx = 0;
            // All skip marks are cleared, and skipped or unreached tiles get 1 below.
            ImageDecoderHive.Fill(skipTiles, (byte)0);

            for (int lineOffset = 0; lineOffset < rect.Height; lineOffset += 16)
            {
                for (int x = 0; x < rect.Width; x += 16)
                {
                    // When this is false, the DC predictors carry across tiles and are reset only
                    // at the start of the update.
                    if (NeedResetDcForEachTile())
                    {
                        // ISO JPEG / ITU T-81:
                        // there are two techniques allowed for resetting the DC, first one is make sure before each MCU row
                        // and the second is make sure before each MCU.
                        lastDcY = lastDcCb = lastDcCr = 0;
                    }

                    if (skipCount < 0)
                        break;

                    // A skipped tile advances all cursors by 16 and takes a tileIdx slot, just as
                    // a coded tile does. This keeps the following tiles aligned in the planes and
                    // in icttiles.
                    if (skipCount > 0)
                    {
                        // skip tile(s), but increment surrounding members
                        if (tileInRow == tilesInRow)
                        {
                            tileInRow = 0;
                            offsetYDst1 += updYLineOffset;
                            offsetYDst2 += updYLineOffset;
                            offsetCDst1 += updYLineOffset;
                            offsetCDst2 += updYLineOffset;
                        }
                        offsetYDst1 += 16;
                        offsetYDst2 += 16;
                        offsetCDst1 += 16;
                        offsetCDst2 += 16;

                        tileInRow++;
                        skipCount--;

                        skipTiles[tileIdx] = 1;
                        tileIdx++;
                        continue;
                    }

                    // The tile's byte count is read and its value not used.
                    ReadHextileByteCount();

                    // Only coded tiles count toward the rectangle returned in rect.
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

                    for (int subTileCount = 0; subTileCount <= TYPE_CR4; subTileCount++)
                    {
                        // Twelve 64-coefficient blocks per tile slot. For example, tileIdx 1 and
                        // block 11 give (12 + 11) * 64 = 1472.
                        int offsetSrc = (12 * tileIdx + subTileCount) * 64;

                        // Clear the block's coefficients before DecodeHuffmann fills them.
                        ImageDecoderHive.Fill(icttiles, offsetSrc, offsetSrc + 64, (short)0);

                        // The wrap can only fire on block 0, since tileInRow advances after all
                        // twelve blocks.
                        if (tileInRow == tilesInRow)
                        {
                            tileInRow = 0;
                            offsetYDst1 += updYLineOffset;
                            offsetYDst2 += updYLineOffset;
                            offsetCDst1 += updYLineOffset;
                            offsetCDst2 += updYLineOffset;
                        }

                        // Luma quadrants 0 and 1 use the upper cursor, 2 and 3 the lower one, each
                        // stepping 8.
                        if (subTileCount <= 3)
                        {
                            quantTable = currentYQTable;
                            huffDcTable = pHuffDcL;
                            huffAcTable = pHuffAcL;
                            lastDc = lastDcY;
                            dctType = 0;
                            pCDst = pY;

                            switch(subTileCount)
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

                            // Blocks 4 to 7 go to Cb, blocks 8 to 11 to Cr, and both use the
                            // chroma quant and Huffman tables.
                            if (subTileCount <= 7 )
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

                            // Quadrant positions are offsets from the two chroma cursors plus 0 or
                            // 8. Cb and Cr compute identical offsets because the cursors have not
                            // moved yet.
                            switch (subTileCount)
                            {
                                case TYPE_CB1:
                                case TYPE_CR1:
                                    startOffsetDst = offsetCDst1;
                                    break;
                                case TYPE_CB2:
                                case TYPE_CR2:
                                    startOffsetDst = offsetCDst1 + 8;
                                    break;
                                case TYPE_CB3:
                                case TYPE_CR3:
                                    startOffsetDst = offsetCDst2;
                                    break;
                                case TYPE_CB4:
                                case TYPE_CR4:
                                    startOffsetDst = offsetCDst2 + 8;
                                    break;
                            }

                            // Each chroma cursor advances by a whole tile width only after its
                            // last Cr use. The upper cursor moves after CR2 and the lower one
                            // after CR4, so every Cb quadrant still sees the unmoved value.
                            if (subTileCount == TYPE_CR2)
                            {
                                offsetCDst1 += 16;
                            }

                            if (subTileCount == TYPE_CR4)
                            {
                                offsetCDst2 += 16;
                            }
                        }

                        // The returned predictor is stored in the field of the component that was
                        // just decoded.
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

                        // All three planes use linewidthYDst as the row stride, since they share
                        // the rectangle's width.
                        transform.Transform(icttiles, offsetSrc, pCDst, startOffsetDst, linewidthYDst);
                    }
                    tileInRow++;
                    tileIdx++;

                    // Padding follows each coded tile, and then the skip count for the next tile
                    // is read.
                    ReadHextilePadding();

                    skipCount = ReadHextileSkipCount();
                }
                if (skipCount < 0)
                    break;
            }
            // Tiles beyond the last processed index are marked as skipped.
            ImageDecoderHive.Fill(skipTiles, tileIdx, numTiles, (byte)1);

            // Whole bytes left in the read-ahead bit buffers are reported to stream.Stall.
            stream.Stall((readAheadBitCount + readAheadOverhangBitCount) / 8);

            // Converts the full-resolution planes to ARGB at the rectangle's position in the
            // framebuffer-sized buffer.
            ycrcb.DrawDataYCbCr444(argbDecodeBuffer, fbImageWidth, fbImageHeight, rect.Left, rect.Top, rect.Width, rect.Height, rect.Width, pY, pCb, pCr, skipTiles);

            // use tile values and client framebuffer to determine actually updated parts of area

            if (minWrittenX == int.MaxValue)
            {
                // No tile was decoded, so the caller gets an empty rectangle.
                rect = Rectangle.Empty;
                return;
            }

            // For example, a single coded tile at (32, 16) yields a 16x16 rectangle at rect.Left +
            // 32, rect.Top + 16.
            rect = new Rectangle(rect.Left + minWrittenX,
                                 rect.Top + minWrittenY,
                                 maxWrittenX - minWrittenX + 16,
                                 maxWrittenY - minWrittenY + 16);
        }
    }
}
