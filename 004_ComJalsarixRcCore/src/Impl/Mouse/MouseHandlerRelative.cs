/*
 * Drives a captured relative-mouse mode. A click, or any event when CaptureRightAway is set, takes
 * Win32 capture, clips and hides the cursor, and moves it to the center of the visible area. Each
 * move adds its offset to dx/dy under mousemtx, and a 10 ms timer thread sends the sum with the
 * current button mask and then zeroes it. When the cursor nears an edge it is moved back to the
 * center, and the move event that this causes is ignored until an event lands near the center or a
 * 50 ms timer clears the flag. The sync hotkey leaves the mode again.
 */
using System;
using System.Drawing;
using System.Timers;
using System.Windows.Forms;

using log4net;

using Com.Jalsarix.RcCore.Impl.Render;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.RcCore.Impl.Mouse
{
    class MouseHandlerRelative : MouseHandler
    {
        // time in milliseconds between packages send to the device
        const int SEND_TIMER_INTERVAL = 10;
        // time in millisecons to ignore reentered robot move
        const int IGNORE_TIMER_INTERVAL = 50;

        RemoteConsoleRendererGraphical renderer;
        RcCoreImpl rcCoreImpl;
        /// <summary>
        /// Backing field of HandleMouse; true while this handler owns the mouse.
        /// </summary>
        bool handleMouse = false;

        /// <summary>
        /// Movement summed since the last send; the UI thread adds to it and the timer thread
        /// resets it, so both sides use mousemtx.
        /// </summary>
        int dx = 0, dy = 0;
        /// <summary>
        /// Set by MoveRobot so that the cursor's own jump to the center is not counted as user
        /// movement.
        /// </summary>
        bool ignoreRobotMove = false;

        /// <summary>
        /// Whether the entry notice has been shown since the last RelativeMouseModeLeft.
        /// </summary>
        bool toldUser = false;

        private System.Timers.Timer sendTimer;
        private System.Timers.Timer ignoreRobotMoveTimer;

        private delegate void VoidDelegate();

        /// <summary>
        /// Assigning a new value takes or releases Win32 mouse capture for the renderer's window;
        /// assigning the current value does nothing, so capture is not taken twice.
        /// </summary>
        private bool HandleMouse
        {
            get
            {
                return handleMouse;
            }
            set
            {
                if (handleMouse == value)
                    return;
                handleMouse = value;

                if (handleMouse)
                {
                    Win32.SetCapture(renderer.Handle);
                }
                else
                {
                    Win32.ReleaseCapture();
                }
            }
        }

        /// <summary>
        /// When set, mouse events enter the mode without a click first, and moves keep the cursor
        /// hidden.
        /// </summary>
        public bool CaptureRightAway { get; set; }

        public MouseHandlerRelative(RemoteConsoleRendererGraphical renderer, ILog logger, RcCoreImpl rcCoreImpl) : base(renderer, logger)
        {
            this.renderer = renderer;
            this.rcCoreImpl = rcCoreImpl;

            // send timer
            sendTimer = new System.Timers.Timer(SEND_TIMER_INTERVAL);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so sends happen off the
            // UI thread.
            sendTimer.Elapsed += new ElapsedEventHandler(RelTimerElapsed);

            // ignore robot move timer
            ignoreRobotMoveTimer = new System.Timers.Timer(IGNORE_TIMER_INTERVAL);
            ignoreRobotMoveTimer.Elapsed += new ElapsedEventHandler(IgnoreRobotMoveTimerElapsed);
        }
        /// <summary>
        /// Re-applies the cursor clip whenever the renderer is resized or moved, so the clip
        /// follows the visible rectangle.
        /// </summary>
        override public void Activate()
        {
            sendTimer.Start();
            renderer.SizeChanged += new EventHandler(CaptureMouse);
            renderer.LocationChanged += new EventHandler(CaptureMouse);
            CaptureMouse();
        }
        override public void Deactivate()
        {
            sendTimer.Stop();
            ignoreRobotMoveTimer.Stop();
            ReleaseMouse();
            // Removal works with a new delegate because delegates for the same method and target
            // compare equal.
            renderer.SizeChanged -= new EventHandler(CaptureMouse);
            renderer.LocationChanged -= new EventHandler(CaptureMouse);
        }
        override public void Close()
        {
            Deactivate();
        }
        private void RelTimerElapsed(object sender, EventArgs e)
        {
            WriteMouseRelative();
        }
        private void CaptureMouse(object sender, EventArgs e)
        {
            CaptureMouse();
        }
        /// <summary>
        /// Clips the cursor to the visible rectangle while the mode is on; otherwise it removes any
        /// clip.
        /// </summary>
        private void CaptureMouse()
        {
            if (HandleMouse)
            {
                Cursor.Clip = renderer.VisibleRectangle;
            }
            else
            {
                Cursor.Clip = Rectangle.Empty;
            }
        }
        private void ReleaseMouse()
        {
            Cursor.Clip = Rectangle.Empty;
        }

        string synckey = "";
        public void SetSynckey(string synckey)
        {
            this.synckey = synckey;
        }
        public void RelativeMouseModeLeft()
        {
            HandleMouse = false;
            toldUser = false;
        }
        /// <summary>
        /// This leaves both timers null, so Activate, Deactivate and Close must not be called
        /// afterwards.
        /// </summary>
        public override void Dispose()
        {
            sendTimer.Stop();
            sendTimer.Dispose();
            sendTimer = null;
            ignoreRobotMoveTimer.Stop();
            ignoreRobotMoveTimer.Dispose();
            ignoreRobotMoveTimer = null;

            base.Dispose();
        }
        private object mousemtx = new object();
        /// <summary>
        /// Sends the summed offset with the last button mask and zeroes it inside the lock, so a
        /// move that arrives between the send and the reset is not lost. With no movement or no
        /// receiver nothing is sent, and any pending offset stays queued.
        /// </summary>
        private void WriteMouseRelative()
        {
            MouseEventReceiver receiver = renderer.GetMouseEventReceiver();
            lock (mousemtx) {
                if ((dx == 0 && dy == 0) || receiver == null)
                {
                    return;
                }
                receiver.RelativeMouseEventReceived(dx, dy, (uint)oldPointerMask);
                dx = dy = 0;
            }
        }
        override public void DoMouseSync(RcCoreConstants.MouseSyncType syncType)
        {
        }
        /// <summary>
        /// Marshals to the UI thread because it touches the control and the cursor. With
        /// CaptureRightAway it turns single cursor mode off; otherwise it drops capture, clip and
        /// hiding, so the next click enters the mode again.
        /// </summary>
        override public void HandleMouseSyncHotkey()
        {
            if (renderer.InvokeRequired)
            {
                renderer.Invoke(new VoidDelegate(HandleMouseSyncHotkey));
                return;
            }
            // CaptureRightAway is set if we're put into single
            // cursor mode by RFB DesktopPointerPosition(,) message
            if( CaptureRightAway )
            {
                renderer.SetSingleCursorMode(false);
                rcCoreImpl.HandleTextNotification(T._("Single mouse mode left."));
            }
            else
            {
                // exit relative mouse mode
                HandleMouse = false;
                renderer.ShowCursor();
                ReleaseMouse();
                rcCoreImpl.HandleTextNotification(T._("Single mouse mode left, click to control mouse again"));
            }
        }
        override protected int GetPointerMask()
        {
            return oldPointerMask;
        }
        /// <summary>
        /// Entering the control while the mode applies resets the button mask; with
        /// CaptureRightAway it also re-clips and hides the cursor.
        /// </summary>
        override public void MouseEnter(object sender, EventArgs e)
        {
            if (HandleMouse || CaptureRightAway)
            {
                if( !HandleMouse )
                {
                    HandleMouse = true;
                }
                ClearPointerMask();
                if( CaptureRightAway )
                {
                    CaptureMouse();
                    renderer.HideCursor();
                }
            }
        }
        /// <summary>
        /// Leaving the control while captured puts the cursor back at the center.
        /// </summary>
        override public void MouseLeave(object sender, EventArgs e)
        {
            if (HandleMouse)
            {
                MoveRobot();
            }
        }
        /// <summary>
        /// Outside the mode, a click only enters it: capture, clip, hide, notify once and center
        /// the cursor. The click itself is not sent to the target.
        /// </summary>
        override public void MouseDown(object sender, MouseEventArgs e)
        {
            if (HandleMouse || CaptureRightAway)
            {
                if( !HandleMouse )
                {
                    HandleMouse = true;
                }
                HandlePressRelease(e, true);
            }
            else
            {
                HandleMouse = true;
                CaptureMouse();
                renderer.HideCursor();

                if (!toldUser)
                {
                    TellUser();
                }

                MoveRobot();
            }
        }
        override public void MouseUp(object sender, MouseEventArgs e)
        {
            if (HandleMouse || CaptureRightAway)
            {
                if( !HandleMouse )
                {
                    HandleMouse = true;
                }
                HandlePressRelease(e, false);
            }
        }
        override public void MouseMove(object sender, MouseEventArgs e)
        {
            if( CaptureRightAway)
            {
                renderer.HideCursor();
            }
            if (HandleMouse || CaptureRightAway)
            {
                if( !HandleMouse )
                {
                    HandleMouse = true;
                }
                HandleMouseMove(e);
            }
        }
        /// <summary>
        /// The notice is shown only when a click entered the mode. toldUser is set either way, so
        /// the notice appears once until RelativeMouseModeLeft.
        /// </summary>
        private void TellUser()
        {
            if (!CaptureRightAway)
            {
                rcCoreImpl.HandleTextNotification(
                    string.Format(T._("Single mouse mode entered, press {0} to leave"), synckey));
            }
            toldUser = true;
        }
        /// <summary>
        /// Pending movement is flushed first, so the press or release reaches the target after the
        /// moves that came before it; it is then sent as a zero-offset event carrying the new mask.
        /// </summary>
        private void HandlePressRelease(MouseEventArgs e, bool down)
        {
            WriteMouseRelative();
            oldPointerMask = GetPointerMask(e, down);
            MouseEventReceiver receiver = renderer.GetMouseEventReceiver();
            if (receiver != null)
            {
                receiver.RelativeMouseEventReceived(0, 0, (uint)oldPointerMask);
            }
        }
        private void ReleaseAll()
        {
            oldPointerMask = 0;
            MouseEventReceiver receiver = renderer.GetMouseEventReceiver();
            if (receiver != null)
            {
                receiver.RelativeMouseEventReceived(0, 0, (uint)oldPointerMask);
            }
        }
        private void HandleMouseMove(MouseEventArgs e)
        {
            // ignore moves triggered by MoveRobot()
            if (ignoreRobotMove)
            {

                // check if the event is nearby center point, and reenabvle it
                Rectangle visibleRect = renderer.VisibleRectangle;
                // For an 800x600 visible rectangle this gives (398,298,4,4), which accepts x
                // 398..401 and y 298..301, because Rectangle.Contains excludes the right and
                // bottom edges.
                Rectangle ignoreRect = new Rectangle(
                    visibleRect.Width / 2,
                    visibleRect.Height / 2,
                    0, 0);
                ignoreRect.Inflate(2, 2);

                // -> marker not needed anymore
                if (ignoreRect.Contains(e.X, e.Y))
                {
                    ignoreRobotMove = false;
                }
                else if (!ignoreRobotMoveTimer.Enabled)
                {
                    // otherwise remove marker after timeout
                    // do not reset the timer if it is already running
                    ignoreRobotMoveTimer.Start();
                }
            }
            else
            {
                // queue mouse delta
                lock (mousemtx) {
                    dx += e.X - oldPos.X;
                    dy += e.Y - oldPos.Y;
                }

                // check if mouse is near the edge, if so, move it to the center to enable further movement
                Rectangle borderRect = renderer.VisibleRectangleInTargetCoordinates;
                // With a border rectangle of (0,0,800,600), x <= 1 or x >= 798, and likewise y <=
                // 1 or y >= 598, triggers recentering.
                if (e.X <= borderRect.X + 1 || e.Y <= borderRect.Y + 1 ||
                    e.X >= borderRect.X + borderRect.Width - 2 || e.Y >= borderRect.Y + borderRect.Height - 2)
                {
                    MoveRobot();
                }
            }
            // Recorded even while ignoring, so the next real move is measured from where the
            // cursor actually is.
            oldPos.X = e.X;
            oldPos.Y = e.Y;
        }

        /// <summary>
        /// Acts only when the renderer is focused or CaptureRightAway is set. The flag is raised
        /// before the jump so the move event it causes is discarded. oldPos takes the center in
        /// client terms, while Cursor.Position takes it offset by the rectangle's X and Y.
        /// </summary>
        private void MoveRobot()
        {
            if( !renderer.Focused && !CaptureRightAway)
            {
                return;
            }

            ignoreRobotMove = true;
            Rectangle visibleRect = renderer.VisibleRectangle;
            int targetMouseX = visibleRect.Width / 2;
            int targetMouseY = visibleRect.Height / 2;
            Point mpos = new Point(visibleRect.X + targetMouseX, visibleRect.Y + targetMouseY);
            lock (mousemtx) {
                oldPos.X = targetMouseX;
                oldPos.Y = targetMouseY;
            }
            Cursor.Position = mpos;
        }
        /// <summary>
        /// Fallback that clears the flag when no event near the center has arrived within 50 ms.
        /// </summary>
        private void IgnoreRobotMoveTimerElapsed(object sender, EventArgs e)
        {
            ignoreRobotMoveTimer.Stop();
            ignoreRobotMove = false;
        }
    }
}
