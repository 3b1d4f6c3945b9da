/*
 * Encodes big-endian values and writes each one straight to the underlying stream, adding to the
 * byte count atomically unless the writer is local. ProtocolMessage builds on this class with a
 * local memory stream. Write(ProtocolMessage) moves such a collected message onto a real stream as
 * a single write.
 */
using System.IO;
using System.Text;

namespace Com.Jalsarix.Core.Impl
{
    /// <summary>
    /// Big-endian typed writer that writes straight through to its stream and counts the bytes.
    /// </summary>
    public class MonitoringDataOutputStream
    {
        protected readonly Stream stream;
        private readonly bool local;
        /// <summary>
        /// Counted only for non-local writers and swapped out by GetAndClearOut.
        /// </summary>
        private int bytesOut;

        public MonitoringDataOutputStream(Stream s, bool local)
        {
            this.stream = s;
            this.local = local;
        }

        public void Write(byte[] b, int off, int len)
        {
            stream.Write(b, off, len);
            if (!local)
            {
                System.Threading.Interlocked.Add(ref bytesOut, len);
            }
        }

        public void Write(byte[] b)
        {
            Write(b, 0, b.Length);
        }

        public void WriteByte(int v)
        {
            Write(new byte[] { (byte)v });
        }

        public void WriteBoolean(bool v)
        {
            WriteByte(v ? 1 : 0);
        }

        public void WriteShort(int v)
        {
            // Only the low 16 bits are written, high byte first, so 0x1234 becomes 0x12 0x34;
            // WriteUnsignedShort uses the same path.
            Write(new byte[] { (byte)(v >> 8), (byte)v });
        }

        public void WriteUnsignedShort(int v)
        {
            WriteShort(v);
        }

        public void WriteInt(int v)
        {
            Write(new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
        }

        public void WriteUnsignedInt(uint v)
        {
            WriteInt((int)v);
        }

        public void WriteLong(long v)
        {
            // The high 32 bits go first, matching the order ReadLong expects.
            WriteInt((int)(v >> 32));
            WriteInt((int)v);
        }

        public void WriteUnsignedLong(ulong v)
        {
            WriteLong((long)v);
        }

        /// <summary>
        /// A 16-bit length followed by the UTF-8 bytes.
        /// </summary>
        public void WriteUTF(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            WriteUnsignedShort(b.Length);
            Write(b);
        }

        /// <summary>
        /// Sends what the message has collected in one write, then empties it for its next use.
        /// </summary>
        public void Write(ProtocolMessage m)
        {
            // GetBuffer exposes the backing array, which can be longer than the data, so the
            // length comes from Length. SetLength(0) afterwards lets the message be filled again.
            MemoryStream ms = (MemoryStream)m.stream;
            Write(ms.GetBuffer(), 0, (int)ms.Length);
            ms.SetLength(0);
            Flush();
        }

        public void Flush()
        {
            stream.Flush();
        }

        public void Close()
        {
            stream.Close();
        }

        public int GetAndClearOut()
        {
            return System.Threading.Interlocked.Exchange(ref bytesOut, 0);
        }
    }
}
