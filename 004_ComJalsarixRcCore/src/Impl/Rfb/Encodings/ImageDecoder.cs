/*
 * Base class for decoders that turn an RFB framebuffer-update stream into pixels. Subclasses pull
 * bytes one at a time through a 64 KiB read-ahead buffer. When they are done, they call
 * FinishBufferedReading so that bytes read past their data go back to the stream. They decode into
 * a reusable ARGB Int32 buffer sized per rectangle. Subclasses that report support can instead
 * decode straight into a framebuffer or into YCbCr planes.
 */
using System;
using System.Drawing;
using log4net;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings
{
    /**
	 * Abstrace class for image decoding.
	 */
    abstract class ImageDecoder : IDisposable
    {
        /// <summary>
        /// Size of the read-ahead buffer that is handed to the stream on each refill.
        /// </summary>
        const int bufsize = 65536;
        Byte[] buf;

        public ImageDecoder(ILog logger, RfbHandler rfbHandler)
        {
            this.logger = logger;
            this.rfbHandler = rfbHandler;
            buf = new Byte[bufsize];
        }

        public virtual int ContrastEnhance
        {
            // set the parameter of the contrast enhancement of the clients post processing.
            set { /*the default implementation is empty*/ }
        }

        public virtual bool ClientPostprocessingEnabled
        {
            // enable or disable client side post processing.
            set { /*the default implementation is empty*/ }
        }

        public virtual void Dispose()
        {
            buf = null;
        }

        /// <summary>
        /// Refills only after every byte of the last read has been consumed, that is, once pos
        /// reaches count. It then returns the next buffered byte as a value from 0 to 255.
        /// </summary>
        protected Int32 ReadBufferedByte(IRfbFbUpdateDataStream sIn)
        {
            if (count - pos <= 0)
            {
                count = sIn.Read(buf);
                pos = 0;
            }
            return buf[pos++] & 0xff;
        }

        protected void FinishBufferedReading(IRfbFbUpdateDataStream sIn)
        {
            // return the unused bytes to the stream for upper layer to process
            sIn.Stall(buf, pos, count - pos);
            // Resetting both makes the next ReadBufferedByte refill from the stream instead of
            // reusing bytes that were just handed back.
            count = pos = 0;
        }

        /// <summary>
        /// The buffer only grows. A 100x50 rectangle needs 5000 entries, and an existing buffer of
        /// 5000 or more is kept, so older pixel data may remain past size.
        /// </summary>
        protected void CheckDecodeBuffer(int size)
        {
            if (argbDecodeBuffer == null || size > argbDecodeBuffer.Length)
            {
                argbDecodeBuffer = new Int32[size];
            }
        }

        protected void CheckDecodeBuffer(Rectangle rect)
        {
            CheckDecodeBuffer(rect.Width * rect.Height);
        }

        public abstract Int32[] DecodeImage(IRfbFbUpdateDataStream stream, UInt32 encoding, UInt32 subencoding, ref Rectangle rect,
                                                Size fbSize, Size fbSizePadded, RfbPixelFormat currentRfbPixelFormat);

        /// <summary>
        /// Callers check these before using the framebuffer or YCbCr DecodeImage overloads, whose
        /// base versions throw NotSupportedException.
        /// </summary>
        public virtual Boolean SupportsDecodingIntoImageBuffer() { return false; }
        public virtual Boolean SupportsDecodingToYCbCr() { return false; }

        public virtual void DecodeImage(Int32[] framebufferMemory,
            IRfbFbUpdateDataStream stream, UInt32 encoding, UInt32 subencoding, ref Rectangle rect,
                   Size fbSize, Size fbSizePadded, RfbPixelFormat currentRfbPixelFormat)
        {
            throw new NotSupportedException();
        }

        public virtual void DecodeImage(Byte[] fbYData, Byte[] fbCbData, Byte[] fbCrData,
            IRfbFbUpdateDataStream stream, UInt32 encoding, UInt32 subencoding, ref Rectangle rect,
                    Size fbSize, Size fbSizePadded, RfbPixelFormat currentRfbPixelFormat)
        {
            throw new NotSupportedException();

        }

        /// <summary>
        /// count is how many bytes the last Read put into buf, and pos is the next index to return.
        /// Both are zero when nothing is buffered.
        /// </summary>
        Int32 count;
        Int32 pos;
        protected Int32[] argbDecodeBuffer;
        protected ILog logger;
        protected RfbHandler rfbHandler;
    }
}
