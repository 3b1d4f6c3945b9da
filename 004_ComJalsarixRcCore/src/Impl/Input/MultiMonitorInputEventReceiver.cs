using Com.Jalsarix.RcCore.Impl.Mouse;
using Com.Jalsarix.RcCore.Impl.Rfb;
using Com.Jalsarix.RcCore.Impl.Render;
using System;
using System.Collections.Generic;
using System.Linq;

using System.Drawing;
using Com.Jalsarix.RcCore.Impl.Keyboard;

namespace Com.Jalsarix.RcCore.Impl.Input
{
    /// <summary>
    /// Mouse and keyboard input event receiver for a remote console spanning multiple monitors.
    /// </summary>
    class MultiMonitorInputEventReceiver : MouseEventReceiver, KeyboardEventReceiver,
        InputEventReceiver
    {
        /// <summary>
        /// Set to true for debug output.
        /// </summary>
        private const bool D = false;
        /// <summary>
        /// Rfb handler for remote console
        /// </summary>
        private readonly RfbHandler parent;

        /// <summary>
        /// The multimon render which is painting the graphical remote client's screen
        /// </summary>
        private readonly RemoteConsoleRendererGraphical renderer;

        public Size? DesktopResolution
        {
            get;
            set;
        }
        public Point? ScreenOffset
        {
            get;
            set;
        }
        /// <summary>
        /// The (cached) desktop size according to association
        /// </summary>
        private Size? currentDesktopResolution;
        /// <summary>
        /// The (cached) desktop's top left coordinate according to association
        /// </summary>
        private Point? currentDesktopOffset;
        /// <summary>
        /// The (cached) top left RcCore according to association
        /// </summary>
        private RcCore currentTopLeft;

        /// <summary>
        /// Constructor for Mouse Event Receiver
        /// </summary>
        /// <param name="parent">The FrameReceiver which owns this Mouse Receiver</param>
        public MultiMonitorInputEventReceiver(RfbHandler parent, RemoteConsoleRendererGraphical renderer)
        {
            this.parent = parent;
            this.renderer = renderer;
            DesktopResolution = null;
            ScreenOffset = null;
        }

        public void SetScreenConfiguration(Point? screenOffset, Size? desktopResolution)
        {
            this.ScreenOffset = screenOffset;
            this.DesktopResolution = desktopResolution;
        }

        /// <summary>
        /// Invoked when a Relative Mouse Event is Received.
        /// </summary>
        /// <param name="x">The horizontal relative device coordinate</param>
        /// <param name="y">The vertical relative device coordinate</param>
        /// <param name="buttons">An uint representing all buttons</param>
        public void RelativeMouseEventReceived(
            int x, int y, uint buttons)
        {
            GetTargetConsumer().RelativeMouseEventReceived(x, y, buttons);
        }

        public void MouseWheelEventReceived(int rotation, uint buttons)
        {
            GetTargetConsumer().MouseWheelEventReceived(rotation, buttons);
        }

        public void HandleMouseSync(RcCoreConstants.MouseSyncType type)
        {
            // Mouse sync is always handled by the parent and is never routed to another session.
            parent.HandleMouseSync(type);
        }

        /// <summary>
        /// Invoked when an Absolute Mouse Event is received.
        /// </summary>
        /// <param name="x">The horizontal device coordinate</param>
        /// <param name="y">The vertical device coordinate</param>
        /// <param name="buttons">An uint representing all buttons</param>
        public void AbsoluteMouseEventReceived(
            int x, int y, uint buttons)
        {
            // Widening to double lets the later scaling keep fractional positions.
            AbsoluteMouseEventReceived((double)x, (double)y, buttons);
        }

        /// <summary>
        /// Invoked when an Absolute Mouse Event is received.
        /// </summary>
        /// <param name="x">The horizontal device coordinate</param>
        /// <param name="y">The vertical device coordinate</param>
        /// <param name="buttons">An uint representing all buttons</param>
        public void AbsoluteMouseEventReceived(
            double x, double y, uint buttons)
        {
            // An explicitly set screen configuration takes precedence over the association layout.
            // Both ScreenOffset and DesktopResolution must be non-null for it to apply.
            if ((DesktopResolution != null) && (ScreenOffset != null ))
            {
                SendAdjustedMouseCoordinates(x + ScreenOffset.Value.X, y + ScreenOffset.Value.Y,
                    buttons, parent, renderer.Resolution, DesktopResolution.Value);
            }
            else if (!renderer.ClientSideMouseAssociations || renderer.Association == null
                || renderer.AssociatedRcCores.Count < 1) {
                    // Without client-side associations the position goes to the parent unchanged,
                    // with no offset or scaling.
                    parent.AbsoluteMouseEventReceived(x, y, buttons);
            }
            else
            {
                if (!currentDesktopOffset.HasValue || !currentDesktopResolution.HasValue)
                {
                    DetermineCurrentDesktop();
                }
                // .Value is safe here because DetermineCurrentDesktop always assigns both cached
                // fields.
                Point p = currentDesktopOffset.Value;


                // Once the session is found, the offset position is scaled into the top-left
                // session's resolution and sent to its handler. Without a top-left session, it is
                // scaled to the renderer's resolution instead.
                if (currentTopLeft != null)
                {
                    // This cast assumes the top-left core is an RcCoreImpl, as noted in
                    // GetTargetConsumer.
                    RcCoreImpl rcCoreImpl = (RcCoreImpl)currentTopLeft;

                    SendAdjustedMouseCoordinates(x + p.X, y + p.Y, buttons,
                        rcCoreImpl.RfbHandler, rcCoreImpl.GetResolution(), currentDesktopResolution.Value);
                }
                else
                {
                    SendAdjustedMouseCoordinates(x + p.X, y + p.Y, buttons, parent, renderer.Resolution, currentDesktopResolution.Value);
                }
            }
        }

        /// <summary>
        /// Invoked when a keyboard event is received.
        /// </summary>
        /// <param name="rcKeyCode">rccore's standard keycode</param>
        public void KeyboardEventReceived(uint rcKeyCode, bool released)
        {
            GetTargetConsumer().KeyboardEventReceived(rcKeyCode, released);
        }

        /// <summary>
        /// Determines which RFB Handler to forward mouse and keyboard events to.
        /// </summary>
        /// <returns>The InputEventReceiver that should receive commands. Never null.</returns>
        private InputEventReceiver GetTargetConsumer()
        {
            InputEventReceiver target;
            // This uses the same fallback condition as the absolute mouse path, so keyboard, wheel
            // and relative events reach the same handler as absolute positions.
            if (!renderer.ClientSideMouseAssociations || renderer.Association == null
                || renderer.AssociatedRcCores.Count < 1)
            {
                target = this.parent;
            }
            else
            {
                // The cache is rebuilt lazily here, because currentTopLeft is only valid after
                // DetermineCurrentDesktop has run.
                if (!currentDesktopOffset.HasValue || !currentDesktopResolution.HasValue)
                {
                    DetermineCurrentDesktop();
                }
                if (currentTopLeft != null)
                {
                    //this works because currently only (indirect) subclasses of RcCoreImpl exist and the only declared RcCore is actually an RcCoreImpl
                    target = ((RcCoreImpl)currentTopLeft).RfbHandler;
                }
                else
                {
                    target = parent;
                }
            }
            return target;
        }

        /// <summary>
        /// Maps mouse cooridnates from the renderer/rendererconsole frame of reference to RfbHandler.
        /// 
        /// Invariants: outer desktop size >= inner desktop size        
        /// </summary>
        /// <param name="x">x coordinate in renderer frame</param>
        /// <param name="y">y coordinate</param>
        /// <param name="buttons">button bitmap</param>
        /// <param name="rfbHandler">target rfb handler</param>
        /// <param name="resolution">resolution of renderer (inner desktop size)</param>
        /// <param name="desktopResolution">resof encompassing desktop (outer desktop size)</param>
        private void SendAdjustedMouseCoordinates(double x, double y, uint buttons, RfbHandler rfbHandler,
            Size resolution, Size desktopResolution)
        {
            if (rfbHandler.GetCurrentMouseMode() == RcCoreConstants.MouseMode.ABSOLUTE)
            {
                // map outer desktop coordinates (x, y) to fit into inner desktop
                // map outer desktop coordinates (outerDesktopResolution.Width, outerDesktopResolution.Height) to
                // inner desktop (resolution.Width, resolution.Height)
                // <=>: outerDesktopResolution.Width / x == resolution.Width / r1
                double r1 = x * resolution.Width / desktopResolution.Width;
                double r2 = y * resolution.Height / desktopResolution.Height;

                rfbHandler.AbsoluteMouseEventReceived(r1, r2, buttons);
            }
            else // relative mouse mode
            {
                // In relative mode the coordinates are forwarded unscaled.
                rfbHandler.AbsoluteMouseEventReceived(x, y, buttons);
            }
        }

        /// <summary>
        /// Determines and caches the total "virtual desktop" resolution, and the location of 
        /// of our renderer
        /// </summary>
        private void DetermineCurrentDesktop()
        {
            List<AssociatedRcCore> associatedDevices = renderer.AssociatedRcCores;
            Association association = renderer.Association;
            Size resolution = renderer.Resolution;

            Dictionary<int, int> monitorXResolutions = new Dictionary<int, int>();
            Dictionary<int, int> monitorYResolutions = new Dictionary<int, int>();
            int x = association.MonitorPositionX;
            int y = association.MonitorPositionY;
            // The renderer's own monitor seeds both maps, so its column and row are counted even
            // when no associated core shares that position.
            monitorXResolutions[x] = resolution.Width;
            monitorYResolutions[y] = resolution.Height;

            // This is reset before the scan so a top-left core from an older layout is never kept.
            currentTopLeft = null;

            foreach (AssociatedRcCore assoc in associatedDevices)
            {
                int posX = assoc.Association.MonitorPositionX;
                int posY = assoc.Association.MonitorPositionY;

                Size r = assoc.RcCore.GetResolution();
                // The top-left core is chosen row-major: a smaller Y always wins, and a smaller X
                // only breaks ties on the same row. currentTopLeft stays null when no associated
                // core lies before the renderer's own position, which means the renderer itself is
                // top-left.
                if (posY < y || (posY == y && posX < x))
                {
                    currentTopLeft = assoc.RcCore;
                    x = posX;
                    y = posY;
                }


                // Each distinct X position is a column whose width is the widest monitor in it.
                // Rows work the same way by Y position and height.
                if (monitorXResolutions.ContainsKey(posX))
                {
                    monitorXResolutions[posX] = Math.Max(monitorXResolutions[posX], r.Width);
                }
                else
                {
                    monitorXResolutions[posX] = r.Width;
                }

                if (monitorYResolutions.ContainsKey(posY))
                {
                    monitorYResolutions[posY] = Math.Max(monitorYResolutions[posY], r.Height);
                }
                else
                {
                    monitorYResolutions[posY] = r.Height;
                }
            }
            Size totalResolution = new Size(0, 0);
            int offsetX = 0, offsetY = 0;
            // For example, with columns at X positions 0 and 1 of widths 1920 and 1280 and the
            // renderer at position 1, the total width is 3200 and offsetX is 1920.
            foreach (int xPos in monitorXResolutions.Keys)
            {
                totalResolution.Width += monitorXResolutions[xPos];
                if (xPos < association.MonitorPositionX)
                {
                    offsetX += monitorXResolutions[xPos];
                }
            }
            foreach (int yPos in monitorYResolutions.Keys)
            {
                totalResolution.Height += monitorYResolutions[yPos];
                if (yPos < association.MonitorPositionY)
                {
                    offsetY += monitorYResolutions[yPos];
                }
            }
            currentDesktopResolution = totalResolution;
            currentDesktopOffset = new Point(offsetX, offsetY);
        }

        private void InvalidateResolutions()
        {
            // All three fields are cleared together because the offset, the size and the top-left
            // core are derived from the same scan.
            currentDesktopOffset = null;
            currentDesktopResolution = null;
            currentTopLeft = null;
        }
        /// <summary>
        /// Calls InvalidateResolutions when the resolution of any rccore changes.
        /// </summary>
        /// <param name="rcCores"></param>
        public void InvalidateResolutions(IEnumerable<RcCore> rcCores)
        {
            // This clears the cache right away so the next input event rebuilds the layout.
            InvalidateResolutions(); // initial invalidation
            foreach (RcCore rccore in rcCores)
            {
                // The handler only clears the cache. The rebuild happens on the next input event
                // that needs the layout.
                rccore.ResolutionChanged += delegate(object sender, Size resolution)
                {
                    InvalidateResolutions();
                };
            }
        }
    }
}
