/*
 * Declares the audio session a client drives: set the certificate callback, subscribe to the
 * events, connect with one of three credential forms, then Disconnect and Dispose. The playback
 * and capture sides each have a state, a format and a buffer length in milliseconds. Changes to
 * the state and format are reported through the events.
 */
using System;
using System.Net.Security;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.AudioCore
{
    /// <summary>
    /// An audio session with the device: the target's sound to a local playback device and a local
    /// capture device to the target.
    /// </summary>
    public interface AudioCore : IDisposable
    {
        /// <summary>
        /// The callback type is the one SslStream uses to accept or reject the server's
        /// certificate.
        /// </summary>
        void SetCertificateValidationCallback(RemoteCertificateValidationCallback cb);

        event ConnectionEventHandler.DisconnectedHandler Disconnected;
        event ConnectionEventHandler.ConnectedHandler Connected;
        event NotificationHandler.ReceivedNotificationHandler ReceivedNotification;
        event NotificationHandler.TextNotificationHandler TextNotification;
        event AudioEventHandler.DeviceStateChangedHandler PlaybackDeviceStateChanged;
        event AudioEventHandler.DeviceStateChangedHandler CaptureDeviceStateChanged;
        event AudioEventHandler.DeviceAudioFormatChangedHandler PlaybackAudioFormatChanged;
        event AudioEventHandler.DeviceAudioFormatChangedHandler CaptureAudioFormatChanged;

        /// <summary>
        /// The three connect methods take the same host, session and device arguments and differ
        /// only in the credentials they add. This one adds a user name and password.
        /// </summary>
        void ConnectAudioWithUserLogin(string host, int port, bool sslMode, uint rfbSessionId, int msIndex,
            AudioDevice playbackDevice, AudioFormat playbackFormat, AudioDevice captureDevice, AudioFormat captureFormat,
            string username, string password);

        /// <summary>
        /// Authenticates with a session string and adds proxy connection settings.
        /// </summary>
        void ConnectAudioWithRdmSession(string host, int port, bool sslMode, uint rfbSessionId, int msIndex,
            AudioDevice playbackDevice, AudioFormat playbackFormat, AudioDevice captureDevice, AudioFormat captureFormat,
            string rdmSession, string proxyConnectionIdAudio, bool proxyUseSSL);

        void ConnectAudioWithEricKey(string host, int port, bool sslMode, uint rfbSessionId, int msIndex,
            AudioDevice playbackDevice, AudioFormat playbackFormat, AudioDevice captureDevice, AudioFormat captureFormat,
            string ericKey);

        void Disconnect();

        /// <summary>
        /// Buffer lengths are in milliseconds of audio and are set separately for capture and
        /// playback.
        /// </summary>
        int GetCaptureBufferSizeMs();
        void SetCaptureBufferSizeMs(int bufferSizeMs);
        int GetPlaybackBufferSizeMs();
        void SetPlaybackBufferSizeMs(int bufferSizeMs);

        AudioCoreConstants.DeviceState GetPlaybackDeviceState();
        AudioCoreConstants.DeviceState GetCaptureDeviceState();
        AudioFormat GetPlaybackAudioFormat();
        AudioFormat GetCaptureAudioFormat();
    }
}
