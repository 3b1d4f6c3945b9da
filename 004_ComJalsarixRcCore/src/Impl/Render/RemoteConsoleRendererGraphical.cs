/*
 * Makes the panel the console view. Decoded frame data goes under imageMtx into the subclass's
 * back buffer, and the changed rectangle is mapped to control coordinates and invalidated. OnPaint
 * clears to black and hands the paint to the subclass under the same lock. The control's size
 * follows the frame resolution, using either scale factors or a fit box, and DescalePoint maps
 * control points back to frame points. Init must run after construction: it calls
 * LoadDependencies, which fills the _bmpBuffer and _osd fields that most members use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using Com.Jalsarix.RcCore.Impl.Keyboard;
using Com.Jalsarix.RcCore.Impl.Mouse;
using log4net;

namespace Com.Jalsarix.RcCore.Impl.Render {
/// <summary>
/// The console as a control (a panel, as the scan window takes it): the back buffer that the decoded frames are drawn into, painted
/// scaled or not, with the on-screen display on top; it routes the control's mouse and keyboard to
/// the session. Subclasses choose the back buffer and do the painting.
/// </summary>
internal abstract class RemoteConsoleRendererGraphical : Panel, RemoteConsoleRenderer {
    protected readonly ILog logger;
    protected readonly RcCoreImpl rcCoreImpl;
    protected BitmapBackBuffer _bmpBuffer;
    protected RemoteConsoleOsd _osd;
    protected RcCoreConstants.Interpolation interpolation = RcCoreConstants.Interpolation.GOOD;
    protected Size resolution;
    /// <summary>
    /// Guards the back buffer. Frame drawing, snapshots, resolution changes and painting all take
    /// it.
    /// </summary>
    protected object imageMtx = new object();
    /// <summary>
    /// Used by Init until the device reports its own screen size.
    /// </summary>
    private Size initialResolution = new Size(800, 600);
    private double scaleX = 1.0, scaleY = 1.0;
    private bool scaleToFit, keepAspectRatio;
    private Size fitSize;
    private int fps;
    private bool osdDisabled;
    private bool singleCursorMode;
    private bool captureRightAway, captureWithoutFocus;
    private bool cursorHidden;
    private FramebufferUpdater framebufferUpdater;
    private MouseEventReceiver mouseReceiver;
    private KeyboardEventReceiver keyboardReceiver;
    private MouseHandler mouseHandler;
    private KeyboardHandler keyboardHandler;

    protected RemoteConsoleRendererGraphical(ILog logger, RcCoreImpl rcCoreImpl) {
        this.logger = logger;
        this.rcCoreImpl = rcCoreImpl;
        // Opaque, AllPaintingInWmPaint and the empty OnPaintBackground stop the default erase
        // before each paint. Selectable lets the panel take focus, and so keyboard input.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.Selectable, true);
        DoubleBuffered = true;
        BackColor = Color.Black;
        TabStop = true;
    }

    /// <summary>Creates the back buffer and the on-screen display of the subclass.</summary>
    protected abstract void LoadDependencies();

    /// <summary>Paints the console.</summary>
    protected abstract void Render(PaintEventArgs e);

    public void Init() {
        LoadDependencies();
        keyboardHandler = new KeyboardHandler(this, rcCoreImpl, logger);
        // A click focuses the panel first, so the following keys go to it.
        MouseDown += (s, e) => { Focus(); WithMouseHandler(h => h.MouseDown(s, e)); };
        MouseUp += (s, e) => WithMouseHandler(h => h.MouseUp(s, e));
        MouseMove += (s, e) => WithMouseHandler(h => h.MouseMove(s, e));
        MouseEnter += (s, e) => WithMouseHandler(h => h.MouseEnter(s, e));
        MouseLeave += (s, e) => WithMouseHandler(h => h.MouseLeave(s, e));
        MouseWheel += (s, e) => WithMouseHandler(h => h.MouseWheel(s, e));
        // Needs the back buffer from LoadDependencies, because SetSizes may create the GDI image.
        SetSizes(initialResolution);
    }

    private void WithMouseHandler(Action<MouseHandler> a) {
        MouseHandler h = GetMouseHandler();
        if (h != null) a(h);
    }

    public Size InitialResolution { set { initialResolution = value; } }
    /// <summary>
    /// Frame size in device pixels. GetPreferredSize and DescalePoint derive the control's size and
    /// the point mapping from it.
    /// </summary>
    public Size Resolution { get { return resolution; } }
    public int ContrastEnhancement { set; protected get; }
    public List<AssociatedRcCore> AssociatedRcCores { get { return rcCoreImpl.AssociatedRcCores; } }
    public Association Association { get { return rcCoreImpl.Association; } }
    public bool ClientSideMouseAssociations { get { return rcCoreImpl.ClientSideMouseAssociations; } }

    public virtual RendererColorSpace[] GetSupportedColorSpaces() {
        return new RendererColorSpace[] { RendererColorSpace.ARGB32 };
    }

    public bool IsColorSpaceSupported(RendererColorSpace colorSpace) {
        // Asks the virtual list, so a subclass that lists more colour spaces gets a matching
        // answer.
        return Array.IndexOf(GetSupportedColorSpaces(), colorSpace) >= 0;
    }

    public virtual void Open() {
    }

    public virtual void Close() {
        WithMouseHandler(h => h.Close());
        ShowCursor();
    }

    public RcCoreConstants.Smoothing Smoothing {
        get { return _bmpBuffer.Smoothing; }
        set { _bmpBuffer.Smoothing = value; }
    }

    public RendererColorSpace ColorSpace {
        get { return _bmpBuffer.ColorSpace; }
        set { _bmpBuffer.ColorSpace = value; }
    }

    public bool OsdDisabled {
        get { return osdDisabled; }
        set { osdDisabled = value; Render(); }
    }

    public virtual bool IsAccelerated { get { return false; } }

    public Control GetControl() {
        return this;
    }

    public Bitmap GetBitmap() {
        // Only the GDI back buffer has a Bitmap; any other buffer yields null.
        BitmapBackBufferGdi gdi = _bmpBuffer as BitmapBackBufferGdi;
        return gdi == null ? null : gdi.Image;
    }

    /// <summary>A copy of the frame or of a part of it (the whole frame for an empty rectangle).</summary>
    public Bitmap GetSnapshot(Rectangle rectangle, PixelFormat format) {
        lock (imageMtx) {
            // An empty rectangle means the whole frame. After a 1024x768 resolution it becomes (0,
            // 0, 1024, 768).
            if (rectangle.IsEmpty) {
                rectangle = new Rectangle(Point.Empty, resolution);
            }
            return _bmpBuffer.GetSnapshot(rectangle, format);
        }
    }

    public void DrawRemoteConsoleData(Rectangle dataRect, Rectangle changedRect, int[] videoData) {
        lock (imageMtx) {
            DrawRemoteConsoleDataLocked(dataRect, changedRect, videoData);
        }
        // Render runs after the lock is released. It only invalidates, and the later paint takes
        // imageMtx itself.
        Render(changedRect);
    }

    /// <summary>
    /// Runs inside imageMtx; subclasses extend it to note what changed in their buffer.
    /// </summary>
    protected virtual void DrawRemoteConsoleDataLocked(Rectangle dataRect, Rectangle changedRect, int[] videoData) {
        _bmpBuffer.DrawImageData(dataRect, changedRect, videoData);
    }

    /// <summary>Repaints the whole control.</summary>
    public virtual void Render() {
        Repaint(Rectangle.Empty);
    }

    /// <summary>Repaints the part of the control that shows the frame rectangle.</summary>
    public void Render(Rectangle frameRect) {
        // Unscaled, frame and control coordinates are the same.
        if (!IsScaling()) {
            Repaint(frameRect);
            return;
        }
        Size s = GetPreferredSize();
        // A zero resolution gives factor 1 instead of a division by zero.
        double sx = resolution.Width == 0 ? 1 : (double)s.Width / resolution.Width;
        double sy = resolution.Height == 0 ? 1 : (double)s.Height / resolution.Height;
        // Example: a 1024x768 frame shown at 512x384 gives sx = 0.5. The frame rect
        // (10,10)-(21,21) becomes floor 5, floor 5, ceil 10.5 = 11, and inflating by 1 gives
        // (4,4)-(12,12), so rounding never leaves an edge pixel stale.
        Rectangle r = Rectangle.FromLTRB((int)Math.Floor(frameRect.Left * sx), (int)Math.Floor(frameRect.Top * sy),
                                         (int)Math.Ceiling(frameRect.Right * sx), (int)Math.Ceiling(frameRect.Bottom * sy));
        r.Inflate(1, 1);
        Repaint(r);
    }

    private void Repaint(Rectangle r) {
        // Before the handle exists or after disposal there is nothing to invalidate.
        if (IsDisposed || !IsHandleCreated) {
            return;
        }
        // Callers on other threads, such as the OSD timer, are posted to the control's thread with
        // BeginInvoke, which does not wait. Posting fails if the control is torn down in the
        // meantime.
        if (InvokeRequired) {
            try {
                BeginInvoke(new Action(() => Repaint(r)));
            } catch (InvalidOperationException) {
                // the control went away meanwhile
            }
            return;
        }
        // An empty rectangle means the whole control.
        if (r.IsEmpty) Invalidate(); else Invalidate(r);
    }

    protected override void OnPaint(PaintEventArgs e) {
        using (Brush black = new SolidBrush(Color.Black)) {
            // Only the clip area is cleared; the subclass then draws the frame over it. With the
            // default erase switched off, this fill is what keeps uncovered parts black.
            e.Graphics.FillRectangle(black, e.ClipRectangle);
        }
        lock (imageMtx) {
            Render(e);
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e) {
    }

    /// <summary>The device's screen changed its size: a new back buffer on the control's thread.</summary>
    public void ScreenResolutionChanged(Size newResolution, RcCoreConstants.ColorDepth colorDepth) {
        // Invoke, unlike BeginInvoke, waits, so the new buffer and size exist before this call
        // returns to the caller.
        if (IsHandleCreated && InvokeRequired) {
            Invoke(new Action(() => ScreenResolutionChanged(newResolution, colorDepth)));
            return;
        }
        lock (imageMtx) {
            _bmpBuffer.CreateImage(newResolution.Width, newResolution.Height, colorDepth);
            SetSizes(newResolution);
        }
        Render();
    }

    /// <summary>Takes the frame size; the control asks for its scaled size.</summary>
    protected virtual void SetSizes(Size size) {
        resolution = size;
        // Creates an image only when the GDI buffer has none yet. The first SetSizes from Init
        // therefore gets a 32-bit image of the initial size, while ScreenResolutionChanged has
        // already made its own.
        if (_bmpBuffer is BitmapBackBufferGdi && ((BitmapBackBufferGdi)_bmpBuffer).Image == null) {
            _bmpBuffer.CreateImage(size.Width, size.Height, RcCoreConstants.ColorDepth.COLOR_32_BIT);
        }
        // Setting Size resizes the control to the scaled frame size.
        Size = GetPreferredSize();
    }

    public void SetOSD(string message, int duration, bool blank) {
        // _osd exists only after Init has run LoadDependencies.
        _osd.SetOsd(message, duration, blank);
    }

    public void SetOSD(string message, int duration) {
        SetOSD(message, duration, false);
    }

    public void SetFramebufferUpdater(FramebufferUpdater updater) {
        framebufferUpdater = updater;
    }

    public void SetMouseEventReceiver(MouseEventReceiver receiver) {
        mouseReceiver = receiver;
    }

    public MouseEventReceiver GetMouseEventReceiver() {
        return mouseReceiver;
    }

    public void SetKeyboardEventReceiver(KeyboardEventReceiver receiver) {
        keyboardReceiver = receiver;
    }

    public KeyboardEventReceiver GetKeyboardEventReceiver() {
        return keyboardReceiver;
    }

    /// <summary>
    /// The mouse handler of the current mode: relative in the single cursor mode, absolute
    /// otherwise. A change of mode replaces the handler.
    /// </summary>
    public MouseHandler GetMouseHandler() {
        // lock(this) makes handler creation one step, so two callers never both replace the
        // handler.
        lock (this) {
            bool relative = singleCursorMode;
            // The handler is only replaced when its kind no longer matches the mode; the old one
            // is closed and then disposed.
            if (mouseHandler == null || (mouseHandler is MouseHandlerRelative) != relative) {
                if (mouseHandler != null) {
                    mouseHandler.Close();
                    mouseHandler.Dispose();
                }
                if (relative) {
                    // The new handler takes the capture flag stored in the field, since the flag
                    // set on the old handler goes away with it.
                    mouseHandler = new MouseHandlerRelative(this, logger, rcCoreImpl) { CaptureRightAway = captureRightAway };
                } else {
                    mouseHandler = new MouseHandlerAbsolute(this, logger) { CaptureWithoutFocus = captureWithoutFocus };
                }
                mouseHandler.Activate();
            }
            return mouseHandler;
        }
    }

    public KeyboardHandler GetKeyboardHandler() {
        return keyboardHandler;
    }

    public void SetSingleCursorMode(bool single) {
        if (IsHandleCreated && InvokeRequired) {
            BeginInvoke(new Action(() => SetSingleCursorMode(single)));
            return;
        }
        singleCursorMode = single;
        // Called for its side effect of swapping the handler to match the new mode.
        GetMouseHandler();
        if (!single) {
            // Leaving single cursor mode shows the local cursor again, in case it was hidden
            // meanwhile.
            ShowCursor();
        }
    }

    public void SetSingleMouseModeHotkeyString(string sync) {
        MouseHandlerRelative relative = GetMouseHandler() as MouseHandlerRelative;
        if (relative != null) relative.SetSynckey(sync);
    }

    /// <summary>
    /// The device's key that leaves the single mouse mode: its readable name and its key, by the
    /// name of the Windows key (e.g. "F12").
    /// </summary>
    public void SetSingleMouseModeHotkey(string readableCode, string keyCode) {
        Keys key;
        // Case-insensitive parse of a Windows Keys name. An unknown name leaves the keyboard
        // hotkey unchanged, but the readable name still goes to a relative handler.
        if (Enum.TryParse(keyCode, true, out key)) {
            keyboardHandler.SetSingleMouseModeHotkey(readableCode, new KeyEventArgs(key));
        }
        SetSingleMouseModeHotkeyString(readableCode);
    }

    public void SetCaptureRightAway(bool capture) {
        captureRightAway = capture;
        // Updates a live relative handler only; a handler created later reads the stored field.
        MouseHandlerRelative relative = mouseHandler as MouseHandlerRelative;
        if (relative != null) relative.CaptureRightAway = capture;
    }

    public void SetCaptureWithoutFocus(bool capture) {
        captureWithoutFocus = capture;
        MouseHandlerAbsolute absolute = mouseHandler as MouseHandlerAbsolute;
        if (absolute != null) absolute.CaptureWithoutFocus = capture;
    }

    public void SetEnforceSmmHotkeyCheck(bool checkSmmHotkey) {
    }

    public void SetOsdBgColor(Color color) { _osd.BgColor = color; }
    public Color GetOsdBgColor() { return _osd.BgColor; }
    public void SetOsdFgColor(Color color) { _osd.FgColor = color; }
    public Color GetOsdFgColor() { return _osd.FgColor; }
    public void SetOsdAlpha(int alphaPercent) { _osd.AlphaPercent = alphaPercent; }
    public void SetOsdPosition(RcCoreConstants.OsdPosition position) { _osd.Position = position; }
    public RcCoreConstants.OsdPosition GetOsdPosition() { return _osd.Position; }

    /// <summary>A position as the device names it: top, center or bottom, text or full width.</summary>
    public void SetOsdPosition(string position) {
        // Case-insensitive substring match. "Bottom Full" gives BOTTOM_FULL_WIDTH, and "center"
        // gives CENTER_TEXT_WIDTH. Null, empty or unknown text gives TOP_TEXT_WIDTH, and "bottom"
        // wins when "center" also appears.
        string p = (position ?? "").ToLowerInvariant();
        bool full = p.Contains("full");
        SetOsdPosition(p.Contains("bottom") ? (full ? RcCoreConstants.OsdPosition.BOTTOM_FULL_WIDTH : RcCoreConstants.OsdPosition.BOTTOM_TEXT_WIDTH)
                     : p.Contains("center") ? (full ? RcCoreConstants.OsdPosition.CENTER_FULL_WIDTH : RcCoreConstants.OsdPosition.CENTER_TEXT_WIDTH)
                     : (full ? RcCoreConstants.OsdPosition.TOP_FULL_WIDTH : RcCoreConstants.OsdPosition.TOP_TEXT_WIDTH));
    }

    public void GetScaling(out double sx, out double sy) {
        sx = scaleX;
        sy = scaleY;
    }

    public void GetScaleToFit(out bool fit, out bool keepAr) {
        fit = scaleToFit;
        keepAr = keepAspectRatio;
    }

    public virtual void SetScaling(double xs, double ys) {
        scaleX = xs;
        scaleY = ys;
        // Explicit factors switch fitting off.
        scaleToFit = false;
        ApplySize();
    }

    public virtual void SetScaleToFit(bool fit, bool keepAr, Size size) {
        scaleToFit = fit;
        keepAspectRatio = keepAr;
        fitSize = size;
        ApplySize();
    }

    private void ApplySize() {
        // Size is set on the control's thread, so a call from another thread is posted there.
        if (IsHandleCreated && InvokeRequired) {
            BeginInvoke(new Action(ApplySize));
            return;
        }
        Size = GetPreferredSize();
        Render();
    }

    public bool IsScaling() {
        // Exact compare with 1.0: any other factor, however close, counts as scaling and takes the
        // mapped repaint path.
        return scaleToFit || scaleX != 1.0 || scaleY != 1.0;
    }

    /// <summary>The size of the frame as shown: scaled by the factors, or fitted into the fit size.</summary>
    public Size GetPreferredSize() {
        // Fitting needs a positive fit size and resolution; otherwise the factors apply.
        if (scaleToFit && fitSize.Width > 0 && fitSize.Height > 0 && resolution.Width > 0 && resolution.Height > 0) {
            if (!keepAspectRatio) {
                return fitSize;
            }
            // A 1024x768 frame into 800x800: f = min(0.78125, 1.0417) = 0.78125, giving 800x600.
            // Without keeping the aspect ratio the result is 800x800.
            double f = Math.Min((double)fitSize.Width / resolution.Width, (double)fitSize.Height / resolution.Height);
            return new Size((int)(resolution.Width * f), (int)(resolution.Height * f));
        }
        return new Size((int)(resolution.Width * scaleX), (int)(resolution.Height * scaleY));
    }

    public override Size GetPreferredSize(Size proposedSize) {
        return GetPreferredSize();
    }

    /// <summary>From a point of the control to the point of the frame that it shows.</summary>
    public void DescalePoint(ref int x, ref int y) {
        Size s = GetPreferredSize();
        if (s.Width > 0 && s.Height > 0) {
            // long keeps x * width from overflowing. Control x 400 at a shown width of 800 for a
            // 1024 frame gives 512, and results truncate toward zero.
            x = (int)((long)x * resolution.Width / s.Width);
            y = (int)((long)y * resolution.Height / s.Height);
        }
    }

    public RcCoreConstants.Interpolation GetInterpolation() {
        return interpolation;
    }

    public void SetInterpolation(RcCoreConstants.Interpolation interpol) {
        interpolation = interpol;
        Render();
    }

    public virtual string GetRendererType() {
        return "Software";
    }

    public void IncreaseFps() {
        // Interlocked, so counting paints and GetAndClearFps can run on different threads.
        Interlocked.Increment(ref fps);
    }

    public int GetAndClearFps() {
        // Returns the frames counted since the last call and restarts the count at 0.
        return Interlocked.Exchange(ref fps, 0);
    }

    public virtual int[] FramebufferImageMemory { get { return null; } }
    public virtual byte[] FramebufferYDirectByteBuffer { get { return null; } }
    public virtual byte[] FramebufferCbDirectByteBuffer { get { return null; } }
    public virtual byte[] FramebufferCrDirectByteBuffer { get { return null; } }

    /// <summary>The part of the control that its parent shows, in the control's coordinates.</summary>
    public Rectangle VisibleRectangleInTargetCoordinates {
        get {
            Rectangle r = ClientRectangle;
            if (Parent != null) {
                // Maps the parent's client area through screen coordinates into this control's
                // coordinates, then keeps the overlap.
                r.Intersect(RectangleToClient(Parent.RectangleToScreen(Parent.ClientRectangle)));
            }
            return r;
        }
    }

    /// <summary>The part of the control that its parent shows, in screen coordinates.</summary>
    public Rectangle VisibleRectangle {
        get { return RectangleToScreen(VisibleRectangleInTargetCoordinates); }
    }

    public void HideCursor() {
        // The flag keeps Hide and Show paired, because Cursor.Hide and Cursor.Show are counted. A
        // second HideCursor does nothing.
        if (!cursorHidden) {
            cursorHidden = true;
            Cursor.Hide();
        }
    }

    public void ShowCursor() {
        if (cursorHidden) {
            cursorHidden = false;
            Cursor.Show();
        }
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            // The handler is closed and then disposed, as when the mode changes.
            if (mouseHandler != null) {
                mouseHandler.Close();
                mouseHandler.Dispose();
                mouseHandler = null;
            }
            if (_osd != null) _osd.Dispose();
            if (_bmpBuffer != null) _bmpBuffer.Dispose();
        }
        base.Dispose(disposing);
    }
}
}
