/*
 * Decodes big-endian values from a stream through a 64 KiB buffer, which Fill refills only when
 * every buffered byte has been used. All typed reads go through ReadByte or Read, so bytes put
 * back with Stall come before new stream data. Bytes read from the stream are counted unless the
 * reader is local. GetAndClearIn hands that count to another thread atomically.
 */
using System;
using System.IO;
using System.Text;

namespace Com.Jalsarix.Core.Impl
{
    /// <summary>
    /// Big-endian typed reader over a stream, counting the bytes it reads. Bytes given back with
    /// Stall are read again first. The end of the stream throws EndOfStreamException.
    /// </summary>
    public class MonitoringDataInputStream
    {
        private readonly Stream stream;
        private readonly bool local;
        private byte[] buffer = new byte[65536];
        private int pos;
        private int count;
        /// <summary>
        /// Changed only through Interlocked, since GetAndClearIn may run on a different thread than
        /// the reader.
        /// </summary>
        private int bytesIn;

        public MonitoringDataInputStream(Stream s, bool local)
        {
            this.stream = s;
            this.local = local;
        }

        private void Fill()
        {
            int n = stream.Read(buffer, 0, buffer.Length);
            if (n <= 0)
            {
                throw new EndOfStreamException();
            }
            pos = 0;
            count = n;
            if (!local)
            {
                System.Threading.Interlocked.Add(ref bytesIn, n);
            }
        }

        /// <summary>
        /// Returns at most what is buffered and refills only when the buffer is empty, so a call
        /// can return fewer than len bytes; ReadFully loops until it has an exact count.
        /// </summary>
        public int Read(byte[] b, int off, int len)
        {
            if (len == 0)
            {
                return 0;
            }
            if (pos >= count)
            {
                Fill();
            }
            int n = Math.Min(len, count - pos);
            Buffer.BlockCopy(buffer, pos, b, off, n);
            pos += n;
            return n;
        }

        public int Read(byte[] b)
        {
            return Read(b, 0, b.Length);
        }

        /// <summary>
        /// Never returns -1, because the end of the stream throws from Fill instead.
        /// </summary>
        public int Read()
        {
            return ReadByte();
        }

        public byte ReadByte()
        {
            if (pos >= count)
            {
                Fill();
            }
            return buffer[pos++];
        }

        public void ReadFully(byte[] b, int off, int len)
        {
            while (len > 0)
            {
                int n = Read(b, off, len);
                off += n;
                len -= n;
            }
        }

        public void ReadFully(byte[] b)
        {
            ReadFully(b, 0, b.Length);
        }

        public bool ReadBoolean()
        {
            return ReadByte() != 0;
        }

        public short ReadShort()
        {
            return (short)ReadUnsignedShort();
        }

        public ushort ReadUnsignedShort()
        {
            // C# evaluates operands left to right, so the first byte read lands in the high bits;
            // the bytes 0x12 0x34 give 0x1234.
            return (ushort)((ReadByte() << 8) | ReadByte());
        }

        public int ReadUnsigned24Bit()
        {
            return (ReadByte() << 16) | (ReadByte() << 8) | ReadByte();
        }

        public int ReadInt()
        {
            return (ReadByte() << 24) | (ReadByte() << 16) | (ReadByte() << 8) | ReadByte();
        }

        public uint ReadUnsignedInt()
        {
            return (uint)ReadInt();
        }

        public long ReadLong()
        {
            // The first half is unsigned before the cast to long, so its top bit does not spread
            // into a sign. The second half widens with zero bits, and the OR joins the two words.
            return ((long)ReadUnsignedInt() << 32) | ReadUnsignedInt();
        }

        public ulong ReadUnsignedLong()
        {
            return (ulong)ReadLong();
        }

        /// <summary>
        /// Reads byteCount bytes, one character per byte.
        /// </summary>
        public string ReadString(int byteCount)
        {
            byte[] b = new byte[byteCount];
            ReadFully(b);
            return StringEncoding.StringFromEncoding(b, "ISO-8859-1");
        }

        /// <summary>
        /// A 16-bit length followed by that many UTF-8 bytes.
        /// </summary>
        public string ReadUTF()
        {
            byte[] b = new byte[ReadUnsignedShort()];
            ReadFully(b);
            return Encoding.UTF8.GetString(b);
        }

        /// <summary>
        /// Gives bytes back to the stream: the next reads return them first.
        /// </summary>
        public void Stall(byte[] b, int off, int n)
        {
            // The returned bytes go in front of the unread rest, in a buffer at least as large as
            // the old one. With pos 10, count 20 and n 4, the new buffer holds 4 + 10 bytes from
            // index 0. Stalled bytes are not counted again, since only Fill adds to bytesIn.
            int left = count - pos;
            byte[] nb = new byte[Math.Max(buffer.Length, left + n)];
            Buffer.BlockCopy(b, off, nb, 0, n);
            Buffer.BlockCopy(buffer, pos, nb, n, left);
            buffer = nb;
            pos = 0;
            count = left + n;
        }

        public int GetAndClearIn()
        {
            return System.Threading.Interlocked.Exchange(ref bytesIn, 0);
        }

        public void Close()
        {
            stream.Close();
        }
    }
}
