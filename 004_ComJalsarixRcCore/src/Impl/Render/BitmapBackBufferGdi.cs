/*
 * Keeps the remote screen in a GDI+ bitmap allocated at the padded framebuffer size and filled
 * black when created. DoCreateImage must run before DrawImageData. DrawImageData locks the bitmap,
 * copies row-packed pixel data into it and optionally smooths the changed area. GetSnapshot copies
 * a region out into a new bitmap of the requested format.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Com.Jalsarix.RcCore.Impl.Render {

internal class BitmapBackBufferGdi : BitmapBackBuffer {

    protected volatile Bitmap framebufferImage;
    /// <summary>
    /// Unpadded size as passed to DoCreateImage; the bitmap itself is allocated at the padded size.
    /// </summary>
    protected int framebufferWidth;
    protected int framebufferHeight;

    public virtual Bitmap Image {
        get { return this.framebufferImage; }
    }


    public override void Dispose() {
        if (this.framebufferImage != null) {
            this.framebufferImage.Dispose();
            this.framebufferImage = null;
        }
        base.Dispose();
    }

    protected override void DoCreateImage(int framebufferWidth, int framebufferHeight, int framebufferWidthPadded, int framebufferHeightPadded) {
        if (this.framebufferImage != null) {
            // Disposes any previous bitmap so that re-creating at a new size releases the old GDI+
            // image.
            this.framebufferImage.Dispose();
        }
        this.framebufferImage = new Bitmap(framebufferWidthPadded, framebufferHeightPadded, PixelFormat.Format32bppPArgb);
        this.framebufferWidth = framebufferWidth;
        this.framebufferHeight = framebufferHeight;

        using (Graphics g = Graphics.FromImage(this.framebufferImage)) {
            using (Brush bkgColorBrush = new SolidBrush(Color.Black)) {
                g.FillRectangle(bkgColorBrush, 0, 0, framebufferWidthPadded, framebufferHeightPadded);
            }
        }
    }

    public override unsafe Rectangle DrawImageData(Rectangle dataRect, Rectangle changedRect, int[] videoData) {
        BitmapData bmpData = this.framebufferImage.LockBits(new Rectangle(0, 0, this.framebufferImage.Width, this.framebufferImage.Height), ImageLockMode.ReadWrite, this.framebufferImage.PixelFormat);
        // Start pointer for the first destination row. For a 32 bpp bitmap Stride/4 equals the
        // pixel width, so this offset and the per-row advance below use the same row step.
        int* videoDataVector = (int*)bmpData.Scan0 + dataRect.Y * this.framebufferImage.Width + dataRect.X;
        int y = 0;
        for (int j = 0; j < dataRect.Height; j++) {
            // videoData is packed with no row padding: row j starts at j*dataRect.Width. For
            // example, a 16x8 rectangle reads source offsets 0, 16, 32 and so on.
            System.Runtime.InteropServices.Marshal.Copy(videoData, y, (IntPtr)videoDataVector, dataRect.Width);
            videoDataVector += bmpData.Stride / 4;
            y += dataRect.Width;
        }
        if (Smoothing != RcCoreConstants.Smoothing.NONE) {
            // Smoothing runs while the bits are still locked and may widen the changed rectangle
            // that is returned.
            changedRect = Smooth(changedRect, (int*)bmpData.Scan0, this.framebufferImage.Width, bmpData.Stride / 4, this.framebufferImage.Height);
        }

        this.framebufferImage.UnlockBits(bmpData);
        return changedRect;
    }

    public override Bitmap GetSnapshot(Rectangle rect, PixelFormat format) {
        if (this.framebufferImage == null) {
            return null;
        }

        // The caller owns the returned bitmap and must dispose it; null is returned before any
        // image exists.
        Bitmap outImage = new Bitmap(rect.Width, rect.Height, format);
        using (Graphics graph = Graphics.FromImage(outImage)) {
            graph.DrawImage(this.framebufferImage, 0, 0, new Rectangle(rect.X, rect.Y, rect.Width, rect.Height), GraphicsUnit.Pixel);
        }

        return outImage;
    }

}

}
