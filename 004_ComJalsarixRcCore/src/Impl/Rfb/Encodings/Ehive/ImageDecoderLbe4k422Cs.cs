/*
 * Declares a managed LBE variant whose chroma keeps every row but half the columns. Per 16x16 tile
 * that is 8 * 16 = 128 chroma pixels, reported by GetPixelsPerTileC. Render draws the Y and shared
 * C planes with DrawDataYCbCr422Quantized.
 */
using System.Drawing;
using System.Windows.Forms;

using Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Ehive
{
    class ImageDecoderLbe4k422Cs : ImageDecoderLbe4kCs
    {
        public ImageDecoderLbe4k422Cs(log4net.ILog logger, RfbHandler rfbHandler) :
            base(logger, rfbHandler)
        {
        }

        protected override int GetPixelsPerTileC()
        {
            return 128;
        }

        protected override int GetDivisorForCY()
        {
            return 1;
        }

        protected override void Render(Rectangle rect, int ySize, int cSize)
        {
            ycrcb.DrawDataYCbCr422Quantized(argbDecodeBuffer, fbImageWidth, fbImageHeight, ySize, cSize, rect.Left, rect.Top, rect.Width, rect.Height, rect.Width, pY, pC, skipTiles);
        }
    }
}
