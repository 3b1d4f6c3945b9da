/*
 * Holds shared virtual-media definitions: the dialog and connect-helper contracts, their
 * notification delegates, enums for media kind, protocol and connection state, a shared logger,
 * and drive listing. GetDrives and GetCDDrives both query RedirectableObject.GetAvailableDrives
 * with that logger and wrap each accepted drive in a DriveInfo, whose ToString returns the drive's
 * long name.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using log4net;
using Com.Jalsarix.VmCore;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.KxGui {
    internal static class VMHelper {
        /// <summary>
        /// A connect helper calls CloseDialogs and then schedules Dispose once an operation
        /// completes; on an error reply it calls only DisposeProgressDialog.
        /// </summary>
        internal interface IDialogClose : IDisposable {
            void CloseDialogs();
            void DisposeProgressDialog();
        }

        internal delegate void VMConnectHelperConnectNotification(RedirectableObject redirectableObject);
        internal delegate void VMConnectHelperDisconnectNotification(VMType type);

        internal enum VMType {
            LOCAL_DRIVE,
            CD_ISO
        }

        internal enum ProtoType {
            MSP,
            RFB
        }

        internal enum State {
            INIT,
            CONNECTED,
            DISCONNECTED
        }

        /// <summary>
        /// GetConnectDelegate returns an untyped Delegate, so callers must invoke it with the
        /// concrete helper's argument list; the ISO helper's takes host, image, user name and
        /// password.
        /// </summary>
        internal interface IVMConnectHelper : IDisposable {
            IDialogClose Dialog { set; }
            RedirectableObject Redirectable { get; }
            event VMConnectHelperConnectNotification VMConnected;
            event VMConnectHelperDisconnectNotification VMDisconnected;
            event VMConnectHelperDisconnectNotification VMConnectHelperDisposed;
            void UnregisterListeners();
            void Disconnect();
            Delegate GetConnectDelegate();
        }

        internal interface IVMProxyConnectHelper : IVMConnectHelper, IDisposable {
            void ResetIVMConnectHelper(ProtoType protoType);
        }

        /// <summary>
        /// Passed to RedirectableObject for drive listing and remote ISO lookup.
        /// </summary>
        internal static readonly ILog VMLogger = LogManager.GetLogger("Com.Jalsarix.VM");

        internal class DriveInfo {
            readonly RedirectableObject _drive;

            public RedirectableObject Drive {
                get {
                    return _drive;
                }
            }

            public DriveInfo(RedirectableObject drive) {
                _drive = drive;
            }

            /// <summary>
            /// True for hard-disk partitions and for removable drives; floppy, CD-ROM and network
            /// drives give false.
            /// </summary>
            internal bool IsInternalHardDisk() {
                return _drive.GetDriveType().Equals(VmCoreConstants.DriveType.HARD_DISK_PARTITION) || _drive.GetDriveType().Equals(VmCoreConstants.DriveType.REMOVABLE);
            }

            public override string ToString() {
                return _drive.GetLongName();
            }
        }

        /// <summary>
        /// Keeps five drive types and silently drops any other type reported; returns an empty
        /// array when nothing matches.
        /// </summary>
        internal static DriveInfo[] GetDrives() {
            var ret = new List<DriveInfo>();
            foreach (var drive in RedirectableObject.GetAvailableDrives(VMLogger, true)) {
                switch (drive.GetDriveType()) {
                    case VmCoreConstants.DriveType.FLOPPY:
                    case VmCoreConstants.DriveType.HARD_DISK_PARTITION:
                    case VmCoreConstants.DriveType.REMOVABLE:
                    case VmCoreConstants.DriveType.CDROM:
                    case VmCoreConstants.DriveType.DRIVETYPE_NETWORK:
                        ret.Add(new DriveInfo(drive));
                        break;
                }
            }

            return ret.ToArray();
        }

        /// <summary>
        /// Re-queries the available drives on each call and keeps only CD-ROM drives.
        /// </summary>
        internal static DriveInfo[] GetCDDrives() {
            var ret = new List<DriveInfo>();
            foreach (var drive in RedirectableObject.GetAvailableDrives(VMLogger, true)) {
                if (drive.GetDriveType() == VmCoreConstants.DriveType.CDROM) {
                    ret.Add(new DriveInfo(drive));
                }
            }

            return ret.ToArray();
        }
    }
}
