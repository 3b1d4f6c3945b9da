using System;

namespace Com.Jalsarix.KxGui
{
    /// <summary>
    /// A virtual-media slot of the device and the options it offers (VMConfigInfo.Config bits).
    /// </summary>
    internal class VMFeatures
    {
        private readonly int index;
        private readonly int optionBits;

        public VMFeatures(int index, int optionBits)
        {
            this.index = index;
            this.optionBits = optionBits;
        }

        public int GetIndex()
        {
            return index;
        }

        private int OptionCount
        {
            get
            {
                int n = 0;
                for (int bits = optionBits; bits != 0; bits &= bits - 1) n++;
                return n;
            }
        }

        /// <summary>
        /// Slots with fewer options first, as they are less needed for other devices; among equals
        /// the lower index.
        /// </summary>
        public static readonly Comparison<VMFeatures> Comparison = (a, b) =>
        {
            int c = a.OptionCount.CompareTo(b.OptionCount);
            return c != 0 ? c : a.index.CompareTo(b.index);
        };
    }
}
