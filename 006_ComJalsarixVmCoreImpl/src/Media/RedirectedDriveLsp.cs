using System;
using Com.Jalsarix.Core;
using Com.Jalsarix.VmCore.Impl.Lsp;
using log4net;

namespace Com.Jalsarix.VmCore.Impl.Media {
    /// <summary>
    /// Drive redirected through the privileged helper's client; every call goes through lspClient
    /// with the handle returned by OpenDrive. Both lspDrive and lspClient stay null when the
    /// constructor gets a null drive, so any later call then fails.
    /// </summary>
    internal class RedirectedDriveLsp : RedirectedObject {
        protected DriveLsp lspDrive;
        protected LspClient lspClient;
        private IntPtr redirectedLspNative;

        private int sectorSize;
        private long lastSectorNo;

        public RedirectedDriveLsp(DriveLsp lspDrive,  bool readOnly, ILog logger) : base(readOnly, logger) {
            this.lspDrive = lspDrive;
            if (lspDrive != null)
            {
                this.lspClient = lspDrive.Client;
                this.DriveType = lspDrive.GetDriveType();
            }
        }

        public override void Open(VmCoreConstants.FailBehavior failBehaviour, VmCoreImpl vmCoreImpl)
        {
            int res = lspClient.OpenDrive(lspDrive.LspNativePtr, readOnly, out redirectedLspNative);
            // The handle is checked before the result code, so a null handle reports the generic
            // open failure even when res also holds an error.
            if (redirectedLspNative == IntPtr.Zero)
            {
                throw new VmException(T._("Could not open redirected drive object."));
            }

            if (res != 0)
            {
                throw new VmException(res, string.Format(T._("Could not open drive: {0}"), RedirectedDriveNative.GetErrorString(res)));
            }
        }

        public override void Close()
        {
            // Close swallows every exception, so shutdown goes on even if the helper is gone or
            // the handle was never opened.
            try
            {
                lspClient.CloseDrive(redirectedLspNative);
            } catch
            { }
        }

        public override void LockAccess(bool unlock) {
            int res = lspClient.LockDrive(redirectedLspNative, unlock);

            // Only a failed lock throws; a failed unlock is ignored so that release paths never
            // raise.
            if (!unlock && res != 0)
            {
                throw new VmException(res, string.Format(T._("Could not lock drive access: {0}"), RedirectedDriveNative.GetErrorString(res)));
            }
        }

        public override void DetermineGeometry()
        {
            // Sector size and last sector number are only cached here; GetSectorSize and
            // GetLastSectorNo return 0 until this has succeeded.
            int res = lspClient.DetermineDriveGeometry(redirectedLspNative, out sectorSize, out lastSectorNo);

            if (res != 0)
            {
                throw new VmException(res, string.Format(T._("Could not query drive geometry: {0}"), RedirectedDriveNative.GetErrorString(res)));
            }
        }

        public override int GetSectorSize() {
            return sectorSize;
        }

        public override long GetLastSectorNo() {
            return lastSectorNo;
        }

        public override void ReadSectors(long startSector, int noSectors, byte[] dataBuf)
        {
            // The cached sectorSize is passed along, so DetermineGeometry must have run before the
            // first read.
            int res = lspClient.ReadData(redirectedLspNative, startSector, noSectors, sectorSize, dataBuf);

            if (res != 0)
            {
                throw new VmException(res, string.Format(T._("Could not read from drive: {0}"), RedirectedDriveNative.GetErrorString(res)));
            }
        }

        public override void WriteSectors(long startSector, int noSectors, byte[] dataBuf)
        {
            // Read-only is enforced on this side before the helper is asked to write.
            if (readOnly)
            {
                throw new VmException(T._("Writing not supported"));
            }

            int res = lspClient.WriteData(redirectedLspNative, startSector, noSectors, sectorSize, dataBuf);

            if (res != 0)
            {
                throw new VmException(res, string.Format(T._("Could not write to drive: {0}"), RedirectedDriveNative.GetErrorString(res)));
            }
        }

        public override MediumChangeState GetMediumChangeState() {
            // Any failure, whether a non-zero result or an exception, is reported as NO_CHANGE, so
            // polling never throws.
            try {
                MediumChangeState state;
                int res = lspClient.GetMediumStateChange(redirectedLspNative, out state);
                if (res == 0) {
                    return state;
                }
            } catch {}
            return MediumChangeState.NO_CHANGE;
        }

        public override void MediumRemovedForChange() {
            // NOTE: we ignore return value and don't signal errors or so.
            // We only notify the server side, he can then handle the error.
            // For more reasons:
            // - We can't do something reasonable here in case of an error.
            // - We don't want to throw an exception because this would interrupt redirection on medium change (we cant interrupt
            //   media change (remove but fail on insert)
            // - App and OM can't be forced to call functions that throws exceptions right vefore they want to change media
            try {
                lspClient.MediumRemovedForChange(redirectedLspNative);
            } catch {}
        }

        public override void MediumInsertedAfterChange() {
            // NOTE: we ignore return value and don't signal errors or so.
            // We only notify the server side, he can then handle the error.
            // For more reasons:
            // - We can't do something reasonable here in case of an error.
            // - We don't want to throw an exception because this would interrupt redirection on medium change (we cant interrupt
            //   media change (remove but fail on insert)
            // - App and OM can't be forced to call functions that throws exceptions right vefore they want to change media
            try {
                lspClient.MediumInsertedAfterChange(redirectedLspNative);
            } catch {}
        }
    }
}
