/*
 * Adds a second, fixed-size bitmap that holds a scaled copy of the framebuffer, which Image
 * returns whenever it exists. UpdateScalingSize reallocates that target. ScaleImage takes the
 * renderer's pending scaling rectangle under the shared lock and snapshots the framebuffer. It
 * then scales outside the lock with either gdi32 StretchBlt/BitBlt or Graphics.DrawImage. Finally,
 * under the lock again, it copies the result into the scaled bitmap and asks the renderer to
 * render the area.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Com.Jalsarix.Core;
using Com.Jalsarix.RcCore;

namespace Com.Jalsarix.RcCore.Impl.Render {
internal class BitmapBackBufferGdiScalerThread : BitmapBackBufferGdi {

    private readonly RemoteConsoleRendererGdiScalerThread renderer;

    /// <summary>
    /// Null means scaling is off, and Image then falls back to the unscaled framebuffer.
    /// </summary>
    private volatile Bitmap scaledImage;

    public override Bitmap Image {
        get {
            return this.scaledImage ?? this.framebufferImage;
        }
    }

    public BitmapBackBufferGdiScalerThread(RemoteConsoleRendererGdiScalerThread renderer) {
        this.renderer = renderer;
    }

    public override void Dispose() {
        if (this.scaledImage != null) {
            this.scaledImage.Dispose();
            this.scaledImage = null;
        }
        base.Dispose();
    }

    /// <summary>
    /// Always discards the old target first; a null or empty size leaves scaling off.
    /// </summary>
    public void UpdateScalingSize(Size? _size) {
        if (this.scaledImage != null) {
            this.scaledImage.Dispose();
            this.scaledImage = null;
        }

        if (!_size.HasValue) {
            return;
        }
        Size size = _size.Value;

        if (size.IsEmpty) {
            return;
        }

        this.scaledImage = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
        Graphics graphics = Graphics.FromImage(this.scaledImage);
        using (Brush bkgColorBrush = new SolidBrush(Color.Black)) {
            graphics.FillRectangle(bkgColorBrush, 0, 0, size.Width, size.Height);
        }
        graphics.Dispose();
    }

    public void ScaleImage(Object lockingObject, RcCoreConstants.Interpolation interpolation) {
        Bitmap scalingBitmap, scaledBitmap;
        Graphics graphics;
        Rectangle scalingRect, destRect, srcRect, scaledSize;
        // Only BEST and GOOD interpolation go through GDI+ drawing; other modes use gdi32 blits,
        // and only on Win32NT platforms.
        bool useBitBlt = (interpolation == RcCoreConstants.Interpolation.BEST || interpolation == RcCoreConstants.Interpolation.GOOD) ? false : true;
        useBitBlt &= Environment.OSVersion.Platform == PlatformID.Win32NT; // gdi32 blits exist on Windows only

        lock (lockingObject) {
            if (this.framebufferImage == null || this.scaledImage == null || this.renderer.scalingRectangle.IsEmpty) {
                return;
            }
            scalingRect = this.renderer.scalingRectangle;
            // Clears the pending rectangle so the same area is not scaled twice; later changes
            // accumulate afresh in the renderer.
            this.renderer.scalingRectangle = Rectangle.Empty;

            scaledSize = new Rectangle(0, 0, this.framebufferWidth, this.framebufferHeight);
            destRect = new Rectangle(0, 0, this.scaledImage.Width, this.scaledImage.Height);
            // Maps the dirty rectangle into scaled coordinates, flooring the origin and taking the
            // ceiling of the size so partial pixels are covered. Example: with a 1024x768
            // framebuffer scaled to 512x384, dirty area (101,51,10,10) gives (50,25,5,5).
            srcRect = new Rectangle((int)Math.Floor(((double)scalingRect.X * destRect.Width) / scaledSize.Width), (int)Math.Floor(((double)scalingRect.Y * destRect.Height) / scaledSize.Height), (int)Math.Ceiling(((double)scalingRect.Width * destRect.Width) / scaledSize.Width), (int)Math.Ceiling(((double)scalingRect.Height * destRect.Height) / scaledSize.Height));

            scalingBitmap = new Bitmap(this.framebufferWidth, this.framebufferHeight, PixelFormat.Format32bppPArgb);
            scaledBitmap = new Bitmap(this.scaledImage.Width, this.scaledImage.Height, useBitBlt ? PixelFormat.Format32bppRgb : PixelFormat.Format32bppPArgb);

            graphics = Graphics.FromImage(scalingBitmap);
            // Copies only the dirty area plus an 8-pixel margin, so filters that sample
            // neighbouring pixels see current data. Example: (101,51,10,10) becomes (93,43,26,26).
            scalingRect.Inflate(8, 8);
            graphics.SetClip(scalingRect);
            graphics.DrawImage(this.framebufferImage, 0, 0);
            graphics.Dispose();
        }

        // The costly scaling step works on private bitmaps outside the lock, so other holders of
        // lockingObject are not blocked meanwhile.
        graphics = Graphics.FromImage(scaledBitmap);
        graphics.SetClip(srcRect);
        this.renderer.ApplyInterpolation(graphics, interpolation);
        if (useBitBlt) {
            IntPtr _srcBmp, _dstDC, _srcDC, _oldSrcBmp;
            _srcBmp = scalingBitmap.GetHbitmap();
            _dstDC = graphics.GetHdc();
            _srcDC = Win32.CreateCompatibleDC(_dstDC);
            _oldSrcBmp = Win32.SelectObject(_srcDC, _srcBmp);

            // When the sizes are equal the copy is 1:1, so BitBlt is used instead of StretchBlt.
            if (!destRect.Equals(scaledSize)) {
                this.renderer.ApplyInterpolation(_dstDC, interpolation);

                Win32.StretchBlt(_dstDC, destRect.X, destRect.Y, destRect.Width, destRect.Height, _srcDC, scaledSize.X, scaledSize.Y, scaledSize.Width, scaledSize.Height, Win32.TernaryRasterOperations.SRCCOPY);
            } else {
                Win32.BitBlt(_dstDC, destRect.X, destRect.Y, destRect.Width, destRect.Height, _srcDC, scaledSize.X, scaledSize.Y, Win32.TernaryRasterOperations.SRCCOPY);
            }
            // Selects the original bitmap back into the DC and deletes the HBITMAP from
            // GetHbitmap, which SelectObject returns.
            Win32.DeleteObject(Win32.SelectObject(_srcDC, _oldSrcBmp));
            Win32.DeleteDC(_srcDC);
            graphics.ReleaseHdc(_dstDC);
        } else {
            graphics.DrawImage(scalingBitmap, destRect, scaledSize, GraphicsUnit.Pixel);
        }
        graphics.Dispose();

        lock (lockingObject) {
            // Re-checked under the lock because UpdateScalingSize or Dispose may have cleared the
            // target while scaling ran.
            if (this.scaledImage != null) {
                graphics = Graphics.FromImage(this.scaledImage);
                graphics.SetClip(srcRect);
                graphics.DrawImage(scaledBitmap, destRect, destRect, GraphicsUnit.Pixel);
                graphics.Dispose();
            }

            // The renderer receives the inflated rectangle in unscaled framebuffer coordinates.
            this.renderer.Render(scalingRect);
        }
        scaledBitmap.Dispose();
        scalingBitmap.Dispose();
    }

}

}
