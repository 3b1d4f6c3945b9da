/*
 * Holds the connection settings and the chosen audio devices and formats for one audio session,
 * and passes notifications and error messages through to the handler given at construction. The
 * connection fields are fixed by the constructor, while the session id, index, devices, formats
 * and auto-connect flag stay writable so they can be filled in after the object is built.
 */
using System;
using System.Windows.Forms;
using Com.Jalsarix.AudioCore;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.KxGui.Helpers
{
    /// <summary>
    /// Bean class for the Audio
    /// </summary>
    internal class AudioBean
    {
        /// <summary>
        /// Receives every notification and error message this object forwards; it is set once in
        /// the constructor and not replaced afterwards.
        /// </summary>
        private AudioErrorsAndMessageHandler audioErrorsAndMessageHandler;

        public String Host { get; private set; }
        public Int32 Port { get; private set; }
        public Boolean SslMode { get; private set; }
        public String RdmSession { get; private set; }
        public String ProxyConnectionId { get; private set; }
        public Boolean ProxyUseSsl { get; private set; }
        public String EricKey { get; private set; }        
        /// <summary>
        /// Unlike the properties above, these have public setters and keep their default values
        /// until a caller assigns them.
        /// </summary>
        public UInt32 RfbSessionId { get; set; }
        public Int32 MsIndex { get; set; }
        public AudioDevice PlaybackDevice { get; set; }
        public AudioDevice CaptureDevice { get; set; }
        public AudioFormat PlaybackFormat { get; set; }
        public AudioFormat CaptureFormat { get; set; }
        public bool AutoConnectAudio { get; set; }

        public AudioBean(String host, Int32 port, Boolean sslMode, String rdmSession, 
            String proxyConnectionId, Boolean proxyUseSSL, String ericKey, 
            AudioErrorsAndMessageHandler audioErrorsAndMessageHandler)
        {
            Host = host;
            Port = port;
            SslMode = sslMode;
            RdmSession = rdmSession;
            ProxyConnectionId = proxyConnectionId;
            ProxyUseSsl = proxyUseSSL;
            EricKey = ericKey;     
            this.audioErrorsAndMessageHandler = audioErrorsAndMessageHandler;
        }

        /// <summary>
        /// Call the notificationReceived method from audioErrorsAndMessageHandler.
        /// </summary>
        /// <param name="parent">Parent form</param>
        /// <param name="evt">Event</param>
        public void notificationReceived(Form parent, NotificationEvent evt)
        {
            // Passes the call straight to the handler, unchanged, with the same parent form.
            audioErrorsAndMessageHandler.NotificationReceived(parent, evt);
        }

        /// <summary>
        ///  Call the errorMessage method from audioErrorsAndMessageHandler.
        /// </summary>
        /// <param name="parent">Parent form</param>
        /// <param name="msg">Error Message</param>
        public void errorMessage(Form parent, string msg)
        {
            audioErrorsAndMessageHandler.ErrorMessage(parent, msg);
        }
    }
}
