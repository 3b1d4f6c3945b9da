/*
 * Presents one drive that first tries direct native redirection and, if that fails with a Win32
 * error of 5, falls back to an LSP drive of the same type and short name taken from the
 * application's LSP client. After Open, realDrive holds whichever redirected object opened
 * successfully and every other method forwards to it. Before Open or after Close, the data, lock
 * and geometry calls throw "Drive not opened", while the medium-change calls report NO_CHANGE or
 * do nothing.
 */
using System;
using System.Collections.Generic;
using log4net;
using Com.Jalsarix.Core;
using Com.Jalsarix.VmCore.Impl.App;

namespace Com.Jalsarix.VmCore.Impl.Media
{
    internal class RedirectedDriveNativeForLsp : RedirectedObject
    {
        private DriveNativeForLsp drive;
        /// <summary>
        /// Stays null until an Open succeeds, because it is assigned only after the delegate's own
        /// Open returns.
        /// </summary>
        private RedirectedObject realDrive;

        public RedirectedDriveNativeForLsp(DriveNativeForLsp drive, bool readOnly, ILog logger) : base(readOnly, logger)
        {
            this.drive = drive;
            this.DriveType = drive.GetDriveType();
        }

        private List<RedirectableObject> EnumerateLspDrives()
        {
            // Drives are listed fresh on each fallback attempt from the launcher's LSP client, so
            // the list matches the current state of that client.
            return AppLauncher.GetInstance(logger).GetLspClient().GetDrives();
        }

        public override void Open(VmCoreConstants.FailBehavior failBehaviour, VmCoreImpl vmCoreImpl)
        {
            try
            {
                // A new DriveNative is built from this drive's name, type and native pointer, so
                // the direct attempt uses the same device as the LSP-capable entry.
                RedirectedObject realDrive = LoadRedirectedObject(new DriveNative(drive.DriveName, drive.GetDriveType(), drive.NativePtr,
                    logger), readOnly, logger);
                realDrive.Open(failBehaviour, vmCoreImpl);
                this.realDrive = realDrive;
            }
            catch(VmException e)
            {
                // The fallback is tried only for error 5; any other failure, and a failed search,
                // rethrows the original exception below.
                if (e.Win32Error == 5)
                {
                    // error was due to insufficient rights, so lets check if an LSP drive is
                    // applicable...

                    List<RedirectableObject> objs = EnumerateLspDrives();
                    foreach (RedirectableObject lspObj in objs)
                    {
                        if (lspObj is DriveLsp)
                        {
                            DriveLsp lspDrive = (DriveLsp)lspObj;
                            // The first LSP drive with the same drive type and short name wins; if
                            // opening it throws, that exception propagates instead of the original
                            // one.
                            if (lspDrive.GetDriveType() == drive.GetDriveType() && lspDrive.GetShortName().Equals(drive.GetShortName()))
                            {
                                RedirectedObject realDrive = LoadRedirectedObject(lspDrive, readOnly, logger);
                                realDrive.Open(failBehaviour, vmCoreImpl);
                                this.realDrive = realDrive;
                                return;
                            }
                        }
                    }
                }

                // Reached when the error was not 5 or no LSP drive matched, so the caller sees the
                // failure from the direct attempt.
                throw e;
            }
        }

        public override void Close()
        {
            if (realDrive != null)
            {
                realDrive.Close();
            }

            // Cleared even when nothing was open, so every later forwarding call sees no delegate
            // and throws "Drive not opened".
            realDrive = null;
        }

        public override void LockAccess(bool unlock)
        {
            if (realDrive != null)
            {
                realDrive.LockAccess(unlock);
            }
            else
            {
                throw new VmException(T._("Drive not opened"));
            }
        }

        public override void DetermineGeometry()
        {
            if (realDrive != null)
            {
                realDrive.DetermineGeometry();
            }
            else
            {
                throw new VmException(T._("Drive not opened"));
            }
        }

        public override int GetSectorSize()
        {
            if (realDrive != null)
            {
                return realDrive.GetSectorSize();
            }
            
            throw new VmException(T._("Drive not opened"));
        }

        public override long GetLastSectorNo()
        {
            if (realDrive != null)
            {
                return realDrive.GetLastSectorNo();
            }

            throw new VmException(T._("Drive not opened"));
        }

        public override void ReadSectors(long startSector, int noSectors, byte[] dataBuf)
        {
            if (realDrive != null)
            {
                realDrive.ReadSectors(startSector, noSectors, dataBuf);
            }
            else
            {
                throw new VmException(T._("Drive not opened"));
            }
        }

        public override void WriteSectors(long startSector, int noSectors, byte[] dataBuf)
        {
            if (realDrive != null)
            {
                // Read-only handling is left to the delegate, which received the same readOnly
                // flag when it was loaded.
                realDrive.WriteSectors(startSector, noSectors, dataBuf);
            }
            else
            {
                throw new VmException(T._("Drive not opened"));
            }
        }

        public override MediumChangeState GetMediumChangeState()
        {
            if (realDrive != null)
            {
                return realDrive.GetMediumChangeState();
            }
            else 
            {
                return MediumChangeState.NO_CHANGE;
            }
        }

        public override void MediumRemovedForChange()
        {
            if (realDrive != null)
            {
                realDrive.MediumRemovedForChange();
            }
        }

        public override void MediumInsertedAfterChange()
        {
            if (realDrive != null)
            {
                realDrive.MediumInsertedAfterChange();
            }
        }
    }

}
