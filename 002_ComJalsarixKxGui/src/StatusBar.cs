/*
 * Builds a status strip docked at the bottom of its parent, laid out as a six-column
 * TableLayoutPanel. Column 0 holds a stretching message label, column 1 a speaker/mic audio panel,
 * column 2 a connected-users icon, and columns 3 to 5 the Num, Caps and Scroll Lock indicators.
 * The constructor subscribes to the RcCore events, and the AudioCore property moves the
 * device-state subscriptions from one audio instance to another. Each handler checks IsDisposed
 * and then updates only its own widget; none of them marshals to the UI thread. While a device is
 * PLAYING, a 500 ms timer alternates its icon between two images, and Dispose detaches every
 * handler and disposes both timers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LedLights = Com.Jalsarix.RcCore.RcCoreConstants.KeyboardLed;
using AudioCoreConstants = Com.Jalsarix.AudioCore.AudioCoreConstants;

namespace Com.Jalsarix.KxGui
{
    /// <summary>
    /// Status bar to show the status message, the state of the speaker and mic, the connected users
    /// and the state of Num Lock, Caps Lock and Scroll Lock.
    /// For all locks, if the lock is on the corresponding LED turns green and its label is enabled.
    /// The speaker and mic widgets have a tooltip that shows their status.
    /// </summary>
    class StatusBar : TableLayoutPanel
    {
        /// <summary>
        /// Kept so that Dispose can unsubscribe from the same core instance the constructor
        /// subscribed to, and so the OSD handler can query the current resolution.
        /// </summary>
        private readonly RcCore.RcCore _core;

        /// <summary>
        /// Backing field for AudioCore; it stays null until the property is assigned, and while it
        /// is null no device-state events reach this bar.
        /// </summary>
        private Com.Jalsarix.AudioCore.AudioCore audioCore;
        /// <summary>
        /// AudioCore instance.
        /// </summary>
        public Com.Jalsarix.AudioCore.AudioCore AudioCore
        {
            get
            {
                return audioCore;
            }

            set
            {
                // Detaching from the previous instance first stops it from calling into this bar
                // after replacement. Removing with a freshly created delegate works because
                // delegates compare equal when target and method match.
                if (audioCore != null)
                {
                    audioCore.PlaybackDeviceStateChanged -= new Com.Jalsarix.AudioCore.AudioEventHandler.DeviceStateChangedHandler(AudioPlaybackDeviceStateChanged);
                    audioCore.CaptureDeviceStateChanged -= new Com.Jalsarix.AudioCore.AudioEventHandler.DeviceStateChangedHandler(AudioCaptureDeviceStateChanged);
                }

                // Assigning null only detaches. Assigning the same instance again removes and then
                // re-adds the handlers, so it still ends up with exactly one subscription each.
                audioCore = value;

                if (audioCore != null)
                {
                    audioCore.PlaybackDeviceStateChanged += new Com.Jalsarix.AudioCore.AudioEventHandler.DeviceStateChangedHandler(AudioPlaybackDeviceStateChanged);
                    audioCore.CaptureDeviceStateChanged += new Com.Jalsarix.AudioCore.AudioEventHandler.DeviceStateChangedHandler(AudioCaptureDeviceStateChanged);
                }
            }
        }

        /// <summary>
        /// Compared for exact string equality against the OSD text the core delivers; any other
        /// text is treated as a normal video message.
        /// </summary>
        private static readonly String NO_VIDEO_FROM_TARGET_SERVER = "No video from target server";

        private Label numLockStatusText;
        private Label capsLockStatusText;
        private Label scrollLockStatusText;
        private PictureBox numLockStatusLed;
        private PictureBox capsLockStatusLed;
        private PictureBox scrollLockStatusLed;

        private TableLayoutPanel audioStatusPanel;
        private PictureBox playbackStatus;
        private PictureBox captureStatus;

        private PictureBox connectedUsers;

        private Label statusMessage;

        /// <summary>
        /// These are System.Windows.Forms timers, so Tick runs on the UI thread and the toggle
        /// methods may touch the picture boxes directly.
        /// </summary>
        private Timer playbackTimer;
        private Timer captureTimer;

        private ToolTip tooltip;

        /// <summary>
        /// Phase counters for the icon animation; they only ever hold 0 or 1 and are not reset when
        /// a timer stops.
        /// </summary>
        private int playbackCount = 0;
        private int captureCount = 0;

        public StatusBar(RcCore.RcCore core)
        {
            _core = core;

            tooltip = new ToolTip();

            // Both timers must exist before SetPlaybackStatus and SetCaptureStatus run further
            // down, because those methods call Stop or Start on them.
            playbackTimer = new Timer() { Interval = 500 };
            playbackTimer.Tick += (s, e) => {
                TogglePlaybackIcon();
            };

            captureTimer = new Timer() { Interval = 500 };
            captureTimer.Tick += (s, e) => {
                ToggleCaptureIcon();
            };

            // Layout is suspended while all child controls and column styles are added, then
            // resumed once at the end of the constructor.
            this.SuspendLayout();
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Six columns: message, audio panel, users, Num Lock, Caps Lock, Scroll Lock.
            this.ColumnCount = 6;
            RowCount = 1;
            CellBorderStyle = TableLayoutPanelCellBorderStyle.OutsetDouble;
            this.DoubleBuffered = true;
            // Every core subscription made here is removed again in Dispose.
            core.ResolutionChanged += CoreResolutionChanged;
            core.TextNotification += CoreTextNotification;
            core.OsdMessageReceived += CoreOsdMessageReceived;

            statusMessage = new Label();
            // Placeholder text shown until the first resolution, text or OSD event overwrites it.
            statusMessage.Text = KxGuiResources.Status_Resoultion;
            statusMessage.TextAlign = ContentAlignment.MiddleLeft;
            // Column styles apply in the order they are added, so this 100 percent style belongs
            // to column 0. The message column therefore absorbs all leftover width.
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            statusMessage.Dock = DockStyle.Fill;
            // Long messages are cut with an ellipsis instead of widening the column.
            statusMessage.AutoEllipsis = true;
            statusMessage.Margin = new Padding(0, 0, 1, 0);

            core.AudioSupportedChanged += CoreAudioSupportedChanged;

            audioStatusPanel = new TableLayoutPanel();
            audioStatusPanel.AutoSize = true;
            audioStatusPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            audioStatusPanel.ColumnCount = 2;
            audioStatusPanel.RowCount = 1;
            audioStatusPanel.CellBorderStyle = TableLayoutPanelCellBorderStyle.None;
            // Hidden until CoreAudioSupportedChanged reports true; hiding the panel hides both
            // icons at once.
            audioStatusPanel.Visible = false;
            audioStatusPanel.SuspendLayout();
            playbackStatus = new PictureBox();
            // Sets the initial disabled image and tooltip; calling Stop on the timer, which has
            // not started yet, does nothing.
            SetPlaybackStatus(AudioCoreConstants.DeviceState.DISABLED);
            playbackStatus.SizeMode = PictureBoxSizeMode.CenterImage;
            playbackStatus.Margin = new Padding(1, 0, 1, 0);
            playbackStatus.AutoSize = true;
            playbackStatus.Dock = DockStyle.Fill;

            captureStatus = new PictureBox();
            SetCaptureStatus(AudioCoreConstants.DeviceState.DISABLED);
            captureStatus.SizeMode = PictureBoxSizeMode.CenterImage;
            captureStatus.Margin = new Padding(1, 0, 1, 0);
            captureStatus.AutoSize = true;
            captureStatus.Dock = DockStyle.Fill;

            audioStatusPanel.Controls.Add(playbackStatus, 0, 0);
            audioStatusPanel.Controls.Add(captureStatus, 1, 0);

            audioStatusPanel.ResumeLayout();

            core.ConnectedUsersChanged += CoreConnectedUsersChanged;

            // Starts with the single-user image until the core reports a user count.
            connectedUsers = new PictureBox();
            connectedUsers.Image = KxGuiResources.img_Common_SingleUser;
            connectedUsers.SizeMode = PictureBoxSizeMode.CenterImage;
            connectedUsers.Margin = new Padding(0, 1, 1, 0);
            connectedUsers.AutoSize = true;
            connectedUsers.Dock = DockStyle.Fill;

            core.KeyboardLedStateChanged += CoreKeyboardLedStateChanged;

            // Each lock indicator is a nested two-cell panel. Controls.Add without a position
            // fills the next free cell, so the LED sits to the left of its label.
            TableLayoutPanel numLock = new TableLayoutPanel();
            numLock.AutoSize = true;
            numLock.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            numLock.ColumnCount = 2;
            numLock.RowCount = 1;
            numLock.CellBorderStyle = TableLayoutPanelCellBorderStyle.None;
            numLock.SuspendLayout();
            numLockStatusLed = new PictureBox();
            numLockStatusLed.Image = KxGuiResources.img_Common_led_white;
            numLockStatusLed.SizeMode = PictureBoxSizeMode.CenterImage;
            numLockStatusLed.Margin = new Padding(0, 1, 1, 0);
            numLockStatusLed.AutoSize = true;
            numLockStatusLed.Dock = DockStyle.Fill;
            numLockStatusText = new Label();
            numLockStatusText.Text = KxGuiResources.Status_NUM;
            numLockStatusText.TextAlign = ContentAlignment.MiddleCenter;
            numLockStatusText.AutoSize = true;
            numLockStatusText.Margin = new Padding(0, 1, 1, 0);
            numLockStatusText.Dock = DockStyle.Fill;
            // The label stays greyed out until a LED event lists this lock as on.
            numLockStatusText.Enabled = false;
            numLock.Controls.Add(numLockStatusLed);
            numLock.Controls.Add(numLockStatusText);
            numLock.ResumeLayout();

            TableLayoutPanel capsLock = new TableLayoutPanel();
            capsLock.AutoSize = true;
            capsLock.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            capsLock.ColumnCount = 2;
            capsLock.RowCount = 1;
            capsLock.CellBorderStyle = TableLayoutPanelCellBorderStyle.None;
            capsLock.SuspendLayout();
            capsLockStatusLed = new PictureBox();
            capsLockStatusLed.Image = KxGuiResources.img_Common_led_white;
            capsLockStatusLed.SizeMode = PictureBoxSizeMode.CenterImage;
            capsLockStatusLed.Margin = new Padding(0, 1, 1, 0);
            capsLockStatusLed.AutoSize = true;
            capsLockStatusLed.Dock = DockStyle.Fill;
            capsLockStatusText = new Label();
            capsLockStatusText.Text = KxGuiResources.Status_CAPS;
            capsLockStatusText.TextAlign = ContentAlignment.MiddleCenter;
            capsLockStatusText.AutoSize = true;
            capsLockStatusText.Margin = new Padding(0, 1, 1, 0);
            capsLockStatusText.Dock = DockStyle.Fill;
            capsLockStatusText.Enabled = false;
            capsLock.Controls.Add(capsLockStatusLed);
            capsLock.Controls.Add(capsLockStatusText);
            capsLock.ResumeLayout();

            TableLayoutPanel scrLock = new TableLayoutPanel();
            scrLock.AutoSize = true;
            scrLock.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            scrLock.ColumnCount = 2;
            scrLock.RowCount = 1;
            scrLock.CellBorderStyle = TableLayoutPanelCellBorderStyle.None;
            scrLock.SuspendLayout();
            scrollLockStatusLed = new PictureBox();
            scrollLockStatusLed.Image = KxGuiResources.img_Common_led_white;
            scrollLockStatusLed.SizeMode = PictureBoxSizeMode.CenterImage;
            scrollLockStatusLed.Margin = new Padding(0, 1, 1, 0);
            scrollLockStatusLed.AutoSize = true;
            scrollLockStatusLed.Dock = DockStyle.Fill;
            scrollLockStatusText = new Label();
            scrollLockStatusText.Text = KxGuiResources.Status_Scroll;
            scrollLockStatusText.TextAlign = ContentAlignment.MiddleCenter;
            scrollLockStatusText.AutoSize = true;
            // Scroll Lock is the last column, so its label gets no right margin.
            scrollLockStatusText.Margin = new Padding(0, 1, 0, 0);
            scrollLockStatusText.Dock = DockStyle.Fill;
            scrollLockStatusText.Enabled = false;
            scrLock.Controls.Add(scrollLockStatusLed);
            scrLock.Controls.Add(scrollLockStatusText);
            scrLock.ResumeLayout();

            Controls.Add(statusMessage, 0, 0);
            Controls.Add(audioStatusPanel, 1, 0);
            Controls.Add(connectedUsers, 2, 0);
            Controls.Add(numLock, 3, 0);
            Controls.Add(capsLock, 4, 0);
            Controls.Add(scrLock, 5, 0);

            // The single width returned by UIUtils.getMaxWidth for the five fixed widgets is used
            // for all five absolute columns below, which makes those columns the same width.
            int maxWidthVal = UIUtils.getMaxWidth(audioStatusPanel, connectedUsers, numLock, capsLock, scrLock);
            // Styles for columns 1 to 5. Because they are fixed in size, only the message column
            // changes width when the bar is resized.
            ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, maxWidthVal));

            ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, maxWidthVal));
            ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, maxWidthVal));
            ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, maxWidthVal));
            ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, maxWidthVal));

            this.Dock = DockStyle.Bottom;
            this.Margin = new Padding(0, 0, 0, 0);

            this.ResumeLayout();
        }

        /// <summary>
        /// Sets the text of the status label.
        /// </summary>
        /// <param name="text"></param>
        internal void SetStatusMessage(String text)
        {
            // The text set here stays only until the next resolution, text or OSD event replaces
            // it.
            statusMessage.Text = text;
        }

        /// <summary>
        /// Detaches from the long-lived core and audio objects so that they no longer call into a
        /// disposed bar, then frees the two timers.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Managed cleanup runs only when disposing is true; base.Dispose still runs in both
            // cases.
            if (disposing)
            {
                _core.ResolutionChanged -= CoreResolutionChanged;
                _core.TextNotification -= CoreTextNotification;
                _core.OsdMessageReceived -= CoreOsdMessageReceived;

                _core.ConnectedUsersChanged -= CoreConnectedUsersChanged;

                _core.KeyboardLedStateChanged -= CoreKeyboardLedStateChanged;

                _core.AudioSupportedChanged -= CoreAudioSupportedChanged;

                // Mirrors the detach step in the AudioCore setter for the instance currently held.
                if (audioCore != null)
                {
                    audioCore.PlaybackDeviceStateChanged -= new Com.Jalsarix.AudioCore.AudioEventHandler.DeviceStateChangedHandler(AudioPlaybackDeviceStateChanged);
                    audioCore.CaptureDeviceStateChanged -= new Com.Jalsarix.AudioCore.AudioEventHandler.DeviceStateChangedHandler(AudioCaptureDeviceStateChanged);
                }

                if (playbackTimer != null)
                {
                    playbackTimer.Dispose();
                }

                if (captureTimer != null)
                {
                    captureTimer.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Handle the Core's OsdMessageReceived delegate, that is directly sent by the Core
        /// to inform on a state change of the video.
        /// </summary>
        /// <param name="sender">The real sender is the core</param>
        /// <param name="osdMessage">OSD message</param>
        /// <param name="osdBlank">Whether the video is blanked</param>
        private void CoreOsdMessageReceived(object sender, string osdMessage, bool osdBlank)
        {
            // Every handler checks IsDisposed so that a call arriving after disposal does not
            // touch disposed child controls.
            if (!this.IsDisposed)
            {
                // The message shown depends on both arguments. The exact no-video text with blank
                // true shows the no-video message, any other text with blank false shows the
                // resolution, and the mixed cases (the no-video text with blank false, or other
                // text with blank true) leave the status unchanged.
                if (NO_VIDEO_FROM_TARGET_SERVER.Equals(osdMessage) && osdBlank)
                {
                    statusMessage.Text = KxGuiResources.OSDMessage_NoVideo;
                }

                if (!osdMessage.Equals(NO_VIDEO_FROM_TARGET_SERVER) && !osdBlank)
                {
                    // The OSD event carries no size, so the current resolution is read from the
                    // core.
                    Size resolution = _core.GetResolution();
                    statusMessage.Text = String.Format(KxGuiResources.StatusBar_Resolution, resolution.Width, resolution.Height);
                }
            }
        }

        /// <summary>
        /// Replaces whatever the label shows, including a resolution string, with the text from the
        /// core as given.
        /// </summary>
        void CoreTextNotification(object sender, string text)
        {
            if (!this.IsDisposed)
            {
                statusMessage.Text = text;
            }
        }

        /// <summary>
        /// Changes the label of the resoultion widget.
        /// Needs to be run in UI Thread.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="resolution"></param>
        void CoreResolutionChanged(object sender, Size resolution)
        {
            if (!this.IsDisposed)
            {
                // The resource is formatted with width then height; for example, a 1024 by 768
                // resolution fills both placeholders with those values.
                statusMessage.Text = String.Format(KxGuiResources.StatusBar_Resolution, resolution.Width, resolution.Height);
            }
        }

        /// <summary>
        /// Changes single user icon to multiple user icon if more than one user. Needs to be run in UI Thread.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="numUsers"></param>
        void CoreConnectedUsersChanged(object sender, int numUsers)
        {
            if (!this.IsDisposed)
            {
                // A count of 0 or 1, or any negative value, shows the single-user image; a count
                // of 2 or more shows the multiple-users image.
                connectedUsers.Image = (numUsers <= 1 ?
                        KxGuiResources.img_Common_SingleUser : KxGuiResources.img_Common_MultipleUsers);
            }
        }

        /// <summary>
        /// Changes the status of the lock keys to the corresponding state. Needs to be run in UI Thread.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="state"></param>
        void CoreKeyboardLedStateChanged(object sender, System.Collections.Generic.List<LedLights> state)
        {
            if (!this.IsDisposed)
            {
                // Each lock is decided independently by whether the list contains its LED. An
                // empty list turns all three off, and repeated entries have no extra effect.
                capsLockStatusText.Enabled =
                    state.Contains(LedLights.LED_CAPSLOCK);
                capsLockStatusLed.Image = (state.Contains(LedLights.LED_CAPSLOCK) ?
                        KxGuiResources.img_Common_led_green : KxGuiResources.img_Common_led_white);

                numLockStatusText.Enabled =
                    state.Contains(LedLights.LED_NUMLOCK);
                numLockStatusLed.Image = (state.Contains(LedLights.LED_NUMLOCK) ?
                        KxGuiResources.img_Common_led_green : KxGuiResources.img_Common_led_white);

                scrollLockStatusText.Enabled =
                    state.Contains(LedLights.LED_SCROLLLOCK);
                scrollLockStatusLed.Image = (state.Contains(LedLights.LED_SCROLLLOCK) ?
                        KxGuiResources.img_Common_led_green : KxGuiResources.img_Common_led_white);
            }
        }

        /// <summary>
        /// Changes the visibility of the speaker and mic mute icons.
        /// Needs to be run in UI Thread.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="supported"></param>
        private void CoreAudioSupportedChanged(object sender, bool supported)
        {
            if (!this.IsDisposed)
            {
                // Shows or hides both the speaker and mic icons together.
                audioStatusPanel.Visible = supported;
            }
        }

        /// <summary>
        /// Changes the status of the speaker mute and the tooltip.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="deviceState"></param>
        private void AudioPlaybackDeviceStateChanged(object sender, AudioCoreConstants.DeviceState deviceState)
        {
            if (!this.IsDisposed)
            {
                SetPlaybackStatus(deviceState);
            }
        }

        /// <summary>
        /// Changes the status of the mic mute and the tooltip.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="deviceState"></param>
        private void AudioCaptureDeviceStateChanged(object sender, AudioCoreConstants.DeviceState deviceState)
        {
            if (!this.IsDisposed)
            {
                SetCaptureStatus(deviceState);
            }
        }

        /// <summary>
        /// Sets the status of the speaker.
        /// </summary>
        /// <param name="deviceState"></param>
        private void SetPlaybackStatus(AudioCoreConstants.DeviceState deviceState)
        {
            // Only DISABLED, MUTED and PLAYING are handled; any other state leaves the timer,
            // tooltip and image unchanged.
            switch (deviceState)
            {
                case AudioCoreConstants.DeviceState.DISABLED:
                    playbackTimer.Stop();
                    tooltip.SetToolTip(playbackStatus, KxGuiResources.Audio_SpeakerDisabledTooltip);
                    playbackStatus.Image = KxGuiResources.img_Common_speaker_disabled;
                    break;
                case AudioCoreConstants.DeviceState.MUTED:
                    playbackTimer.Stop();
                    tooltip.SetToolTip(playbackStatus, KxGuiResources.Audio_SpeakerOffTooltip);
                    playbackStatus.Image = KxGuiResources.img_Common_speaker_off;
                    break;
                case AudioCoreConstants.DeviceState.PLAYING:
                    // PLAYING starts the blink animation; the image set two lines below is shown
                    // until the first tick after 500 ms.
                    playbackTimer.Start();
                    tooltip.SetToolTip(playbackStatus, KxGuiResources.Audio_SpeakerOnTooltip);
                    playbackStatus.Image = KxGuiResources.img_Common_speaker_on;
                    break;
            }
        }

        /// <summary>
        /// Sets the status of the mic.
        /// </summary>
        /// <param name="deviceState"></param>
        private void SetCaptureStatus(AudioCoreConstants.DeviceState deviceState)
        {
            switch (deviceState)
            {
                case AudioCoreConstants.DeviceState.DISABLED:
                    captureTimer.Stop();
                    tooltip.SetToolTip(captureStatus, KxGuiResources.Audio_MicDisabledTooltip);
                    captureStatus.Image = KxGuiResources.img_Common_mic_disabled;
                    break;
                case AudioCoreConstants.DeviceState.MUTED:
                    captureTimer.Stop();
                    tooltip.SetToolTip(captureStatus, KxGuiResources.Audio_MicOffTooltip);
                    captureStatus.Image = KxGuiResources.img_Common_mic_off;
                    break;
                case AudioCoreConstants.DeviceState.PLAYING:
                    captureTimer.Start();
                    tooltip.SetToolTip(captureStatus, KxGuiResources.Audio_MicOnTooltip);
                    captureStatus.Image = KxGuiResources.img_Common_mic_on;
                    break;
            }
        }

        private void TogglePlaybackIcon()
        {
            // Tick trace: with playbackCount at 0 the alternate image is shown and the count
            // becomes 1. On the next tick the plain image is shown and the count reaches 2, which
            // resets it to 0, so the two images swap every 500 ms.
            playbackStatus.Image = playbackCount == 0 ? KxGuiResources.img_Common_speaker_on2 : KxGuiResources.img_Common_speaker_on;

            ++playbackCount;

            if (playbackCount > 1)
            {
                playbackCount = 0;
            }
        }

        /// <summary>
        /// Same two-phase alternation as the speaker: mic_on2 when captureCount is 0, mic_on when
        /// it is 1, and the count then wraps back to 0.
        /// </summary>
        private void ToggleCaptureIcon()
        {
            captureStatus.Image = captureCount == 0 ? KxGuiResources.img_Common_mic_on2 : KxGuiResources.img_Common_mic_on;

            ++captureCount;

            if (captureCount > 1)
            {
                captureCount = 0;
            }
        }
    }
}
