/*
 * Describes an RFB pixel layout and keeps a shared registry of the layouts in use. Two predefined
 * formats seed the registry. GetInstance builds a candidate from the ten wire fields and returns
 * the registered instance equal to it, or else registers and returns the new one. Equality
 * compares all ten fields, and a lock on the registry list serialises lookups and additions.
 */
using System;
using System.Collections.Generic;


namespace Com.Jalsarix.RcCore.Impl.Rfb
{
    /// <summary>
    /// Encapsulates rfb pixel format parameters.
    /// </summary>
    internal class RfbPixelFormat
    {
        /// <summary>
        /// Sixteen-bit 5-6-5 layout: red max 31 at shift 11, green max 63 at shift 5 and blue max
        /// 31 at shift 0, so the three fields fill bits 15 down to 0 exactly.
        /// </summary>
        public static RfbPixelFormat rfbPixelFormat16Bit = new RfbPixelFormat(16, 16, true, true, 0x1f, 0x3f, 0x1f, 11, 5, 0);
        /// <summary>
        /// Eight-bit layout: red max 7 at shift 0, green max 7 at shift 3 and blue max 3 at shift
        /// 6, giving 3+3+2 bits that fill one byte.
        /// </summary>
        public static RfbPixelFormat rfbPixelFormat8Bit = new RfbPixelFormat(8, 8, true, true, 7, 7, 3, 0, 3, 6);

        public int BitsPerPixel { get; private set; }
        public int Depth { get; private set; }
        public bool isBigEndian { get; private set; }
        public bool isTrueColour { get; private set; }
        public int RedMax { get; private set; }
        public int GreenMax { get; private set; }
        public int BlueMax { get; private set; }
        public int RedShift { get; private set; }
        public int GreenShift { get; private set; }
        public int BlueShift { get; private set; }

        private RfbPixelFormat(int bitsPerPixel, int depth, bool bigEndian, bool trueColour, int redMax, int greenMax, int blueMax, int redShift, int greenShift, int blueShift)
        {
            this.BitsPerPixel = bitsPerPixel;
            this.Depth = depth;
            this.isBigEndian = bigEndian;
            this.isTrueColour = trueColour;
            this.RedMax = redMax;
            this.GreenMax = greenMax;
            this.BlueMax = blueMax;

            this.RedShift = redShift;
            this.GreenShift = greenShift;
            this.BlueShift = blueShift;
        }

        /// <summary>
        /// Static initialisers run in textual order, so the two presets above already exist when
        /// this list is seeded; moving this field above them would seed it with nulls, and the
        /// Equals call during lookup would then throw.
        /// </summary>
        private static List<RfbPixelFormat> rfbPixelFormats = new List<RfbPixelFormat>(new RfbPixelFormat[] {
                                                                    rfbPixelFormat16Bit, rfbPixelFormat8Bit
                                                                 });

        /// <summary>
        /// Value equality over all ten fields; anything that is not an RfbPixelFormat, null
        /// included, is unequal.
        /// </summary>
        public override bool Equals(object o)
        {
            if (o is RfbPixelFormat)
            {
                RfbPixelFormat pf = (RfbPixelFormat)o;
                return pf.BitsPerPixel == this.BitsPerPixel && pf.Depth == this.Depth &&
                    pf.isBigEndian == this.isBigEndian && pf.isTrueColour == this.isTrueColour &&
                    pf.RedMax == this.RedMax && pf.GreenMax == this.GreenMax && pf.BlueMax == this.BlueMax &&
                    pf.RedShift == this.RedShift && pf.GreenShift == this.GreenShift && pf.BlueShift == this.BlueShift;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Builds a candidate first and then scans the list linearly. On a match the candidate is
        /// dropped and the registered instance is returned, so each distinct layout maps to one
        /// shared object.
        /// </summary>
        public static RfbPixelFormat GetInstance(int bitsPerPixel, int depth, bool bigEndian, bool trueColour,
            int redMax, int greenMax, int blueMax, int redShift, int greenShift, int blueShift)
        {
            lock (rfbPixelFormats)
            {
                RfbPixelFormat pf = new RfbPixelFormat(bitsPerPixel, depth, bigEndian, trueColour,
                    redMax, greenMax, blueMax, redShift, greenShift, blueShift);
                for (int i = 0; i < rfbPixelFormats.Count; i++)
                {
                    RfbPixelFormat item = rfbPixelFormats[i];
                    if (item.Equals(pf))
                        return item;
                }
                rfbPixelFormats.Add(pf);
                return pf;
            }
        }
    }
}
