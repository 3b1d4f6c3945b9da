/*
 * Declares a managed decoder that adds nothing to ImageDecoderIct4kCs. Its constructor only
 * forwards the logger and handler.
 */
using Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Ehive
{
    internal class ImageDecoderIct4k420Cs : ImageDecoderIct4kCs
    {
        public ImageDecoderIct4k420Cs(log4net.ILog logger, RfbHandler rfbHandler) :
            base(logger, rfbHandler)
        {
        }
    }
}
