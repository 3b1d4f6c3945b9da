/*
 * Declares a managed LBE variant with full-resolution chroma. GetPixelsPerTileC reports 16 * 16 =
 * 256 chroma pixels per tile, and both chroma divisors are 1. Render passes the Y plane, the C
 * plane and skipTiles to DrawDataYCbCr444Quantized.
 */
using System.Drawing;
using System.Windows.Forms;

using Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Ehive
{
    class ImageDecoderLbe4k444Cs : ImageDecoderLbe4kCs
    {
        public ImageDecoderLbe4k444Cs(log4net.ILog logger, RfbHandler rfbHandler) :
            base(logger, rfbHandler)
        {
        }

        protected override int GetPixelsPerTileC()
        {
            return 256;
        }

        protected override int GetDivisorForCX()
        {
            return 1;
        }

        protected override int GetDivisorForCY()
        {
            return 1;
        }


        protected override void Render(Rectangle rect, int ySize, int cSize)
        {
            ycrcb.DrawDataYCbCr444Quantized(argbDecodeBuffer, fbImageWidth, fbImageHeight, ySize, cSize, rect.Left, rect.Top, rect.Width, rect.Height, rect.Width, pY, pC, skipTiles);
        }
    }
}
