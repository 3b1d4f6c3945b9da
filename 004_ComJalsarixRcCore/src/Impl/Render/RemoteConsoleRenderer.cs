/*
 * Defines the contract for a component that draws remote console video into a Windows Forms
 * control and passes local mouse and keyboard input on. Pixel data comes in through
 * DrawRemoteConsoleData and is shown by Render, while Open and Close bracket the rendering state.
 * The owner sets receivers on it for framebuffer updates and for mouse and keyboard events. It
 * also exposes OSD, scaling, interpolation and capture settings. Framebuffer memory is offered
 * either as packed ints or as separate Y, Cb and Cr byte planes, in line with the color spaces of
 * RendererColorSpace.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Com.Jalsarix.RcCore.Impl.Keyboard;
using Com.Jalsarix.RcCore.Impl.Mouse;
using System.Drawing.Imaging;

namespace Com.Jalsarix.RcCore.Impl.Render
{
    /// <summary>
    /// The YCBCR entries differ only in chroma subsampling, 4:2:0, 4:2:2 and 4:4:4, as their names
    /// give.
    /// </summary>
    public enum RendererColorSpace {
        ARGB32,
        YCBCR420,
        YCBCR422,
        YCBCR444
    };

    interface RemoteConsoleRenderer : IDisposable
    {
        /**
         * Called when this renderer transitions from not-rendering to rendering state.
         */
        void Open();

        /**
         * Called when this renderer transitions from rendering to not-rendering state.
         */
        void Close();

        RcCoreConstants.Smoothing Smoothing { get; set; }

        RendererColorSpace ColorSpace { get; set; }

        bool OsdDisabled { get; set; }

        /**
     * @return true if this renderer is using some sort of graphics hardware acceleration.
     */
        bool IsAccelerated { get; }

        /// <summary>
        /// The ColorSpace setter accepts any RendererColorSpace, so callers can check support here
        /// before assigning one.
        /// </summary>
        bool IsColorSpaceSupported(RendererColorSpace colorSpace);
        // return the component in which rendering is done.
        Control GetControl();

        Bitmap GetBitmap();

        Bitmap GetSnapshot(Rectangle rectangle, System.Drawing.Imaging.PixelFormat format);

        /// <summary>
        /// Takes the data area, the changed area inside it and the pixels as an int array, the same
        /// shape that VideoUpdateWithDataHandler delivers.
        /// </summary>
        void DrawRemoteConsoleData(Rectangle dataRect, Rectangle changedRect, int[] videoData);

        void Render();

        void ScreenResolutionChanged(Size resolution, RcCoreConstants.ColorDepth colorDepth);
        void SetOSD(string message, int duration, bool blank);
        void SetOSD(string message, int duration);

        /// <summary>
        /// FramebufferUpdater has only a parameterless UpdateFramebuffer method, so the renderer
        /// can ask for new data without knowing where it comes from.
        /// </summary>
        void SetFramebufferUpdater(FramebufferUpdater updater);
        void SetMouseEventReceiver(MouseEventReceiver mouseReceiver);
        MouseEventReceiver GetMouseEventReceiver();
        void SetKeyboardEventReceiver(KeyboardEventReceiver keyboardReceiver);
        KeyboardEventReceiver GetKeyboardEventReceiver();
        MouseHandler GetMouseHandler();

        KeyboardHandler GetKeyboardHandler();
        void SetSingleCursorMode(bool single);
        void SetSingleMouseModeHotkeyString(String sync);
        void SetSingleMouseModeHotkey(String readableCode, String keyCode);
        void SetCaptureRightAway(bool capture);
        void SetCaptureWithoutFocus(bool capture);
        void SetEnforceSmmHotkeyCheck(bool checkSmmHotkey);

        void SetOsdBgColor(Color color);
        Color GetOsdBgColor();
        void SetOsdFgColor(Color color);
        Color GetOsdFgColor();
        void SetOsdAlpha(int alphaPercent);
        void SetOsdPosition(String position);
        void SetOsdPosition(RcCoreConstants.OsdPosition position);
        RcCoreConstants.OsdPosition GetOsdPosition();
        /// <summary>
        /// Returns both factors through out parameters, as GetScaleToFit does; SetScaling and
        /// SetScaleToFit are the matching setters.
        /// </summary>
        void GetScaling(out double sx, out double sy);
        void GetScaleToFit(out bool scaleToFit, out bool keepAr);
        void SetScaling(double xs, double ys);
        void SetScaleToFit(bool fit, bool keepAr, Size size);
        RcCoreConstants.Interpolation GetInterpolation();
        void SetInterpolation(RcCoreConstants.Interpolation interpol);

        /**
         * For debugging.
         * @return the type of renderer.
         */
        String GetRendererType();
        int GetAndClearFps();

        int[] FramebufferImageMemory { get; }

        byte[] FramebufferYDirectByteBuffer { get; }
        byte[] FramebufferCbDirectByteBuffer { get; }
        byte[] FramebufferCrDirectByteBuffer { get; }
    }
}
