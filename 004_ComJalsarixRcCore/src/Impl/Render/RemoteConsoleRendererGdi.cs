using Com.Jalsarix.Core;
using Com.Jalsarix.RcCore;
using log4net;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Com.Jalsarix.RcCore.Impl.Render {
/// <summary>
/// Rendering of remote console KVM session
/// </summary>
class RemoteConsoleRendererGdi : RemoteConsoleRendererGraphical {

    /// <summary>
    /// Kept as the concrete GDI type so this class can use members of the buffer that the
    /// base-class field does not expose.
    /// </summary>
    private BitmapBackBufferGdi bmpBuffer;
    private RemoteConsoleOsdGdi osd;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="rcCoreImpl"></param>
    public RemoteConsoleRendererGdi(ILog logger, RcCoreImpl rcCoreImpl) : base(logger, rcCoreImpl) {
    }

    protected override void LoadDependencies() {
        // Both the base-class field and this typed field must refer to the same instance, or the
        // base class and Render would work on different buffers.
        _bmpBuffer = bmpBuffer = new BitmapBackBufferGdi();
        _osd = osd = new RemoteConsoleOsdGdi(this);
    }

    /// <summary>
    /// Get the order of desired <see cref="RendererColorSpace">RendererColorSpaces</see>
    /// </summary>
    /// <returns></returns>
    public override RendererColorSpace[] GetSupportedColorSpaces() {
        // Only RGB is offered, so pixel data always arrives in the layout the GDI bitmap expects.
        RendererColorSpace[] colorSpaces = { RendererColorSpace.ARGB32 };
        return colorSpaces;
    }

    // Method used when you only have the hDC
    /// <summary>
    /// Apply interpolation for device context
    /// </summary>
    /// <param name="hdc"></param>
    /// <param name="interpolation"></param>
    public void ApplyInterpolation(IntPtr hdc, RcCoreConstants.Interpolation interpolation) {
        // GDI has only HALFTONE and COLORONCOLOR, so the five quality levels collapse onto these
        // two stretch modes.
        switch (interpolation) {
            case RcCoreConstants.Interpolation.BEST:
                Win32.SetStretchBltMode(hdc, Win32.StretchMode.HALFTONE);
                break;

            case RcCoreConstants.Interpolation.GOOD:
            case RcCoreConstants.Interpolation.MEDIUM:
                Win32.SetStretchBltMode(hdc, Win32.StretchMode.HALFTONE);
                break;

            case RcCoreConstants.Interpolation.FAST:
            case RcCoreConstants.Interpolation.NONE:
                Win32.SetStretchBltMode(hdc, Win32.StretchMode.COLORONCOLOR);
                break;

            default:
                Win32.SetStretchBltMode(hdc, Win32.StretchMode.COLORONCOLOR);
                break;
        }
    }

    /// <summary>
    /// Apply interpolation for graphics object
    /// </summary>
    /// <param name="g"></param>
    /// <param name="interpolation"></param>
    public void ApplyInterpolation(Graphics g, RcCoreConstants.Interpolation interpolation) {
        // GDI+ can map the levels more finely: BEST is bicubic, GOOD and MEDIUM are bilinear, and
        // everything else is nearest neighbor.
        switch (interpolation) {
            case RcCoreConstants.Interpolation.BEST:
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                break;

            case RcCoreConstants.Interpolation.GOOD:
            case RcCoreConstants.Interpolation.MEDIUM:
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                break;

            case RcCoreConstants.Interpolation.FAST:
            case RcCoreConstants.Interpolation.NONE:
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                break;

            default:
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                break;
        }
    }

    /// <summary>
    /// Apply the current interpolation method to the graphics object
    /// </summary>
    /// <param name="g"></param>
    private void ApplyInterpolation(Graphics g) {
        ApplyInterpolation(g, interpolation: this.interpolation);
    }

    // Method used when you only have the hDC
    /// <summary>
    /// Apply the current interpolation method to the device context
    /// </summary>
    /// <param name="hdc"></param>
    private void ApplyInterpolation(IntPtr hdc) {
        ApplyInterpolation(hdc, interpolation: this.interpolation);
    }


    protected override void Render(PaintEventArgs e) {
      // A paint can arrive before the first frame has created the bitmap; in that case nothing is
      // drawn and no frame is counted.
      if ((bmpBuffer == null) || (bmpBuffer.Image == null)) {
        return;
      }
      // The source is always the whole remote screen; only the destination changes when scaling,
      // e.g. 1920x1080 drawn into 960x540.
      Rectangle src = new Rectangle(x: 0, y: 0, width: resolution.Width, height: resolution.Height);
      Rectangle dst = src;
        // Calculate needed scaling
        bool scaling = IsScaling();
        // Interpolation only needs to be applied manually if the size need to be changed
        // If you apply interpolation without actually needing it to be in effect, it will cause an apparent
        // slowdown for no reason other than setting interpolation modes
        bool handleInterpolationManually = scaling && interpolation != RcCoreConstants.Interpolation.BEST && interpolation != RcCoreConstants.Interpolation.GOOD
            && Environment.OSVersion.Platform == PlatformID.Win32NT; // gdi32 blits exist on Windows only
        // The GDI+ mode set here only matters for DrawImage; the GDI32 path sets its own stretch
        // mode on the raw DC.
        if (scaling) {
        Size size = GetPreferredSize(this.Size);
        dst = new Rectangle(x: 0, y: 0, width: size.Width, height: size.Height);
        ApplyInterpolation(e.Graphics);
        }

        // GDI uses OS back buffer
        // Set clipping region to current need paint ara
        e.Graphics.SetClip(e.ClipRectangle);

        // When blanked, the black fill covers the scaled destination area, so no stale image stays
        // visible.
        if (osd.OsdBlank()) {
        using (Brush brush = new SolidBrush(Color.Black)) {
            e.Graphics.FillRectangle(brush, 0, 0, dst.Width, dst.Height);
        }
        } else {
        // MEDIUM, FAST and NONE take this path only while scaling; BEST and GOOD stay on GDI+ for
        // its better filters.
        if (handleInterpolationManually) {
          // GDI32 is used here instead of GDI+ for drawing to the screen
          IntPtr hBitmap = bmpBuffer.Image.GetHbitmap();
          // While the HDC is held, the Graphics object must not be used; it is released only after
          // the blit.
          IntPtr hdc = e.Graphics.GetHdc();
          IntPtr hMemoryDC = Win32.CreateCompatibleDC(hdc);
          // The old object is kept so it can be selected back in, which frees the HBITMAP for
          // deletion.
          IntPtr hOld = Win32.SelectObject(hMemoryDC, hBitmap);
          // Scaling is checked again, but on this path it is already true, so StretchBlt is the
          // branch taken.
          if (IsScaling()) {
            ApplyInterpolation(hdc);
            Win32.StretchBlt(hdc, dst.X, dst.Y, dst.Width, dst.Height, hMemoryDC, src.X, src.Y, src.Width, src.Height, Win32.TernaryRasterOperations.SRCCOPY);
          } else
          Win32.BitBlt(hdc, dst.X, dst.Y, dst.Width, dst.Height, hMemoryDC, src.X, src.Y, Win32.TernaryRasterOperations.SRCCOPY);
          // Selecting the old object back returns the HBITMAP from GetHbitmap, and that handle is
          // then deleted so each paint does not leave a GDI bitmap behind.
          Win32.DeleteObject(Win32.SelectObject(hMemoryDC, hOld));
          Win32.DeleteDC(hMemoryDC);
          e.Graphics.ReleaseHdc(hdc);
        } else {

            e.Graphics.DrawImage((Image)bmpBuffer.Image, destRect : dst, srcRect : src, srcUnit : GraphicsUnit.Pixel);
        }
                    
        }
        // The overlay is drawn after the image, so it sits on top of both the normal and the
        // blanked view.
        if (osd.OsdShow())  {
      osd.RenderOsd(e.Graphics, new Size(dst.Width, dst.Height));
        }

        // Every paint that reaches this point counts as a frame, including blanked ones.
        IncreaseFps();
    }
}
}
