/*
 * Wraps a base core with audio streaming: testing the requested playback and capture formats,
 * opening the network link, handing it to a RapHandler and watching the audio devices until
 * disconnect. The three public connect methods differ only in credentials and all funnel into
 * ConnectToHost, which sets up the handler, a removal-polling timer and the removal flag that
 * Disconnect and HandleDeviceRemoval share. The constructor hooks private handlers onto the state
 * and format events so the matching getters return the last value raised. Removal is reported at
 * most once per connection, through the base disconnect path.
 */
using System;
using Com.Jalsarix.Core;
using System.Timers;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.AudioCore.Impl.Rap;
using Com.Jalsarix.AudioCore.Impl.Audio;
using System.Net.Security;
using Com.Jalsarix.AudioCore.Impl;
using log4net;
using System.Windows.Forms;

namespace Com.Jalsarix.AudioCore.Impl {

    internal class AudioCoreImpl : CoreImpl, AudioCore {

        /// <summary>
        /// Exists only between a successful connect and Disconnect; while it is null the
        /// buffer-size getters fall back to defaults and the setters do nothing.
        /// </summary>
        private RapHandler rapHandler;

        /// <summary>
        /// Polls the devices once per second from a thread-pool thread, because System.Timers.Timer
        /// raises Elapsed there when no SynchronizingObject is set.
        /// </summary>
        private System.Timers.Timer removalTimer;

        // send the device removal event only once
        private bool notifyRemoval;

        /// <summary>
        /// These subscriptions keep the cached state and format fields in step with whatever is
        /// raised through the four events, and they must come before any connect.
        /// </summary>
        public AudioCoreImpl(ILog logger, Control parentControl) : base(logger, parentControl) {
            PlaybackDeviceStateChanged += OnPlaybackDeviceStateChanged;
            CaptureDeviceStateChanged += OnCaptureDeviceStateChanged;
            PlaybackAudioFormatChanged += OnPlaybackAudioFormatChanged;
            CaptureAudioFormatChanged += OnCaptureAudioFormatChanged;
        }

        public static AudioCore LoadAudioCore(ILog logger, Control parentControl) {
            return new AudioCoreImpl(logger, parentControl);
        }

        public override void Dispose() {
            // Disconnect closes rapHandler and stops the removal timer before the base teardown.
            Disconnect();
            // Clearing the events after base teardown drops every outside subscriber, so a stale
            // handler cannot run on a disposed core.
            base.Dispose();
            rapHandler = null;
            PlaybackDeviceStateChanged = null;
            CaptureDeviceStateChanged = null;
            PlaybackAudioFormatChanged = null;
            CaptureAudioFormatChanged = null;
        }

        protected override string GetCoreType() { 
            return "Audio"; 
        }

        public void ConnectAudioWithUserLogin(string host, int port, bool sslMode, uint rfbSessionId, 
            int msIndex, AudioDevice playbackDevice, AudioFormat playbackFormat, AudioDevice captureDevice, AudioFormat captureFormat, string username, string password) {
            ConnectToHost(host, port, sslMode, rfbSessionId, msIndex, playbackDevice, playbackFormat, captureDevice, captureFormat, username, password, null, null, null, false);
        }

        public void ConnectAudioWithRdmSession(string host, int port, bool sslMode, uint rfbSessionId,
            int msIndex, AudioDevice playbackDevice, AudioFormat playbackFormat, AudioDevice captureDevice, AudioFormat captureFormat,
            string rdmSession, string proxyConnectionIdAudio, bool proxyUseSSL) {
            ConnectToHost(host, port, sslMode, rfbSessionId, msIndex, playbackDevice, playbackFormat, captureDevice, captureFormat, null, null, null, rdmSession, proxyConnectionIdAudio, proxyUseSSL);
        }

        public void ConnectAudioWithEricKey(string host, int port, bool sslMode, uint rfbSessionId, 
            int msIndex, AudioDevice playbackDevice, AudioFormat playbackFormat, AudioDevice captureDevice, AudioFormat captureFormat, string ericKey) {
            ConnectToHost(host, port, sslMode, rfbSessionId, msIndex, playbackDevice, playbackFormat, captureDevice, captureFormat, null, null, ericKey, null, null, false);
        }

        /// <summary>
        /// Exactly one credential route is filled in by the calling public method; the rest stay
        /// null. If any step throws, the base connector is disconnected and the exception is
        /// rethrown to the caller.
        /// </summary>
        private void ConnectToHost(string host, int port, bool sslMode, uint rfbSessionId,
            int msIndex, AudioDevice playbackDevice, AudioFormat playbackFormat, AudioDevice captureDevice, AudioFormat captureFormat, string username, string password, string ericKey, string rdmSessionID, string proxyId, bool proxySSL) {

            try {

                // A null format skips the test for that direction. The device must be an
                // AudioDeviceImpl, otherwise the cast throws and the connect fails before any
                // network work.
                if (null != playbackFormat) {
                    // Playback and capture are opened, tested and disposed at once, so an unusable
                    // format fails here, before ConnectNetwork opens a link that would then have
                    // to be closed.
                    using (AudioPlayback playback = ((AudioDeviceImpl)playbackDevice).LoadPlayback(logger, playbackFormat, this)) { 
                        playback.Test();
                    }
                }

                if (null != captureFormat) {
                    using (AudioCapture capture = ((AudioDeviceImpl)captureDevice).LoadCapture(logger, captureFormat, this, null)) { 
                        capture.Test();
                    }
                }

                ConnectNetwork(host, port, sslMode, proxyId, proxySSL);

                // The handler gets the connector that ConnectNetwork just set up on the base
                // class, so the order of these two calls matters.
                rapHandler = RapHandler.LoadRapHandler(connector, logger, this, playbackDevice, playbackFormat, captureDevice, captureFormat, rfbSessionId, msIndex);
                rapHandler.Connect(username, password, ericKey, rdmSessionID);

                // don't notify detected removal for a manual disconnect
                notifyRemoval = true;
                // Lets a remotely initiated disconnect tear down the handler and timer through
                // OnDisconnected.
                Disconnected += OnDisconnected;

                // check if device is removed in background
                removalTimer = new System.Timers.Timer(1000);
                // The anonymous delegate cannot be unsubscribed, but Disconnect disposes the whole
                // timer instead.
                removalTimer.Elapsed += delegate { CheckRemoval(); };
                removalTimer.Start();

                // Raising the format events with the requested formats fills the cached fields, so
                // the format getters return them once connected.
                HandlePlaybackAudioFormatChanged(playbackFormat);
                HandleCaptureAudioFormatChanged(captureFormat);

            } catch (Exception) {
                if (null != connector) {
                    connector.Disconnect();
                }
                throw;
            }
        }

        /// <summary>
        /// Can be called more than once; the null checks make later calls do nothing.
        /// </summary>
        public void Disconnect() {

            // Cleared first so that a removal detected while the handler is closing is not
            // reported as a remote disconnect.
            notifyRemoval = false;

            if (null != rapHandler) { 
                rapHandler.Close();
                rapHandler.Dispose();
                rapHandler = null;
            }

            if (null != removalTimer) { 
                removalTimer.Stop();
                removalTimer.Dispose();
                removalTimer = null;
            }
        }

        /// <summary>
        /// Passes the callback stored by SetCertificateValidationCallback into the connector.
        /// </summary>
        protected override NetworkConnector LoadDeviceConnector() {
            return new NetworkConnector(logger, remoteCertificateValidationCallback);
        }

        /// <summary>
        /// A local disconnect has already cleaned up through Disconnect; only a remote one needs
        /// cleanup here, and errors are swallowed because nothing above could act on them.
        /// </summary>
        private void OnDisconnected(object sender, bool disconnectedLocally, Exception ex) { 
            if (! disconnectedLocally) { 
                try { 
                    Disconnect();
                } catch { 
                    // ignore
                }
            }
        }

        /// <summary>
        /// When not connected, 120 ms is returned for capture and 40 ms for playback; these
        /// defaults are not used to configure anything here.
        /// </summary>
        public int GetCaptureBufferSizeMs() {
            if (null != rapHandler) { 
                return rapHandler.GetCaptureBlockSize();
            } else {
                return 120;
            }
        }

        /// <summary>
        /// The value is not stored, so a size set before connecting is lost.
        /// </summary>
        public void SetCaptureBufferSizeMs(int bufferSizeMs) {
            if (null != rapHandler) { 
                rapHandler.SetCaptureBlockSize(bufferSizeMs);
            }
        }

        public void SetPlaybackBufferSizeMs(int bufferSizeMs) {
            if (null != rapHandler) { 
                rapHandler.SetPlaybackBlockSize(bufferSizeMs);
            }
        }

        public int GetPlaybackBufferSizeMs() {
            if (null != rapHandler) { 
                return rapHandler.GetPlaybackBlockSize();
            } else { 
                return 40;
            }
        }

        /// <summary>
        /// Runs on the timer thread. Any exception from either CheckDevice is treated as a removed
        /// device; capture is checked before playback, so a capture failure skips the playback
        /// check.
        /// </summary>
        private void CheckRemoval() {
            try {
                if (null != rapHandler && null != rapHandler.Capture) { 
                    rapHandler.Capture.CheckDevice();
                }
                if (null != rapHandler && null != rapHandler.Playback) {
                    rapHandler.Playback.CheckDevice();
                }
            } catch (Exception e) {
                logger.Error(T._("Audio device has been removed"), e);
                // Stopping the timer ends further polling so the same removal is not logged again
                // every second.
                removalTimer.Stop();
                HandleDeviceRemoval(e);
            }
        }

        /// <summary>
        /// The lock makes reading and clearing notifyRemoval one step. For example, if the timer
        /// thread and another caller both report a removal, the first sees true, clears it and
        /// sends; the second sees false and does nothing.
        /// </summary>
        public void HandleDeviceRemoval(Exception e) {
            
            bool sendEvent = false;
            lock (this) {
                if (true == notifyRemoval) { 
                    sendEvent = true;
                    notifyRemoval = false;
                }
            }

            if (true == sendEvent) {
                // Called outside the lock with disconnectedLocally false, which makes the base
                // raise the disconnect as remote and, through OnDisconnected, run Disconnect.
                HandleDisconnected(false, e);
            }
        }

        // Handling audio playback device state changes

        public event AudioEventHandler.DeviceStateChangedHandler PlaybackDeviceStateChanged;
        /// <summary>
        /// Only written by OnPlaybackDeviceStateChanged and keeps its default value until the first
        /// state event.
        /// </summary>
        private AudioCoreConstants.DeviceState playbackDeviceState;

        /// <summary>
        /// Passes the event and new state to the base Handle method; the private subscriber added
        /// in the constructor is among the event's handlers.
        /// </summary>
        public void HandlePlaybackDeviceStateChanged(AudioCoreConstants.DeviceState state) {
            Handle(PlaybackDeviceStateChanged, state);
        }

        // Handling audio capture device state changes

        public event AudioEventHandler.DeviceStateChangedHandler CaptureDeviceStateChanged;
        private AudioCoreConstants.DeviceState captureDeviceState;

        public void HandleCaptureDeviceStateChanged(AudioCoreConstants.DeviceState state) {
            Handle(CaptureDeviceStateChanged, state);
        }

        // this method is good to check the state of the device after the connection 
        // is established as the state is not updated while the connection is not yet established
        public AudioCoreConstants.DeviceState GetPlaybackDeviceState() {
            return playbackDeviceState;
        }

        private void OnPlaybackDeviceStateChanged(object sender, AudioCoreConstants.DeviceState state) {
            playbackDeviceState = state;
        }

        // this method is good to check the state of the device after the connection 
        // is established as the state is not updated while the connection is not yet established
        public AudioCoreConstants.DeviceState GetCaptureDeviceState() {
            return captureDeviceState;
        }

        private void OnCaptureDeviceStateChanged(object sender, AudioCoreConstants.DeviceState state) {
            captureDeviceState = state;
        }

        // Handling playback audio format change

        public event AudioEventHandler.DeviceAudioFormatChangedHandler PlaybackAudioFormatChanged;
        /// <summary>
        /// Shadows the method parameters of the same name in ConnectToHost; this field is only set
        /// through OnPlaybackAudioFormatChanged.
        /// </summary>
        private AudioFormat playbackFormat;

        public void HandlePlaybackAudioFormatChanged(AudioFormat format) {
            Handle(PlaybackAudioFormatChanged, format);
        }

        // Handling capture audio format change

        public event AudioEventHandler.DeviceAudioFormatChangedHandler CaptureAudioFormatChanged;
        private AudioFormat captureFormat;

        public void HandleCaptureAudioFormatChanged(AudioFormat format) {
            Handle(CaptureAudioFormatChanged, format);
        }

        // these methods are good to check the audio format after the connection 
        // is established as the audio format is not updated while the connection is not yet established
        public AudioFormat GetPlaybackAudioFormat() {
            return playbackFormat;
        }

        private void OnPlaybackAudioFormatChanged(object sender, AudioFormat format) {
            this.playbackFormat = format;
        }

        /// <summary>
        /// Returns null until a capture format has been raised, and after a connect made with a
        /// null capture format.
        /// </summary>
        public AudioFormat GetCaptureAudioFormat() {
            return captureFormat;
        }

        private void OnCaptureAudioFormatChanged(object sender, AudioFormat format) {
            this.captureFormat = format;
        }

        #region AudioCore implementation

        /// <summary>
        /// Explicit interface members forward to the base class, so the AudioCore interface exposes
        /// base behaviour without extra public members.
        /// </summary>
        void AudioCore.SetCertificateValidationCallback(RemoteCertificateValidationCallback cb) { 
            base.SetCertificateValidationCallback(cb);
        }

        // Handling device connection

        event ConnectionEventHandler.DisconnectedHandler AudioCore.Disconnected {
            // Adding or removing through the interface reaches the same base event that
            // ConnectToHost subscribes OnDisconnected to.
            add { base.Disconnected += value; }
            remove { base.Disconnected -= value; }
        }

        event ConnectionEventHandler.ConnectedHandler AudioCore.Connected {
            add { base.Connected += value; }
            remove { base.Connected -= value; }
        }

        // Handling device notification

        event NotificationHandler.ReceivedNotificationHandler AudioCore.ReceivedNotification {
            add { base.ReceivedNotification += value; }
            remove { base.ReceivedNotification -= value; }
        }

        event NotificationHandler.TextNotificationHandler AudioCore.TextNotification {
            add { base.TextNotification += value; }
            remove { base.TextNotification -= value; }
        }
        #endregion

    }
}
