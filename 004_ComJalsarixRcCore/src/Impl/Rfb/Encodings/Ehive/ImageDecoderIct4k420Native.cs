/*
 * Builds the native ICT decoder with mode 0. The logger and handler are passed through unchanged.
 */
namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Ehive
{
    class ImageDecoderIct4k420Native : ImageDecoderIct4kNative
    {
        public ImageDecoderIct4k420Native(log4net.ILog logger, RfbHandler rfbHandler) :
            base(logger, rfbHandler, 0)
        {
        }
    }
}
