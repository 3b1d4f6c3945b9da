using System;
using System.Linq;
using System.IO;

using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;

using Ionic.Zlib;


namespace Com.Jalsarix.RcCore.Impl.Rfb
{
    /// <summary>
    /// Helper class for uncompressing zlib encoded update rectangles.
    /// Keeps inflater state between rectangles for streamed encoding.
    /// </summary>
    internal class ZlibEncodingInflater
    {
        /// <summary>
        /// The first compressed buffer is 64 KiB. CheckComprBufSize enlarges it whenever a larger
        /// chunk arrives, and it never shrinks.
        /// </summary>
        private const int updatePortionBufSize = 64 * 1024;

        private log4net.ILog logger;
        /// <summary>
        /// The same buffer is reused from one rectangle to the next. It can be larger than the
        /// current data, so read only GetUncompressedSize() bytes from the returned stream.
        /// </summary>
        private byte[] uncompressedBuf;
        private byte[] compressedBuf;
        private int uncompressedSize;
        private ZlibCodec zlibInflater;

        public ZlibEncodingInflater(log4net.ILog logger)
        {
            this.logger = logger;
            this.compressedBuf = new byte[updatePortionBufSize];
        }


        /// <summary>
        /// Ends the stream inflater if one exists. After this call the object must not be used
        /// again.
        /// </summary>
        public void Dispose()
        {
            compressedBuf = null;
            uncompressedBuf = null;
            if (zlibInflater != null)
            {
                zlibInflater.EndInflate();
                zlibInflater = null;
            }
        }

        /// <summary>
        /// Check uncompress buffer size. Resize buffer if it is not big enough.
        /// </summary>
        /// <param name="size">Buffer size in bytes.</param>
        private void CheckUncompressedBufSize(int size)
        {
            if (uncompressedBuf == null || size > uncompressedBuf.Length)
            {
                uncompressedBuf = new byte[size];
            }
        }

        /// <summary>
        /// Check compress buffer size. Resize buffer if it is not big enough.
        /// </summary>
        /// <param name="size">Buffer size in bytes.</param>
        private void CheckComprBufSize(int size)
        {
            if (compressedBuf == null || size > compressedBuf.Length)
            {
                compressedBuf = new byte[size];
            }
        }

        /// <summary>
        /// Get an input stream for uncompressed data. If the passed stream is zlib
        /// compressed, it will read the required amount of bytes and decompresses them.
        /// Returns an stream object, which content is the decompressed data.
        /// </summary>
        /// <param name="stream">Stream from which the data is read.</param>
        internal MonitoringDataInputStream GetUncompressedDataStream(MonitoringDataInputStream stream, RfbHandler rfbHandler,
            bool isZlibStream, bool isZlibCompress, int uncompressedSize)
        {
            if (isZlibStream)
            {
                // A size of zero or less means the size was not known in advance, so it is read as
                // a compact length from the wire.
                if (uncompressedSize <= 0)
                {
                    uncompressedSize = rfbHandler.ReadCompactLen();
                }
                this.uncompressedSize = uncompressedSize;
                CheckUncompressedBufSize(uncompressedSize);
                int remainingUncompress = uncompressedSize;
                int currentUncompressedOfs = 0;
                // The streamed inflater is created only once. Its dictionary and state must carry
                // over between rectangles, because the server's compressor does the same.
                if (zlibInflater == null)
                {
                    zlibInflater = new ZlibCodec();
                    int ret = zlibInflater.InitializeInflate();
                    CheckForError(zlibInflater, ret, "InitializeInflate");
                }
                // If a chunk gives no output, remainingUncompress does not change and the loop
                // reads the next chunk.
                while (remainingUncompress > 0)
                {
                    int comprSize = rfbHandler.ReadCompactLen();
                    CheckComprBufSize(comprSize);
                    stream.ReadFully(compressedBuf, 0, comprSize);
                    // A sync flush decompresses everything available without expecting the end of
                    // the stream, so the shared stream stays open for the next rectangle.
                    int ret = DecompressData(zlibInflater,
                        compressedBuf, 0, comprSize, uncompressedBuf, currentUncompressedOfs, uncompressedSize - currentUncompressedOfs, true);
                    currentUncompressedOfs += ret;
                    remainingUncompress -= ret;
                }

                // The memory stream covers the whole buffer, which may be longer than
                // uncompressedSize.
                return new MonitoringDataInputStream(new MemoryStream(uncompressedBuf), true);
            }
            else if (isZlibCompress)
            {
                int comprSize = (int)stream.ReadUnsignedInt();
                // total update rect uncompressed size
                uncompressedSize = (int)stream.ReadUnsignedInt();
                // Sizes are read as unsigned 32-bit and cast to int. Values above int.MaxValue
                // become negative and are rejected here.
                if (comprSize < 0 || uncompressedSize < 0)
                {
                    throw new RcException(T._("Protocol error: bad compressed data size"));
                }
                this.uncompressedSize = uncompressedSize;
                CheckUncompressedBufSize(uncompressedSize);
                CheckComprBufSize(comprSize);
                stream.ReadFully(compressedBuf, 0, comprSize);
                // This local inflater hides the streamed field. Each one-shot block starts with a
                // fresh zlib state.
                ZlibCodec zlibInflater = new ZlibCodec();
                int ret = zlibInflater.InitializeInflate();
                CheckForError(zlibInflater, ret, "InitializeInflate");
                try
                {
                    DecompressData(zlibInflater,
                        compressedBuf, 0, comprSize, uncompressedBuf, 0, uncompressedSize, false);
                }
                catch (RcException)
                {
                    // Close inflater in case of error.
                    zlibInflater.EndInflate();
                    throw;
                }
                ret = zlibInflater.EndInflate();
                CheckForError(zlibInflater, ret, "EndInflate");

                return new MonitoringDataInputStream(new MemoryStream(uncompressedBuf), true);
            }
            else
            {
                // With no compression, the caller's size is only recorded and the data is read
                // directly from the caller's stream.
                this.uncompressedSize = uncompressedSize;
                return stream;
            }
        }

        /// <summary>
        /// Returns the uncompressed size computed by GetUncompressedDataStream.
        /// </summary>
        internal int GetUncompressedSize()
        {
            return uncompressedSize;
        }

        /// <summary>
        /// Checks for zlib inflate errors.
        /// Helper method for wrapping generic zlib errors into more specific exceptions.
        /// </summary>
        /// <param name="z">Current zlib stream object. The stream object can be used to extend the error message.</param>
        /// <param name="err">The error code returned by the zlib function.</param>
        /// <param name="msg">Zlib function name used for error message generation.</param>
        private static void CheckForError(ZlibCodec z, int err, string msg)
        {
            // Any result other than Z_OK becomes an RcException. The message names the function
            // and the error code and adds the zlib message when there is one.
            if (err != ZlibConstants.Z_OK)
            {
                string zErr = "";
                if (z.Message != null)
                {
                    zErr += (" (" + z.Message + ")");
                }
                zErr = msg + " error: " + err.ToString() + zErr;
                throw new RcException(zErr);
            }
        }

        /// <summary>
        /// Returns the number of bytes written by this call. It works this out from the change in
        /// TotalBytesOut, because that counter adds up over the life of a streamed inflater.
        /// </summary>
        private static int DecompressData(ZlibCodec z, byte[] inBuf, int nextIn, int availIn, byte[] outBuf, int nextOut, int availOut, bool streamed)
        {
            // set up the input and output buffers to the data to be decompressed
            z.InputBuffer = inBuf;
            z.NextIn = nextIn;
            z.AvailableBytesIn = availIn;
            z.OutputBuffer = outBuf;
            z.NextOut = nextOut;
            z.AvailableBytesOut = availOut;

            long oldTotOut = z.TotalBytesOut;

            // decompress
            int ret = z.Inflate(streamed ? FlushType.Sync : FlushType.Finish);
            // Z_STREAM_END is accepted as success, since Finish mode returns it when a block is
            // complete.
            if (ret != ZlibConstants.Z_OK && ret != ZlibConstants.Z_STREAM_END)
            {
                CheckForError(z, ret, "Inflate"); // emits error and exception
            }

            return (int)(z.TotalBytesOut - oldTotOut);
        }
    }
}
