/*
 * Builds the native ICT decoder with mode 2. The logger and handler are passed through unchanged.
 */
namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Ehive
{
    class ImageDecoderIct4k444Native : ImageDecoderIct4kNative
    {
        public ImageDecoderIct4k444Native(log4net.ILog logger, RfbHandler rfbHandler) :
            base(logger, rfbHandler, 2)
        {
        }
    }
}
