/*
 * Declares the scan's outbound events, each with its own delegate type and a protected Handle
 * method that a subclass such as ScanConnector calls to raise it through EventDispatcher.Handle.
 * Listeners such as ThumbnailPanel subscribe to these events. Every event passes its sender, and
 * all except the two abort events also pass the KvmPort concerned.
 */
using System.Drawing;
using System.Windows.Forms;
using Com.Jalsarix.Core;
using Com.Jalsarix.RcCore;

namespace Com.Jalsarix.KxGui.Scan {
    class ScanEventHandler : EventDispatcher {
		public event VideoComponentAvailableHandler VideoComponentAvailable;
        public delegate void VideoComponentAvailableHandler(object sender, KvmPort port, Panel component);
        /// <summary>
        /// Raised by ScanConnector before each connect attempt, with the video control of the port
        /// that is about to be shown.
        /// </summary>
        protected void HandleVideoComponentAvailable(KvmPort port, Control component) {
            Handle(VideoComponentAvailable, port, component);
        }

		public event DisplayVideoStartHandler DisplayVideoStart;
        public delegate void DisplayVideoStartHandler(object sender, KvmPort port, bool noVideo);
        /// <summary>
        /// ScanConnector raises this once the port switch completes and always passes false for
        /// noVideo.
        /// </summary>
        protected void HandleDisplayVideoStart(KvmPort port, bool noVideo) {
            Handle(DisplayVideoStart, port, noVideo);
        }

		public event DisplayVideoEndHandler DisplayVideoEnd;
        public delegate void DisplayVideoEndHandler(object sender, KvmPort port, Image snapShot);
        /// <summary>
        /// snapShot is null when the scan is paused before the port's video started.
        /// </summary>
        protected void HandleDisplayVideoEnd(KvmPort port, Image snapShot) {
            Handle(DisplayVideoEnd, port, snapShot);
        }

		public event DisplayVideoErrorHandler DisplayVideoError;
        public delegate void DisplayVideoErrorHandler(object sender, KvmPort port, int errorcode);
        /// <summary>
        /// errorcode is the RcCore notification code that made the scan skip this port.
        /// </summary>
        protected void HandleDisplayVideoError(KvmPort port, int errorcode) {
            Handle(DisplayVideoError, port, errorcode);
        }

		public event DisplayVideoCommunicationErrorHandler DisplayVideoCommunicationError;
        public delegate void DisplayVideoCommunicationErrorHandler(object sender, KvmPort port);
        /// <summary>
        /// Raised when a connection fails to open or drops unexpectedly, without an error code.
        /// </summary>
        protected void HandleDisplayVideoCommunicationError(KvmPort port) {
            Handle(DisplayVideoCommunicationError, port);
        }

		public event ScanAbortedHandler ScanAborted;
        public delegate void ScanAbortedHandler(object sender, NotificationEvent evt);
        /// <summary>
        /// Carries the notification that ended the scan, such as an authentication or protocol
        /// failure.
        /// </summary>
        protected void HandleScanAborted(NotificationEvent evt) {
            Handle(ScanAborted, evt);
        }

		public event ScanAbortedOnConnectErrorHandler ScanAbortedOnConnectError;
        public delegate void ScanAbortedOnConnectErrorHandler(object sender);
        /// <summary>
        /// Has no payload; ScanConnector raises it after a failed connect call has already ended
        /// the scan.
        /// </summary>
        protected void HandleScanAbortedOnConnectError() {
            Handle(ScanAbortedOnConnectError);
        }

        public event OsdMessageReceivedHandler OsdMessageReceived;
        public delegate void OsdMessageReceivedHandler(object sender, KvmPort port, string osdMessage);
        protected void HandleOsdMessageReceived(KvmPort port, string osdMessage) {
            Handle(OsdMessageReceived, port, osdMessage);
        }

        public event VideoStatusChangedHandler VideoStatusChanged;
        public delegate void VideoStatusChangedHandler(object sender, KvmPort port, RcCoreConstants.VideoStatus videoStatus);
        protected void HandleVideoStatusChanged(KvmPort port, RcCoreConstants.VideoStatus videoStatus) {
            Handle(VideoStatusChanged, port, videoStatus);
        }

        public event VideoResolutionChangedHandler VideoResolutionChanged;
        public delegate void VideoResolutionChangedHandler(object sender, KvmPort port, Size newSize);
        protected void HandleVideoResolutionChanged(KvmPort port, Size newSize) {
            Handle(VideoResolutionChanged, port, newSize);
        }

		/// <summary>
		/// Hands parentControl to EventDispatcher, which receives it with every Handle call.
		/// </summary>
		public ScanEventHandler(Control parentControl) : base(parentControl) {}
	}
}
