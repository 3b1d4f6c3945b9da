/*
 * Connects audio playback for a configured device name and format string while a modal progress
 * dialog is shown. MountAudio turns the name and string into an AudioDevice and AudioFormat, then
 * subscribes to the audio core's Connected and ReceivedNotification events. It then opens the
 * dialog, whose Shown event starts a worker thread that stores the choices on the AudioBean and
 * starts the connection. Whichever event fires first closes the dialog and removes both handlers;
 * a connection exception is instead passed to the UI thread and shown as an error. Capture is
 * always passed as null, so only playback is connected.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Com.Jalsarix.AudioCore;
using Com.Jalsarix.Core;
using Com.Jalsarix.KxGui.Dialogs;
using Com.Jalsarix.KxGui.Helpers;
using Com.Jalsarix.KxGui.Preferences;
using log4net;

namespace Com.Jalsarix.KxGui.Helpers
{
    class AudioAutoMounter
    {
        /// <summary>
        /// A notification with this error code gets only a warning box: the bean's notification
        /// handling and the Disconnect call are both skipped.
        /// </summary>
        private const int ERROR_UNIT_NOT_PLUGGED = -1862139899;
        /// <summary>
        /// Defaults in milliseconds; ApplyBufferSizes does not send a stored preference that equals
        /// one of these values.
        /// </summary>
        private const int PLAYBACK_BUFFER_SIZE_MS_DEFAULT = 40;
        private const int CAPTURE_BUFFER_SIZE_MS_DEFAULT = 120;

        private readonly Form _parent;
        private readonly DevicePreferencesManager _prefMan;
        private readonly global::Com.Jalsarix.AudioCore.AudioCore _audiocore;
        private readonly AudioBean _audioBean;
        private readonly string _playbackDeviceName;
        private readonly string _playbackFormatString;
        private readonly ILog _logger;

        /// <summary>
        /// Created by each MountAudio call and set back to null by DisposeProgressDialog once it
        /// has been closed.
        /// </summary>
        private AudioProgressDialog _progressDialog;

        public AudioAutoMounter(Form parent, DevicePreferencesManager prefMan, global::Com.Jalsarix.AudioCore.AudioCore audiocore, AudioBean audioBean,
                                string playbackDevice, string playbackFormat, ILog logger)
        {
            _parent = parent;
            _prefMan = prefMan;
            _audiocore = audiocore;
            _audioBean = audioBean;
            _playbackDeviceName = playbackDevice;
            _playbackFormatString = playbackFormat;
            _logger = logger;
        }

        /// <summary>
        /// Blocks in ShowDialog until DisposeProgressDialog closes the dialog, after a connection,
        /// a notification or a failed connection attempt. With no device name, an unmatched name or
        /// an unsupported format it logs a warning and returns before subscribing or showing
        /// anything.
        /// </summary>
        public void MountAudio()
        {

            if (this._playbackDeviceName == null)
            {
                _logger.Warn("No audio devices given for auto mounting. Exiting.");
                return;
            }

            AudioDevice playbackDevice = null;
            AudioFormat playbackFormat = null;

            if (this._playbackDeviceName != null)
            {
                // The first device that DeviceMatches accepts is taken, so a 30-character prefix
                // match earlier in the list wins over an exact match later in it.
                foreach (AudioDevice device in AudioDevice.PlaybackDevices)
                {
                    if (AudioHelper.DeviceMatches(device, this._playbackDeviceName)) { playbackDevice = device; break; }
                }
                if (playbackDevice == null)
                {
                    _logger.Warn("Playback device '" + this._playbackDeviceName + "' not found. Exiting.");
                    return;
                }
                foreach (AudioFormat format in playbackDevice.SupportedFormats)
                {
                    // The configured string must equal ToShortString of a supported format
                    // exactly, including case.
                    if (format.ToShortString().Equals(this._playbackFormatString)) { playbackFormat = format; break; }
                }
                if (playbackFormat == null)
                {
                    _logger.Warn("Playback format '" + this._playbackFormatString + "' not supported. Exiting.");
                    return;
                }
            }

            // Subscribed before the worker thread exists, so an event raised during the connection
            // call is not missed.
            _audiocore.Connected += AudioConnected;
            _audiocore.ReceivedNotification += AudioReceivedNotification;

            ThreadStart start = () =>
            {
                try
                {
                    // The two nulls leave capture unset on the bean, so ApplyBufferSizes also
                    // skips the capture buffer size.
                    ConnectAudio(playbackDevice, playbackFormat, null, null);
                } catch (Exception ex)
                {
                    // The catch runs on the worker thread, so the UI work is marshaled to the
                    // parent with Invoke, which waits for it to finish. An AudioException shows
                    // its own message; any other exception shows a generic text.
                    _parent.Invoke((MethodInvoker) ( () =>
                    {
                        DisposeProgressDialog();
                        DetachListeners();
                        this._audioBean.errorMessage(_parent, ex is AudioException ? ex.Message : "Unexpected Error happened during Audio connection.");
                    }));
                    return;
                }
            };
            // The worker starts only once the dialog is shown, so every outcome finds it visible.
            this._progressDialog = new AudioProgressDialog();
            this._progressDialog.Shown += (s, e) => new Thread(start).Start();
            ShowProgressDialog();
        }

        private void ShowProgressDialog()
        {
            this._progressDialog.ShowDialog(this._parent);
        }

        /// <summary>
        /// Only a visible dialog is closed, disposed and cleared. Several paths call this, and a
        /// later call finds the field null and does nothing.
        /// </summary>
        private void DisposeProgressDialog()
        {
            if (this._progressDialog != null && this._progressDialog.Visible == true)
            {
                this._progressDialog.Close();
                this._progressDialog.Dispose();
                this._progressDialog = null;
            }
        }

        private void DetachListeners()
        {
            _audiocore.Connected -= AudioConnected;
            _audiocore.ReceivedNotification -= AudioReceivedNotification;
        }

        /// <summary>
        /// Handles the first notification received instead of a successful connection: the dialog
        /// is closed and both handlers are removed before the user sees any message.
        /// </summary>
        private void AudioReceivedNotification(object sender, NotificationEvent evt)
        {
            DisposeProgressDialog();
            DetachListeners();
            if (evt.ErrorCode == ERROR_UNIT_NOT_PLUGGED)
            {
                MsgBox.Show(_parent, KxGuiResources.Audio_UsbnotconnConnectionMessage, KxGuiResources.NOTIFICATION_TITLE_WARNING, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                this._audioBean.notificationReceived(_parent, evt);
                // Once the bean has handled the notification, an error or a quit ends the audio
                // session.
                if ((evt.IsError()) || (evt.IsQuit()))
                {
                    _audiocore.Disconnect();
                }
            }
        }

        /// <summary>
        /// Buffer sizes are applied before the dialog closes, while the bean still holds the
        /// connected formats.
        /// </summary>
        private void AudioConnected(object sender)
        {
            ApplyBufferSizes();
            DisposeProgressDialog();
            DetachListeners();
        }

        /// <summary>
        /// A direction gets its preference only if the value is zero or more, differs from its
        /// default and the bean has a format for that direction. For example, a playback preference
        /// of 80 is sent, while 40 or -1 is not. Any exception is logged as a warning and skips
        /// whatever step remains.
        /// </summary>
        private void ApplyBufferSizes()
        {
            try
            {
                int playbackMin = _prefMan.DevicePreferences.PlaybackBufferSize;
                int playback = playbackMin;
                if (playbackMin >= 0 &&
                    playback != PLAYBACK_BUFFER_SIZE_MS_DEFAULT &&
                    this._audioBean.PlaybackFormat != null)
                {
                    this._audiocore.SetPlaybackBufferSizeMs(playback);
                }

                int captureMin = _prefMan.DevicePreferences.CaptureBufferSize;
                int capture = captureMin;
                if (captureMin >= 0 &&
                    capture != CAPTURE_BUFFER_SIZE_MS_DEFAULT &&
                    this._audioBean.CaptureFormat != null)
                {
                    this._audiocore.SetCaptureBufferSizeMs(capture);
                }
            }
            catch (Exception e)
            {
                this._logger.Warn("Could not set buffer size.", e);
            }
        }

        /// <summary>
        /// The bean is filled before connecting because ApplyBufferSizes and the bean's handlers
        /// read it later. An EricKey takes precedence over an RdmSession. With neither, an
        /// AudioException is thrown and MountAudio's catch shows its message.
        /// </summary>
        private void ConnectAudio(AudioDevice playbackDevice, AudioFormat playbackFormat, AudioDevice captureDevice,
                                  AudioFormat captureFormat)
        {
            this._audioBean.PlaybackDevice = playbackDevice;
            this._audioBean.PlaybackFormat = playbackFormat;
            this._audioBean.CaptureDevice = captureDevice;
            this._audioBean.CaptureFormat = captureFormat;

            if (this._audioBean.EricKey != null)
            { //connect with erickey
                this._audiocore.ConnectAudioWithEricKey(
                    this._audioBean.Host,
                    this._audioBean.Port,
                    this._audioBean.SslMode,
                    this._audioBean.RfbSessionId,
                    this._audioBean.MsIndex,
                    playbackDevice, playbackFormat,
                    captureDevice, captureFormat,
                    this._audioBean.EricKey);
            }
            else if (this._audioBean.RdmSession != null)
            { //connect with rdmsession
                this._audiocore.ConnectAudioWithRdmSession(
                    this._audioBean.Host,
                    this._audioBean.Port,
                    this._audioBean.SslMode,
                    this._audioBean.RfbSessionId,
                    this._audioBean.MsIndex,
                    playbackDevice, playbackFormat,
                    captureDevice, captureFormat,
                    this._audioBean.RdmSession,
                    this._audioBean.ProxyConnectionId,
                    this._audioBean.ProxyUseSsl);
            }
            else
            {
                throw new AudioException(T._("Authentication parameters missing!"));
            }
        }

    }
}
