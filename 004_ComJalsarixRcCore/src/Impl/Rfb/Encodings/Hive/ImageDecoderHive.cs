#define DICTIONARY

using System;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using Com.Jalsarix.Core;
using log4net;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive
{
    /// <summary>
    /// Base for the Hive-family decoders: reads an MSB-first bitstream through a buffered byte
    /// source and hands decoding to HandleUpdate.
    /// </summary>
    abstract class ImageDecoderHive : ImageDecoder
    {
        protected int max_decoder_read;
        protected IRfbFbUpdateDataStream outerStream;
        protected StreamBuffer stream;

        public const int BITSTREAM_VERSION_HIVE = 0;
        public const int BITSTREAM_VERSION_EHIVE = 1;
        public const int BITSTREAM_VERSION_EHIVE_WITH_TILESIZE = 2;
        protected readonly int bitstreamVersion;

        protected int readAheadBitBuffer;
        protected int readAheadBitCount;

        protected int readAheadOverhangBitBuffer;
        protected int readAheadOverhangBitCount;

        /// <summary>
        /// bitmask[n] keeps the low n bits; n may be 0 to 16, so reads are limited to 16 bits at a
        /// time.
        /// </summary>
        protected readonly int[] bitmask =
        {
            0x00000,
            0x00001,
            0x00003,
            0x00007,
            0x0000f,
            0x0001f,
            0x0003f,
            0x0007f,
            0x000ff,
            0x001ff,
            0x003ff,
            0x007ff,
            0x00fff,
            0x01fff,
            0x03fff,
            0x07fff,
            0x0ffff
        };

        protected const int MODE_420 = 0;
        protected const int MODE_422 = 1;
        protected const int MODE_444 = 2;
        protected const int BYTESIZE = 8;
        private const int defaultChunkFetchSize = 32 * 1024;

        protected int fbImageWidth = 0;             // Image Width (pixels) as specified by the RFB protocol
        protected int fbImageHeight = 0;            // Image Height (pixels) as specified by the RFB protocol
        // These values are written by each of the children classes

        protected ImageDecoderHive(ILog logger, RfbHandler rfbHandler, int bitstreamVersion)
            : base(logger, rfbHandler)
        {
            this.bitstreamVersion = bitstreamVersion;
            stream = new StreamBuffer(this);
        }
        public static void Fill<T>(T[] array, int start, int end, T value)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }
            if (start < 0 || start > end)
                throw new ArgumentOutOfRangeException("start");
            if (end > array.Length)
                throw new ArgumentOutOfRangeException("end");
            for (int i = start; i < end; i++)
                array[i] = value;
        }
        public static void Fill<T>(T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++)
                array[i] = value;
        }
        // Read and append the specified number of bits to the read-ahead
        // bit buffer. The bit buffer works like a pipeline.
        //
        // Basically, the oldest (leftmost) bits are shifted out to the left,
        // and new bits are brought in from the right side. The hextile code
        // does not always use all the bits shifted in (since the amount
        // of data available might not be evenly divisible by 16), but
        // the next call will re-read the unused (overhang) bits and append
        // sufficient new bits to fill the 16 bit buffer.
        //
        // if bitcount is less then 16, the specified number 
        // of right-most bits will be valid in readAheadBitBuffer
        //
        protected int AppendBits(int bits, int bitcount)
        {
            // Reading zero bits returns the input unchanged and consumes nothing.
            if (bitcount == 0)
            {
                return bits;
            }

            // Whole bytes are pulled until enough bits are buffered; since at most 16 bits are
            // asked for, the int buffer holds at most 23 valid bits.
            while (readAheadBitCount < bitcount)
            {
                // no additional bits in our buffer, read some more
                var b = stream.ReadByte();

                readAheadBitBuffer = (int)((readAheadBitBuffer << 8) | ((b & 0xff) & 0xffffffffL));
                readAheadBitCount += 8;
            }
            readAheadBitCount -= bitcount;

            long rv = (bits << bitcount) |
                      (((((long) readAheadBitBuffer) & 0xffffffff) >> readAheadBitCount));

            // Only the bits not yet consumed are kept, so the next read starts at the right bit
            // position.
            readAheadBitBuffer &= bitmask[readAheadBitCount];

            return (int)(rv & 0xffffffff);
        }


        // Trick to get the next bits from the stream in a client side
        // friendly manner (as the server side hextile code)
        protected int GetNextBits(int bc)
        {
            // The overhang holds bits already pulled but not yet used. Only the shortfall is
            // appended, so any leftover bits are read first.
            if (readAheadOverhangBitCount < bc)
            {
                readAheadOverhangBitBuffer = AppendBits(readAheadOverhangBitBuffer, bc - readAheadOverhangBitCount);
                readAheadOverhangBitCount = bc;
            }
            int rv = ((int)(readAheadOverhangBitBuffer >> (readAheadOverhangBitCount - bc)) & bitmask[bc]);
            // Remove the overhang bits once the character has been processed
            readAheadOverhangBitBuffer &= bitmask[readAheadOverhangBitCount - bc];
            // Reduce the number of available bits by the number processed
            readAheadOverhangBitCount -= bc;

            return rv;
        }

        protected virtual void SetResolution(int w, int h)
        {
            fbImageHeight = h;
            fbImageWidth = w;
        }

        public override int[] DecodeImage(IRfbFbUpdateDataStream stream, uint encoding, uint subencoding, ref Rectangle rect, Size fbSize, Size fbSizePadded, RfbPixelFormat currentRfbPixelFormat)
        {
            // Resolution is set before decoding so subclasses that override SetResolution can size
            // their state first.
            SetResolution(fbSizePadded.Width, fbSizePadded.Height);

            CheckDecodeBuffer(rect);
            int chunksize;
            if (rfbHandler != null)
            {
                // Ok, this is a hack: the chunking works in a way that simplifies reading from the stream. The chunks are used
                // to fill the buffer of the bitstream. If we're not chunking the bitstream the buffer has to be exactly the size
                // of the update so that the stream does not stall.
                if (rfbHandler.UpdateIsChunkWise())
                {
                    // In chunkwise mode the buffer is filled piecewise with no byte limit;
                    // otherwise reading is capped at the update size, so the stream cannot read
                    // into the next message.
                    chunksize = defaultChunkFetchSize; // in chunkwise mode, the decoder must assemble a buffer itself
                    this.max_decoder_read = -1;
                }
                else
                {
                    this.max_decoder_read = chunksize = rfbHandler.framebufferUpdateRectSize;
                }
            }
            else
            {
                max_decoder_read = chunksize = stream.GetAvailableBytes(); // should not happen
            }

            outerStream = stream;

            this.stream.GetBuffer(chunksize);

            // HandleUpdate must run between GetBuffer and ReleaseBuffer, because ReadByte needs
            // the buffer that GetBuffer sets up.
            HandleUpdate(subencoding, ref rect);

            this.stream.ReleaseBuffer();

            return argbDecodeBuffer;
        }

        // return bytecount or -1
        protected int ReadHextileByteCount()
        {
            // Only the version-2 bitstream carries tile byte counts: a 0 flag is followed by 7
            // bits, a 1 flag by 10 bits; older versions return -1.
            if (this.bitstreamVersion != BITSTREAM_VERSION_EHIVE_WITH_TILESIZE)
                return -1;
            if (this.GetNextBits(1) == 0)
                return this.GetNextBits(7);
            else
                return this.GetNextBits(10);
        }

        // HExt mandates 8 bit paddings.
        protected void ReadHextilePadding()
        {
            if (this.bitstreamVersion != BITSTREAM_VERSION_EHIVE_WITH_TILESIZE)
                return;
            // Skips the bits left in the current byte so the next tile starts on a byte boundary.
            this.GetNextBits((this.readAheadOverhangBitCount + this.readAheadBitCount) % 8);
        }

        // return skipcount or -1
        protected virtual int ReadHextileSkipCount()
        {

            // Prefix codes: 0 means no skip; 10 is followed by 6 bits; 11 is followed by 14 bits
            // (Hive) or 16 bits (eHive). The all-ones value returns -1 as a marker.
            if (this.GetNextBits(1) == 0)
                return (0);
            if (this.GetNextBits(1) == 0)
            {
                return (this.GetNextBits(6));
            }
            else if (this.bitstreamVersion == BITSTREAM_VERSION_HIVE)
            {
                int value;
                if ((value = this.GetNextBits(14)) != (1 << 14) - 1)
                    return (value);
                else
                    return -1;
            }
            else
            {
                int value;
                if ((value = this.GetNextBits(16)) != (1 << 16) - 1)
                    return (value);
                else
                    return -1;
            }
        }

        protected abstract void HandleUpdate(uint subencoding, ref Rectangle rect);

        /// <summary>
        /// Byte source over the outer stream. After the end it returns up to two zero padding bytes
        /// so the bit reader can read past the last byte, then throws.
        /// </summary>
        protected class StreamBuffer
        {
            private const int MAX_PADDING = 2;

            private readonly ImageDecoderHive o;
            private byte[] allocBuffer;
            private byte[] buffer;
            private int streamsize;					/// available bytes.
            private int size;					/// maximum we can read without reader refresh
            private int offset;					/// offset to read from
            private int padding;				/// number of fake bytes returned at end of stream
            private bool eof; /// stream is done

            public StreamBuffer(ImageDecoderHive o)
            {
                this.o = o;
            }

            public void ReleaseBuffer()
            {
                // Stalled the bytestream for chunkwise fetching if there are unread bytes left
                // We must not do this for non-chunkwise mode readers as their
                // bytestreams can error the reader.
                if (o.rfbHandler != null && o.rfbHandler.UpdateIsChunkWise())
                {
                    // Pushes unread bytes back into the chunkwise stream, so the next update gets
                    // the bytes this one read ahead.
                    o.outerStream.Stall(buffer, offset, (int)(size - offset));
                }
                buffer = null;
                streamsize = 0;
                offset = 0;
                size = 0;
                padding = 0;
            }

            // caution: we assume that whenever Stall is called, data was read
            // only directly before.
            public void Stall(int bytes)
            {
                // Padding bytes never came from the stream, so only the real bytes beyond them
                // move offset back, and never below zero.
                if (bytes > padding)
                {
                    int delta = bytes - padding;
                    if (delta > offset)
                        offset = 0;
                    else
                        offset -= delta;
                }
            }
            private byte ReadPadding()
            {
                if (padding< MAX_PADDING)
                {
                    padding++;
                    return 0;
                }
                throw new IOException("test stream has no more bytes");
            }
            public byte ReadByte()
            {
                // if we still have buffered bytes, return them
                if (offset < size)
                {
                    return buffer[offset++];
                }
                // if we are already in padding mode return the dummy bytes
                if (eof)
                {
                    return ReadPadding();
                }
                // read more bytes from wrapped reader
                int read = ReadFromBuffer();

                if (read < 0)
                {
                    throw new IOException("IO Error");
                }
                else if (read == 0)
                {
                    eof = true;
                    return ReadPadding();
                }
                else
                {
                    size = read;
                    offset = 0;
                    return buffer[offset++];
                }
            }

            /// <summary>
            /// The allocation is reused when it is large enough; it only grows, so a small update
            /// after a big one does not reallocate.
            /// </summary>
            public void GetBuffer(int streamsize)
            {
                this.streamsize = streamsize;
                size = 0;
                offset = 0;
                padding = 0;

                if (allocBuffer == null || allocBuffer.Length < streamsize)
                {
                    allocBuffer = new byte[streamsize];
                }
                buffer = allocBuffer;

                eof = false;

            }

            private int ReadFromBuffer()
            {
                try
                {
                    var bytestoread = streamsize;
                    if (o.rfbHandler != null && !o.rfbHandler.UpdateIsChunkWise())
                    {
                        // we cut@ the number of bytes to read from the bytestream to a) not produces an IO error (we stalled the bytestream)
                        // and b) not produce an erratic ICT bitstream.
                        bytestoread = o.max_decoder_read > bytestoread ? bytestoread : o.max_decoder_read;
                        // Returning 0 once the byte limit is used up sends ReadByte into padding
                        // mode instead of blocking on the stream.
                        if (bytestoread <= 0) return 0; 
                    }
                    else
                    {
                        if (o.outerStream.IsFinished()) return 0;
                    }
                    var read = o.outerStream.Read(buffer, 0,bytestoread);
                    o.max_decoder_read -= read;
                    return read;
                }
                catch (Exception)
                {
                }
                return -1;
            }

            public void DumpAllData()
            {
                while (!o.outerStream.IsFinished())
                {
                    o.outerStream.Read(buffer, 0, streamsize);
                }
            }
        }

    }

    abstract class ImageDecoderIct : ImageDecoderHive
    {
        protected ImageDecoderIct(ILog logger, RfbHandler rfbHandler, int bitstreamVersion) : base(logger, rfbHandler, bitstreamVersion)
        {
        }
        /// <summary>
        /// The native decoder is preferred; if its constructor throws RcException, the C# decoder
        /// is used instead.
        /// </summary>
        public static ImageDecoderIct GetDecoder(ILog logger, RfbHandler rfbHandler)
        {
            if (NativeImageDecodingHelper.UseNativeDecoder(logger))
            {
                try
                {
                    logger.Info("Using hardware accelerated native ICT decoder");
                    return new ImageDecoderIctNative(logger, rfbHandler);
                }
                catch(RcException)
                {
                }
            }
            logger.Info("Using C# ICT decoder");
            return new ImageDecoderIctCs(logger, rfbHandler);
        }

        public static ImageDecoderIct GetDecoder4k420(ILog logger, RfbHandler rfbHandler)
        {
            if (NativeImageDecodingHelper.UseNativeDecoder(logger))
            {
                try
                {
                    logger.Info("Using hardware accelerated native ICT 4:2:0 decoder");
                    return new Impl.Rfb.Encodings.Ehive.ImageDecoderIct4k420Native(logger, rfbHandler);
                }
                catch (RcException)
                {
                }
            }
            logger.Info("Using C# ICT 4:2:0 decoder");
            return new Impl.Rfb.Encodings.Ehive.ImageDecoderIct4k420Cs(logger, rfbHandler);
        }
        public static ImageDecoderIct GetDecoder4k422(ILog logger, RfbHandler rfbHandler)
        {
            if (NativeImageDecodingHelper.UseNativeDecoder(logger))
            {
                try
                {
                    logger.Info("Using hardware accelerated native ICT 4:2:2 decoder");
                    return new Impl.Rfb.Encodings.Ehive.ImageDecoderIct4k422Native(logger, rfbHandler);
                }
                catch (RcException)
                {
                }
            }
            logger.Info("Using C# ICT 4:2:2 decoder");
            return new Impl.Rfb.Encodings.Ehive.ImageDecoderIct4k422Cs(logger, rfbHandler);
        }
        public static ImageDecoderIct GetDecoder4k444(ILog logger, RfbHandler rfbHandler)
        {
            if (NativeImageDecodingHelper.UseNativeDecoder(logger))
            {
                try
                {
                    logger.Info("Using hardware accelerated native ICT 4:4:4 decoder");
                    return new Impl.Rfb.Encodings.Ehive.ImageDecoderIct4k444Native(logger, rfbHandler);
                }
                catch (RcException)
                {
                }
            }
            logger.Info("Using C# ICT 4:4:4 decoder");
            return new Impl.Rfb.Encodings.Ehive.ImageDecoderIct4k444Cs(logger, rfbHandler);
        }
    }
}
