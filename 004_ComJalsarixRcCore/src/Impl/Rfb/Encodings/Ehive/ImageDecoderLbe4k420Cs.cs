/*
 * Declares a managed LBE decoder that adds nothing to ImageDecoderLbe4kCs. Its constructor just
 * forwards the logger and handler.
 */
using System.Windows.Forms;

using Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Ehive
{
    class ImageDecoderLbe4k420Cs : ImageDecoderLbe4kCs
    {
        public ImageDecoderLbe4k420Cs(log4net.ILog logger, RfbHandler rfbHandler) :
            base(logger, rfbHandler)
        {
        }
    }
}
