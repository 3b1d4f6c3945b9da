/*
 * Holds an abstract image back buffer that subclasses fill with framebuffer pixels, plus a
 * block-based smoothing pass they can run over each changed rectangle. CreateImage must run first:
 * it pads the size, lets the subclass allocate its image, and sizes the per-block buffers that
 * Smooth reuses on every call. Smooth splits the area into 4x4 pixel blocks and marks blocks whose
 * channel ranges stay within a margin. It repaints those blocks with an average merged with
 * similar neighbours, then lays a checkered pattern across seams between close blocks. The
 * rectangle overload returns the area widened by one block, because pixels just outside the
 * changed rectangle can be rewritten too.
 */
using log4net;
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Com.Jalsarix.RcCore.Impl.Render
{
    /// <summary>
    /// Subclasses supply the image storage through DoCreateImage, the drawing through DrawImageData
    /// and the capture through GetSnapshot; this base keeps the smoothing margins and block
    /// buffers.
    /// </summary>
    abstract class BitmapBackBuffer : IDisposable
    {
        /// <summary>
        /// Set on each CreateImage call and left for subclasses to read; nothing in this class
        /// reads it.
        /// </summary>
        protected RcCoreConstants.ColorDepth colorDepth;

        /// <summary>
        /// Side of a smoothing block in pixels; the fill loop and the fixed offsets 1, 2 and 3 in
        /// Smooth assume it is 4.
        /// </summary>
        protected const int BlkSize = 4;
        /// <summary>
        /// 16 pixels per block. It is the divisor for the rounded block averages and also the unit
        /// CreateImage pads the image size to.
        /// </summary>
        private const int PixPerBlk = BlkSize*BlkSize;
        /// <summary>
        /// Block grid size of the padded image; MaxBlkCols is also the length of one row slot in
        /// the three-row average buffers.
        /// </summary>
        private int MaxBlkCols, MaxBlkRows;
        private const int CenterWeight = 2; //center pixels is counted twice
        private const int AdjacentWeight = 1;
        /// <summary>
        /// Luminance weights 3:6:1 for red, green and blue, used only in the blend test to bound
        /// the combined channel difference.
        /// </summary>
        private const int RLumCoeff = 3;
        private const int GLumCoeff = 6;
        private const int BLumCoeff = 1;

        /// <summary>
        /// Ring buffers holding three block rows each, indexed by slot start plus block column. Avg
        /// holds the measured block averages. New holds the colour each block was last painted
        /// with, or its sample pixel for border blocks.
        /// </summary>
        private int[] blkRAvg, blkGAvg, blkBAvg;
        private int[] blkRNew, blkGNew, blkBNew;
        /// <summary>
        /// One flag per block of the whole image, true when the block fit the smoothing margin. It
        /// outlives a single Smooth call, so border blocks are judged by whatever flag they last
        /// received.
        /// </summary>
        private bool[,] blkSmoothFlag;

        public RcCoreConstants.Smoothing Smoothing { get; set; }

        public virtual RendererColorSpace ColorSpace { get; set; }

        protected BitmapBackBuffer()
        {
            // Smoothing starts at LOW, so margins 18 and 7 apply until a caller changes it.
            Smoothing = RcCoreConstants.Smoothing.LOW;
        }

        /// <summary>
        /// Drops only the smoothing buffers; Smooth would fail on the null arrays unless
        /// CreateImage runs again first.
        /// </summary>
        public virtual void Dispose()
        {
            blkRAvg = null;
            blkGAvg = null;
            blkBAvg = null;

            blkRNew = null;
            blkGNew = null;
            blkBNew = null;

            blkSmoothFlag = null;
        }

        /// <summary>
        /// Rounds each dimension up to a multiple of 16 pixels, lets the subclass build its image
        /// and then sizes the block buffers from the padded size. For 1000x750 the padded size is
        /// 1008x752 and the block grid is 252x188.
        /// </summary>
        public void CreateImage(int framebufferWidth, int framebufferHeight, RcCoreConstants.ColorDepth colorDepth)
        {
            this.colorDepth = colorDepth;

            int paddedwidth = framebufferWidth, paddedheight = framebufferHeight;
            if (framebufferWidth % PixPerBlk != 0)
            {
                paddedwidth = ((framebufferWidth / PixPerBlk) + 1) * PixPerBlk;
            }
            if (framebufferHeight % PixPerBlk != 0)
            {
                paddedheight = ((framebufferHeight / PixPerBlk) + 1) * PixPerBlk;
            }
            // The subclass gets both sizes; the padded size is always a whole number of 4-pixel
            // blocks.
            DoCreateImage(framebufferWidth, framebufferHeight, paddedwidth, paddedheight);
            CreateSmoothBuffers(paddedwidth, paddedheight);

        }

        /// <summary>
        /// Allocates three block rows of averages, enough for the rows above, at and below the one
        /// being painted, plus one flag per block. A new CreateImage call replaces all earlier
        /// flags with false.
        /// </summary>
        private void CreateSmoothBuffers(int w, int h)
        {
            MaxBlkCols = w / BlkSize;
            MaxBlkRows = h / BlkSize;

            blkRAvg = new int[MaxBlkCols * 3];
            blkGAvg = new int[MaxBlkCols * 3];
            blkBAvg = new int[MaxBlkCols * 3];

            blkRNew = new int[MaxBlkCols * 3];
            blkGNew = new int[MaxBlkCols * 3];
            blkBNew = new int[MaxBlkCols * 3];

            blkSmoothFlag = new bool[MaxBlkRows, MaxBlkCols];
        }

        /// <summary>
        /// Largest per-channel range (max minus min) a block may span and still count as flat: 18
        /// for LOW, 27 for HIGH, and 0 for any other setting, in which case only blocks uniform in
        /// every channel qualify.
        /// </summary>
        private int GetSmoothMargin()
        {
            if (Smoothing == RcCoreConstants.Smoothing.LOW)
            {
                return 18;
            }
            else if (Smoothing == RcCoreConstants.Smoothing.HIGH)
            {
                return 27;
            }
            return 0;
        }

        /// <summary>
        /// Largest per-channel gap between block averages for a neighbour to join the weighted
        /// average: 7 for LOW, 9 for HIGH, 0 otherwise.
        /// </summary>
        private int GetMergeMargin()
        {
            if (Smoothing == RcCoreConstants.Smoothing.LOW)
            {
                return 7;
            }
            else if (Smoothing == RcCoreConstants.Smoothing.HIGH)
            {
                return 9;
            }
            return 0;
        }

        /// <summary>
        /// Blend margin equals the smooth margin, so any setting other than LOW or HIGH returns 0
        /// and turns the seam step off.
        /// </summary>
        private int GetBlendMargin()
        {
            return GetSmoothMargin();
        }

        /// <summary>
        /// Works in block units over the changed area plus a one-block border, as a pipeline:
        /// iteration ctr measures block row ctr+1 and then paints row ctr, so the row below is
        /// ready before row ctr merges with it. width is the row stride of the pixel memory, and
        /// pixels are read with red in bits 16-23, green in 8-15 and blue in 0-7. Border blocks are
        /// never filled; they only supply neighbour colours and take seam pixels.
        /// </summary>
        protected unsafe void Smooth(int startX, int startY, int w, int h, int* framebufferImageMemory, int width, int height)
        {
            int smoothMargin = GetSmoothMargin();
            int ltThreshold = GetMergeMargin();
            int blendMargin = GetBlendMargin();
            // Luminance limit is the blend margin times the green weight: 108 for LOW and 162 for
            // HIGH.
            int blendMarginSqrL = blendMargin * GLumCoeff;

            // blkRow through blkEndRow are the block rows inside the changed area; firstRow and
            // lastRow add one row on each side while it stays in the image. For startY 8 and h 16:
            // blkRow 2, blkEndRow 5, firstRow 1, and lastRow 6 if there is room.
            int blkRow = startY / BlkSize, firstRow = blkRow;
            if (firstRow > 0)
            {
                firstRow--;
            }
            int blkEndRow = (startY + h - BlkSize) / BlkSize, lastRow = blkEndRow;
            if (lastRow < (height - BlkSize) / BlkSize)
            {
                lastRow++;
            }
            // Columns follow the same rule, giving at most one border column on each side.
            int blkCol = startX / BlkSize, firstCol = blkCol;
            if (firstCol > 0)
            {
                firstCol--;
            }
            int blkEndCol = (startX + w - BlkSize) / BlkSize, lastCol = blkEndCol;
            if (lastCol < (width - BlkSize) / BlkSize)
            {
                lastCol++;
            }

            bool above, left, below, right;

            // tb and ab are the slot starts of rows ctr and ctr-1. They begin at -1 and are not
            // read while still -1, because paint needs ctr >= blkRow and the row above is only
            // used when it is at least firstRow.
            int tb, ab;
            tb = ab = -1;

            // midRow is the slot start for row ctr+1, cycling through 0, MaxBlkCols and
            // 2*MaxBlkCols.
            int midRow = 0, midCol, midIndex, neighbour, pix, x;

            int blkGABoth = 0;
            int rMin, rMax, gMin, gMax, bMin, bMax;
            int rDiff, gDiff, bDiff;
            int sumR, sumG, sumB;
            int blkR = 0, blkG = 0, blkB = 0;
            int cnt;
            bool blkFlat;

            int dataIndex;

            // Starts one row early, so the first iteration only measures row firstRow.
            for (int ctr = firstRow - 1; ctr <= lastRow; ctr++)
            {
                //calculate new colors avg-red/green/blue 
                if (ctr + 1 <= lastRow)
                {
                    // above, below, left and right mark a block in the border outside the changed
                    // area.
                    above = ctr + 1 < blkRow;
                    below = ctr + 1 > blkEndRow;
                    for (int ctcl = firstCol; ctcl <= lastCol; ctcl++)
                    { //for each section in row
                        midCol = midRow + ctcl;
                        left = ctcl < blkCol;
                        right = ctcl > blkEndCol;
                        // Pixel index of the block's top-left corner.
                        midIndex = (ctr + 1) * BlkSize * width + ctcl * BlkSize;
                        if (above || below || left || right)
                        {
                            // A flat border block that is not a corner takes its pixel at column
                            // 1, row 1 as its colour for merging and blending, instead of a fresh
                            // average.
                            if (blkSmoothFlag[ctr + 1, ctcl] && (!(above || below) || !(left || right)))
                            {
                                pix = framebufferImageMemory[midIndex + 1 + width];
                                blkRNew[midCol] = blkRAvg[midCol] = (pix >> 2 * 8) & 0xff;
                                blkGNew[midCol] = blkGAvg[midCol] = (pix >> 1 * 8) & 0xff;
                                blkBNew[midCol] = blkBAvg[midCol] = (pix >> 0 * 8) & 0xff;
                                // Rewrites with that colour the alternate pixels on the edge
                                // facing the changed area. These are the same pixels the seam step
                                // sets from the block on the other side, with the same row or
                                // column parity, so an earlier pattern does not remain when this
                                // pass blends differently.
                                if (below)
                                {
                                    x = midIndex + (ctr + 1 & 0x1);
                                    framebufferImageMemory[x] = framebufferImageMemory[x + 2] = pix;
                                } else if (right)
                                {
                                    x = midIndex + (ctcl & 0x1) * width;
                                    framebufferImageMemory[x] = framebufferImageMemory[x + 2 * width] = pix;
                                } else if (above)
                                {
                                    x = midIndex + 3 * width + (ctr & 0x1);
                                    framebufferImageMemory[x] = framebufferImageMemory[x + 2] = pix;
                                } else if (left)
                                {
                                    x = midIndex + 3 + (ctcl + 1 & 0x1) * width;
                                    framebufferImageMemory[x] = framebufferImageMemory[x + 2 * width] = pix;
                                }
                            }
                        }
                        else
                        {
                            // Inside the changed area the 4x4 block is measured.
                            blkFlat = true; //initial
                            rMax = gMax = bMax = 0x00; //initial min/max color
                            rMin = gMin = bMin = 0xff;
                            sumB = sumG = sumR = 0x00;

                            pix = 0;
                            // Stops once any channel's range exceeds the smooth margin; break
                            // leaves the column loop and the blkFlat test ends the row loop.
                            for (int y = 0; blkFlat && y < BlkSize; y++)
                            { //row within section
                                x = midIndex;
                                for (int m = 0; m < BlkSize; m++)
                                { //col within section
                                    // Channels are re-extracted only when a pixel differs from the
                                    // previous one, so runs of equal pixels reuse the last values
                                    // in the sums.
                                    if (framebufferImageMemory[x] != pix)
                                    {
                                        pix = framebufferImageMemory[x];
                                        blkG = (pix >> 1 * 8) & 0xff;
                                        if (blkG < gMin || blkG > gMax)
                                        {
                                            if (blkG < gMin)
                                            {
                                                gMin = blkG;
                                            }
                                            if (blkG > gMax)
                                            {
                                                gMax = blkG;
                                            }

                                            // Green is tested first, then blue, then red.
                                            blkFlat = (gMax - gMin <= smoothMargin);
                                            if (!blkFlat)
                                            {
                                                break;
                                            }
                                        }
                                        blkB = pix & 0xff;
                                        if (blkB < bMin || blkB > bMax)
                                        {
                                            if (blkB < bMin)
                                            {
                                                bMin = blkB;
                                            }
                                            if (blkB > bMax)
                                            {
                                                bMax = blkB;
                                            }

                                            blkFlat = (bMax - bMin <= smoothMargin);
                                            if (!blkFlat)
                                            {
                                                break;
                                            }
                                        }
                                        blkR = (pix >> 2 * 8) & 0xff;
                                        if (blkR < rMin || blkR > rMax)
                                        {
                                            if (blkR < rMin)
                                            {
                                                rMin = blkR;
                                            }
                                            if (blkR > rMax)
                                            {
                                                rMax = blkR;
                                            }

                                            blkFlat = (rMax - rMin <= smoothMargin);
                                            if (!blkFlat)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                    sumR += blkR;
                                    sumG += blkG;
                                    sumB += blkB;

                                    x++;
                                }
                                midIndex += width;
                            }
                            // The flag is stored for every measured block; averages are written
                            // only for flat blocks, and every later read of a slot is guarded by
                            // its flag.
                            blkSmoothFlag[ctr + 1, ctcl] = blkFlat;
                            if (blkFlat)
                            {
                                // Rounded mean of 16 pixels: a red sum of 1000 gives (1000 + 8) /
                                // 16 = 63.
                                blkRAvg[midCol] = (sumR + (PixPerBlk >> 1)) / PixPerBlk;
                                blkGAvg[midCol] = (sumG + (PixPerBlk >> 1)) / PixPerBlk;
                                blkBAvg[midCol] = (sumB + (PixPerBlk >> 1)) / PixPerBlk;
                            }
                        }
                    } //for each section in row
                }

                // Paint step for row ctr, covering the changed columns plus the right border; the
                // left border column is only read.
                if (ctr >= blkRow)
                {
                    below = ctr > blkEndRow;
                    for (int ctcl = blkCol; ctcl <= lastCol; ctcl++)
                    { //for each section in row
                        // combine new colors with old colors (3pixels x 3pixels)
                        midCol = tb + ctcl;
                        // Only flat blocks are touched; midCol now indexes row ctr's slot.
                        if (blkSmoothFlag[ctr, ctcl])
                        {
                            midIndex = ctr * BlkSize * width + ctcl * BlkSize;
                            right = ctcl > blkEndCol;
                            if (!below && !right)
                            {
                                // The centre average counts twice, then each flat neighbour above,
                                // below, left or right whose three averages all lie within the
                                // merge margin adds once. For LOW, red 100 with left 104 and above
                                // 98 gives (200 + 104 + 98 + 2) / 4 = 101; a neighbour at 108
                                // would be left out.
                                cnt = 2;
                                sumR = cnt * blkRAvg[midCol];
                                sumG = cnt * blkGAvg[midCol];
                                sumB = cnt * blkBAvg[midCol];

                                for (int nbRow = ctr - 1; nbRow <= ctr + 1; nbRow += 2)
                                {
                                    if (nbRow >= firstRow && nbRow <= lastRow && blkSmoothFlag[nbRow, ctcl])
                                    {
                                        // Row ctr-1 lives in slot ab, and row ctr+1 in slot
                                        // midRow, which the first half of this iteration has just
                                        // filled.
                                        neighbour = (nbRow < ctr ? ab : midRow) + ctcl; /* above or below */
                                        if (Math.Abs(blkRAvg[midCol] - blkRAvg[neighbour]) <= ltThreshold &&
                                            Math.Abs(blkGAvg[midCol] - blkGAvg[neighbour]) <= ltThreshold &&
                                            Math.Abs(blkBAvg[midCol] - blkBAvg[neighbour]) <= ltThreshold)
                                        {
                                            cnt++;
                                            sumR += blkRAvg[neighbour];
                                            sumG += blkGAvg[neighbour];
                                            sumB += blkBAvg[neighbour];
                                        }
                                    }
                                }

                                for (int nbCol = ctcl - 1; nbCol <= ctcl + 1; nbCol += 2)
                                {
                                    if (nbCol >= firstCol && nbCol <= lastCol && blkSmoothFlag[ctr, nbCol])
                                    {
                                        neighbour = tb + nbCol; /* left or right */
                                        if (Math.Abs(blkRAvg[midCol] - blkRAvg[neighbour]) <= ltThreshold &&
                                            Math.Abs(blkGAvg[midCol] - blkGAvg[neighbour]) <= ltThreshold &&
                                            Math.Abs(blkBAvg[midCol] - blkBAvg[neighbour]) <= ltThreshold)
                                        {
                                            cnt++;
                                            sumR += blkRAvg[neighbour];
                                            sumG += blkGAvg[neighbour];
                                            sumB += blkBAvg[neighbour];
                                        }
                                    }
                                }

                                // Rounded division by the count. The result goes into New so later
                                // seam tests compare against the painted colour.
                                blkR = blkRNew[midCol] = (sumR + (cnt >> 1)) / cnt;
                                blkG = blkGNew[midCol] = (sumG + (cnt >> 1)) / cnt;
                                blkB = blkBNew[midCol] = (sumB + (cnt >> 1)) / cnt;

                                // Fills the whole block with the merged colour and alpha 0xff.
                                pix = unchecked((int)(0xff000000)) | blkR << 2 * 8 | blkG << 1 * 8 | blkB;
                                x = midIndex;
                                for (int y = 0; y < BlkSize; y++)
                                {
                                    framebufferImageMemory[x] = framebufferImageMemory[x + 1] =
                                        framebufferImageMemory[x + 2] = framebufferImageMemory[x + 3] = pix;
                                    x = x+width;
                                }
                            }
                            else
                            { /* show inward neighbour pattern on blocks at edge of a region */
                                // Border blocks below or to the right keep their pixels; their
                                // colour is the sample stored by the measure step.
                                pix = framebufferImageMemory[midIndex + 1 + width];
                                blkR = blkRNew[midCol];
                                blkG = blkGNew[midCol];
                                blkB = blkBNew[midCol];
                            }

                            // Seam step; with margin 0 none of it runs.
                            if (blendMargin > 0)
                            {
                                // Left seam, skipped for blocks below the area and for the
                                // leftmost processed column.
                                if (ctcl > firstCol && !below)
                                {
                                    neighbour = midCol - 1;
                                    rDiff = blkRNew[neighbour] - blkR;
                                    gDiff = blkGNew[neighbour] - blkG;
                                    bDiff = blkBNew[neighbour] - blkB;
                                    // Both blocks must be flat, each channel gap within the
                                    // margin, and the 3:6:1 weighted gap within margin times 6.
                                    // For LOW, gaps of 10 in every channel give 100, under 108,
                                    // and pass; gaps of 18 give 180 and fail, though each channel
                                    // alone is allowed.
                                    if (blkSmoothFlag[ctr, ctcl - 1] &&
                                        Math.Abs(rDiff) <= blendMargin &&
                                        Math.Abs(gDiff) <= blendMargin &&
                                        Math.Abs(bDiff) <= blendMargin &&
                                        Math.Abs((rDiff * RLumCoeff) + (gDiff * GLumCoeff) + (bDiff * BLumCoeff)) <= blendMarginSqrL)
                                    {
                                        //blend inwards
                                        blkGABoth = framebufferImageMemory[midIndex - 2 + width];
                                        // blkGABoth is the left block's pixel at column 2, row 1.
                                        // If it differs, two pixels in that block's last column
                                        // and two in this block's first column swap colours, on
                                        // rows 0 and 2 or rows 1 and 3 by column parity.
                                        if (blkGABoth != pix)
                                        {
                                            dataIndex = midIndex + (ctcl & 0x1) * width;
                                            framebufferImageMemory[dataIndex - 1] =
                                                framebufferImageMemory[dataIndex - 1 + 2 * width] =
                                                pix;
                                            framebufferImageMemory[dataIndex] =
                                                framebufferImageMemory[dataIndex + 2 * width] =
                                                blkGABoth;
                                        }
                                    }
                                }

                                // Top seam, same test against the block above, skipped for the
                                // right border column and for the first processed row.
                                if (ctr > firstRow && !right)
                                {
                                    neighbour = ab + ctcl;
                                    rDiff = blkRNew[neighbour] - blkR;
                                    gDiff = blkGNew[neighbour] - blkG;
                                    bDiff = blkBNew[neighbour] - blkB;

                                    if (blkSmoothFlag[ctr - 1, ctcl] &&
                                        Math.Abs(rDiff) <= blendMargin &&
                                        Math.Abs(gDiff) <= blendMargin &&
                                        Math.Abs(bDiff) <= blendMargin &&
                                        Math.Abs((rDiff * RLumCoeff) + (gDiff * GLumCoeff) + (bDiff * BLumCoeff)) <= blendMarginSqrL)
                                    {
                                        //blend inwards
                                        blkGABoth = framebufferImageMemory[midIndex + 1 - 2 * width];
                                        // Here the sample is the upper block's pixel at column 1,
                                        // row 2. On a difference its last row and this block's
                                        // first row exchange colours at columns 0 and 2 or columns
                                        // 1 and 3, chosen by row parity.
                                        if (blkGABoth != pix)
                                        {
                                            dataIndex = midIndex + (ctr & 0x1);
                                            framebufferImageMemory[dataIndex - width] =
                                                framebufferImageMemory[dataIndex + 2 - width] =
                                                pix;
                                            framebufferImageMemory[dataIndex] =
                                                framebufferImageMemory[dataIndex + 2] =
                                                blkGABoth;
                                        }
                                    }
                                }
                            }
                        }
                    } //for each section in row
                }

                // Rotates the ring: row ctr's slot becomes the row above, the next row's slot
                // becomes current, and the oldest slot is reused for the next measured row.
                ab = tb;
                tb = midRow;
                midRow += MaxBlkCols;
                if (midRow >= MaxBlkCols * 3)
                {
                    midRow = 0;
                }
            }
        }

        /// <summary>
        /// Subclass drawing entry point, taking a data rectangle, a changed rectangle and packed
        /// int pixels, and returning a rectangle.
        /// </summary>
        public abstract System.Drawing.Rectangle DrawImageData(System.Drawing.Rectangle dataRect, System.Drawing.Rectangle changedRect,
            int[] videoData);

        /// <summary>
        /// Runs the block pass with scanline as the row stride, then grows pos by one block on each
        /// side that has room, since border blocks may take seam pixels. For pos (8,8,16,16) on a
        /// 640-wide image, X becomes 4 and Width becomes 24. The pass itself bounds border columns
        /// by scanline and border rows by height.
        /// </summary>
        protected unsafe System.Drawing.Rectangle Smooth(Rectangle pos, int* imageData, int width, int scanline, int height)
        {
            Smooth(pos.X, pos.Y, pos.Width, pos.Height, imageData, scanline, height);
            if (pos.X >= BlkSize)
            {
                pos.X -= BlkSize;
                pos.Width += BlkSize;
            }
            if (pos.X + pos.Width < width - BlkSize)
            {
                pos.Width += BlkSize;
            }
            if (pos.Y >= BlkSize)
            {
                pos.Y -= BlkSize;
                pos.Height += BlkSize;
            }
            if (pos.Y + pos.Height < height - BlkSize)
            {
                pos.Height += BlkSize;
            }

            return pos;
        }

        /// <summary>
        /// Subclasses return a Bitmap of rect in the requested pixel format.
        /// </summary>
        public abstract Bitmap GetSnapshot(Rectangle rect, PixelFormat format);

        /// <summary>
        /// Called from CreateImage with the real size and the 16-padded size, before the block
        /// buffers are allocated.
        /// </summary>
        protected abstract void DoCreateImage(int framebufferWidth, int framebufferHeight, int framebufferWidthPadded, int framebufferHeightPadded);
    }
}
