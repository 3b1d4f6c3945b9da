/*
 * Decodes LRLE-coded framebuffer rectangles into the inherited ARGB decode buffer, working through
 * the rectangle in 16x16 tiles, left to right and top to bottom. The subencoding picks a
 * LRLEColorDecoderConf from a table, and LRLEColorDecoder builds the grey and colour lookup tables
 * from it. That decoder is kept across calls and rebuilt only when the subencoding changes. Map
 * configurations unpack fixed-width grey indices row by row through DrawLRLEMap. The others read
 * one code byte at a time that sets a colour, a grey, a fill run or a copy from the row above,
 * with prevLine holding the last pixel written at each tile column.
 */
#define DICTIONARY

using System;
using System.Drawing;
using System.IO;
using Com.Jalsarix.Core;
using log4net;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Vsc
{
    class ImageDecoderLrle : ImageDecoder
    {
        /// <summary>
        /// Subencoding that lrle_dec was built for; it starts at the sentinel so the first
        /// DecodeImage call always creates a decoder.
        /// </summary>
        uint lrle_subenc = unusedSubenc;
        const uint unusedSubenc   = 0x0fffffff;

        private LRLEColorDecoder lrle_dec;
        /// <summary>
        /// One entry per tile column (only 0..15 are used, though it is sized to the padded
        /// framebuffer width); holds the last colour written at that column, which copy codes
        /// reuse, and it is not cleared between tiles, so the first row of a tile copies from the
        /// bottom row of the tile decoded before it.
        /// </summary>
        private uint[] prevLine;
        /// <summary>
        /// When true, every tile, code and run is traced to the console.
        /// </summary>
        private bool lrle_debug = false;

        public ImageDecoderLrle(ILog logger, RfbHandler rfbHandler) : base(logger, rfbHandler)
        {
        }

        public override void Dispose()
        {
            lrle_dec = null;
            prevLine = null;
            base.Dispose();
        }

        /// <summary>
        /// Describes how one subencoding is coded: is_map selects packed grey rows, is_compact
        /// packs a run length and colour index into one byte, is_grey makes the colour table the
        /// grey ramp, depth is the colour index width in bits and grey_depth the grey index width.
        /// </summary>
        private class LRLEColorDecoderConf
        {
            public bool is_compact;
            public bool is_grey;
            public bool is_map;
            public int depth;
            public int grey_depth;
            public LRLEColorDecoderConf(bool is_map, bool is_compact, bool is_grey, int depth, int grey_depth)
            {
                this.is_map = is_map;
                this.is_compact = is_compact;
                this.is_grey = is_grey;
                this.depth = depth;
                this.grey_depth = grey_depth;
            }
            /// <summary>
            /// Used only for logging; is_map is not included.
            /// </summary>
            public override string ToString()
            {
                return string.Copy("Compact=" + is_compact + ",Grey=" + is_grey + ",Depth=" + depth + ",GreyDepth=" + grey_depth);
            }
        }

        /// <summary>
        /// Holds the conf chosen by subenc and the lookup tables its codes index: greys for grey
        /// fills and map pixels, colors for single-pixel and compact codes.
        /// </summary>
        private class LRLEColorDecoder
        {
            public uint subenc;
            public uint[] colors;
            public uint[] greys;
            public LRLEColorDecoderConf conf;

            /// <summary>
            /// Indexed directly by subencoding; each even/odd pair shares one configuration, and
            /// values from 0x0E up are rejected in CreateLRLEData.
            /// </summary>
            private LRLEColorDecoderConf[] configs = {
                new LRLEColorDecoderConf(false,false,false,15,6), // enc=0x00
                new LRLEColorDecoderConf(false,false,false,15,6), // enc=0x01
                new LRLEColorDecoderConf(false,false,false, 7,4), // enc=0x02
                new LRLEColorDecoderConf(false,false,false, 7,4), // enc=0x03
                new LRLEColorDecoderConf(false, true,false, 4,4), // enc=0x04
                new LRLEColorDecoderConf(false, true,false, 4,4), // enc=0x05
                new LRLEColorDecoderConf(false, true, true, 4,4), // enc=0x06
                new LRLEColorDecoderConf(false, true, true, 4,4), // enc=0x07
                new LRLEColorDecoderConf(false, true, true, 3,3), // enc=0x08
                new LRLEColorDecoderConf(false, true, true, 3,3), // enc=0x09
                new LRLEColorDecoderConf( true,false, true, 2,2), // enc=0x0A
                new LRLEColorDecoderConf( true,false, true, 2,2), // enc=0x0B
                new LRLEColorDecoderConf( true,false, true, 1,1), // enc=0x0C
                new LRLEColorDecoderConf( true,false, true, 1,1)  // enc=0x0D
            };

            private readonly ILog logger;
            /// <summary>
            /// Order matters: CreateLRLEData sets conf, which CreateLRLEColorTables reads to size
            /// both tables.
            /// </summary>
            public LRLEColorDecoder(uint new_subenc, ILog logger)
            {
                this.logger = logger;
                subenc = new_subenc;
                logger.InfoFormat(T._("new LRLE color decoder type {0}"),subenc);
                CreateLRLEData ();
                CreateLRLEColorTables ();
            }
            void CreateLRLEData ()
            {
                if (subenc < configs.Length) {
                    conf = configs [(int)subenc];
                    logger.Info (conf);
                } else {
                    logger.FatalFormat (T._("ERROR: unsupported color decoder type: {0}"), subenc);
                    throw new IOException("unsupported color decoder type: " + subenc);
                }
            }
            void CreateLRLEColorTables()
            {
                int i;
                // greys always has 2^grey_depth entries, e.g. 64 for grey_depth 6; DecodeImage
                // relies on its length to bound grey-fill indices.
                greys = new uint[1 << conf.grey_depth];
                if (conf.is_grey) {
                    colors = new uint[(1 << conf.grey_depth)];
                }
                for ( i = 0; i < (1 << conf.grey_depth); i++)
                {
                    greys[i] = 0xff000000;
                    // Each scale factor maps the top index to 255 under integer division: 1*255,
                    // 3*85, 7*73/2 = 511/2 = 255, 15*17, 31*33/4 = 1023/4 = 255 and 63*65/16 =
                    // 4095/16 = 255; the default case is not reached by any entry in configs.
                    switch (conf.grey_depth) {
                    case 1:
                        greys[i]|= (uint) (i * 255) << 16;
                        greys[i]|= (uint) (i * 255) <<  8;
                        greys[i]|= (uint) (i * 255) <<  0;
                        break;
                    case 2:
                        greys[i]|= (uint) (i       * 85) << 16;
                        greys[i]|= (uint) (i       * 85) <<  8;
                        greys[i]|= (uint) (i       * 85) <<  0;
                        break;
                    case 3:
                        greys[i]|= (uint) (i       * 73/2) << 16;
                        greys[i]|= (uint) (i       * 73/2) <<  8;
                        greys[i]|= (uint) (i       * 73/2) <<  0;
                        break;
                    case 4:
                        greys[i]|= (uint) (i       * 17) << 16;
                        greys[i]|= (uint) (i       * 17) <<  8;
                        greys[i]|= (uint) (i       * 17) <<  0;
                        break;
                    case 5:
                        greys[i]|= (uint) (i       * 33/4) << 16;
                        greys[i]|= (uint) (i       * 33/4) <<  8;
                        greys[i]|= (uint) (i       * 33/4) <<  0;
                        break;
                    case 6:
                        greys[i]|= (uint) (i       * 65/16) << 16;
                        greys[i]|= (uint) (i       * 65/16) <<  8;
                        greys[i]|= (uint) (i       * 65/16) <<  0;
                        break;
                    default:
                        greys[i]|= 0xff00ff;
                        break;
                    }
                    // For grey configurations the colour table is the grey ramp itself, so compact
                    // codes index greys through colors.
                    if (conf.is_grey)
                    {
                        colors[i] = greys[i];
                    }
                }
                if (conf.is_grey)
                {
                    return;
                }
                colors = new uint[(1 << conf.depth)];
                switch (conf.depth)
                {
                // Fixed 16-entry palette: half-intensity colours and grey in 0-7, light grey at 8
                // and full-intensity colours in 9-15.
                case 4:
                    colors[ 0] = 0xff000000;
                    colors[ 1] = 0xff7f0000;
                    colors[ 2] = 0xff007f00;
                    colors[ 3] = 0xff7f7f00;
                    colors[ 4] = 0xff00007f;
                    colors[ 5] = 0xff7f007f;
                    colors[ 6] = 0xff007f7f;
                    colors[ 7] = 0xff7f7f7f;
                    colors[ 8] = 0xffc0c0c0;
                    colors[ 9] = 0xffff0000;
                    colors[10] = 0xff00ff00;
                    colors[11] = 0xffffff00;
                    colors[12] = 0xff0000ff;
                    colors[13] = 0xffff00ff;
                    colors[14] = 0xff00ffff;
                    colors[15] = 0xffffffff;
                    break;
                case 7:
                    // A 5x5x5 colour cube where index i = r*25 + g*5 + b and each level comes from
                    // mul, e.g. i = 37 gives r=1, g=2, b=2 and 0xff408080; the three leftover
                    // indices 125-127 are set to red.
                    uint[] mul = new uint[] { 0, 64, 128, 192, 255 };
                    for ( i = 0; i < 125;i++)
                    {
                        colors[i] = 0xff000000 | (uint)(mul[i / 25]<<16) | (uint)(mul[i / 5 % 5]<<8) | (uint)(mul[i % 5]<<0);
                    }
                    for ( ; i < 128;i++)
                    {
                        colors[i] = 0xffff0000;
                    }
                    break;
                // 15-bit RGB 5:5:5, each 5-bit channel scaled by 33/4 so that 31 becomes 255; e.g.
                // i = 0x7C00 gives 0xffff0000.
                case 15:
                    for ( i = 0; i < (1 << conf.depth);i++)
                    {
                        colors[i] = 0xff000000 |
                            ((uint)((i & 0x00007c00) >> 10) * 33/4)<<16 |
                            ((uint)((i & 0x000003e0) >>  5) * 33/4)<< 8 |
                            ((uint)((i & 0x0000001f) >>  0) * 33/4)<< 0;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Map mode: each tile row starts on a byte boundary and packs c = 8 / grey_depth grey
        /// indices per byte, with the leftmost pixel in the highest bits; for grey_depth 2, c is 4
        /// and byte 0xE4 (11 10 01 00) gives indices 3, 2, 1, 0 from left to right. offset and
        /// scanline place the tile in the decode buffer; x and y are not read.
        /// </summary>
        private void DrawLRLEMap(IRfbFbUpdateDataStream stream,int[] fbImageData, int offset, int scanline, int x,int y, int w, int h)
        {
            int p, q, r, s, t, u;
            int c = 8 / lrle_dec.conf.grey_depth;
            int bitmask = (1 << lrle_dec.conf.grey_depth) - 1;
            s = w / c;
            t = w % c;
            for (p = 0; p < h; p++)
            {
                for (q = 0; q < s; q++)
                {
                    u = ReadBufferedByte(stream);
                    for (r = c - 1; r >= 0; r--)
                    {
                        fbImageData[offset + p * scanline + q * c + r] = (int)lrle_dec.greys[u & bitmask];
                        u >>= lrle_dec.conf.grey_depth;
                    }
                }
                // A row width not divisible by c ends with one more byte whose t lowest fields
                // hold the last t pixels, e.g. width 5 with c 4 reads a second byte and takes the
                // fifth pixel from its lowest two bits.
                if (t != 0)
                {
                    u = ReadBufferedByte(stream);
                    for (r = t - 1; r >= 0; r--)
                    {
                        fbImageData[offset + p * scanline + s * c + r] = (int)lrle_dec.greys[u & bitmask];
                        u >>= lrle_dec.conf.grey_depth;
                    }
                }
            }
        }

        /// decodes image data into decode buffer
        /// returns decode buffer or null.
        public override int[] DecodeImage(IRfbFbUpdateDataStream stream, uint encoding, uint subencoding, ref Rectangle rect, Size fbSize, Size fbSizePadded, RfbPixelFormat currentRfbPixelFormat)
        {
            CheckDecodeBuffer(rect);
            // prevLine only grows and is reused across calls.
            if (prevLine == null || prevLine.Length < fbSizePadded.Width)
            {
                this.prevLine = new uint[fbSizePadded.Width];
            }
            prevLine.Initialize();

            int i, j, lx;
            int x = rect.X;
            int y = rect.Y;
            int w = rect.Width;
            int h = rect.Height;

            int run = 0; bool copy = false;
            int ti;
            uint color = 0xff000000;

            // Rebuild the colour tables only when the subencoding changes; the sentinel forces a
            // build on the first rectangle.
            if (this.lrle_subenc == unusedSubenc || (this.lrle_subenc != subencoding)) {
                lrle_dec = new LRLEColorDecoder(subencoding,logger);
                lrle_subenc = subencoding;
            }


            for (j = y; j < y + h; j += 16)
            {
                for (i = x; i < x + w; i += 16)
                {
                    // The decode buffer uses the rectangle width w as its scanline, so a tile's
                    // top-left pixel sits at (row within rect) * w + (column within rect); edge
                    // tiles are clipped, e.g. w 40 gives tiles 16, 16 and 8 wide.
                    int tileOffset = (j - y) * w + (i - x);
                    int tw = 16, th = 16;
                    if (x + w - i < 16)
                        tw = x + w - i;
                    if (y + h - j < 16)
                        th = y + h - j;

                    if (this.lrle_dec.conf.is_map)
                    {
                        DrawLRLEMap(stream, argbDecodeBuffer, tileOffset,w, i,j, tw,th);
                        continue;
                    }
                    // lx is the column inside the tile and a + k the row (a stays 0); the tile
                    // ends when the codes leave lx at 0 on row th.
                    lx = 0;
                    var k = 0;
                    int a = 0;
                    if (lrle_debug)
                        Console.WriteLine("Tile ("+i+","+j+")");
                    while (true)
                    {
                        if (lrle_debug)
                            Console.Write("(" + lx + "," + k + ")");
                        if (lx == 0 && a + k == th)
                        {
                            if (lrle_debug)
                                Console.WriteLine(" >>END OF TILE");
                            break;
                        }

                        var code = ReadBufferedByte(stream);
                        if (lrle_debug)
                            Console.Write(" Code=0x" + code.ToString("X") + " -> ");
                        // Codes 0xE0-0xFE repeat the pixel above run+1 times, with run taken from
                        // the low five bits (1-31 pixels); 0xFF takes run from the next byte, up
                        // to 256 pixels.
                        if ((code & 0xE0) == 0xE0)          // COPY from the line above one or more times
                        {
                            copy = true;
                            run = (code == 0xFF) ? ReadBufferedByte(stream) : code & 0x1F;
                            if (lrle_debug)
                                Console.WriteLine("COPY " + (run + 1));
                        }
                        else if (this.lrle_dec.conf.is_compact)
                        {
                            // Compact codes hold colour index and run in one byte: with depth 4,
                            // code 0x35 paints colour 5 for 3+1 = 4 pixels; with depth up to 3 the
                            // index uses three bits and the run the upper five.
                            copy = false;
                            if (this.lrle_dec.conf.depth <= 3)
                            {
                                color = this.lrle_dec.colors[code & 0x7];
                                run = code >> 3;
                                if (lrle_debug)
                                    Console.WriteLine("PIXEL=0x" + (code & 0x7).ToString("X") + " (RUN=" + (run + 1) +") -> 0x" + color.ToString("X"));
                            }
                            else
                            {
                                color = this.lrle_dec.colors[code & 0xF];
                                run = code >> 4;
                                if (lrle_debug)
                                    Console.WriteLine("PIXEL=0x" + (code & 0xF).ToString("X") + " (RUN=" + (run + 1) + ") -> 0x" + color.ToString("X"));
                            }
                        }
                        else
                        {
                            // The top two bits choose the code kind; 0xE0 and up were already
                            // taken as copies, so case 3 only sees 0xC0-0xDF.
                            switch ((code & 0xC0) >> 6)
                            {
                                case 0:
                                case 1:
                                    // 15-bit colour indices span two bytes, so code 0x12 followed
                                    // by 0x34 selects colors[0x1234]; for depth 7 the code itself
                                    // (0-127) is the index.
                                    if (this.lrle_dec.conf.depth > 7)
                                    {
                                        code = (code << 8) | ReadBufferedByte(stream);
                                    }
                                    color = this.lrle_dec.colors[code];
                                    if (lrle_debug)
                                        Console.WriteLine("PIXEL=0x" + code.ToString("X") + " -> 0x" + color.ToString("X"));
                                    run = 0;
                                    copy = false;
                                    break;
                                case 2:   // GREY FILL
                                    // Grey fill indices are six bits wide but grey tables can be
                                    // smaller, so indices past the table end are rejected.
                                    if ((code & 0x3F) >= this.lrle_dec.greys.Length)
                                    {
                                        throw new IOException("grey index out of range: " + (code & 0x3F));
                                    }
                                    color = this.lrle_dec.greys[code & 0x3F];
                                    if (lrle_debug)
                                        Console.WriteLine("GREY=0x" + code.ToString("X") + " -> 0x" + color.ToString("X"));
                                    run = 0;
                                    copy = false;
                                    break;
                                case 3:   // PLAIN FILL
                                    // A plain fill keeps color and copy from the previous code, so
                                    // it extends the last colour, or the last copy from above, by
                                    // run+1 more pixels.
                                    run = (code & 0x1F);
                                    break;
                            }
                        }
                        // Runs wrap onto the next tile row when lx reaches tw; pixels past the
                        // last row of the tile are dropped.
                        for (ti = 0; ti <= run && a + k < th; ti++)
                        {
                            if (!copy)
                            {
                                // Painting goes through prevLine so the next row can copy it;
                                // copies leave prevLine unchanged and so repeat the pixel above.
                                prevLine[lx] = (uint) color;
                            }

                            argbDecodeBuffer[tileOffset + (a + k) * w + lx] = (int) prevLine[lx];

                            lx++;
                            if (lx == tw)
                            {
                                lx = 0;
                                k++;
                            }
                        }
                    }
                }
            }

            FinishBufferedReading(stream);
            return argbDecodeBuffer;
        }
    }
}
