/*
 * Declares the public surface for driving virtual media. It holds a delegate that lets the caller
 * choose what happens when locking a drive fails, and a disposable session interface. The session
 * connects a RedirectableObject to a host by one of three credential styles and raises connection,
 * notification, drive-locking and VFAT events. The file also holds enums for failure policy,
 * failure answers, drive kinds and VFAT progress.
 */
using System;
using System.Net.Security;
using log4net;
using Com.Jalsarix.Core;
using System.IO;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl;

namespace Com.Jalsarix.VmCore {
    /* language independent method to drive the virtual media hander */
    public static class VirtualMediaHandler {
        /// <summary>
        /// The handler's return value is the caller's decision, for example RETRY or CANCEL. The
        /// sender is passed as a plain Object, so handlers must cast it themselves.
        /// </summary>
        public delegate VmCoreConstants.FailAction DriveLockingFailedHandler(Object sender);
    }

    public interface VmCore : IDisposable {
        void SetCertificateValidationCallback(RemoteCertificateValidationCallback cb);

        /// <summary>
        /// The three connect methods share host, port, SSL mode, RFB session id, the redirectable
        /// object, the read-only flag and the fail behaviour. They differ only in the credentials
        /// they carry.
        /// </summary>
        void ConnectVmWithUserLogin(string host, int port, bool sslMode,
                                  uint  rfbSessionId, RedirectableObject redirectable,
                                  bool readOnly, VmCoreConstants.FailBehavior failBehavior,
                                  string username, string password);


        /// <summary>
        /// Unlike the other two connect methods, this one also takes a proxy connection id and a
        /// separate SSL flag for the proxy.
        /// </summary>
        void ConnectVmWithRdmSession(string host, int port, bool sslMode, uint rfbSessionId, RedirectableObject redirectable,
                                     bool readOnly, VmCoreConstants.FailBehavior failBehavior, string rdmSession, string proxyConnectionIdVM, bool proxyUseSSL);

        void ConnectVmWithEricKey(string host, int port, bool sslMode,
                                  uint rfbSessionId, RedirectableObject redirectable,
                                  bool readOnly, VmCoreConstants.FailBehavior failBehavior,
                                  string ericKey);

        void Disconnect();
        /// <summary>
        /// SetMsIndex and GetMsIndex are a setter/getter pair for one integer index on the session.
        /// </summary>
        void SetMsIndex(int index);
        int GetMsIndex();

        event Core.ConnectionEventHandler.DisconnectedHandler   Disconnected;
        event Core.ConnectionEventHandler.ConnectedHandler Connected;

        event NotificationHandler.ReceivedNotificationHandler       ReceivedNotification;
        event NotificationHandler.TextNotificationHandler           TextNotification;

        event VirtualMediaHandler.DriveLockingFailedHandler DriveLockingFailed;

        event VfatEventHandler.RecommendedFileNumberExceededHandler RecommendedFileNumberExceeded;
        event VfatEventHandler.MaximumFileSizeExceededHandler MaximumFileSizeExceeded;
        event VfatEventHandler.AccessFailedHandler AccessFailed;
        event VfatEventHandler.VfatProgressHandler VfatProgress;
    }

    public static class VmCoreConstants {
        /// <summary>
        /// FailBehavior is the policy passed into a connect call. FailAction is the answer a
        /// DriveLockingFailedHandler returns.
        /// </summary>
        public enum FailBehavior { FAIL, ASK, IGNORE, FAIL_SOCKET };

        public enum FailAction { RETRY, IGNORE, IGNORE_DONT_ASK_AGAIN, CANCEL };

        /// <summary>
        /// Backed by byte because the drive-list message writes a drive's type as one byte and
        /// casts the byte straight back on reading. The member order therefore fixes the wire
        /// values: UNKNOWN is 0, CDROM is 1, and so on.
        /// </summary>
        public enum DriveType : byte {
            UNKNOWN,
            CDROM,
            FLOPPY,
            REMOVABLE,
            HARD_DISK_FULL,
            HARD_DISK_FULL_EXTERNAL,
            HARD_DISK_PARTITION,
            HARD_DISK_PARTITION_EXTERNAL,
            DRIVETYPE_NETWORK,
            STORED_MEDIA,
        }

        /// <summary>
        /// Reported through VfatProgress.
        /// </summary>
        public enum VfatProgressState { CountingFiles, BuildingVfat, Finished };
    }
}
