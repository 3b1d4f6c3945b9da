/*
 * Exposes a native drive through the sector-level redirection interface by calling into an
 * unmanaged library, picking the 32-bit or 64-bit build once in the constructor. Open loads a
 * redirected handle from the source drive's pointer, opens it and caches the sector size and last
 * sector number; reads and writes then stage data through one reusable unmanaged buffer whose byte
 * count is derived from the cached sector size; Close closes and frees the handle and releases
 * that buffer. Data, lock and geometry calls need a successful Open and throw "Drive not opened"
 * otherwise, while medium-change queries and notifications do nothing before Open. Native calls
 * report an integer status where 0 means success, and GetErrorString turns that status into a
 * message, also for the LSP-backed drive class.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Com.Jalsarix.Core;
using Com.Jalsarix.VmCore.Impl;
using log4net;

namespace Com.Jalsarix.VmCore.Impl.Media {
    internal class RedirectedDriveNative : RedirectedObject {

        /// <summary>
        /// Source drive: its NativePtr is handed to the native load on every Open, its type fixes
        /// DriveType, and it is reported to DriveEnumerator whenever the lock state changes.
        /// </summary>
        private DriveNative nativeDrive;
        /// <summary>
        /// Handle returned by the native load; IntPtr.Zero means not opened or already closed, and
        /// every public operation checks it before touching the library.
        /// </summary>
        private IntPtr redirectedNative;

        /// <summary>
        /// Cached geometry, set by DetermineGeometry or zeroed when a removable drive opens without
        /// a medium; sectorSize also scales the byte counts of reads and writes, so with 0 they
        /// copy 0 bytes.
        /// </summary>
        private int sectorSize;
        private long lastSectorNo;

        /// <summary>
        /// Set once by LoadApi in the constructor and used for every native call afterwards.
        /// </summary>
        private RedirectedDriveNativeApi nativeApi;

        // the native memory for sector read/write
        private IntPtr nativeArray = IntPtr.Zero;
        /// <summary>
        /// Capacity in bytes of nativeArray; it only grows while the object is open and drops to 0
        /// when the buffer is freed.
        /// </summary>
        private int nativeArraySize = 0;

        /// <summary>
        /// Integer states returned by the native medium-change query; MediumStateChangeFromNative
        /// maps them onto MediumChangeState.
        /// </summary>
        private const int NativeStateNoChange = 0;
        private const int NativeStateRemoved = 1;
        private const int NativeStateChanged = 2;

        /// <summary>
        /// Raw redirected handle, IntPtr.Zero before a successful load and after Close.
        /// </summary>
        internal IntPtr NativePtr {
            get { return redirectedNative; }
        }

        /// <summary>
        /// The API must be chosen before anything else calls the library; nativeDrive is
        /// dereferenced here, so it cannot be null.
        /// </summary>
        public RedirectedDriveNative(DriveNative nativeDrive,  bool readOnly, ILog logger) : base(readOnly, logger) {
            this.nativeDrive = nativeDrive;
            this.LoadApi();
            this.DriveType = nativeDrive.GetDriveType();
        }

        public override void Open(VmCoreConstants.FailBehavior failBehaviour, VmCoreImpl vmCoreImpl)
        {
            // Reopening closes and frees the previous handle first, so Open can be called repeatedly
            // without leaking the native object.
            if (redirectedNative != IntPtr.Zero)
            {
                CloseNative(redirectedNative);
                FreeNative(redirectedNative);
            }

            // The load builds a new redirected object from the source drive's native pointer; a
            // zero result means the library could not create one.
            redirectedNative = LoadNative(nativeDrive.NativePtr);
            if (redirectedNative == IntPtr.Zero)
            {
                throw new VmException(T._("Could not open redirected drive object."));
            }

            // Opening returns a status code rather than throwing, so the checks below decide which
            // failures are tolerated.
            int res = OpenNative(redirectedNative);

            // Only these three drive types may open without a medium; NO_MEDIUM on any other type
            // falls into the throwing branch below.
            if ((this.DriveType == VmCoreConstants.DriveType.CDROM || this.DriveType == VmCoreConstants.DriveType.FLOPPY || this.DriveType == VmCoreConstants.DriveType.REMOVABLE)
                && res == (int) ReadError.NO_MEDIUM)
            {
                // - for removable drives we open the drive object w/o media being inserted!
                //   -> so error ReadError.NO_MEDIUM is allowed and ignored
                // - this is needed for FDD drives because we open the drive when the RF
                //   configuration is changed irrespectively if a media is actually inserted or not
                sectorSize = 0;
                lastSectorNo = 0;
            }
            else if (res != 0)
            {
                // The handle loaded above stays in redirectedNative when this throws, so a later
                // Open or Close is what closes and frees it; the Win32 error is meaningful because
                // the open import sets SetLastError.
                throw new VmException(res, string.Format(T._("Could not open drive: {0}"), GetErrorString(res)), Marshal.GetLastWin32Error());
            }
            else {
                // Geometry is read only after a clean open, so a drive without a medium keeps the
                // zeros set above.
                DetermineGeometry();
            }
        }

        public override void Close()
        {
            // Zeroing the handle makes a second Close a no-op and makes later reads, writes and
            // locks throw "Drive not opened" until the next Open.
            if (redirectedNative != IntPtr.Zero)
            {
                CloseNative(redirectedNative);
                FreeNative(redirectedNative);
                redirectedNative = IntPtr.Zero;
            }
            // free native ..
            FreeNativeArray();
        }

        /// <summary>
        /// A false unlock argument locks the drive. Only a failed lock throws; a failed unlock is
        /// ignored. DriveEnumerator is told the new state (locked = !unlock) after every successful
        /// lock and after every unlock attempt, but not after a failed lock, because the throw
        /// comes first.
        /// </summary>
        public override void LockAccess(bool unlock) {
            if (redirectedNative != IntPtr.Zero) {
                int res = LockAccessNative(redirectedNative, unlock);

                if (!unlock && res != 0)
                {
                    throw new VmException(res, string.Format(T._("Could not lock drive access: {0}"), GetErrorString(res)), Marshal.GetLastWin32Error());
                }

                // notify driveenumerator about drive locking (needed for exclusive access)
                DriveEnumerator.DriveLocked(nativeDrive, !unlock);
            } else {
                throw new VmException(T._("Drive not opened"));
            }
        }

        /// <summary>
        /// Sector size and last sector number come from two separate native calls; neither returns
        /// a status, so whatever values the library returns are cached as they are.
        /// </summary>
        public override void DetermineGeometry()
        {
            if (redirectedNative != IntPtr.Zero)
            {
                this.sectorSize = GetSectorSizeNative(redirectedNative);
                this.lastSectorNo = GetLastSectorNoNative(redirectedNative);
            }
            else
            {
                throw new VmException(T._("Drive not opened"));
            }
        }

        public override int GetSectorSize()
        {
            return this.sectorSize;
        }

        public override long GetLastSectorNo()
        {
            return this.lastSectorNo;
        }

        public override void ReadSectors(long startSector, int noSectors, byte[] dataBuf)
        {
            if (redirectedNative != IntPtr.Zero)
            {
                int res = ReadSectorsNative(redirectedNative, startSector, noSectors, dataBuf);
                if (res != 0)
                {
                    throw new VmException(res, string.Format(T._("Could not read from drive: {0}"), GetErrorString(res)), Marshal.GetLastWin32Error());
                }
            }
            else
            {
                throw new VmException(T._("Drive not opened"));
            }
        }

        /// <summary>
        /// The read-only check comes before the handle check, so a read-only drive reports "Writing
        /// not supported" even when it is not opened.
        /// </summary>
        public override void WriteSectors(long startSector, int noSectors, byte[] dataBuf) {
            if (readOnly) {
                throw new VmException(T._("Writing not supported"));
            }

            if (redirectedNative != IntPtr.Zero)
            {
                int res = WriteSectorsNative(redirectedNative, startSector, noSectors, dataBuf);
                if (res != 0)
                {
                    throw new VmException(res, string.Format(T._("Could not write to drive: {0}"), GetErrorString(res)), Marshal.GetLastWin32Error());
                }
            }
            else
            {
                throw new VmException(T._("Drive not opened"));
            }
        }

        public override MediumChangeState GetMediumChangeState()
        {
            // Codes outside the three known states come back as NO_CHANGE, and an unopened drive
            // also reports NO_CHANGE instead of throwing.
            if (redirectedNative != IntPtr.Zero)
            {
                return MediumStateChangeFromNative(GetMediumChangeStateNative(redirectedNative));
            }

            return MediumChangeState.NO_CHANGE;
        }

        public override void MediumRemovedForChange()
        {
            // The native notification returns nothing, so no error can be reported here, and
            // nothing happens when the drive is not opened.
            if (redirectedNative != IntPtr.Zero)
            {
                MediumRemovedForChangeNative(redirectedNative);
            }
        }

        public override void MediumInsertedAfterChange()
        {
            // As with removal, the insert notification has no result to check and is skipped when
            // there is no handle.
            if (redirectedNative != IntPtr.Zero)
            {
                MediumInsertedAfterChangeNative(redirectedNative);
            }
        }

        /// <summary>
        /// Both API classes bind the same entry points and differ only in the library file, so the
        /// process bitness alone selects which one is loaded.
        /// </summary>
        private void LoadApi()
        {
            if (NativeLibraryLoader.Is64Bit())
            {
                nativeApi = new RedirectedDriveNativeApiX64();
            }
            else
            {
                nativeApi = new RedirectedDriveNativeApiX86();
            }
        }

        /// <summary>
        /// Resetting the size together with the pointer makes the next AllocateNativeArray allocate
        /// again instead of using freed memory.
        /// </summary>
        private void FreeNativeArray() {
            if (nativeArray != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(nativeArray);
                nativeArray = IntPtr.Zero;
                nativeArraySize = 0;
            }
        }

        /// <summary>
        /// The buffer only grows: after a 2048-byte request, a 1024-byte request reuses it, while a
        /// 4096-byte request frees it and allocates 4096 bytes. Old contents are not kept, which is
        /// fine because every read and write fills the buffer before using it.
        /// </summary>
        private void AllocateNativeArray(int size)
        {
            if (nativeArray == IntPtr.Zero || (nativeArraySize < size))
            {
                FreeNativeArray();
                nativeArray = Marshal.AllocHGlobal(size);
                nativeArraySize = size;
            }
        }

        private IntPtr LoadNative(IntPtr redirectableNative)
        {
            // These private wrappers forward one-to-one to the selected API object, keeping the
            // bitness choice out of the public methods.
            return nativeApi.Load(redirectableNative);
        }

        private void FreeNative(IntPtr redirectedNative)
        {
            nativeApi.Free(redirectedNative);
        }

        private int OpenNative(IntPtr redirectedNative)
        {
            return nativeApi.Open(redirectedNative);
        }

        private int CloseNative(IntPtr redirectedNative)
        {
            return nativeApi.Close(redirectedNative);
        }

        private int LockAccessNative(IntPtr redirectedNative, bool unlock)
        {
            return nativeApi.LockAccess(redirectedNative, unlock);
        }

        private int GetDriveGeometryNative(IntPtr redirectedNative)
        {
            return nativeApi.GetDriveGeometry(redirectedNative);
        }

        private int GetSectorSizeNative(IntPtr redirectedNative)
        {
            return nativeApi.GetSectorSize(redirectedNative);
        }

        private long GetLastSectorNoNative(IntPtr redirectedNative)
        {
            return nativeApi.GetLastSectorNo(redirectedNative);
        }

        private int ReadSectorsNative(IntPtr redirectedNative, long startSector, int noSectors, byte[] dataBuf)
        {
            // The byte count is derived from the cached sector size, so DetermineGeometry must
            // have run on an open drive before any read.
            int bytesToRead = noSectors * sectorSize;
            AllocateNativeArray(bytesToRead);
            // The library fills the shared unmanaged buffer, and the requested bytes are then
            // copied into the managed array before the status is returned to ReadSectors.
            int res = nativeApi.ReadSectors(redirectedNative, startSector, noSectors, nativeArray);
            Marshal.Copy(nativeArray, dataBuf, 0, bytesToRead);

            return res;
        }

        private int WriteSectorsNative(IntPtr redirectedNative, long startSector, int noSectors, byte[] dataBuf)
        {
            int bytesToWrite = noSectors * sectorSize;
            AllocateNativeArray(bytesToWrite);
            // Data moves into the unmanaged buffer first, because the native write reads only from
            // that buffer and never from the managed array.
            Marshal.Copy(dataBuf, 0, nativeArray, bytesToWrite);

            return nativeApi.WriteSectors(redirectedNative, startSector, noSectors, nativeArray);
        }

        private int GetMediumChangeStateNative(IntPtr redirectedNative) {
            return nativeApi.GetMediumChangeState(redirectedNative);
        }

        private void MediumRemovedForChangeNative(IntPtr redirectedNative)
        {
            nativeApi.MediumRemovedForChange(redirectedNative);
        }

        private void MediumInsertedAfterChangeNative(IntPtr redirectedNative)
        {
            nativeApi.MediumInsertedAfterChange(redirectedNative);
        }

        /// <summary>
        /// The numeric cases come from the constants above, so those constants must match the
        /// states returned by the native library.
        /// </summary>
        private MediumChangeState MediumStateChangeFromNative(int nativeState)
        {
            switch (nativeState)
            {
                case NativeStateNoChange:
                    return MediumChangeState.NO_CHANGE;
                case NativeStateRemoved:
                    return MediumChangeState.REMOVED;
                case NativeStateChanged:
                    return MediumChangeState.CHANGED;
                default:
                    return MediumChangeState.NO_CHANGE;
            }
        }

        /// <summary>
        /// Static and internal so other redirected drive classes can format the same status codes.
        /// READ_OK_WITH_WARNING also reads as "No error", and any value outside the listed
        /// ReadError members falls through to "Unknown error".
        /// </summary>
        internal static String GetErrorString(int errorCode)
        {
            switch ((ReadError) errorCode)
            {
                case ReadError.READ_OK:
                    return T._("No error");
                case ReadError.ACCESS_DENIED:
                    return T._("Cannot open drive, probably an access rights problem");
                case ReadError.NO_MEDIUM:
                    return T._("No Medium inserted or drive access error");
                case ReadError.READ_ERROR:
                    return T._("I/O error while accessing the drive");
                case ReadError.NOT_SUPPORTED:
                    return T._("This drive type does not support Drive Redirection");
                case ReadError.READ_OK_WITH_WARNING:
                    return T._("No error");
                case ReadError.UNKNOWN_ERROR:
                    return T._("Unknown error");
                case ReadError.DRIVE_LOCK_ERROR:
                    return T._("Locking drive failed");
                case ReadError.MEDIUM_CHANGING:
                    return T._("Medium changing in progress");
            }

            return T._("Unknown error");
        }

        /// <summary>
        /// One abstract method per native export; the entry point names are shared constants so the
        /// 32-bit and 64-bit subclasses bind the same exported functions.
        /// </summary>
        private abstract class RedirectedDriveNativeApi
        {

            protected const String LoadEntryPoint = "csharp_RedirectedDrive_load";
            protected const String FreeEntryPoint = "csharp_RedirectedDrive_free";
            protected const String OpenEntryPoint = "csharp_RedirectedDrive_open";
            protected const String CloseEntryPoint = "csharp_RedirectedDrive_close";
            protected const String LockAccessEntryPoint = "csharp_RedirectedDrive_lockAccess";
            protected const String GetDriveGeometryEntryPoint = "csharp_RedirectedDrive_getDriveGeometry";
            protected const String GetSectorSizeEntryPoint = "csharp_RedirectedDrive_getSectorSize";
            protected const String GetLastSectorNoEntryPoint = "csharp_RedirectedDrive_getLastSectorNo";
            protected const String ReadSectorsEntryPoint = "csharp_RedirectedDrive_readSectors";
            protected const String WriteSectorsEntryPoint = "csharp_RedirectedDrive_writeSectors";
            protected const String GetMediumChangeStateEntryPoint = "csharp_RedirectedDrive_getMediumChangeState";
            protected const String MediumRemovedForChangeEntryPoint = "csharp_RedirectedDrive_mediumRemovedForChange";
            protected const String MediumInsertedAfterChangeEntryPoint = "csharp_RedirectedDrive_mediumInsertedAfterChange";

            internal abstract IntPtr Load(IntPtr redirectableNative);
            internal abstract void Free(IntPtr redirectedNative);
            internal abstract int Open(IntPtr redirectedNative);
            internal abstract int Close(IntPtr redirectedNative);
            internal abstract int LockAccess(IntPtr redirectedNative, bool unlock);
            internal abstract int GetDriveGeometry(IntPtr redirectedNative);
            internal abstract int GetSectorSize(IntPtr redirectedNative);
            internal abstract long GetLastSectorNo(IntPtr redirectedNative);
            internal abstract int ReadSectors(IntPtr redirectedNative, long startSector, int noSectors, IntPtr dataBuf);
            internal abstract int WriteSectors(IntPtr redirectedNative, long startSector, int noSectors, IntPtr dataBuf);
            internal abstract int GetMediumChangeState(IntPtr redirectedNative);
            internal abstract void MediumRemovedForChange(IntPtr redirectedNative);
            internal abstract void MediumInsertedAfterChange(IntPtr redirectedNative);

        }

        /// <summary>
        /// Binds each entry point in the 32-bit library with the Cdecl convention; the library file
        /// is located and loaded when one of these methods is first called.
        /// </summary>
        private class RedirectedDriveNativeApiX86 : RedirectedDriveNativeApi
        {
            private const String LibName = "DrvRedirNative2_x86.dll";

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = LoadEntryPoint)]
            private static extern IntPtr LoadNative(IntPtr redirectableNative);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = FreeEntryPoint)]
            private static extern void FreeNative(IntPtr redirectedNative);

            /// <summary>
            /// SetLastError is set only on open, close, lock, geometry, read and write, so
            /// Marshal.GetLastWin32Error is meaningful only after those calls.
            /// </summary>
            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = OpenEntryPoint, SetLastError = true)]
            private static extern int OpenNative(IntPtr redirectedNative);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = CloseEntryPoint, SetLastError = true)]
            private static extern int CloseNative(IntPtr redirectedNative);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = LockAccessEntryPoint, SetLastError = true)]
            private static extern int LockAccessNative(IntPtr redirectedNative, bool unlock);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = GetDriveGeometryEntryPoint, SetLastError = true)]
            private static extern int GetDriveGeometryNative(IntPtr redirectedNative);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = GetSectorSizeEntryPoint)]
            private static extern int GetSectorSizeNative(IntPtr redirectedNative);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = GetLastSectorNoEntryPoint)]
            private static extern long GetLastSectorNoNative(IntPtr redirectedNative);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = ReadSectorsEntryPoint, SetLastError = true)]
            private static extern int ReadSectorsNative(IntPtr redirectedNative, long startSector, int noSectors, IntPtr dataBuf);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = WriteSectorsEntryPoint, SetLastError = true)]
            private static extern int WriteSectorsNative(IntPtr redirectedNative, long startSector, int noSectors, IntPtr dataBuf);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = GetMediumChangeStateEntryPoint)]
            private static extern int GetMediumChangeStateNative(IntPtr redirectedNative);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = MediumRemovedForChangeEntryPoint)]
            private static extern void MediumRemovedForChangeNative(IntPtr redirectedNative);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = MediumInsertedAfterChangeEntryPoint)]
            private static extern void MediumInsertedAfterChangeNative(IntPtr redirectedNative);

            /// <summary>
            /// Each override forwards unchanged to the matching import, so the base class methods
            /// map one-to-one onto native exports.
            /// </summary>
            internal override IntPtr Load(IntPtr redirectableNative)
            {
                return LoadNative(redirectableNative);
            }

            internal override void Free(IntPtr redirectedNative)
            {
                 FreeNative(redirectedNative);
            }

            internal override int Open(IntPtr redirectedNative)
            {
                return OpenNative(redirectedNative);
            }

            internal override int Close(IntPtr redirectedNative)
            {
                return CloseNative(redirectedNative);
            }

            internal override int LockAccess(IntPtr redirectedNative, bool unlock)
            {
                return LockAccessNative(redirectedNative, unlock);
            }

            internal override int GetDriveGeometry(IntPtr redirectedNative)
            {
                return GetDriveGeometryNative(redirectedNative);
            }

            internal override int GetSectorSize(IntPtr redirectedNative)
            {
                return GetSectorSizeNative(redirectedNative);
            }

            internal override long GetLastSectorNo(IntPtr redirectedNative)
            {
                return GetLastSectorNoNative(redirectedNative);
            }

            internal override int ReadSectors(IntPtr redirectedNative, long startSector, int noSectors, IntPtr dataBuf)
            {
                return ReadSectorsNative(redirectedNative, startSector, noSectors, dataBuf);
            }

            internal override int WriteSectors(IntPtr redirectedNative, long startSector, int noSectors, IntPtr dataBuf)
            {
                return WriteSectorsNative(redirectedNative, startSector, noSectors, dataBuf);
            }

            internal override int GetMediumChangeState(IntPtr redirectedNative)
            {
                return GetMediumChangeStateNative(redirectedNative);
            }

            internal override void MediumRemovedForChange(IntPtr redirectedNative)
            {
                MediumRemovedForChangeNative(redirectedNative);
            }

            internal override void MediumInsertedAfterChange(IntPtr redirectedNative)
            {
                MediumInsertedAfterChangeNative(redirectedNative);
            }
        }

        /// <summary>
        /// Mirror of the 32-bit binding with the same imports and overrides; only the library name
        /// differs.
        /// </summary>
        private class RedirectedDriveNativeApiX64 : RedirectedDriveNativeApi
        {
            private const String LibName = "DrvRedirNative2_x64.dll";

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = LoadEntryPoint)]
            private static extern IntPtr LoadNative(IntPtr redirectableNative);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = FreeEntryPoint)]
            private static extern void FreeNative(IntPtr redirectedNative);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = OpenEntryPoint, SetLastError = true)]
            private static extern int OpenNative(IntPtr redirectedNative);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = CloseEntryPoint, SetLastError = true)]
            private static extern int CloseNative(IntPtr redirectedNative);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = LockAccessEntryPoint, SetLastError = true)]
            private static extern int LockAccessNative(IntPtr redirectedNative, bool unlock);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = GetDriveGeometryEntryPoint, SetLastError = true)]
            private static extern int GetDriveGeometryNative(IntPtr redirectedNative);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = GetSectorSizeEntryPoint)]
            private static extern int GetSectorSizeNative(IntPtr redirectedNative);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = GetLastSectorNoEntryPoint)]
            private static extern long GetLastSectorNoNative(IntPtr redirectedNative);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = ReadSectorsEntryPoint, SetLastError = true)]
            private static extern int ReadSectorsNative(IntPtr redirectedNative, long startSector, int noSectors, IntPtr dataBuf);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = WriteSectorsEntryPoint, SetLastError = true)]
            private static extern int WriteSectorsNative(IntPtr redirectedNative, long startSector, int noSectors, IntPtr dataBuf);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = GetMediumChangeStateEntryPoint)]
            private static extern int GetMediumChangeStateNative(IntPtr redirectedNative);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = MediumRemovedForChangeEntryPoint)]
            private static extern void MediumRemovedForChangeNative(IntPtr redirectedNative);

            [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = MediumInsertedAfterChangeEntryPoint)]
            private static extern void MediumInsertedAfterChangeNative(IntPtr redirectedNative);

            internal override IntPtr Load(IntPtr redirectableNative)
            {
                return LoadNative(redirectableNative);
            }

            internal override void Free(IntPtr redirectedNative)
            {
                 FreeNative(redirectedNative);
            }

            internal override int Open(IntPtr redirectedNative)
            {
                return OpenNative(redirectedNative);
            }

            internal override int Close(IntPtr redirectedNative)
            {
                return CloseNative(redirectedNative);
            }

            internal override int LockAccess(IntPtr redirectedNative, bool unlock)
            {
                return LockAccessNative(redirectedNative, unlock);
            }

            internal override int GetDriveGeometry(IntPtr redirectedNative)
            {
                return GetDriveGeometryNative(redirectedNative);
            }

            internal override int GetSectorSize(IntPtr redirectedNative)
            {
                return GetSectorSizeNative(redirectedNative);
            }

            internal override long GetLastSectorNo(IntPtr redirectedNative)
            {
                return GetLastSectorNoNative(redirectedNative);
            }

            internal override int ReadSectors(IntPtr redirectedNative, long startSector, int noSectors, IntPtr dataBuf)
            {
                return ReadSectorsNative(redirectedNative, startSector, noSectors, dataBuf);
            }

            internal override int WriteSectors(IntPtr redirectedNative, long startSector, int noSectors, IntPtr dataBuf)
            {
                return WriteSectorsNative(redirectedNative, startSector, noSectors, dataBuf);
            }

            internal override int GetMediumChangeState(IntPtr redirectedNative)
            {
                return GetMediumChangeStateNative(redirectedNative);
            }

            internal override void MediumRemovedForChange(IntPtr redirectedNative)
            {
                MediumRemovedForChangeNative(redirectedNative);
            }

            internal override void MediumInsertedAfterChange(IntPtr redirectedNative)
            {
                MediumInsertedAfterChangeNative(redirectedNative);
            }
        }

    }
}
