/*
 * Builds the native LBE decoder with mode 1. The logger and handler are passed through unchanged.
 */
namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Ehive
{
    class ImageDecoderLbe4k422Native : ImageDecoderLbe4kNative
    {
        public ImageDecoderLbe4k422Native(log4net.ILog logger, RfbHandler rfbHandler) :
            base(logger, rfbHandler, 1)
        {
        }
    }
}
