using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Timers;

using log4net;

namespace Com.Jalsarix.VmCore.Impl
{
    using Media;
    using Msp;
    using Com.Jalsarix.Core;
    using Com.Jalsarix.Core.Impl;

    /// <summary>
    /// Manages one virtual-medium connection: the redirected medium, its MSP handler and a timer
    /// that watches for medium removal or change; the base class owns the network connector.
    /// </summary>
    internal class VmCoreImpl : CoreImpl, VmCore
    {
        private int msIndex;
        private System.Timers.Timer mediaTimer;

        private RedirectableObject redirectableObject;
        private RedirectedObject redirectedObject;
        private MspHandler mspHandler;

        private bool timerRunning;

        /// <summary>Loads the <see cref="VmCore"/> manager.</summary>
        /// <param name="logger"><see cref="ILog"/> for logging messages.</param>
        /// <param name="parentControl"><see cref="Control"/> that is used to invoke the Callbackhandlers on the parent control scope.</param>
        /// <param name="massStorageIndex">The index of the drive to connect to.</param>
        /// <returns>A <see cref="VmCore"/> object.</returns>
        public static VmCore LoadVmCore( ILog logger, Control parentControl, int massStorageIndex )
        {
            // Only constructs the object; nothing is opened or connected until one of the Connect
            // methods is called.
            return new VmCoreImpl( logger, parentControl, massStorageIndex );
        }

        /// <summary>Constructor.</summary>
        /// <param name="logger"><see cref="ILog"/> for logging messages.</param>
        /// <param name="parentControl"><see cref="Control"/> that is used to invoke the Callbackhandlers on the parent control scope.</param>
        /// <param name="massStorageIndex">The index of the drive to connect to.</param>
        public VmCoreImpl( ILog logger, Control parentControl, int massStorageIndex ) : base( logger, parentControl )
        {
            // Stored here and handed to the MSP handler at connect time, so changing it later does
            // not affect a connection already established.
            msIndex = massStorageIndex;
        }

        /// <summary>Disposes all internal resources.</summary>
        public override void Dispose()
        {
            // The base is disposed first; the timer is stopped afterwards, so a tick already
            // running may still see the old handler and medium.
            base.Dispose();

            // Stop mediaTimer.
            if ( mediaTimer != null )
            {
                mediaTimer.Stop();
                mediaTimer.Dispose();
                mediaTimer = null;
            }

            // Only the references are dropped here; the medium is not unlocked or closed, so
            // Disconnect must run before Dispose to release it.
            redirectableObject = null;
            redirectedObject = null;
            mspHandler = null;

            // Remove all additional event handlers.
            DriveLockingFailed = null;
            // Clearing the events keeps callers' handlers from being held by this object after
            // disposal.
            RecommendedFileNumberExceeded = null;
            MaximumFileSizeExceeded = null;
            AccessFailed = null;
            VfatProgress = null;
        }

        /// <summary>Get the debug type of this <see cref="CoreImpl"/> (used in debug messages).</summary>
        /// <returns>The debug type.</returns>
        protected override string GetCoreType()
        {
            return "VM";
        }

        /// <summary>Sets the index for the mass storage device.</summary>
        /// <param name="index">The index of the drive to connect to.</param>
        public void SetMsIndex( int index )
        {
            // Takes effect on the next connect only; a running handler keeps the index it was
            // created with.
            msIndex = index;
        }

        /// <summary>Gets the index for the mass storage device.</summary>
        /// <returns>The index of the mass storage device.</returns>
        public int GetMsIndex()
        {
            return msIndex;
        }

        /// <summary>Connects a virtual medium using a username and password.</summary>
        /// <param name="host">The host to connect to (remote device).</param>
        /// <param name="port">The port to connect to (remote device).</param>
        /// <param name="sslMode">Whether to use a SSL enabled connection (Shall be true for applet devices).</param>
        /// <param name="rfbSessionId">The session ID of the KVM session associated to this virtual medium. (0 if not associated to any KVM)</param>
        /// <param name="redirectable">A <see cref="RedirectableObject"/> which represents the virtual medium.</param>
        /// <param name="readOnly">Whether the virtual medium shall be accessed read-only (even if the source is read-write).</param>
        /// <param name="failBehavior">The behavior if an access (lock, open, etc) fails during connect.</param>
        /// <param name="username">The username for the authentication (null if not used).</param>
        /// <param name="password">The password for the authentication (null if not used).</param>
        public void ConnectVmWithUserLogin( string host, int port, bool sslMode, uint rfbSessionId,
            RedirectableObject redirectable, bool readOnly, VmCoreConstants.FailBehavior failBehavior,
            string username, string password )
        {
            // Username and password are set and the other credentials are null, so
            // MspHandler.Authenticate picks the login scheme.
            ConnectToHost( host, port, sslMode, rfbSessionId, redirectable, readOnly, failBehavior,
                username, password, null, null, null, false );
        }

        /// <summary>Connects a virtual medium using a RDM session ID</summary>
        /// <param name="host">The host to connect to (remote device).</param>
        /// <param name="port">The port to connect to (remote device).</param>
        /// <param name="sslMode">Whether to use a SSL enabled connection (Shall be true for applet devices).</param>
        /// <param name="rfbSessionId">The session ID of the KVM session associated to this virtual medium. (0 if not associated to any KVM)</param>
        /// <param name="redirectable">A <see cref="RedirectableObject"/> which represents the virtual medium.</param>
        /// <param name="readOnly">Whether the virtual medium shall be accessed read-only (even if the source is read-write).</param>
        /// <param name="failBehavior">The behavior if an access (lock, open, etc) fails during connect.</param>
        /// <param name="rdmSession">The RDM session ID used for authentication as a string.</param>
        /// <param name="proxyConnectionIdVM">Proxy connection id (null if no proxy shall be used) -  VM proxy shall be still connected to the primary RFB socket but MSP channel will be handled by proxy.</param>
        /// <param name="proxyUseSSL">Proxy shall use SSL for connection to device.</param>
        public void ConnectVmWithRdmSession( string host, int port, bool sslMode ,uint rfbSessionId,
            RedirectableObject redirectable, bool readOnly, VmCoreConstants.FailBehavior failBehavior,
            string rdmSession, string proxyConnectionIdVM, bool proxyUseSSL )
        {
            // Only the RDM session ID is set, which Authenticate checks first; this is also the
            // only entry point that passes a proxy.
            ConnectToHost( host, port, sslMode, rfbSessionId, redirectable, readOnly, failBehavior,
                null, null, null, rdmSession, proxyConnectionIdVM, proxyUseSSL);
        }

        /// <summary>Connects a virtual medium using a erickey as session id</summary>
        /// <param name="host">The host to connect to (remote device).</param>
        /// <param name="port">The port to connect to (remote device).</param>
        /// <param name="sslMode">Whether to use a SSL enabled connection (Shall be true for applet devices).</param>
        /// <param name="rfbSessionId">The session ID of the KVM session associated to this virtual medium. (0 if not associated to any KVM)</param>
        /// <param name="redirectable">A <see cref="RedirectableObject"/> which represents the virtual medium.</param>
        /// <param name="readOnly">Whether the virtual medium shall be accessed read-only (even if the source is read-write).</param>
        /// <param name="failBehavior">The behavior if an access (lock, open, etc) fails during connect.</param>
        /// <param name="ericKey">The erick key used for authentication as a string.</param>
        public void ConnectVmWithEricKey( string host, int port, bool sslMode, uint rfbSessionId,
            RedirectableObject redirectable, bool readOnly, VmCoreConstants.FailBehavior failBehavior,
            string ericKey )
        {
            // The erickey travels in the ericKey slot; MspHandler.Connect receives it as its third
            // credential.
            ConnectToHost( host, port, sslMode, rfbSessionId, redirectable, readOnly, failBehavior,
                null, null, ericKey, null, null, false);
        }

        /// <summary>Connectes a virtual medium using the provided connection parameters.</summary>
        /// <param name="host">The host to connect to (remote device).</param>
        /// <param name="port">The port to connect to (remote device).</param>
        /// <param name="sslMode">Whether to use a SSL enabled connection (Shall be true for applet devices).</param>
        /// <param name="rfbSessionId">The session ID of the KVM session associated to this virtual medium. (0 if not associated to any KVM)</param>
        /// <param name="redirectable">A <see cref="RedirectableObject"/> which represents the virtual medium.</param>
        /// <param name="readOnly">Whether the virtual medium shall be accessed read-only (even if the source is read-write).</param>
        /// <param name="failBehavior">The behavior if an access (lock, open, etc) fails during connect.</param>
        /// <param name="username">The username for the authentication (null if not used).</param>
        /// <param name="password">The password for the authentication (null if not used).</param>
        /// <param name="ericKey">The erick key used for authentication as a string.</param>
        /// <param name="rdmSessionID">The RDM session ID used for authentication as a string.</param>
        /// <param name="proxyId">Proxy connection id (null if no proxy shall be used) -  VM proxy shall be still connected to the primary RFB socket but MSP channel will be handled by proxy.</param>
        /// <param name="proxySSL">Proxy shall use SSL for connection to device.</param>
        private void ConnectToHost( string host, int port, bool sslMode, uint rfbSessionId,
            RedirectableObject redirectable, bool readOnly, VmCoreConstants.FailBehavior failBehavior,
            string username, string password, string ericKey,
            string rdmSessionID, string proxyId, bool proxySSL)
        {
            // Order matters: the medium is opened, locked and measured before the network
            // connects, because the MSP handler needs the geometry to answer the device.
            RedirectedObject redirObj = null;
            bool lock_ok = false;

            // Shared by all three Connect methods; any failure rolls back the lock, the open
            // medium and the network connection, then rethrows.
            redirObj = RedirectedObject.LoadRedirectedObject( redirectable, readOnly, logger );
            try
            {
                redirObj.Open( failBehavior, this );
                redirObj.LockAccess( false, failBehavior, this );
                // Set only after LockAccess succeeds, so the catch block never unlocks a lock it
                // does not hold.
                lock_ok = true;
                // Must come before the handler is loaded, because sector size and last sector
                // number are read from it when sending the connection request.
                redirObj.DetermineGeometry();
                ConnectNetwork( host, port, sslMode, proxyId, proxySSL);
                // Loading the handler already exchanges the hello and version messages over the
                // connected socket.
                mspHandler = MspHandler.LoadMspHandler( connector, logger, this, redirObj,
                    readOnly, rfbSessionId, msIndex );
                mspHandler.Connect( username, password, ericKey, rdmSessionID);

                // Subscribed only after success, so a failed connect leaves no handler behind.
                // Each successful connect adds one more subscription.
                base.Disconnected += OnDisconnected;
            }
            catch ( Exception )
            {
                if ( lock_ok ) redirObj.UnlockAccess( );
                redirObj.Close();
                // connector is set by the base class; it may still be null if ConnectNetwork
                // failed early.
                if ( connector != null )
                {
                    connector.Disconnect();
                }
                throw;
            }

            // start mediaTimer to check for changed or removed media
            mediaTimer = new System.Timers.Timer( 500 );
            // System.Timers.Timer fires on a thread-pool thread, not the GUI thread, so the medium
            // check runs in parallel with the protocol loop.
            mediaTimer.Elapsed += MediaTimerElapsed;
            // Polls twice a second.
            mediaTimer.Start();

            // store variables
            redirectableObject = redirectable;
            // The fields are set only after everything succeeded, so CheckMediumChange sees a null
            // medium during and after a failed connect and does nothing.
            redirectedObject = redirObj;
        }



        /// <summary>Disconnects a virtual medium.</summary>
        public void Disconnect()
        {
            // Stop mediaTimer
            if ( mediaTimer != null )
            {
                // The timer is stopped first so no medium check runs against a handler or medium
                // being torn down.
                mediaTimer.Stop();
                mediaTimer.Dispose();
                mediaTimer = null;
            }
            // The quit message goes out in Close before Dispose releases the streams.
            if ( mspHandler != null )
            {
                ( ( ProtocolHandler ) mspHandler ).Close( );
                ( ( ProtocolHandler ) mspHandler ).Dispose( );
                mspHandler = null;
            }
            if ( redirectedObject != null )
            {
                // Unlock comes before Close, mirroring the open-then-lock order used in
                // ConnectToHost.
                redirectedObject.UnlockAccess( );
                redirectedObject.Close();
                redirectedObject = null;
            }
            if ( redirectableObject != null )
            {
                redirectableObject = null;
            }
        }

        /// <summary>Loads a new <see cref="NetworkConnector"/> for using with the <see cref="MspHandler"/>.</summary>
        /// <returns>The new <see cref="NetworkConnector"/>.</returns>
        protected override Com.Jalsarix.Core.Impl.NetworkConnector LoadDeviceConnector()
        {
            // Passes the callback set through SetCertificateValidationCallback on to the SSL
            // connection.
            return new Com.Jalsarix.Core.Impl.NetworkConnector( logger, remoteCertificateValidationCallback );
        }



        /// <summary>We will close the MSP connection if the underlying TCPClient has disconnected (could not
        /// connect or network error).</summary>
        /// <param name="sender">The sender.</param>
        /// <param name="disconnectedLocally">TRUE if socket has been closed by application. FALSE if lost or shutdown unexpected.</param>
        /// <param name="ex">The exception why the connection was lost.</param>
        private void OnDisconnected( object sender, bool disconnectedLocally, Exception ex )
        {
            // A local close already comes from Disconnect, so only an unexpected loss triggers
            // cleanup here. Exceptions are swallowed because this runs from a network event with
            // no caller to report to.
            if ( !disconnectedLocally )
            {
                try
                {
                    Disconnect( );
                }
                catch ( Exception )
                {
                }
            }
        }

        /// <summary>Occurs when the drive could not be locked.</summary>
        public event VirtualMediaHandler.DriveLockingFailedHandler DriveLockingFailed;

        /// <summary>Handler for handling a failed drive lock.</summary>
        /// <returns>How to proceed from this error condition, <see cref="VmCoreConstants.FailAction"/> for details.</returns>
        public VmCoreConstants.FailAction HandleDriveLockingFailed()
        {
            // If no handler is attached, or the handler returns nothing, the answer is CANCEL.
            VmCoreConstants.FailAction? result = ( VmCoreConstants.FailAction? ) HandleResult( DriveLockingFailed );
            if ( !result.HasValue ) return VmCoreConstants.FailAction.CANCEL;
            return result.Value;
        }

        /// <summary>Occurs when a specific <see cref="VfatWriter"/> operation is in progress and the number
        /// of files became larger than the recommended maximum.</summary>
        public event VfatEventHandler.RecommendedFileNumberExceededHandler RecommendedFileNumberExceeded;

        /// <summary>Handler for handling the excess of the number of files (beyond the recommended
        /// maximum).</summary>
        /// <param name="fileNumber">The total number of files.</param>
        /// <param name="recommended">The recommended maximum value.</param>
        /// <param name="finished">Whether the write operation has finished.</param>
        /// <returns>How to proceed from this error condition, <see cref="VmCoreConstants.FailAction"/> for details.</returns>
        public VmCoreConstants.FailAction HandleRecommendedFileNumberExceeded( long fileNumber, long recommended, bool finished )
        {
            // Like the other Handle methods, a missing answer falls back to CANCEL.
            VmCoreConstants.FailAction? result = ( VmCoreConstants.FailAction? ) HandleResult( RecommendedFileNumberExceeded, fileNumber,
                recommended, finished );
            if ( !result.HasValue ) return VmCoreConstants.FailAction.CANCEL;
            return result.Value;
        }



        /// <summary>Occurs when a specific <see cref="VfatWriter"/> operation was attempted but
        /// a file was encountered larger than the maximum.</summary>
        public event VfatEventHandler.MaximumFileSizeExceededHandler MaximumFileSizeExceeded;

        /// <summary>Handler for handling the excess of the size of a file (beyond the maximum
        /// allowed size).</summary>
        /// <param name="fileInfo">File that exceeds 4GB.</param>
        /// <returns>How to proceed from this error condition, <see cref="VmCoreConstants.FailAction"/> for details.</returns>
        public VmCoreConstants.FailAction HandleMaximumFileSizeExceeded( FileInfo fileInfo )
        {
            VmCoreConstants.FailAction? result = ( VmCoreConstants.FailAction? ) HandleResult( MaximumFileSizeExceeded, fileInfo );
            if ( !result.HasValue ) return VmCoreConstants.FailAction.CANCEL;
            return result.Value;
        }


        /// <summary>Occurs a file or folder cannot be accessed.</summary>
        public event VfatEventHandler.AccessFailedHandler AccessFailed;

        /// <summary>Handles accesss into a file or a directory.</summary>
        /// <param name="info">File or directory that failed.</param>
        /// <param name="isDirectory">Whether the failure was associated to a directory (or a file).</param>
        /// <returns>How to proceed from this error condition, <see cref="VmCoreConstants.FailAction"/> for details.</returns>
        public VmCoreConstants.FailAction HandleAccessFailed( FileSystemInfo info, bool isDirectory )
        {
            VmCoreConstants.FailAction? result = ( VmCoreConstants.FailAction? ) HandleResult( AccessFailed, info, isDirectory );
            if ( !result.HasValue ) return VmCoreConstants.FailAction.CANCEL;
            return result.Value;
        }


        /// <summary>Reports the progress of the write operation while creating a VFAT image.</summary>
        public event VfatEventHandler.VfatProgressHandler VfatProgress;

        /// <summary>Trigger for the report of the VFAT progress.</summary>
        /// <param name="state">The state of the progress (@see VmCoreConstants.VfatProgressState)</param>
        /// <param name="filesProcessed">How many files were read or written so far.</param>
        /// <param name="filesTotal">The total number of files to be processed.</param>
        public void HandleVfatProgress( VmCoreConstants.VfatProgressState state, long filesProcessed, long filesTotal )
        {
            // Progress is report-only; no answer is expected.
            Handle( VfatProgress, state, filesProcessed, filesTotal );
        }


        /// <summary>Calls periodically to check for media changes.</summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Elapsed event argument.</param>
        private void MediaTimerElapsed( object sender, ElapsedEventArgs e )
        {
            // The guard skips a tick while the previous check is still running, because a slow
            // medium reopen can take longer than the 500 ms interval. The flag is a plain bool,
            // not an atomic test-and-set.
            if ( timerRunning ) return; timerRunning = true;
            CheckMediumChange();
            timerRunning = false;
        }

        /// <summary>
        /// Medium polling: any exception while checking or signalling tears down the whole
        /// connection.
        /// </summary>
        private void CheckMediumChange()
        {
            // Null before a connect completes and after Disconnect, so ticks outside a live
            // connection do nothing.
            if ( redirectedObject == null || mspHandler == null ) return;

            try
            {
                RedirectedObject.MediumChangeState state = redirectedObject.GetMediumChangeState();
                switch ( state )
                {
                    case RedirectedObject.MediumChangeState.NO_CHANGE:
                        break;
                    case RedirectedObject.MediumChangeState.REMOVED:
                        logger.Debug( "Medium has been removed." );
                        MediumRemovedForChange();
                        break;
                    case RedirectedObject.MediumChangeState.CHANGED:
                        logger.Debug( "Medium has been changed." );
                        MediumInsertedAfterChange();
                        break;
                }
            }
            catch ( Exception )
            {
                // Disconnect here stops this same timer from its own callback; that works because
                // Stop only prevents future ticks.
                Disconnect();
            }
        }

        /// <summary>Called when the medium has been removed.</summary>
        private void MediumRemovedForChange()
        {
            // The removal is reported to the device as a connection request with medium type none.
            redirectedObject.MediumRemovedForChange(); // remove all references (not really required, but nicer)
            mspHandler.SendMediumRemoval();            // send the request to the device
        }

        /// <summary>Called when a new medium has been detected.</summary>
        private void MediumInsertedAfterChange()
        {
            // reopen the handles ()
            redirectedObject.UnlockAccess();
            // Changed media are always reopened with FailBehavior.FAIL, so a reopen failure throws
            // into CheckMediumChange, which then disconnects.
            redirectedObject.Close(); // we need to close or the underlying RawDiskStream isn't updated
            redirectedObject.Open( VmCoreConstants.FailBehavior.FAIL, this );

            // maybe it gets exclusively locked in the meantime, but in a parallel thread not in the GUI main thread.
            // so silently fail without displaying any error (in the main GUI thread).
            try { redirectedObject.LockAccess(); }
            catch {}

            // Must come after reopening so the new geometry is known before SendMediumChange sends
            // the sector size and last sector.
            redirectedObject.MediumInsertedAfterChange();

            // send the request to the device
            mspHandler.SendMediumChange();
        }



        #region Explicit implementations
        /// <summary>
        /// Explicit interface members forward to the base class, so callers typed as VmCore reach
        /// the shared connection events.
        /// </summary>
        void VmCore.SetCertificateValidationCallback( RemoteCertificateValidationCallback cb ) { base.SetCertificateValidationCallback( cb ); }

        event ConnectionEventHandler.DisconnectedHandler VmCore.Disconnected
        {
            add { Disconnected += value; }
            remove { Disconnected -= value; }
        }

        event ConnectionEventHandler.ConnectedHandler VmCore.Connected
        {
            add { Connected += value; }
            remove { Connected -= value; }
        }

        event NotificationHandler.ReceivedNotificationHandler VmCore.ReceivedNotification
        {
            add { ReceivedNotification += value; }
            remove { ReceivedNotification -= value; }
        }

        event NotificationHandler.TextNotificationHandler VmCore.TextNotification
        {
            add { TextNotification += value; }
            remove { TextNotification -= value; }
        }
        #endregion Explicit implementations
    }
}
