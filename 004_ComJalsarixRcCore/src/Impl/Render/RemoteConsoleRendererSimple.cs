/*
 * Keeps the remote screen in a GDI bitmap with no window. Frame data is copied in under imageMtx,
 * snapshots are cut from it, and each update adds to a frame count that GetAndClearFps reads and
 * resets. ScreenResolutionChanged must come before frames: it makes the bitmap and sets the size
 * an empty snapshot rectangle stands for. Scaling, interpolation and OSD values are at most
 * stored, since nothing is painted. The only input path is a MouseHandlerSimple built on first
 * request.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Com.Jalsarix.RcCore.Impl.Keyboard;
using Com.Jalsarix.RcCore.Impl.Mouse;
using log4net;

namespace Com.Jalsarix.RcCore.Impl.Render {
/// <summary>
/// A renderer without a control: it keeps the frame in a back buffer for snapshots and takes no
/// input. The logger and the session may be null.
/// </summary>
internal class RemoteConsoleRendererSimple : RemoteConsoleRenderer {
    private readonly ILog logger;
    private readonly BitmapBackBufferGdi bmpBuffer = new BitmapBackBufferGdi();
    private readonly object imageMtx = new object();
    private Size resolution;
    private MouseEventReceiver mouseReceiver;
    private KeyboardEventReceiver keyboardReceiver;
    private MouseHandler mouseHandler;
    private Color osdBgColor = Color.Black, osdFgColor = Color.White;
    private RcCoreConstants.OsdPosition osdPosition = RcCoreConstants.OsdPosition.TOP_TEXT_WIDTH;
    private RcCoreConstants.Interpolation interpolation = RcCoreConstants.Interpolation.GOOD;
    private int frames;

    public RemoteConsoleRendererSimple(ILog logger, RcCoreImpl rcCoreImpl) {
        // Without a logger, one is taken from log4net for this type, so the mouse handler always
        // gets one.
        this.logger = logger ?? LogManager.GetLogger(typeof(RemoteConsoleRendererSimple));
    }

    public void Dispose() {
        bmpBuffer.Dispose();
    }

    public void Open() { }
    public void Close() { }

    public RcCoreConstants.Smoothing Smoothing {
        get { return bmpBuffer.Smoothing; }
        set { bmpBuffer.Smoothing = value; }
    }

    public RendererColorSpace ColorSpace {
        get { return bmpBuffer.ColorSpace; }
        set { bmpBuffer.ColorSpace = value; }
    }

    public bool OsdDisabled { get; set; }
    public bool IsAccelerated { get { return false; } }

    public bool IsColorSpaceSupported(RendererColorSpace colorSpace) {
        // Only ARGB32 is accepted.
        return colorSpace == RendererColorSpace.ARGB32;
    }

    /// <summary>
    /// There is no control, so callers that embed a renderer's control get null.
    /// </summary>
    public Control GetControl() { return null; }

    public Bitmap GetBitmap() { return bmpBuffer.Image; }

    public Bitmap GetSnapshot(Rectangle rectangle, PixelFormat format) {
        lock (imageMtx) {
            // An empty rectangle means the whole frame; after a 1280x1024 change it becomes (0, 0,
            // 1280, 1024).
            return bmpBuffer.GetSnapshot(rectangle.IsEmpty ? new Rectangle(Point.Empty, resolution) : rectangle, format);
        }
    }

    public void DrawRemoteConsoleData(Rectangle dataRect, Rectangle changedRect, int[] videoData) {
        lock (imageMtx) {
            bmpBuffer.DrawImageData(dataRect, changedRect, videoData);
            // Each update counts as one frame. The count is kept under imageMtx, the lock that
            // GetAndClearFps also takes.
            frames++;
        }
    }

    /// <summary>
    /// Nothing is painted, so calls that ask for a repaint have no effect.
    /// </summary>
    public void Render() { }

    public void ScreenResolutionChanged(Size newResolution, RcCoreConstants.ColorDepth colorDepth) {
        lock (imageMtx) {
            resolution = newResolution;
            // The size and the image change under one lock, so a snapshot sees both or neither.
            bmpBuffer.CreateImage(newResolution.Width, newResolution.Height, colorDepth);
        }
    }

    public void SetOSD(string message, int duration, bool blank) { }
    public void SetOSD(string message, int duration) { }
    public void SetFramebufferUpdater(FramebufferUpdater updater) { }
    public void SetMouseEventReceiver(MouseEventReceiver receiver) { mouseReceiver = receiver; }
    public MouseEventReceiver GetMouseEventReceiver() { return mouseReceiver; }
    public void SetKeyboardEventReceiver(KeyboardEventReceiver receiver) { keyboardReceiver = receiver; }
    public KeyboardEventReceiver GetKeyboardEventReceiver() { return keyboardReceiver; }

    /// <summary>Mouse syncs go straight to the session.</summary>
    public MouseHandler GetMouseHandler() {
        // Built on the first call and reused afterwards.
        return mouseHandler ?? (mouseHandler = new MouseHandlerSimple(this, logger));
    }

    public KeyboardHandler GetKeyboardHandler() { return null; }
    public void SetSingleCursorMode(bool single) { }
    public void SetSingleMouseModeHotkeyString(string sync) { }
    public void SetSingleMouseModeHotkey(string readableCode, string keyCode) { }
    public void SetCaptureRightAway(bool capture) { }
    public void SetCaptureWithoutFocus(bool capture) { }
    public void SetEnforceSmmHotkeyCheck(bool checkSmmHotkey) { }
    public void SetOsdBgColor(Color color) { osdBgColor = color; }
    public Color GetOsdBgColor() { return osdBgColor; }
    public void SetOsdFgColor(Color color) { osdFgColor = color; }
    public Color GetOsdFgColor() { return osdFgColor; }
    public void SetOsdAlpha(int alphaPercent) { }
    public void SetOsdPosition(string position) { }
    public void SetOsdPosition(RcCoreConstants.OsdPosition position) { osdPosition = position; }
    public RcCoreConstants.OsdPosition GetOsdPosition() { return osdPosition; }

    /// <summary>
    /// Always reports unscaled.
    /// </summary>
    public void GetScaling(out double sx, out double sy) { sx = sy = 1.0; }
    public void GetScaleToFit(out bool scaleToFit, out bool keepAr) { scaleToFit = keepAr = false; }
    public void SetScaling(double xs, double ys) { }
    public void SetScaleToFit(bool fit, bool keepAr, Size size) { }
    public RcCoreConstants.Interpolation GetInterpolation() { return interpolation; }
    public void SetInterpolation(RcCoreConstants.Interpolation interpol) { interpolation = interpol; }
    public string GetRendererType() { return "Simple"; }

    public int GetAndClearFps() {
        // Read and reset under one lock: 25 updates since the last call give 25, then counting
        // starts again from 0.
        lock (imageMtx) {
            int f = frames;
            frames = 0;
            return f;
        }
    }

    public int[] FramebufferImageMemory { get { return null; } }
    public byte[] FramebufferYDirectByteBuffer { get { return null; } }
    public byte[] FramebufferCbDirectByteBuffer { get { return null; } }
    public byte[] FramebufferCrDirectByteBuffer { get { return null; } }
}
}
