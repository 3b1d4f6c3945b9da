/*
 * Passes every read straight through to the connection stream with no chunk bookkeeping. Stall
 * only forwards the bytes, IsFinished always returns false, and GetAvailableBytes reports the
 * current framebuffer update rectangle size held by the RfbHandler given to the constructor.
 */
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.RcCore.Impl.Rfb {
    /// <summary>
    /// Implementation of IRfbFbUpdateDataStream interface for "normal" encodings.
    /// </summary>
    internal class RfbFbUpdateDataHandler : IRfbFbUpdateDataStream {

        private readonly MonitoringDataInputStream sIn;
        private readonly RfbHandler rfbHandler;

        #region Constructor
        /// <summary>
        /// Class Constructor.
        /// </summary>
        /// <param name="rfb">Handler providing the size of the current framebuffer update rectangle.</param>
        /// <param name="sIn">Stream for the connection.</param>
        public RfbFbUpdateDataHandler(RfbHandler rfb, MonitoringDataInputStream sIn) {
            this.sIn = sIn;
            this.rfbHandler = rfb;
        }
        #endregion

        #region Implementation of interface IRfbFbUpdateDataStream
        public MonitoringDataInputStream Stream {
            get {
                return sIn;
            }
        }

        /// <summary>
        /// Always false, because this stream has no chunk headers and so no end marker.
        /// </summary>
        public bool IsFinished() {
            return false;
        }

        public void Stall(byte[] b, int off, int bytes) {
            // Nothing is counted here, unlike the chunk-wise handler.
            sIn.Stall(b, off, bytes);
        }

        public int Read(byte[] b) {
            return sIn.Read(b);
        }

        public int Read(byte[] b, int off, int len) {
            return sIn.Read(b, off, len);
        }

        public int Read() {
            return sIn.Read();
        }

        public void ReadFully(byte[] b) {
            sIn.ReadFully(b);
        }

        public void ReadFully(byte[] b, int off, int len) {
            sIn.ReadFully(b, off, len);
        }

        public byte ReadByte() {
            return sIn.ReadByte();
        }

        public short ReadShort() {
            return sIn.ReadShort();
        }

        public ushort ReadUnsignedShort() {
            return sIn.ReadUnsignedShort();
        }

        public int ReadInt() {
            return sIn.ReadInt();
        }

        public long ReadLong() {
            return sIn.ReadLong();
        }

        public uint ReadUnsignedInt() {
            return sIn.ReadUnsignedInt();
        }

        public int GetAvailableBytes() {
            // Read from the handler on every call, so it follows changes to
            // framebufferUpdateRectSize rather than a value captured at construction.
            return rfbHandler.framebufferUpdateRectSize;
        }

        public void Close() {
            this.sIn.Close();
        }
    #endregion
    }
}
