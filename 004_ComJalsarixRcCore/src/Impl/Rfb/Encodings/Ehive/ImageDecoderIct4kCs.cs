/*
 * Serves as the abstract managed ICT base here. The constructor obtains the bitstream version from
 * the handler's GetEHiveBitStreamVersion and passes it on as the bitstream format.
 */
using System.Windows.Forms;

using Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Ehive
{
    /// <summary>
    /// 4:2:0 JPEG ICT decoder.
    /// </summary>
    abstract class ImageDecoderIct4kCs : ImageDecoderIctCs
    {
        public ImageDecoderIct4kCs(log4net.ILog logger, RfbHandler rfbHandler) :
            base(logger, rfbHandler, rfbHandler.GetEHiveBitStreamVersion())
        {
        }

    }
}
