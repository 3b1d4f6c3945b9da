/*
 * Floats a menu bar at the top of a fullscreen form that slides down when the cursor touches the
 * screen's top edge and slides back up after the cursor moves away. The public StartSliding hooks
 * MouseMove on the given controls, wraps the menu strip in a bordered panel with a pin button, a
 * hot key hint label and a logo, and parks that panel centered just above the form's top edge.
 * Four System.Timers.Timer instances then drive a small state machine: a step-wise slide in, a
 * hold after arriving, a wait after the mouse moves away, and a step-wise slide out. Their Elapsed
 * handlers run off the UI thread, so each one re-enters itself on the form's thread through Invoke
 * before touching controls. StopSliding cancels every timer, unhooks the handlers and removes the
 * panel, while Dispose unsubscribes from preferences and frees the timers.
 */
using System;
using System.Drawing;
using System.Timers;
using System.Windows.Forms;
using Com.Jalsarix.KxGui.Preferences;

namespace Com.Jalsarix.KxGui
{
    /// <summary>
    /// This class can be used to create floating menu bars for fullscreen mode similar
    /// to the floating menu bar used in VMClient or other tools.
    /// </summary>
    internal class FullScreenMenubarHandler : IDisposable
    {
        /// <summary>
        /// Shows the hot key hint for leaving single mouse mode; its text is rebuilt whenever the
        /// preferences manager raises SingleMouseOptionEvent.
        /// </summary>
        private readonly Label _singleMouseCursorLabel = new Label();
        /// <summary>
        /// Pin toggle; while it is pinned, mouse movement never starts the slide-out wait, so the
        /// bar stays down.
        /// </summary>
        private readonly MouseActivatedPictureBox _pinMenuToolbar = new MouseActivatedPictureBox();

        /// <summary>
        /// The cursor must be within this many pixels below the screen's top edge to start a slide
        /// in: with the screen top at 0, Y values 0 through 3 trigger it.
        /// </summary>
        private const int FSREMINDER_THRESHOLD = 3;
        /// <summary>
        /// Pixels moved per slide tick; at 100 ms per tick, a 30 pixel high panel needs four ticks,
        /// about 0.4 s, to come fully in or go fully out.
        /// </summary>
        private const int SLIDE_STEP = 8;
        private readonly Form _form;
        private readonly MenuStrip _menuStrip;
        /// <summary>
        /// Controls whose MouseMove events drive MenuTrigger; they are hooked in the public
        /// StartSliding and unhooked in StopSliding.
        /// </summary>
        private readonly Control[] _mouseOverControls;
        private readonly ApplicationPreferencesManager _applicationPreferencesManager;
        private readonly FlowLayoutPanel _menuBarPanel;
        private bool _pinState;
        private readonly System.Timers.Timer _slideInTimer;
        private readonly System.Timers.Timer _slideOutTimer;
        private readonly System.Timers.Timer _slideInWaitTimer;
        private readonly System.Timers.Timer _slideOutWaitTimer;

        /// <summary>
        /// SLIDING_IN lasts through the slide and the 2 s hold after it. SLIDED then becomes
        /// SLIDEOUT_WAIT on a mouse move, and from there goes back to SLIDED or on to SLIDING_OUT
        /// and then NOT_VISIBLE. StopSliding sets CANCELLED, which makes every timer handler do
        /// nothing.
        /// </summary>
        private enum FloatingMenuBarStates
        {
            NOT_VISIBLE, SLIDING_IN, SLIDED, SLIDEOUT_WAIT, SLIDING_OUT, CANCELLED
        }

        private FloatingMenuBarStates _currentMenuState;

        /// <summary>
        /// Width used for centering is the smaller of the form's screen width and the form's own
        /// width. For example, a 600 pixel wide panel on a 1920 pixel screen with a full-width form
        /// gets X = (1920 - 600) / 2 = 660.
        /// </summary>
        private int ScreenWidth 
        {
            get
            {
                return Math.Min(Screen.FromControl(_form).Bounds.Width, _form.Width);
            }
        }


        public FullScreenMenubarHandler(Form form, MenuStrip menuStrip, Control[] mouseOverControls, ApplicationPreferencesManager applicationPreferencesManager)
        {
            // Members
            _form = form;
            _menuStrip = menuStrip;
            _mouseOverControls = mouseOverControls;
            _applicationPreferencesManager = applicationPreferencesManager;
            // Removed again in Dispose(true); as long as it stays subscribed, the preferences
            // manager holds a reference to this handler.
            _applicationPreferencesManager.SingleMouseOptionEvent += SingleMouseOptionEvent;
            // Built once here; the same panel is added to the form by each StartSliding call and
            // removed by each StopSliding call.
            _menuBarPanel = CreateMenuBarPanel();

            // Slide in timer
            _slideInTimer = new System.Timers.Timer();
            // Both slide timers tick every 100 ms, and each tick moves the panel SLIDE_STEP
            // pixels.
            _slideInTimer.Interval = 100;
            _slideInTimer.Elapsed += SlideInTimerElapsed;

            // Slide out timer
            _slideOutTimer = new System.Timers.Timer();
            _slideOutTimer.Interval = 100;
            _slideOutTimer.Elapsed += SlideOutTimerElapsed;

            // Slide in pause timer
            _slideInWaitTimer = new System.Timers.Timer();
            // Hold after the bar arrives: for these 2 s the state stays SLIDING_IN, so mouse
            // movement cannot yet start a slide out.
            _slideInWaitTimer.Interval = 2000;
            _slideInWaitTimer.Elapsed += SlideInWaitTimerElapsed;

            _slideOutWaitTimer = new System.Timers.Timer();
            // Grace period after the mouse moves away; when it ends, the bar leaves only if the
            // cursor is no longer over it.
            _slideOutWaitTimer.Interval = 1000;
            _slideOutWaitTimer.Elapsed += SlideOutWaitTimerElapsed;
        }

        private void SingleMouseOptionEvent(ApplicationPreferencesManager manager)
        {
            _singleMouseCursorLabel.Text = GetSingleMouseHotKeyMessage();
        }

        private string GetSingleMouseHotKeyMessage()
        {
            var hotKeyString = _applicationPreferencesManager.AppPreferences.SingleMouseExitHotKey;
            // Only the last character of the configured hot key is used to build the resource key,
            // so a value ending in X looks up HotKey_CTRL_ALT_X; the localized result is then
            // formatted into the hint message.
            var key = hotKeyString[hotKeyString.Length - 1];
            var hotKey = KxGuiResources.ResourceManager.GetString("HotKey_CTRL_ALT_" + key, KxGuiResources.Culture);
            return string.Format(KxGuiResources.FullScreenMenu_DisableSingleMouse, hotKey);
        }



        private void SlideInTimerElapsed(Object sender, EventArgs e)
        {
            // Timer events can still arrive after the form is closed, so this returns early rather
            // than invoking on a disposed form.
            if (_form.IsDisposed)
                return;
            if (_form.InvokeRequired)
            {
                // System.Timers.Timer raises Elapsed on a thread pool thread, so the call is
                // replayed synchronously on the form's UI thread before any control is touched;
                // the other timer handlers do the same.
                _form.Invoke((MethodInvoker)(() => SlideInTimerElapsed(sender, e)));
                return;
            }

            // A tick queued before StopSliding may still run, and the CANCELLED check keeps it
            // from moving the panel.
            if (_currentMenuState != FloatingMenuBarStates.CANCELLED)
            {
                int y = _menuBarPanel.Location.Y + SLIDE_STEP;
                // Stop sliding in when fully visible
                if (y >= 0)
                {
                    // Clamping to 0 stops the last step from overshooting: starting from -30, the
                    // steps go -22, -14, -6, then 2, which becomes 0. Only at this point is the
                    // menu enabled and the hold timer started.
                    y = 0;
                    _slideInTimer.Stop();
                    _slideInWaitTimer.Start();
                    _menuStrip.Enabled = true;
                }
                _menuBarPanel.Location = new Point(_menuBarPanel.Location.X, y);
            }
        }

        private void SlideInWaitTimerElapsed(Object sender, EventArgs e)
        {
            if (_form.IsDisposed)
                return;
            if (_form.InvokeRequired)
            {
                _form.Invoke((MethodInvoker)(() => SlideInWaitTimerElapsed(sender, e)));
                return;
            }

            if (_currentMenuState != FloatingMenuBarStates.CANCELLED)
            {
                _slideInWaitTimer.Stop();
                // The hold has elapsed, so from now on a MouseMove over a watched control can
                // start the slide-out wait.
                _currentMenuState = FloatingMenuBarStates.SLIDED;
            }
        }

        private void SlideOutWaitTimerElapsed(Object sender, EventArgs e)
        {
            if (_form.IsDisposed)
                return;
            if (_form.InvokeRequired)
            {
                _form.Invoke((MethodInvoker)(() => SlideOutWaitTimerElapsed(sender, e)));
                return;
            }

            if (_currentMenuState != FloatingMenuBarStates.CANCELLED)
            {
                // Stopped on its first tick, so the check below runs once per wait.
                _slideOutWaitTimer.Stop();

                // If the mouse is still over the menu after slideout wait elapsed
                // we keep the menu visible, otherwise we trigger a slideout
                if (!IsMouseWithinMenuStrip())
                    TriggerSlideOut();
                else
                    _currentMenuState = FloatingMenuBarStates.SLIDED;
            }
        }

        private void SlideOutTimerElapsed(Object sender, EventArgs e)
        {
            if (_form.IsDisposed)
                return;
            if (_form.InvokeRequired)
            {
                _form.Invoke((MethodInvoker)(() => SlideOutTimerElapsed(sender, e)));
                return;
            }

            if (_currentMenuState != FloatingMenuBarStates.CANCELLED)
            {
                int y = _menuBarPanel.Location.Y - SLIDE_STEP;
                // Stop sliding out when fully invisible
                if (y + _menuBarPanel.Height <= 0)
                {
                    // Clamping to exactly minus the height leaves the panel flush above the top
                    // edge. With a height of 30, Y goes 0, -8, -16, -24, then -32, which becomes
                    // -30.
                    y = -(_menuBarPanel.Height);
                    _slideOutTimer.Stop();
                    _currentMenuState = FloatingMenuBarStates.NOT_VISIBLE;
                }
                _menuBarPanel.Location = new Point(_menuBarPanel.Location.X, y);
            }
        }

        private void TriggerSlideOut()
        {
            // Called from the slide-out wait or an unpin click. Open drop-downs are closed and the
            // strip is disabled so no menu can be used while the bar moves; SlideInTimerElapsed
            // re-enables it on arrival.
            _currentMenuState = FloatingMenuBarStates.SLIDING_OUT;
            _slideOutTimer.Start();

            // Close sub menus
            foreach (ToolStripMenuItem item in _menuStrip.Items)
            {
                item.DropDown.Close(ToolStripDropDownCloseReason.CloseCalled);
            }
            _menuStrip.Enabled = false;
        }

        private void MenuTrigger(Object sender, MouseEventArgs e)
        {
            // The sender is one of _mouseOverControls, and e.Location is in that control's client
            // coordinates.
            Control control = ((Control)sender);

            // Get top coordinate of screen for this control
            int screenTop = Screen.FromControl(control).Bounds.Top;

            // Get current coordinates relative to the screen (not just the current control)
            // This way slide in can be triggered even if control has no focus but is under mouse
            // (differs from default Windows behavior)
            Point mouseScreenCoord = control.PointToScreen(e.Location);

            // Slide in if the menu is hidden and the mouse is at the top of the screen
            if (_currentMenuState == FloatingMenuBarStates.NOT_VISIBLE && mouseScreenCoord.Y <= screenTop + FSREMINDER_THRESHOLD)
            {
                // Make sure, the menu is above the screen to slide in
                Point frompoint = _menuBarPanel.Location;
                _menuBarPanel.Location = new Point(frompoint.X, -_menuBarPanel.Height);
                StartSliding();
            }
            else if (_currentMenuState == FloatingMenuBarStates.SLIDED && !_pinState)
            {
                // The mouse has moved away from the menu, we have "slideout time"
                _currentMenuState = FloatingMenuBarStates.SLIDEOUT_WAIT;
                // This branch is reached only from SLIDED, so moves during the slide in, the hold
                // or a running wait are ignored; the wait handler decides later whether the cursor
                // is still over the bar.
                _slideOutWaitTimer.Start();
            }
        }

        private bool IsMouseWithinMenuStrip()
        {
            // In case the menu pins are open we are even more over the menu
            foreach (ToolStripMenuItem value in _menuStrip.Items)
            {
                // An open drop-down counts as being over the menu, so browsing a submenu that
                // hangs below the panel keeps the bar down.
                if (value.DropDown.Visible)
                    return true;
            }

            // Either we have to see the control under the mouse or we use the coordinates
            Point mousePosition = Control.MousePosition;
            // Otherwise, the position from Control.MousePosition is tested against the panel's
            // Bounds.
            return _menuBarPanel.Bounds.Contains(mousePosition);
        }

        private FlowLayoutPanel CreateMenuBarPanel()
        {
            // This panel that will contain the menu with a surrounding border
            FlowLayoutPanel topDockingPanel = new FlowLayoutPanel
            {
                Margin = Padding.Empty,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BorderStyle = BorderStyle.FixedSingle,
                Padding = Padding.Empty,
            };

            // Create the pin graphic (screen resolution is already known at this point)
            _pinMenuToolbar.Image = KxGuiResources.img_unpin;
            // Fixed 18 x 18 box with the image centered; MouseActivatedPictureBox draws its hover
            // border along the edge of this box.
            _pinMenuToolbar.Size = new Size(18,18);
            _pinMenuToolbar.SizeMode = PictureBoxSizeMode.CenterImage;
            _pinMenuToolbar.Margin = Padding.Empty;
            _pinMenuToolbar.Click += PinMenuToolbarClick;
            _pinMenuToolbar.Anchor = AnchorStyles.None;
            topDockingPanel.Controls.Add(_pinMenuToolbar);

            // Create HotKey Hint text to exit single mouse mode
            _singleMouseCursorLabel.Text = GetSingleMouseHotKeyMessage();
            _singleMouseCursorLabel.AutoSize = true;
            _singleMouseCursorLabel.Anchor = AnchorStyles.None;
            _singleMouseCursorLabel.TextAlign = ContentAlignment.MiddleCenter;
            topDockingPanel.Controls.Add(_singleMouseCursorLabel);

            // Create Jalsarix logo
            var jalsarixPictureBox = new PictureBox {Image = KxGuiResources.img_Common_Jalsarix_Title, SizeMode = PictureBoxSizeMode.AutoSize, Margin = Padding.Empty, Anchor = AnchorStyles.None, AutoSize = true};
            topDockingPanel.Controls.Add(jalsarixPictureBox);

            // Controls flow left to right as pin, hint label, then logo; the public StartSliding
            // appends the menu strip last.
            return topDockingPanel;
        }

        private  void PinMenuToolbarClick(Object sender, EventArgs e)
        {
            // Unpinning slides the bar away at once instead of waiting for mouse movement; pinning
            // only swaps the image and stops new waits from starting.
            _pinState = !_pinState;
            SetPinImage();
            if (!_pinState)
                TriggerSlideOut();
        }

        private void SetPinImage()
        {
            if (_pinState)
                _pinMenuToolbar.Image = KxGuiResources.img_pin;
            else
                _pinMenuToolbar.Image = KxGuiResources.img_unpin;
        }

        /// <summary>
        /// Pair each call with StopSliding, because every call adds MenuTrigger to each watched
        /// control's MouseMove again.
        /// </summary>
        public void StartSliding(bool slideImmdeiately, bool pinState)
        {            
            // Add handler on list that will determine triggering
            foreach (var ctrl in _mouseOverControls)
            {
                ctrl.MouseMove += MenuTrigger;
            }

            _pinState = pinState;
            SetPinImage();

            // Add menu to panel
            _menuBarPanel.Controls.Add(_menuStrip);

            // Setup panel and show it top-centered
            _form.Controls.Add(_menuBarPanel);
            // Index 0 puts the panel at the front of the z-order, so it draws over the form's
            // other controls.
            _form.Controls.SetChildIndex(_menuBarPanel,0);
            var size = _menuBarPanel.GetPreferredSize(Size.Empty);
            // The panel starts fully above the top edge (Y = -height) in NOT_VISIBLE. With
            // slideImmdeiately set, the slide in begins at once; otherwise it waits for the cursor
            // to touch the top edge.
            _menuBarPanel.SetBounds((ScreenWidth - size.Width) / 2, -size.Height, size.Width, size.Height);
            _currentMenuState = FloatingMenuBarStates.NOT_VISIBLE;

            // Start sliding right away
            if (slideImmdeiately)
                StartSliding();
        }

        public void UpdateSize()
        {
            var size = _menuBarPanel.GetPreferredSize(Size.Empty);
            // Re-centers after a size change but keeps the current Y, so a sliding or shown bar
            // stays where it is vertically.
            _menuBarPanel.SetBounds((ScreenWidth - size.Width) / 2, _menuBarPanel.Location.Y, size.Width, size.Height);
        }

        public void SetHotKeyTextVisible(bool visible)
        {
            _singleMouseCursorLabel.Visible = visible;
            // Hiding the label shrinks the preferred size, so the panel is resized and re-centered
            // the same way as in UpdateSize.
            var size = _menuBarPanel.GetPreferredSize(Size.Empty);
            _menuBarPanel.SetBounds((ScreenWidth - size.Width) / 2, _menuBarPanel.Location.Y, size.Width, size.Height);
        }

        private void StartSliding()
        {
            _currentMenuState = FloatingMenuBarStates.SLIDING_IN;
            // The menu stays disabled during the slide and is re-enabled when SlideInTimerElapsed
            // reaches Y = 0.
            _menuStrip.Enabled = false;
            _slideInTimer.Start();
        }

        public void StopSliding()
        {
            // Set first, so any timer tick already queued on the UI thread finds CANCELLED and
            // leaves the panel alone.
            _currentMenuState = FloatingMenuBarStates.CANCELLED;
            _slideInTimer.Stop();
            _slideInWaitTimer.Stop();
            _slideOutTimer.Stop();
            _slideOutWaitTimer.Stop();
            // Remove handlers
            foreach (var ctrl in _mouseOverControls)
            {
                ctrl.MouseMove -= MenuTrigger;
            }
            _form.Controls.Remove(_menuBarPanel);
            // Re-enabled because a slide may have left it disabled; the strip itself remains a
            // child of the removed panel.
            _menuStrip.Enabled = true;
        }

        protected virtual void Dispose(bool disposing)
        {
            // Unsubscribing touches another managed object, so it runs only on an explicit
            // Dispose; the timers are disposed on both paths, including from the finalizer.
            if (disposing)
            {
                _applicationPreferencesManager.SingleMouseOptionEvent -= SingleMouseOptionEvent;
            }

            _slideInTimer.Dispose();
            _slideOutTimer.Dispose();
            _slideInWaitTimer.Dispose();
            _slideOutWaitTimer.Dispose();
        }

        public void Dispose()
        {
            Dispose(true);            
        }

        ~FullScreenMenubarHandler()
        {
            Dispose(false);
        }
    }

    /// <summary>
    /// We need to take control of painting to get the highlight border on mouseover.
    /// </summary>
    internal class MouseActivatedPictureBox : PictureBox
    {        
        /// <summary>
        /// Enter and leave only invalidate the control; OnPaint then decides from the live cursor
        /// position whether to draw the border.
        /// </summary>
        public MouseActivatedPictureBox()
        {
            MouseEnter += MouseActivatedPictureBoxMouseEnter;
            MouseLeave += MouseActivatedPictureBoxMouseLeave;
        }

        private void MouseActivatedPictureBoxMouseLeave(object sender, EventArgs e)
        {
            Invalidate();
        }

        private void MouseActivatedPictureBoxMouseEnter(Object sender, EventArgs e)
        {
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            // Bounds is in parent coordinates, so the screen cursor position is first converted
            // into the parent's client space.
            if (Bounds.Contains(Parent.PointToClient(Control.MousePosition)))
            {
                // Width-1 and Height-1 keep the 1 pixel black rectangle inside the control; an 18
                // x 18 box gets a border from 0,0 to 17,17.
                pe.Graphics.DrawRectangle(Pens.Black, 0, 0, Width-1, Height-1);
            }
            base.OnPaint(pe);
        }
    }
}
