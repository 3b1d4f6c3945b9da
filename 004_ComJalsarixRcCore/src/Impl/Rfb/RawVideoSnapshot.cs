/*
 * Turns one raw captured frame into a Bitmap. The constructor maps a numeric format code to a
 * color format and stores it, with the size and bytes, in a Snapshot; GetImage decodes on first
 * success and caches the result. Decoding walks the frame as 16x16 chunks in raster order: RGB24
 * data is copied chunk by chunk, while the YCbCr variants read a bit-level skip count around the
 * chunks, fill separate Y, Cb and Cr planes, mark skipped chunks in a per-chunk map and hand
 * everything to a YCbCrRenderer. The _isEhive flag selects the bit layout and which subsamplings
 * are accepted, and the finished ARGB buffer is drawn onto an off-screen
 * RemoteConsoleRendererSimple whose snapshot becomes the Bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Render;
using Com.Jalsarix.RcCore.Impl.Rfb.Encodings;
using log4net;

namespace Com.Jalsarix.RcCore.Impl.Rfb
{
    internal class RawVideoSnapshot
    {
        private readonly Snapshot _snapshot;
        /// <summary>
        /// Selects the eHive bit layout: when true, decoded chunks carry a byte count and padding,
        /// skip counts use a 16-bit long form, luma is shifted by 128, and 4:2:2 and 4:4:4 can be
        /// decoded; when false, only RGB24 and 4:2:0 decode.
        /// </summary>
        private readonly bool _isEhive;
        /// <summary>
        /// Cached decoded image; it stays null after a failed decode, so GetImage tries again on
        /// the next call.
        /// </summary>
        private Bitmap _image;
        /// <summary>
        /// Copied onto the YCbCrRenderer before each YCbCr draw; the RGB24 path ignores both this
        /// and ClientPostprocessingEnabled.
        /// </summary>
        public int ContrastEnhance { get; set; }
        public Boolean ClientPostprocessingEnabled { get; set; }

        public RawVideoSnapshot(int format, int width, int height, Byte[] data, bool isEhive)
        {
            RcCoreConstants.ColorFormat colorFormat;
            // Codes 0 to 3 map to RGB24, 4:2:0, 4:2:2 and 4:4:4; any other code throws
            // ArgumentException before any field is set, so construction fails outright.
            switch (format)
            {
                case 0:
                    colorFormat = RcCoreConstants.ColorFormat.RGB24;
                    break;
                case 1:
                    colorFormat = RcCoreConstants.ColorFormat.YCBCR420;
                    break;

                case 2:
                    colorFormat = RcCoreConstants.ColorFormat.YCBCR422;
                    break;

                case 3:
                    colorFormat = RcCoreConstants.ColorFormat.YCBCR444;
                    break;

                default:
                    throw new ArgumentException();
            }

            _isEhive = isEhive;
            _snapshot = new Snapshot(colorFormat, new Size(width, height), data);
        }

        public Snapshot GetSnapshot()
        {
            return _snapshot;
        }

        public Bitmap GetImage(ILog logger)
        {
            // Decodes lazily; a null result from an unsupported format or a decode error is not
            // treated as cached, so every later call decodes again.
            if (_image == null)
                _image = CreateImage(logger);

            return _image;
        }

        /// <summary>
        /// Returns null instead of throwing: unsupported formats are logged and skipped, and any
        /// exception during decoding is logged at Info level and swallowed.
        /// </summary>
        private Bitmap CreateImage(ILog logger)
        {
            try
            {
                // These are no longer used, but needed by the constructor.
                // We use it here, to create the Bitmap image object.
                RemoteConsoleRendererSimple remoteConsole = new RemoteConsoleRendererSimple(null, null);
                var width = _snapshot.Size.Width;
                var height = _snapshot.Size.Height;
                var bounds = new Rectangle(0, 0, width, height);

                // The simple renderer serves only as an off-screen drawing surface here, with
                // smoothing off and its resolution set to the snapshot size at 24-bit color so it
                // matches the decoded buffer.
                remoteConsole.Smoothing = RcCoreConstants.Smoothing.NONE;
                remoteConsole.ScreenResolutionChanged(_snapshot.Size, RcCoreConstants.ColorDepth.COLOR_24_BIT);

                // One ARGB int per pixel in row-major order, written in place by the selected
                // decoder; a 1024x768 frame needs 786432 entries.
                var outputBuffer = new Int32[width * height];

                // RGB24 decodes for both layouts and 4:2:0 has one decoder per layout, but 4:2:2
                // and 4:4:4 exist only for eHive, so a non-eHive snapshot in those formats ends in
                // the unsupported branch.
                if (_snapshot.ColorFormat == RcCoreConstants.ColorFormat.RGB24)
                {
                    CreateImageRgb24(logger, width, height, outputBuffer);
                }
                else if (!_isEhive
                    && _snapshot.ColorFormat == RcCoreConstants.ColorFormat.YCBCR420)
                {
                    CreateImageYCbCr420(logger, width, height, outputBuffer);
                }
                else if (_isEhive
                    && _snapshot.ColorFormat == RcCoreConstants.ColorFormat.YCBCR420)
                {
                    CreateImageYCbCr420EHive(logger, width, height, outputBuffer);
                }
                else if (_isEhive
                    && _snapshot.ColorFormat == RcCoreConstants.ColorFormat.YCBCR422)
                {
                    CreateImageYCbCr422EHive(logger, width, height, outputBuffer);
                }
                else if (_isEhive
                    && _snapshot.ColorFormat == RcCoreConstants.ColorFormat.YCBCR444)
                {
                    CreateImageYCbCr444EHive(logger, width, height, outputBuffer);
                }
                else
                {
                    logger.Info("Unsupported color format: " + _snapshot.ColorFormat);
                    return null;
                }

                // Draws the whole buffer with the full frame as both source and destination
                // rectangle, then reads the result back as a 32bpp ARGB Bitmap.
                remoteConsole.DrawRemoteConsoleData(bounds, bounds, outputBuffer);
                return remoteConsole.GetSnapshot(Rectangle.Empty, PixelFormat.Format32bppArgb);
            }
            catch (Exception e)
            {
                logger.Info("Error decoding raw image data", e);
                return null;
            }
        }

        /// <summary>
        /// Non-eHive 4:2:0 decoder. The stream holds a skip count before the first chunk and after
        /// every decoded chunk. A decoded chunk is 384 bytes: eight repeats of 16 Y bytes for one
        /// row followed by 8 groups of Y, Cb, Y, Cr for the next row, giving 256 Y and 64 each of
        /// Cb and Cr.
        /// </summary>
        private void CreateImageYCbCr420(ILog logger, int w, int h, Int32[] buffer)
        {
            // A fresh stream over the snapshot bytes, so each decode starts at the first bit of
            // the data.
            BitwiseInputStream sIn = new BitwiseInputStream(new MemoryStream(_snapshot.Data));

            var nChunkHeight = 16;
            var nChunkWidth = 16;
            // Counts whole 16x16 chunks with integer division; a 1024x768 frame gives 3072 chunks,
            // 64 per chunk row.
            var nChunks = (w * h) / (nChunkHeight * nChunkWidth);

            var rawByteArrayOfY = new byte[w * h];
            // Chroma planes are half width and half height, a quarter of the luma size: 512x384 =
            // 196608 bytes for a 1024x768 frame.
            var rawByteArrayOfCb = new byte[(w * h) >> 2];
            var rawByteArrayOfCr = new byte[(w * h) >> 2];

            // One entry per chunk in raster order: 0 means the chunk was decoded in this frame, 1
            // tells the renderer to leave it alone. The array starts zeroed, so decoded chunks
            // need no explicit write.
            var updateRectRenderingMap = new byte[nChunks];
            var rectIndex = 0;
            var offset_Y = 0;
            var offset_cbcr = 0;
            var chunkCountPerLine = w / nChunkWidth;
            var chunkPerLine_index = 0;

            // add to buffer direct without any conversion
            var incHeight_16lines_index = 15 * w;
            // Each chunk advances the offsets by 16 luma and 8 chroma bytes, so after a full chunk
            // row 15 more luma rows and 7 more chroma rows are added. For w = 1024: 64*16 +
            // 15*1024 = 16384 = 16 luma rows, and 64*8 + 7*512 = 4096 = 8 chroma rows of 512.
            var incHeight_8lines_index = 7 * (w / 2);

            // The first skip count is read before the loops; after that a new one is read only
            // after a decoded chunk, never after a skipped one.
            var skipCount = ReadHextileSkipCount(sIn);

            for (var y = 0; y < h; y += nChunkHeight)
            {
                for (var x = 0; x < w; x += nChunkWidth)
                {
                    // A negative count is the end marker; breaking here and again after the inner
                    // loop stops both loops with rectIndex at the first unvisited chunk.
                    if (skipCount < 0) /* mark end of rectangle */
                    {
                        break;
                    }

                    // Skip path: only offsets and counters move, no bytes are read. A count of 3
                    // marks three chunks as skipped; on the fourth iteration the count is 0, so
                    // chunk data is read directly without another count in between.
                    if (skipCount > 0)
                    {
                        /* skip chunk(s) */
                        if (chunkPerLine_index == chunkCountPerLine) /* last chunk of line ? if true increment 16 lines */
                        {
                            // The row wrap is applied lazily, at the first chunk of the next row,
                            // because chunkPerLine_index only reaches chunkCountPerLine after the
                            // last chunk of a row has advanced it.
                            chunkPerLine_index = 0;
                            offset_Y += incHeight_16lines_index;
                            offset_cbcr += incHeight_8lines_index;
                        }

                        offset_Y += nChunkWidth;
                        offset_cbcr += nChunkWidth / 2;
                        chunkPerLine_index++;
                        skipCount--;
                        updateRectRenderingMap[rectIndex] = 1; /* indicate chunk should be ignored for rendering */
                    }
                    else
                    {
                        /* update chunk */
                        if (chunkPerLine_index == chunkCountPerLine) /* last chunk of line ? */
                        {
                            chunkPerLine_index = 0;
                            offset_Y += incHeight_16lines_index; /* 15 * w, increment to next 16 lines */
                            offset_cbcr += incHeight_8lines_index; /* 7 * (w/2), increment to next 16 lines */
                        }

                        // Per-chunk scratch of 16x16 luma and 8x8 chroma, filled in stream order
                        // and then copied row by row into the planes.
                        var tmpArrayOfY = new byte[16 * 16];
                        var tmpArrayOfCb = new byte[8 * 8];
                        var tmpArrayOfCr = new byte[8 * 8];
                        var tmpIndexY = 0;
                        var tmpIndex_8h_8w_CbCr = 0;

                        // Each of the 8 iterations covers two luma rows and one chroma row: 16
                        // plain Y bytes, then 8 groups of Y, Cb, Y, Cr, 48 bytes in all.
                        for (var hb_y = 0; hb_y < 8; hb_y++)
                        {
                            for (var hb_x = 0; hb_x < 16; hb_x++)
                            {
                                // copy y values
                                tmpArrayOfY[tmpIndexY++] = (byte)sIn.ReadByte();
                            }

                            for (var hb_x = 0; hb_x < 8; hb_x++)
                            {
                                // copy y,cb,cr values
                                tmpArrayOfY[tmpIndexY++] = (byte)sIn.ReadByte();
                                // Chroma is centered by subtracting 128 and keeping the low 8
                                // bits, so 130 becomes 2 and 126 becomes 254; luma stays unshifted
                                // in this layout.
                                tmpArrayOfCb[tmpIndex_8h_8w_CbCr] = (byte)(sIn.ReadByte() - 128);
                                tmpArrayOfY[tmpIndexY++] = (byte)sIn.ReadByte();
                                tmpArrayOfCr[tmpIndex_8h_8w_CbCr++] = (byte)(sIn.ReadByte() - 128);
                            }
                        }

                        // write 16h x 16w
                        for (var y16 = 0; y16 < 16; y16++)
                        {
                            // Copies chunk row y16 to the row y16 lines below offset_Y in the
                            // full-width luma plane.
                            Array.Copy(tmpArrayOfY, y16 * nChunkWidth, rawByteArrayOfY, offset_Y + (y16 * w), nChunkWidth);
                        }

                        // write 8h x 8w
                        for (var y8 = 0; y8 < 8; y8++)
                        {
                            // Chroma rows are w/2 wide; the source offset y8*16/2 is simply y8*8,
                            // one 8-byte row of the 8x8 block.
                            Array.Copy(tmpArrayOfCb, y8 * 16 / 2, rawByteArrayOfCb, offset_cbcr + (y8 * w / 2), 8);
                        }
                        for (var y8 = 0; y8 < 8; y8++)
                        {
                            Array.Copy(tmpArrayOfCr, y8 * 16 / 2, rawByteArrayOfCr, offset_cbcr + (y8 * w / 2), 8);
                        }

                        offset_Y += nChunkWidth; /* increment one chunk x 16w */
                        offset_cbcr += nChunkWidth / 2; /* increment one chunk x 8w */
                        chunkPerLine_index++;
                        // Reads the count for what follows this chunk; 0 means the next chunk is
                        // encoded as well.
                        skipCount = ReadHextileSkipCount(sIn);
                    }

                    // Counts every visited chunk, skipped or decoded, so it stays aligned with
                    // updateRectRenderingMap.
                    rectIndex++;
                }

                if (skipCount < 0) /* mark end of rectangle */
                {
                    break;
                }
            }

            // Chunks after the end marker were never visited and are flagged 1 so the renderer
            // leaves them untouched.
            for (var index = rectIndex; index < nChunks; index++) /* end of frame, skip chunks to be rendered */
            {
                updateRectRenderingMap[index] = 1;
            }

            // The renderer is disposed by the using block; contrast and post-processing settings
            // are set before DrawDataYCbCr420 so the call sees them.
            using (var yCbCrRenderer = YCbCrRenderer.GetYCbCrRenderer(logger))
            {
                yCbCrRenderer.ContrastEnhance = ContrastEnhance;
                yCbCrRenderer.ClientPostprocessingEnabled = ClientPostprocessingEnabled;
                yCbCrRenderer.DrawDataYCbCr420(buffer, w, h, 0, 0, w, h, w, rawByteArrayOfY, rawByteArrayOfCb,
                    rawByteArrayOfCr, updateRectRenderingMap);
            }
        }

        /// <summary>
        /// eHive 4:2:0 decoder. Each decoded chunk is preceded by a byte-count field and followed
        /// by padding, and its body is 16 rows of 8 groups of Y, Y, Cb, Cr, 512 bytes in all. Luma
        /// is shifted by 128 like chroma, and only the chroma of rows 8 to 15 is kept to fill the
        /// 8x8 block.
        /// </summary>
        private void CreateImageYCbCr420EHive(ILog logger, int w, int h, Int32[] buffer)
        {
            BitwiseInputStream sIn = new BitwiseInputStream(new MemoryStream(_snapshot.Data));

            var nChunkHeight = 16;
            var nChunkWidth = 16;
            var nChunks = (w * h) / (nChunkHeight * nChunkWidth);

            var rawByteArrayOfY = new byte[w * h];
            var rawByteArrayOfCb = new byte[(w * h) >> 2];
            var rawByteArrayOfCr = new byte[(w * h) >> 2];

            var updateRectRenderingMap = new byte[nChunks];
            var rectIndex = 0;
            var offset_Y = 0;
            var offset_cbcr = 0;
            var chunkCountPerLine = w / nChunkWidth;
            var chunkPerLine_index = 0;

            // add to buffer direct without any conversion
            var incHeight_16lines_index = 15 * w;
            var incHeight_8lines_index = 7 * (w / 2);

            var skipCount = ReadHextileSkipCount(sIn);

            for (var y = 0; y < h; y += nChunkHeight)
            {
                for (var x = 0; x < w; x += nChunkWidth)
                {
                    if (skipCount < 0) /* mark end of rectangle */
                    {
                        break;
                    }

                    if (skipCount > 0)
                    {
                        /* skip chunk(s) */
                        if (chunkPerLine_index == chunkCountPerLine) /* last chunk of line ? if true increment 16 lines */
                        {
                            chunkPerLine_index = 0;
                            offset_Y += incHeight_16lines_index;
                            offset_cbcr += incHeight_8lines_index;
                        }

                        offset_Y += nChunkWidth;
                        offset_cbcr += nChunkWidth / 2;
                        chunkPerLine_index++;
                        skipCount--;
                        updateRectRenderingMap[rectIndex] = 1; /* indicate chunk should be ignored for rendering */
                    }
                    else
                    {
                        /* update chunk */
                        ReadHextileByteCount(sIn); /* chunk size in bytes for this Y,Cb,Cr encoded chunk */

                        // The byte count has already been consumed above; the row wrap and offsets
                        // follow the same scheme as the non-eHive 4:2:0 decoder.
                        if (chunkPerLine_index == chunkCountPerLine) /* last chunk of line ? */
                        {
                            chunkPerLine_index = 0;
                            offset_Y += incHeight_16lines_index; /* 15 * w, increment to next 16 lines */
                            offset_cbcr += incHeight_8lines_index; /* 7 * (w/2), increment to next 16 lines */
                        }

                        var tmpArrayOfY = new byte[16 * 16];
                        // Sized 8x16, but only the first 64 entries are written and copied,
                        // because chroma is kept for rows 8 to 15 only.
                        var tmpArrayOfCb = new byte[8 * 16];
                        var tmpArrayOfCr = new byte[8 * 16];
                        var tmpIndexY = 0;
                        var tmpIndex_8h_16w_CbCr = 0;

                        for (var hb_y = 0; hb_y < 16; hb_y++)
                        {
                            for (var hb_x = 0; hb_x < 8; hb_x++)
                            {
                                // copy y,cb,cr values
                                tmpArrayOfY[tmpIndexY++] = (byte)(sIn.ReadByte() - 128);
                                // Unlike the non-eHive decoder, luma is shifted by 128 too; a
                                // value of 16 is stored as 144.
                                tmpArrayOfY[tmpIndexY++] = (byte)(sIn.ReadByte() - 128);

                                // Rows 0 to 7 still carry chroma bytes, which are read and dropped
                                // to keep the stream position; rows 8 to 15 supply the 8x8 chroma
                                // block, 8 pairs per row.
                                if (hb_y >= 8)
                                {
                                    tmpArrayOfCb[tmpIndex_8h_16w_CbCr] = (byte)(sIn.ReadByte() - 128);
                                    tmpArrayOfCr[tmpIndex_8h_16w_CbCr++] = (byte)(sIn.ReadByte() - 128);
                                }
                                else
                                {
                                    sIn.ReadByte();
                                    sIn.ReadByte();
                                }
                            }
                        }

                        // write 16h x 16w
                        for (var y16 = 0; y16 < 16; y16++)
                        {
                            Array.Copy(tmpArrayOfY, y16 * nChunkWidth, rawByteArrayOfY, offset_Y + (y16 * w), nChunkWidth);
                        }

                        // write 8h x 8w
                        for (var y8 = 0; y8 < 8; y8++)
                        {
                            Array.Copy(tmpArrayOfCb, y8 * 16 / 2, rawByteArrayOfCb, offset_cbcr + (y8 * w / 2), 8);
                        }
                        for (var y8 = 0; y8 < 8; y8++)
                        {
                            Array.Copy(tmpArrayOfCr, y8 * 16 / 2, rawByteArrayOfCr, offset_cbcr + (y8 * w / 2), 8);
                        }

                        offset_Y += nChunkWidth; /* increment one chunk x 16w */
                        offset_cbcr += nChunkWidth / 2; /* increment one chunk x 8w */
                        chunkPerLine_index++;
                        // The order of byte count, body, padding and next skip count must match
                        // the stream; leaving out any of these reads shifts every later read.
                        ReadHextilePadding(sIn);
                        skipCount = ReadHextileSkipCount(sIn);
                    }

                    rectIndex++;
                }

                if (skipCount < 0) /* mark end of rectangle */
                {
                    break;
                }
            }

            for (var index = rectIndex; index < nChunks; index++) /* end of frame, skip chunks to be rendered */
            {
                updateRectRenderingMap[index] = 1;
            }

            using (var yCbCrRenderer = YCbCrRenderer.GetYCbCrRenderer(logger))
            {
                yCbCrRenderer.ContrastEnhance = ContrastEnhance;
                yCbCrRenderer.ClientPostprocessingEnabled = ClientPostprocessingEnabled;
                yCbCrRenderer.DrawDataYCbCr420(buffer, w, h, 0, 0, w, h, w, rawByteArrayOfY, rawByteArrayOfCb,
                    rawByteArrayOfCr, updateRectRenderingMap);
            }
        }

        /// <summary>
        /// eHive 4:2:2 decoder: the chroma planes are half width but full height, so each chunk
        /// yields a 16x8 chroma block, and every Cb, Cr pair in the 16 rows of Y, Y, Cb, Cr groups
        /// is kept.
        /// </summary>
        private void CreateImageYCbCr422EHive(ILog logger, int w, int h, Int32[] buffer)
        {
            BitwiseInputStream sIn = new BitwiseInputStream(new MemoryStream(_snapshot.Data));

            var nChunkHeight = 16;
            var nChunkWidth = 16;
            var nChunks = (w * h) / (nChunkHeight * nChunkWidth);

            var rawByteArrayOfY = new byte[w * h];
            var rawByteArrayOfCb = new byte[(w * h) >> 1];
            // Half-width, full-height chroma takes w*h/2 bytes: 512x768 = 393216 for a 1024x768
            // frame.
            var rawByteArrayOfCr = new byte[(w * h) >> 1];

            var updateRectRenderingMap = new byte[nChunks];
            var rectIndex = 0;
            var offset_Y = 0;
            var offset_cbcr = 0;
            var chunkCountPerLine = w / nChunkWidth;
            var chunkPerLine_index = 0;

            // add to buffer direct without any conversion
            var incHeight_16lines_index = 15 * w;
            // Chroma spans 16 rows per chunk row here, so the wrap adds 15 rows of w/2; for w =
            // 1024, 64*8 + 15*512 = 8192 = 16 rows of 512.
            var incHeight_16lines_cbcr_index = 15 * (w / 2);

            var skipCount = ReadHextileSkipCount(sIn);

            for (var y = 0; y < h; y += nChunkHeight)
            {
                for (var x = 0; x < w; x += nChunkWidth)
                {
                    if (skipCount < 0) /* mark end of rectangle */
                    {
                        break;
                    }

                    if (skipCount > 0)
                    {
                        /* skip chunk(s) */
                        if (chunkPerLine_index == chunkCountPerLine) /* last chunk of line ? if true increment 16 lines */
                        {
                            chunkPerLine_index = 0;
                            offset_Y += incHeight_16lines_index;
                            offset_cbcr += incHeight_16lines_cbcr_index;
                        }

                        offset_Y += nChunkWidth;
                        offset_cbcr += nChunkWidth / 2;
                        chunkPerLine_index++;
                        skipCount--;
                        updateRectRenderingMap[rectIndex] = 1; /* indicate chunk should be ignored for rendering */
                    }
                    else
                    {
                        /* update chunk */
                        ReadHextileByteCount(sIn); /* chunk size in bytes for this Y,Cb,Cr encoded chunk */

                        if (chunkPerLine_index == chunkCountPerLine) /* last chunk of line ? */
                        {
                            chunkPerLine_index = 0;
                            offset_Y += incHeight_16lines_index; /* 15 * w, increment to next 16 lines */
                            offset_cbcr += incHeight_16lines_cbcr_index; /* 15 * (w/2), increment to next 16 lines */
                        }

                        var tmpArrayOfY = new byte[16 * 16];
                        var tmpArrayOfCb = new byte[16 * 8];
                        var tmpArrayOfCr = new byte[16 * 8];
                        var tmpIndexY = 0;
                        var tmpIndex_16h_8w_CbCr = 0;

                        for (var hb_y = 0; hb_y < 16; hb_y++)
                        {
                            for (var hb_x = 0; hb_x < 8; hb_x++)
                            {
                                // copy y,cb,cr values
                                tmpArrayOfY[tmpIndexY++] = (byte)(sIn.ReadByte() - 128);
                                tmpArrayOfY[tmpIndexY++] = (byte)(sIn.ReadByte() - 128);

                                // Each four-byte group gives two horizontally adjacent luma
                                // samples that share one Cb and one Cr.
                                tmpArrayOfCb[tmpIndex_16h_8w_CbCr] = (byte)(sIn.ReadByte() - 128);
                                tmpArrayOfCr[tmpIndex_16h_8w_CbCr++] = (byte)(sIn.ReadByte() - 128);
                            }
                        }

                        // write 16h x 16w
                        for (var y16 = 0; y16 < 16; y16++)
                        {
                            Array.Copy(tmpArrayOfY, y16 * nChunkWidth, rawByteArrayOfY, offset_Y + (y16 * w), nChunkWidth);
                        }

                        // write 16h x 8w
                        for (var y16 = 0; y16 < 16; y16++)
                        {
                            // Sixteen chroma rows of 8 bytes each, written at a stride of w/2 in
                            // the plane.
                            Array.Copy(tmpArrayOfCb, y16 * 16 / 2, rawByteArrayOfCb, offset_cbcr + (y16 * w / 2), 8);
                        }
                        for (var y16 = 0; y16 < 16; y16++)
                        {
                            Array.Copy(tmpArrayOfCr, y16 * 16 / 2, rawByteArrayOfCr, offset_cbcr + (y16 * w / 2), 8);
                        }

                        offset_Y += nChunkWidth; /* increment one chunk x 16w */
                        offset_cbcr += nChunkWidth / 2; /* increment one chunk x 8w */
                        chunkPerLine_index++;
                        ReadHextilePadding(sIn);
                        skipCount = ReadHextileSkipCount(sIn);
                    }

                    rectIndex++;
                }

                if (skipCount < 0) /* mark end of rectangle */
                {
                    break;
                }
            }

            for (var index = rectIndex; index < nChunks; index++) /* end of frame, skip chunks to be rendered */
            {
                updateRectRenderingMap[index] = 1;
            }

            using (var yCbCrRenderer = YCbCrRenderer.GetYCbCrRenderer(logger))
            {
                yCbCrRenderer.ContrastEnhance = ContrastEnhance;
                yCbCrRenderer.ClientPostprocessingEnabled = ClientPostprocessingEnabled;
                yCbCrRenderer.DrawDataYCbCr422(buffer, w, h, 0, 0, w, h, w, rawByteArrayOfY, rawByteArrayOfCb,
                    rawByteArrayOfCr, updateRectRenderingMap);
            }
        }

        /// <summary>
        /// eHive 4:4:4 decoder: all three planes are full size and share one offset. Each group is
        /// 8 bytes: two Y, two dropped bytes, then Cb and Cr for the first pixel and Cb and Cr for
        /// the second, so a chunk body is 16*8*8 = 1024 bytes.
        /// </summary>
        private void CreateImageYCbCr444EHive(ILog logger, int w, int h, Int32[] buffer)
        {
            BitwiseInputStream sIn = new BitwiseInputStream(new MemoryStream(_snapshot.Data));

            var nChunkHeight = 16;
            var nChunkWidth = 16;
            var nChunks = (w * h) / (nChunkHeight * nChunkWidth);

            var rawByteArrayOfY = new byte[w * h];
            var rawByteArrayOfCb = new byte[w * h];
            var rawByteArrayOfCr = new byte[w * h];

            var updateRectRenderingMap = new byte[nChunks];
            var rectIndex = 0;
            // One offset serves all three planes because they share the luma geometry.
            var offset_YCbCr = 0;
            var chunkCountPerLine = w / nChunkWidth;
            var chunkPerLine_index = 0;

            // add to buffer direct without any conversion
            var incHeight_YCbCr_index = 15 * w;

            var skipCount = ReadHextileSkipCount(sIn);

            for (var y = 0; y < h; y += nChunkHeight)
            {
                for (var x = 0; x < w; x += nChunkWidth)
                {
                    if (skipCount < 0) /* mark end of rectangle */
                    {
                        break;
                    }

                    if (skipCount > 0)
                    {
                        /* skip chunk(s) */
                        if (chunkPerLine_index == chunkCountPerLine) /* last chunk of line ? if true increment 16 lines */
                        {
                            chunkPerLine_index = 0;
                            offset_YCbCr += incHeight_YCbCr_index;
                        }

                        offset_YCbCr += nChunkWidth;
                        chunkPerLine_index++;
                        skipCount--;
                        updateRectRenderingMap[rectIndex] = 1; /* indicate chunk should be ignored for rendering */
                    }
                    else
                    {
                        /* update chunk */
                        ReadHextileByteCount(sIn); /* chunk size in bytes for this Y,Cb,Cr encoded chunk */

                        if (chunkPerLine_index == chunkCountPerLine) /* last chunk of line ? */
                        {
                            chunkPerLine_index = 0;
                            offset_YCbCr += incHeight_YCbCr_index; /* 15 * w, increment to next 16 lines */
                        }

                        var tmpArrayOfY = new byte[16 * 16];
                        var tmpArrayOfCb = new byte[16 * 16];
                        var tmpArrayOfCr = new byte[16 * 16];
                        var tmpIndexYC = 0;

                        for (var hb_y = 0; hb_y < 16; hb_y++)
                        {
                            for (var hb_x = 0; hb_x < 8; hb_x++)
                            {
                                // copy y,cb,cr values
                                tmpArrayOfY[tmpIndexYC] = (byte)(sIn.ReadByte() - 128);
                                tmpArrayOfY[tmpIndexYC + 1] = (byte)(sIn.ReadByte() - 128);

                                // These two bytes between the luma pair and the chroma values are
                                // read only to advance the stream.
                                sIn.ReadByte();
                                sIn.ReadByte();

                                tmpArrayOfCb[tmpIndexYC] = (byte)(sIn.ReadByte() - 128);
                                tmpArrayOfCr[tmpIndexYC] = (byte)(sIn.ReadByte() - 128);
                                tmpArrayOfCb[tmpIndexYC + 1] = (byte)(sIn.ReadByte() - 128);
                                tmpArrayOfCr[tmpIndexYC + 1] = (byte)(sIn.ReadByte() - 128);

                                // Moves past the two pixels just written; the 8 groups together
                                // fill one 16-pixel row.
                                tmpIndexYC += 2;
                            }
                        }

                        // write 16h x 16w for y,cb,cr
                        for (var y16 = 0; y16 < 16; y16++)
                        {
                            Array.Copy(tmpArrayOfY, y16 * nChunkWidth, rawByteArrayOfY, offset_YCbCr + (y16 * w), nChunkWidth);
                        }

                        for (var y16 = 0; y16 < 16; y16++)
                        {
                            Array.Copy(tmpArrayOfCb, y16 * nChunkWidth, rawByteArrayOfCb, offset_YCbCr + (y16 * w), nChunkWidth);
                        }

                        for (var y16 = 0; y16 < 16; y16++)
                        {
                            Array.Copy(tmpArrayOfCr, y16 * nChunkWidth, rawByteArrayOfCr, offset_YCbCr + (y16 * w), nChunkWidth);
                        }

                        offset_YCbCr += nChunkWidth; /* increment one chunk x 16w */
                        chunkPerLine_index++;
                        ReadHextilePadding(sIn);
                        skipCount = ReadHextileSkipCount(sIn);
                    }

                    rectIndex++;
                }

                if (skipCount < 0) /* mark end of rectangle */
                {
                    break;
                }
            }

            for (var index = rectIndex; index < nChunks; index++) /* end of frame, skip chunks to be rendered */
            {
                updateRectRenderingMap[index] = 1;
            }

            using (var yCbCrRenderer = YCbCrRenderer.GetYCbCrRenderer(logger))
            {
                yCbCrRenderer.ContrastEnhance = ContrastEnhance;
                yCbCrRenderer.ClientPostprocessingEnabled = ClientPostprocessingEnabled;
                yCbCrRenderer.DrawDataYCbCr444(buffer, w, h, 0, 0, w, h, w, rawByteArrayOfY, rawByteArrayOfCb,
                    rawByteArrayOfCr, updateRectRenderingMap);
            }
        }

        /// <summary>
        /// RGB24 has no skip counts or update map: every chunk is read in full as 256 pixels of R,
        /// G, B bytes in row order, 768 bytes per chunk, and written straight into the output
        /// buffer.
        /// </summary>
        private void CreateImageRgb24(ILog logger, int w, int h, int[] buffer)
        {
            int offset = 0;
            int offset_32_lines = 0;
            int line_len = w / 16;
            int chunk_len_index = 0;

            int incline_chunkline_offset = 15 * w;

            for (int y = 0; y < h; y += 16) {
                for (int x = 0; x < w; x += 16) {
                    // Row wrap as in the YCbCr decoders: after a chunk row, 15 more rows are added
                    // on top of the 16 pixels per chunk; for w = 1024, 64*16 + 15*1024 = 16384 =
                    // 16 rows.
                    if (chunk_len_index == line_len) {
                        chunk_len_index = 0;
                        offset_32_lines += incline_chunkline_offset;
                    }

                    int[] convChunk = new int[256];
                    int convChunk_index = 0;

                    for (int chunk_index = 0; chunk_index < 256; chunk_index++) {
                        uint r = _snapshot.Data[offset++];
                        uint g = _snapshot.Data[offset++];
                        uint b = _snapshot.Data[offset++];

                        // Packs one opaque ARGB pixel; R 0x12, G 0x34, B 0x56 becomes 0xFF123456.
                        // The masks keep each channel to 8 bits, and unchecked lets the 0xff000000
                        // constant become a negative int.
                        convChunk[convChunk_index++] = unchecked((int)0xff000000) | ((int)(r & 0xff) << 16) | ((int)(g & 0xff) << 8) | ((int)(b & 0xff));
                    }


                    for (var hb_y = 0; hb_y < 16; hb_y++) {
                        Array.Copy(convChunk, hb_y * 16, buffer, offset_32_lines + hb_y * w, 16);
                    }

                    offset_32_lines += 16;
                    chunk_len_index++;
                }
            }
        }

        /// <summary>
        /// Only the eHive layout has this field: a 0 flag bit selects a 7-bit value and a 1 flag
        /// bit a 10-bit one, so it takes 8 or 11 bits. Callers discard the value and read it only
        /// to move past it.
        /// </summary>
        private int ReadHextileByteCount(BitwiseInputStream sIn)
        {
            if (!_isEhive)
                return -1;

            if (sIn.ReadBits(1) == 0)
                return sIn.ReadBits(7);

            return sIn.ReadBits(10);
        }

        private void ReadHextilePadding(BitwiseInputStream sIn)
        {
            if (_isEhive)
                sIn.ReadPadding();
        }

        /// <summary>
        /// Variable-length code: a single 0 bit means no skip; bits 1,0 followed by 6 bits give 0
        /// to 63; bits 1,1 select a long form of 16 bits for eHive or 14 bits otherwise. A long
        /// value equal to its maximum, 65535 or 16383, is the end marker and is returned as -1.
        /// Example: bits 1,0 then 000101 give a skip of 5.
        /// </summary>
        private int ReadHextileSkipCount(BitwiseInputStream sIn)
        {
            const int MAX_SKIP_COUNT_ADOBE = 16383;
            const int MAX_SKIP_COUNT_EHIVE = 65535;
            int result;

            if (sIn.ReadBits(1) == 0)
                return 0;

            if (sIn.ReadBits(1) == 0)
                return sIn.ReadBits(6);

            if (_isEhive)
            {
                result = sIn.ReadBits(16);
                if (result != MAX_SKIP_COUNT_EHIVE)
                    return result;
            }
            else
            {
                result = sIn.ReadBits(14);
                if (result != MAX_SKIP_COUNT_ADOBE)
                    return result;
            }

            return -1;
        }
    }
}
