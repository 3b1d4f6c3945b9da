/*
 * Keeps the text, colours, position and timing of an on-screen message, and draws the message into
 * a bitmap that a subclass puts on screen. SetOsd and each setter rebuild that bitmap under
 * osdMtx, and then the renderer repaints. OsdShow and OsdBlank tell the painting code whether the
 * message is still due by comparing the clock with shownUntil. A one-shot timer asks the renderer
 * for one more paint just after the time runs out, so the message disappears even when no new
 * frame arrives. RenderOsd places the bitmap where GetOsdRectangle puts it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

namespace Com.Jalsarix.RcCore.Impl.Render {
/// <summary>
/// The on-screen display of a renderer: a text line drawn over the console for a while, or a
/// blanked console with a text. The text is drawn into osdImage, which the renderer's subclass puts
/// on the screen.
/// </summary>
internal abstract class RemoteConsoleOsd : IDisposable {
    protected readonly RemoteConsoleRendererGraphical renderer;
    protected Bitmap osdImage;
    /// <summary>
    /// Guards the message state, hideTimer and osdImage. SetOsd, the setters, OsdShow, OsdBlank,
    /// RenderOsd and Dispose all take it.
    /// </summary>
    protected object osdMtx = new object();
    protected RcCoreConstants.OsdPosition osdPosition = RcCoreConstants.OsdPosition.TOP_TEXT_WIDTH;
    private string message;
    private bool blank;
    /// <summary>
    /// MinValue means nothing is shown, because OsdShow needs DateTime.Now &lt; shownUntil.
    /// </summary>
    private DateTime shownUntil = DateTime.MinValue;
    private Timer hideTimer;
    private Color bgColor = Color.Black;
    private Color fgColor = Color.White;
    private int alphaPercent = 70;

    protected RemoteConsoleOsd(RemoteConsoleRendererGraphical renderer) {
        this.renderer = renderer;
    }

    /// <summary>
    /// Shows the message for duration milliseconds (0: until the next message); an empty message
    /// removes the display. With blank the console itself is hidden meanwhile.
    /// </summary>
    public void SetOsd(string message, int duration, bool blank) {
        lock (osdMtx) {
            this.message = message;
            // Blanking only counts together with a message, so an empty message never leaves the
            // console hidden.
            this.blank = blank && !string.IsNullOrEmpty(message);
            // Duration 0 gives MaxValue, so the message stays until it is replaced. Duration 3000
            // shows it until 3000 ms from now.
            shownUntil = string.IsNullOrEmpty(message) ? DateTime.MinValue
                       : duration > 0 ? DateTime.Now.AddMilliseconds(duration) : DateTime.MaxValue;
            // The timer of an earlier message is dropped, so only the latest message's expiry
            // schedules a repaint.
            if (hideTimer != null) {
                hideTimer.Dispose();
                hideTimer = null;
            }
            if (duration > 0 && !string.IsNullOrEmpty(message)) {
                // The timer fires once, 10 ms after the expiry, so OsdShow already returns false
                // when that repaint runs and the message is painted away.
                hideTimer = new Timer(_ => renderer.Render(), null, duration + 10, Timeout.Infinite);
            }
            // Math.Max(1, …) keeps the bitmap at least 1 px wide while the renderer's resolution
            // is still 0 wide.
            GenerateOsdImage(Math.Max(1, renderer.Resolution.Width));
        }
        renderer.Render();
    }

    public Color BgColor { get { return bgColor; } set { bgColor = value; Regenerate(); } }
    public Color FgColor { get { return fgColor; } set { fgColor = value; Regenerate(); } }
    /// <summary>
    /// The value is clamped to 0..100. For example, 70 becomes alpha 70 * 255 / 100 = 178 in
    /// GenerateOsdImage.
    /// </summary>
    public int AlphaPercent { set { alphaPercent = Math.Max(0, Math.Min(100, value)); Regenerate(); } }

    public RcCoreConstants.OsdPosition Position {
        get { return osdPosition; }
        set { osdPosition = value; Regenerate(); }
    }

    private void Regenerate() {
        lock (osdMtx) {
            GenerateOsdImage(Math.Max(1, renderer.Resolution.Width));
        }
    }

    /// <summary>True while a message is shown.</summary>
    public bool OsdShow() {
        lock (osdMtx) {
            return !renderer.OsdDisabled && osdImage != null && DateTime.Now < shownUntil;
        }
    }

    /// <summary>True while the console is hidden behind the message.</summary>
    public bool OsdBlank() {
        lock (osdMtx) {
            // OsdShow takes osdMtx again; C# monitors are re-entrant, so this does not deadlock.
            return blank && OsdShow();
        }
    }

    /// <summary>Draws the message in the OSD colours into osdImage: full width or text width.</summary>
    protected virtual void GenerateOsdImage(int screenWidth) {
        // Runs with osdMtx held. The old bitmap is released first, and an empty message leaves
        // osdImage null, which hides the display.
        if (osdImage != null) {
            osdImage.Dispose();
            osdImage = null;
        }
        if (string.IsNullOrEmpty(message)) {
            return;
        }
        using (Font font = new Font(FontFamily.GenericSansSerif, 12f, FontStyle.Bold))
        using (Bitmap probe = new Bitmap(1, 1))
        using (Graphics pg = Graphics.FromImage(probe)) {
            // The 1x1 probe bitmap only supplies a Graphics for MeasureString.
            SizeF text = pg.MeasureString(message, font);
            bool fullWidth = osdPosition == RcCoreConstants.OsdPosition.TOP_FULL_WIDTH
                          || osdPosition == RcCoreConstants.OsdPosition.CENTER_FULL_WIDTH
                          || osdPosition == RcCoreConstants.OsdPosition.BOTTOM_FULL_WIDTH;
            // Text width gets 16 px of padding, capped at the screen width. For example, a 200.3
            // px text gives ceil 201 + 16 = 217 px.
            int w = fullWidth ? screenWidth : Math.Min(screenWidth, (int)Math.Ceiling(text.Width) + 16);
            // Adds 4 px above and 4 px below the text.
            int h = (int)Math.Ceiling(text.Height) + 8;
            osdImage = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(osdImage))
            using (Brush bg = new SolidBrush(Color.FromArgb(alphaPercent * 255 / 100, bgColor)))
            using (Brush fg = new SolidBrush(fgColor)) {
                g.FillRectangle(bg, 0, 0, w, h);
                // The text is centred horizontally. If it is wider than the capped bitmap, x goes
                // negative and the text is cut on both sides.
                g.DrawString(message, font, fg, (w - text.Width) / 2, 4);
            }
        }
    }

    /// <summary>Where the message goes on a screen of the given size.</summary>
    public Rectangle GetOsdRectangle(Size screen) {
        if (osdImage == null) {
            return Rectangle.Empty;
        }
        // The width is capped to the screen, so x = (screen - w) / 2 is never negative.
        int w = Math.Min(osdImage.Width, screen.Width), h = osdImage.Height;
        int x = (screen.Width - w) / 2;
        int y;
        // Positions not named below, the top ones among them, sit at y 0. BOTTOM_OBS is placed
        // like the bottom positions.
        switch (osdPosition) {
            case RcCoreConstants.OsdPosition.CENTER_FULL_WIDTH:
            case RcCoreConstants.OsdPosition.CENTER_TEXT_WIDTH:
                y = (screen.Height - h) / 2;
                break;
            case RcCoreConstants.OsdPosition.BOTTOM_FULL_WIDTH:
            case RcCoreConstants.OsdPosition.BOTTOM_TEXT_WIDTH:
            case RcCoreConstants.OsdPosition.BOTTOM_OBS:
                y = screen.Height - h;
                break;
            default:
                y = 0;
                break;
        }
        return new Rectangle(x, y, w, h);
    }

    public void RenderOsd(Graphics g, Size screen) {
        lock (osdMtx) {
            if (osdImage != null) {
                // The rectangle can be narrower than osdImage when the screen is narrower, and
                // DrawImage then shrinks the bitmap to fit it.
                g.DrawImage(osdImage, GetOsdRectangle(screen));
            }
        }
    }

    public virtual void Dispose() {
        lock (osdMtx) {
            if (hideTimer != null) {
                hideTimer.Dispose();
                hideTimer = null;
            }
            if (osdImage != null) {
                osdImage.Dispose();
                osdImage = null;
            }
        }
    }
}
}
