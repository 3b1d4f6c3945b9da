/*
 * Serves as the native ICT base for subclasses that choose a mode. The constructor passes that
 * mode, together with the handler's EHive bitstream version, to ImageDecoderIctNative.
 */
using Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Ehive
{
    class ImageDecoderIct4kNative : ImageDecoderIctNative
    {
        protected ImageDecoderIct4kNative(log4net.ILog logger, RfbHandler rfbHandler, int mode) :
            base(logger, rfbHandler, rfbHandler.GetEHiveBitStreamVersion(), mode)
        {
        }
    }
}
