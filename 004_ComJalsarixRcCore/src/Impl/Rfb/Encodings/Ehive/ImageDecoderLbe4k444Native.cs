/*
 * Builds the native LBE decoder with mode 2. The logger and handler are passed through unchanged.
 */
namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Ehive
{
    class ImageDecoderLbe4k444Native : ImageDecoderLbe4kNative
    {
        public ImageDecoderLbe4k444Native(log4net.ILog logger, RfbHandler rfbHandler) :
            base(logger, rfbHandler, 2)
        {
        }
    }
}
