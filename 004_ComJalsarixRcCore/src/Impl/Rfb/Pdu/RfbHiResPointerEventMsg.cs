using System;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Pdu
{
    /// <summary>
    /// Used to send a high resolution pdu to the MGMT.
    /// </summary>
    internal abstract class RfbHiResPointerEventMsg : RfbMessage
    {
        /// <summary>
        /// X-coordinate
        /// </summary> 
        protected Double x;
        /// <summary>
        /// Y-coordinate
        /// </summary>
        protected Double y;
        /// <summary>
        /// Mouse wheel movement
        /// </summary>
        protected int z;
        /// <summary>
        /// Pointer button mask
        /// </summary>
        protected uint mask;

        /// <summary>
        /// Configure the PDU.
        /// </summary>
        /// <param name="x">X-coordinate</param>
        /// <param name="y">Y-coordinate</param>
        /// <param name="z">Mouse Wheel</param>
        /// <param name="mask">Pointer Mask</param>
        public void SetPointer(Double x, Double y, int z, uint mask)
        {
            // Coordinates are kept as doubles so sub-pixel positions survive until a subclass
            // writes them.
            this.x = x;
            this.y = y;
            this.z = z;
            this.mask = mask;
        }
    }
}
