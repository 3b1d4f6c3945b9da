/*
 * Binds the native LBE decoder to the handler's EHive bit stream version and passes mode through;
 * the protected constructor limits creation to subclasses.
 */
using Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive;
using log4net;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Ehive {
    internal class ImageDecoderLbe4kNative : ImageDecoderLbeNative {
        protected ImageDecoderLbe4kNative(ILog logger, RfbHandler rfbHandler, int mode)
                : base(logger, rfbHandler, rfbHandler.GetEHiveBitStreamVersion(), mode) {
        }
    }
}
