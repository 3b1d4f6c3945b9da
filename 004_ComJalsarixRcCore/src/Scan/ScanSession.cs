using System;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.RcCore.Scan
{
    /**
     * The ScanSession establish a connection to a device that is in scan mode.
     * While in scan mode, the device communicates the devices that it knows.  The
     * ScanSession captures these information and makes them available to the client
     * via event notifications.
     * 
     * Establishing a connection and doing its initial scanning and authentication
     * takes a while. During this process, calls to the API are blocked. As soon as the
     * connection is established and the ScanSession is ready to work (to report its
     * results), a ScanSessionCreated message will be sent.
     */
	public interface ScanSession : IDisposable
	{
        /// <summary>
        /// Per the interface summary, setup blocks API calls until the session is ready. Subscribe
        /// to ScanSessionCreated before calling Start so the ready notice is not missed.
        /// </summary>
        void Start(String[] portIds);
		void Close();
        /// <summary>
        /// Close and Dispose are both available.
        /// </summary>
        event ConnectionEventHandler.DisconnectedHandler Disconnected;
        event NotificationHandler.ReceivedNotificationHandler ReceivedNotification;
        event ScanSessionEventsHandler.ScanSessionCreatedHandler ScanSessionCreated;
	} // interface ScanSession
} // namespace Com.Jalsarix.RcCore.Scan
