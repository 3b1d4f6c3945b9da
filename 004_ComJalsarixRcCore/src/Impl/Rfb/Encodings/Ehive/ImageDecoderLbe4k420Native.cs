/*
 * Builds the native LBE decoder with mode 0. The logger and handler are passed through unchanged.
 */
namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Ehive
{
    class ImageDecoderLbe4k420Native : ImageDecoderLbe4kNative
    {
        public ImageDecoderLbe4k420Native(log4net.ILog logger, RfbHandler rfbHandler) :
            base(logger, rfbHandler, 0)
        {
        }
    }
}
