/*
 * Builds the native ICT decoder with mode 1. The logger and handler are passed through unchanged.
 */
namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Ehive
{
    class ImageDecoderIct4k422Native : ImageDecoderIct4kNative
    {
        public ImageDecoderIct4k422Native(log4net.ILog logger, RfbHandler rfbHandler) :
            base(logger, rfbHandler, 1)
        {
        }
    }
}
