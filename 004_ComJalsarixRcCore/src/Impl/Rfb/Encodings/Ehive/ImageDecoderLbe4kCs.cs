/*
 * Specializes the LBE decoder for the EHive bit stream version obtained from the handler,
 * supplying per-subencoding Y and C sizes. Subencodings 0x2 to 0xb map to fixed values, and any
 * other value throws RcException.
 */
using log4net;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Ehive {
internal abstract class ImageDecoderLbe4kCs : ImageDecoderLbeCs {

    public ImageDecoderLbe4kCs(ILog logger, RfbHandler rfbHandler)
        : base(logger, rfbHandler, rfbHandler.GetEHiveBitStreamVersion()) {
    }

    /// <summary>
    /// Subencodings come in pairs that share a Y size, rising from 2 for 0x2/0x3 to 6 for 0xa/0xb.
    /// </summary>
    protected override int GetYSize(uint subencoding) {
        switch (subencoding) {
            case 0x2:
            case 0x3:
                return 2;
            case 0x4:
            case 0x5:
                return 3;
            case 0x6:
            case 0x7:
                return 4;
            case 0x8:
            case 0x9:
                return 5;
            case 0xa:
            case 0xb:
                return 6;
            default:
                throw new RcException("LBE: unknown subencoding");
        }
    }

    /// <summary>
    /// Example: 0x8 yields Y size 5 and C size 4, while 0x9 yields 5 and 5.
    /// </summary>
    protected override int GetCSize(uint subencoding) {
        switch (subencoding) {
            case 0x2:
            case 0x4:
            case 0x6:
                return 3;
            case 0x3:
            case 0x5:
            case 0x7:
            case 0x8:
            case 0xa:
                return 4;
            case 0x9:
            case 0xb:
                return 5;
            default:
                throw new RcException("LBE: unknown subencoding");
        }
    }

}

}
