// The device's ICT encoder, for the stand-in: codes a picture as the client's ICT decoders read it, with
// the baseline JPEG tables of IctTables (Com.Jalsarix.RcCore) at the quality that ccr names. The picture
// goes in 16x16 tiles, row by row; each tile is a skip count of 0 (with the eHive bitstream 2 also its
// byte count) and its 8x8 blocks: 4 luma, then the Cb and then the Cr blocks (one each for 4:2:0, two
// for 4:2:2, four for 4:4:4), each a Huffman-coded DC difference and AC run/size codes in zig-zag order.
// A skip count of -1 ends the picture.
using System;
using System.Collections.Generic;
using System.Linq;
using Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive;

namespace Jalsarix.Stubs
{
    public class IctEncoder
    {
        /// <summary>Bits in the order they are sent, packed into bytes (the last one padded with zeros).</summary>
        private class BitWriter
        {
            public readonly List<byte> Bits = new List<byte>();

            public void Put(int value, int count)
            {
                for (int i = count - 1; i >= 0; i--) Bits.Add((byte)((value >> i) & 1));
            }

            public void Align() { while (Bits.Count % 8 != 0) Bits.Add(0); }

            public byte[] ToArray()
            {
                Align();
                byte[] b = new byte[Bits.Count / 8];
                for (int i = 0; i < Bits.Count; i++) b[i / 8] |= (byte)(Bits[i] << (7 - i % 8));
                return b;
            }
        }

        private readonly int width;
        private readonly double[][] planes;
        private readonly int[] qY, qC;
        private readonly Dictionary<int, int[]> dcL, acL, dcC, acC;

        /// <summary>The picture (ARGB by position) in Y, Cb and Cr as JFIF defines them.</summary>
        private IctEncoder(Func<int, int, int> pixel, int width, int height, int ccr)
        {
            this.width = width;
            planes = new[] { new double[width * height], new double[width * height], new double[width * height] };
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int p = pixel(x, y);
                    double r = (p >> 16) & 0xFF, g = (p >> 8) & 0xFF, b = p & 0xFF;
                    planes[0][y * width + x] = 0.299 * r + 0.587 * g + 0.114 * b;
                    planes[1][y * width + x] = 128 - 0.168736 * r - 0.331264 * g + 0.5 * b;
                    planes[2][y * width + x] = 128 + 0.5 * r - 0.418688 * g - 0.081312 * b;
                }
            qY = IctTables.Quantisation(ccr, false);
            qC = IctTables.Quantisation(ccr, true);
            dcL = Table(IctTables.DcLuminanceBits, IctTables.DcValues);
            acL = Table(IctTables.AcLuminanceBits, IctTables.AcLuminanceValues);
            dcC = Table(IctTables.DcChrominanceBits, IctTables.DcValues);
            acC = Table(IctTables.AcChrominanceBits, IctTables.AcChrominanceValues);
        }

        private static Dictionary<int, int[]> Table(byte[] bits, byte[] values)
        {
            return IctTables.Codes(bits, values).ToDictionary(c => c[2], c => c);
        }

        /// <summary>
        /// Codes the picture (height a multiple of 16). chroma: 0 4:2:0, 1 4:2:2, 2 4:4:4; bitstream: 0 Hive
        /// (DC predicted across tiles, 14-bit long skip counts), 1 eHive (DC restarts at each tile, 16 bits),
        /// 2 eHive with each tile's byte count.
        /// </summary>
        public static byte[] Encode(Func<int, int, int> pixel, int width, int height, int ccr, int chroma, int bitstream)
        {
            IctEncoder e = new IctEncoder(pixel, width, height, ccr);
            BitWriter o = new BitWriter();
            int[] last = new int[3];
            for (int ty = 0; ty < height; ty += 16)
                for (int tx = 0; tx < width; tx += 16)
                {
                    if (bitstream > 0) last = new int[3];
                    BitWriter tile = new BitWriter();
                    for (int b = 0; b < 4; b++) last[0] = e.Block(tile, 0, tx + (b % 2) * 8, ty + (b / 2) * 8, 1, 1, last[0]);
                    for (int c = 1; c <= 2; c++)
                        for (int b = 0; b < (chroma == 0 ? 1 : chroma == 1 ? 2 : 4); b++)
                            last[c] = chroma == 0 ? e.Block(tile, c, tx, ty, 2, 2, last[c])
                                    : chroma == 1 ? e.Block(tile, c, tx, ty + b * 8, 2, 1, last[c])
                                    : e.Block(tile, c, tx + (b % 2) * 8, ty + (b / 2) * 8, 1, 1, last[c]);
                    o.Put(0, 1);
                    if (bitstream == 2)
                    {
                        int bytes = (tile.Bits.Count + 7) / 8;
                        o.Put(bytes < 128 ? 0 : 1, 1);
                        o.Put(bytes, bytes < 128 ? 7 : 10);
                    }
                    o.Bits.AddRange(tile.Bits);
                    if (bitstream == 2) o.Align();
                }
            o.Put(3, 2);
            o.Put(-1, bitstream == 0 ? 14 : 16);
            return o.ToArray();
        }

        /// <summary>Codes the 8x8 block whose samples average sx by sy pixels of the plane; returns its DC.</summary>
        private int Block(BitWriter o, int plane, int x0, int y0, int sx, int sy, int lastDc)
        {
            double[] samples = new double[64];
            for (int j = 0; j < 8; j++)
                for (int i = 0; i < 8; i++)
                {
                    double sum = 0;
                    for (int dy = 0; dy < sy; dy++)
                        for (int dx = 0; dx < sx; dx++) sum += planes[plane][(y0 + j * sy + dy) * width + x0 + i * sx + dx];
                    samples[j * 8 + i] = sum / (sx * sy) - 128;
                }
            int[] q = plane == 0 ? qY : qC;
            int[] zz = new int[64];
            for (int k = 0; k < 64; k++)
            {
                int v = IctTables.ZigZag[k] / 8, u = IctTables.ZigZag[k] % 8;
                double f = 0;
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++) f += IctTables.Basis[y, v] * IctTables.Basis[x, u] * samples[y * 8 + x];
                zz[k] = Math.Max(-1023, Math.Min(1023, (int)Math.Round(f / q[k])));
            }
            Dictionary<int, int[]> dc = plane == 0 ? dcL : dcC, ac = plane == 0 ? acL : acC;
            Coefficient(o, dc, 0, zz[0] - lastDc);
            int run = 0;
            for (int k = 1; k < 64; k++)
            {
                if (zz[k] == 0) { run++; continue; }
                for (; run > 15; run -= 16) Put(o, ac[0xF0]);
                Coefficient(o, ac, run << 4, zz[k]);
                run = 0;
            }
            if (run > 0) Put(o, ac[0x00]);
            return zz[0];
        }

        private static void Put(BitWriter o, int[] code) { o.Put(code[1], code[0]); }

        /// <summary>The code of the symbol (run and size) and the value in size bits, negative ones less one.</summary>
        private static void Coefficient(BitWriter o, Dictionary<int, int[]> table, int run, int value)
        {
            int size = 0;
            for (int a = Math.Abs(value); a > 0; a >>= 1) size++;
            Put(o, table[run | size]);
            o.Put(value < 0 ? value + (1 << size) - 1 : value, size);
        }
    }
}
