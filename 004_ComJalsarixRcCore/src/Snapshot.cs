using System.Drawing;

namespace Com.Jalsarix.RcCore
{
    /// <summary>
    /// Represents a snapshot of the KVM screen.
    /// </summary>
    public class Snapshot
    {
        /// <summary>The color format of the data.</summary>
        public RcCoreConstants.ColorFormat ColorFormat { get; private set; }

        /// <summary>The screen size of the snapshot.</summary>
        public Size Size { get; private set; }

        /// <summary>The snapshot raw data.</summary>
        public byte[] Data { get; private set; }

        /// <summary>
        /// Constructor for the Snapshot class.
        /// </summary>
        /// <param name="colorFormat">The color format.</param>
        /// <param name="size">The size of the screen the snapshot is taken from.</param>
        /// <param name="data">The raw snapshot data.</param>
        internal Snapshot(RcCoreConstants.ColorFormat colorFormat, Size size, byte[] data)
        {
            // Only this assembly can construct snapshots. Nothing here checks that Data's length
            // fits Size and ColorFormat.
            this.ColorFormat = colorFormat;
            this.Size = size;
            // Keeps the caller's array itself, not a copy, so later writes to that array show up
            // in this snapshot.
            this.Data = data;
        }
    }
}
