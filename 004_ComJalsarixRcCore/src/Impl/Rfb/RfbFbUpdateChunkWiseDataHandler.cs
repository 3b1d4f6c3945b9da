/*
 * Reads framebuffer update data that arrives split into chunks, each introduced by a header byte
 * whose lowest bit flags the last chunk, followed by a 24-bit unsigned size. Every read method
 * fetches the next header lazily once the current chunk is used up and subtracts what it consumed
 * from available. Bulk reads are capped at the chunk end, and multi-byte values that would
 * straddle it throw NotSupportedException. IsFinished turns true once the last chunk is drained,
 * and asking for another header after that throws IOException.
 */
using System;
using log4net;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Encodings;

namespace Com.Jalsarix.RcCore.Impl.Rfb {
    /// <summary>
    /// Implementation of IRfbFbUpdateDataStream for Encoding 1/chunk wise URLE encoding.
    /// </summary>
    internal class RfbFbUpdateChunkWiseDataHandler : IRfbFbUpdateDataStream {

        private MonitoringDataInputStream sIn;
        /// <summary>
        /// Bytes left in the current chunk; zero or less means the next read must fetch a header
        /// first.
        /// </summary>
        private int available;
        /// current chunk size
        private int cs;
        /// <summary>
        /// Set from the header of the chunk just opened; once true, no further header may be read.
        /// </summary>
        private bool is_last;

        #region Constructor
        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="sIn">Input stream for the connection.</param>
        public RfbFbUpdateChunkWiseDataHandler(MonitoringDataInputStream sIn) {
            this.sIn = sIn;
            available = 0;
            is_last = false;
        }
        #endregion

        #region Implementation of interface IRfbFbUpdateDataStream
        public MonitoringDataInputStream Stream {
            get {
                return sIn;
            }
        }

        public bool IsFinished() {
            return is_last && (available <= 0);
        }

        private void ReadChunkHeader() {
            if (is_last) {
                throw new System.IO.IOException("protocoll data no more chunk data");
            }

            // Only bit 0 of the header byte is used; the size follows as a 24-bit unsigned value,
            // at most 16777215 bytes.
            is_last = ((sIn.Read() & 0x01) != 0);
            // this is the current (old) or the next chunk size
            cs = available = sIn.ReadUnsigned24Bit();
        }

        public int GetAvailableBytes() {
            // Unlike the read methods, this does not fetch a header after the last chunk, so it
            // returns 0 or less instead of throwing when the data is exhausted.
            if (available <= 0 && !is_last)
                ReadChunkHeader();

            return available;
        }

        public void Stall(byte[] b, int off, int bytes) {
            sIn.Stall(b, off, bytes);
            // Returned bytes count against the chunk again, capped at cs; with cs 100 and
            // available 98, returning 5 bytes gives 100, not 103.
            available += bytes;
            available = Math.Min(cs, available);
        }

        public int Read(byte[] b) {
            return Read(b, 0, b.Length);
        }

        public int Read(byte[] b, int off, int len) {
            if (available <= 0)
                ReadChunkHeader();

            // Caps the read at the chunk's remaining bytes; with available 3 and len 10 it reads
            // at most 3, and the next call opens the next chunk.
            int res = Math.Min(len, available);
            int result = sIn.Read(b, off, res);
            available -= result;
            return result;
        }

        public int Read() {
            if (available <= 0)
                ReadChunkHeader();

            int res = sIn.Read();
            available--;
            return res;
        }

        public void ReadFully(byte[] b) {
            ReadFully(b, 0, b.Length);
        }

        public void ReadFully(byte[] b, int off, int len) {
            // Loops because each Read stops at a chunk end or may return fewer bytes than asked.
            while (len > 0) {
                int n = this.Read(b, off, len); // can do only one read per chunk
                len -= n;
                off += n;
            }
        }

        public byte ReadByte() {
            if (available <= 0)
                ReadChunkHeader();

            byte res = sIn.ReadByte();
            available--;
            return res;
        }

        /// <summary>
        /// A fresh header is fetched only when the chunk is empty; if exactly one byte remains, the
        /// two-byte value would span two chunks and NotSupportedException is thrown. The same rule
        /// holds for the four- and eight-byte reads below.
        /// </summary>
        public short ReadShort() {
            if (available <= 0)
                ReadChunkHeader();
            else if (available == 1)
                throw new NotSupportedException();

            short res = sIn.ReadShort();
            available -= 2;
            return res;
        }

        public ushort ReadUnsignedShort() {
            if (available <= 0)
                ReadChunkHeader();
            else if (available == 1)
                throw new NotSupportedException();

            ushort res = sIn.ReadUnsignedShort();
            available -= 2;
            return res;
        }

        public int ReadInt() {
            if (available <= 0)
                ReadChunkHeader();
            else if (available <= 3)
                throw new NotSupportedException();

            int res = sIn.ReadInt();
            available -= 4;
            return res;
        }

        public long ReadLong() {
            if (available <= 0)
                ReadChunkHeader();
            else if (available <= 7)
                throw new NotSupportedException();

            long res = sIn.ReadLong();
            available -= 8;
            return res;
        }

        public uint ReadUnsignedInt() {
            if (available <= 0)
                ReadChunkHeader();
            else if (available <= 3)
                throw new NotSupportedException();
            
            UInt32 res = sIn.ReadUnsignedInt();
            available -= 4;
            return res;
        }

        public void Close() {
            this.sIn.Close();
        }
    #endregion                                                                                                                  
    }
}
