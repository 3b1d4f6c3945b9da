using Com.Jalsarix.Core;
using Com.Jalsarix.VmCore.Impl.App;
using Com.Jalsarix.VmCore.Impl.Media;
using log4net;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Com.Jalsarix.VmCore.Impl
{
    /// <summary>
    /// Enumerator for the available drives on a machine.
    /// <para>
    /// If UAC is enabled, this enumerator has to be called with two elevation levels to lock the
    /// physical drives against events from non-elevated processes.
    /// </para>
    /// <para>
    /// If only limited privileges are available, the LSP will be used.
    /// </para>
    /// </summary>
    internal class DriveEnumerator
    {
        /// <summary>
        /// Shared by all enumerator instances, keyed by GetLongName(); any drive listed here is
        /// hidden from every later enumeration until unlocked.
        /// </summary>
        static List<string> lockedDrives = new List<string>();
        static object lockedDrivesMutex = new object();

        ILog logger;

        /* Native Code */
        static readonly object nativeLock = new object();
        /// <summary>
        /// Stays true until one load succeeds, so the version and OS check runs at most once
        /// successfully per process.
        /// </summary>
        static bool loadNativeCode = true;
        /// <summary>
        /// Once set, loading is never retried for the life of the process, even if the cause was
        /// temporary.
        /// </summary>
        static bool nativeCodeFailed = false;

        private abstract class DriveEnumeratorApi
        {
            protected const string EnumerateNativeEntryPoint = "csharp_DriveEnumerator_enumerateNative";
            protected const string ReleaseEnumerationEntryPoint = "csharp_DriveEnumerator_releaseEnumeration";
            protected const string GetNativePtrEntryPoint = "csharp_DriveEnumerator_getNativePtr";
            protected const string GetNativeNameEntryPoint = "csharp_DriveEnumerator_getNativeName";
            protected const string GetNativeTypeEntryPoint = "csharp_DriveEnumerator_getNativeType";

            abstract internal IntPtr Enumerate(bool checkPermission);
            abstract internal void ReleaseEnumeration(IntPtr enumerator);
            abstract internal IntPtr GetNativePtr(IntPtr enumerator, int idx);
            abstract internal string GetNativeName(IntPtr enumerator, int idx);
            abstract internal int GetNativeType(IntPtr enumerator, int idx);
        }

        private class DriveEnumeratorApiX86 : DriveEnumeratorApi
        {
            private const string LibName = "DrvRedirNative2_x86.dll";

            [DllImport(LibName, EntryPoint = EnumerateNativeEntryPoint, CallingConvention = CallingConvention.Cdecl)]
            private static extern IntPtr EnumerateNative(bool checkPermission);

            [DllImport(LibName, EntryPoint = ReleaseEnumerationEntryPoint, CallingConvention = CallingConvention.Cdecl)]
            private static extern void ReleaseEnumerationNative(IntPtr enumeration);

            [DllImport(LibName, EntryPoint = GetNativePtrEntryPoint, CallingConvention = CallingConvention.Cdecl)]
            private static extern IntPtr GetNativePtrNative(IntPtr enumeration, int idx);

            [DllImport(LibName, EntryPoint = GetNativeNameEntryPoint, CallingConvention = CallingConvention.Cdecl)]
            private static extern IntPtr GetNativeNameNative(IntPtr enumeration, int idx);

            [DllImport(LibName, EntryPoint = GetNativeTypeEntryPoint, CallingConvention = CallingConvention.Cdecl)]
            private static extern int GetNativeTypeNative(IntPtr enumeration, int idx);

            override internal IntPtr Enumerate(bool checkPermission)
            {
                return EnumerateNative(checkPermission);
            }

            override internal void ReleaseEnumeration(IntPtr enumerator)
            {
                ReleaseEnumerationNative(enumerator);
            }

            override internal IntPtr GetNativePtr(IntPtr enumerator, int idx)
            {
                return GetNativePtrNative(enumerator, idx);
            }

            override internal string GetNativeName(IntPtr enumerator, int idx)
            {
                return Marshal.PtrToStringAnsi(GetNativeNameNative(enumerator, idx));
            }

            override internal int GetNativeType(IntPtr enumerator, int idx)
            {
                return GetNativeTypeNative(enumerator, idx);
            }
        }

        private class DriveEnumeratorApiX64 : DriveEnumeratorApi
        {
            private const string LibName = "DrvRedirNative2_x64.dll";

            [DllImport(LibName, EntryPoint = EnumerateNativeEntryPoint, CallingConvention = CallingConvention.Cdecl)]
            private static extern IntPtr EnumerateNative(bool checkPermission);

            [DllImport(LibName, EntryPoint = ReleaseEnumerationEntryPoint, CallingConvention = CallingConvention.Cdecl)]
            private static extern void ReleaseEnumerationNative(IntPtr enumeration);

            [DllImport(LibName, EntryPoint = GetNativePtrEntryPoint, CallingConvention = CallingConvention.Cdecl)]
            private static extern IntPtr GetNativePtrNative(IntPtr enumeration, int idx);

            [DllImport(LibName, EntryPoint = GetNativeNameEntryPoint, CallingConvention = CallingConvention.Cdecl)]
            private static extern IntPtr GetNativeNameNative(IntPtr enumeration, int idx);

            [DllImport(LibName, EntryPoint = GetNativeTypeEntryPoint, CallingConvention = CallingConvention.Cdecl)]
            private static extern int GetNativeTypeNative(IntPtr enumeration, int idx);

            override internal IntPtr Enumerate(bool checkPermission)
            {
                return EnumerateNative(checkPermission);
            }

            override internal void ReleaseEnumeration(IntPtr enumerator)
            {
                ReleaseEnumerationNative(enumerator);
            }

            override internal IntPtr GetNativePtr(IntPtr enumerator, int idx)
            {
                return GetNativePtrNative(enumerator, idx);
            }

            override internal string GetNativeName(IntPtr enumerator, int idx)
            {
                return Marshal.PtrToStringAnsi(GetNativeNameNative(enumerator, idx));
            }

            override internal int GetNativeType(IntPtr enumerator, int idx)
            {
                return GetNativeTypeNative(enumerator, idx);
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public DriveEnumerator(ILog logger)
        {
            this.logger = logger;

            LoadApi();
        }

        /// <summary>
        /// Enumerates all available system drives regardless whether the process is elevated or not.
        /// 
        /// Please note, it is important, that this function is called twice, once for the elevated's 
        /// process and a second time for a non-elevated process, if UAC is present. This ensures all
        /// drives are locked against non-elevated access, when redirection starts.
        /// </summary>
        /// <param name="forceLocalLookup">whether the drives should always be looked up locally</param>
        /// <returns>the list of drives</returns>
        public List<RedirectableObject> GetAvailableDrives(bool forceLocalLookup)
        {
            List<RedirectableObject> toReturn;

            // A non-admin process on Vista or later cannot open physical drives itself, so it
            // enumerates without the permission check and gets LSP-backed drive objects.
            if (WindowsVersion.IsVistaOrHigher() && !forceLocalLookup
                && !VistaSecurity.IsAdmin())
            {
                // if Vista and not administrator, use LSP
                try
                {
                    // This takes the native path with checkPermission false rather than
                    // EnumerateLspDrives; the native library must pass the version check first.
                    toReturn = LoadLibrary(logger) ? EnumerateNativeDrives(false) : new List<RedirectableObject>();
                }
                catch (Exception e)
                {
                    logger.Error(T._("Could not enumerate LSP forwarded drives"), e);
                    toReturn = new List<RedirectableObject>();
                }
            }
            else
            {
                // if XP, try native
                try
                {
                    // The native library must pass the version and OS check before any enumeration
                    // entry point is called; on failure an empty list is returned.
                    if (LoadLibrary(logger))
                    {
                        toReturn = EnumerateNativeDrives(true);
                    }
                    else
                    {
                        toReturn = new List<RedirectableObject>();
                    }
                }
                catch (Exception e)
                {
                    logger.Error(T._("Could not enumerate local drives"), e);
                    toReturn = new List<RedirectableObject>();
                }
            }

            return toReturn;
        }

        /// <summary>
        /// Locks a drive for two purposes:
        /// 
        /// <para>If called from an elevated process, so that creating handles from non-elevated processes 
        /// with FILE_SHARE_WRITE will fail with ERROR_ACCESS_ERROR</para>.
        /// 
        /// <para>If called from a non-elevated process, so that drive is not reported by the enumeration of
        /// drives.</para>
        /// </summary>
        /// <param name="drive">the drive to lock or unlock</param>
        /// <param name="locked">if true, it will be locked, else unlocked</param>
        public static void DriveLocked(RedirectableObject drive, bool locked)
        {
            // Drives are matched by long name only, so two objects with the same long name share
            // one lock entry.
            String longName = drive.GetLongName();
            lock (lockedDrivesMutex)
            {
                if (locked)
                {
                    // The contains check keeps the list duplicate-free, so locking twice needs
                    // only one unlock.
                    if (!lockedDrives.Contains(longName))
                    {
                        lockedDrives.Add(longName);
                    }
                }
                else
                {
                    if (lockedDrives.Contains(longName))
                    {
                        lockedDrives.Remove(longName);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the native lib, using the static parameters of NativeLibraryLoader. This step is
        /// necessary before using native functions.
        /// 
        /// The function may be called more than one time, but loads the lib only one time.
        /// </summary>
        /// <returns>true, if lib load was successfull or the previous Load try was successfull</returns>
        private static bool LoadLibrary(log4net.ILog logger)
        {
            lock (nativeLock)
            {
                if (nativeCodeFailed)
                {
                    logger.Info(T._("Loading native code failed before."));
                    return false;
                }

                // Checked under nativeLock so concurrent callers cannot run the version check
                // twice.
                if (loadNativeCode)
                {
                    try
                    {
                        NativeLibraryLoader loader = new NativeLibraryLoader();
                        loader.LoadNativeLibrary();

                        // Cleared only after the version and OS checks passed, so a thrown check
                        // leaves the failure flag set instead.
                        loadNativeCode = false;

                        logger.Info(T._("Loading native code successful."));
                    }
                    catch (Exception e)
                    {
                        nativeCodeFailed = true;
                        logger.Error(T._("Loading native code failed"), e);
                        return false;
                    }
                }
                return true;
            }
        }

        private DriveEnumeratorApi nativeApi;

        private void LoadApi()
        {
            // The pointer size picks the DLL whose bitness matches the process; loading the other
            // one would fail.
            if (NativeLibraryLoader.Is64Bit())
            {
                nativeApi = new DriveEnumeratorApiX64();
            }
            else
            {
                nativeApi = new DriveEnumeratorApiX86();
            }
        }

        private IntPtr EnumerateNative(bool checkPermission)
        {
            return nativeApi.Enumerate(checkPermission);
        }

        private void ReleaseEnumeration(IntPtr enumerator)
        {
            nativeApi.ReleaseEnumeration(enumerator);
        }

        private IntPtr GetNativePtr(IntPtr enumerator, int idx)
        {
            return nativeApi.GetNativePtr(enumerator, idx);
        }

        private String GetNativeName(IntPtr enumerator, int idx)
        {
            return nativeApi.GetNativeName(enumerator, idx);
        }

        private int GetNativeType(IntPtr enumerator, int idx)
        {
            return nativeApi.GetNativeType(enumerator, idx);
        }

        /// <summary>
        /// Filters a list of drive objects (i.e. provided by native code or LSP) whether they are contained in
        /// another list of locked drives. Locked drives than will not be returned by the function.
        /// </summary>
        /// <param name="allDrives">the list that should be filtered</param>
        /// <returns>the filtered list</returns>
        private static List<RedirectableObject> CheckWithLockedDrives(List<RedirectableObject> allDrives)
        {
            List<RedirectableObject> unlocked = new List<RedirectableObject>();

            // Holds the same mutex as DriveLocked so a drive cannot be locked halfway through
            // filtering.
            lock (lockedDrivesMutex)
            {
                foreach (RedirectableObject ro in allDrives)
                {
                    if (!lockedDrives.Contains(ro.GetLongName()))
                    {
                        unlocked.Add(ro);
                    }
                }
            }

            return unlocked;
        }

        /// <summary>
        /// Enumerates drives via LSP
        /// </summary>
        /// <returns></returns>
        private List<RedirectableObject> EnumerateLspDrives()
        {
            return CheckWithLockedDrives(AppLauncher.GetInstance(logger).GetLspClient().GetDrives());
        }

        /// <summary>
        /// Holds the Handle of the native enumeration, so it can be freed by this class
        /// </summary>
        private IntPtr nativeEnum = IntPtr.Zero;

        /// <summary>
        /// Enumerates drives via native code
        /// </summary>
        /// <param name="runLocally">true, if native code is executed locally (e.g. elevated on Vista)</param>
        /// <returns></returns>
        private List<RedirectableObject> EnumerateNativeDrives(bool runLocally)
        {
            // Each new enumeration frees the previous native one, so drive objects from an earlier
            // call may hold pointers into freed memory.
            if (nativeEnum != IntPtr.Zero)
            {
                ReleaseEnumeration(nativeEnum);
            }

            nativeEnum = EnumerateNative(runLocally);

            // Locked drives are filtered after the objects are built, so their native pointers are
            // created but not returned.
            return CheckWithLockedDrives(CreateListFromEnumeration(nativeEnum, runLocally));
        }

        /// <summary>
        /// Creates the list of drives from a native enumeration
        /// </summary>
        /// <param name="enumeration">the enumeration to query</param>
        /// <param name="runLocally">true, if Native code is executed locally</param>
        /// <returns>A list of RedirectableObjects that can be sent back with VmCore#connect</returns>
        private List<RedirectableObject> CreateListFromEnumeration(IntPtr enumeration, bool runLocally)
        {
            List<RedirectableObject> drives = new List<RedirectableObject>();

            int i = 0;
            while (true)
            {
                // A zero pointer marks the end of the native list; there is no separate count, so
                // the index must start at 0 and grow by one.
                IntPtr ptr = GetNativePtr(enumeration, i);
                if (ptr == IntPtr.Zero)
                {
                    break;
                }

                String name = GetNativeName(enumeration, i);
                VmCoreConstants.DriveType dt = DriveTypeFromNative(GetNativeType(enumeration, i));

                // Local enumeration yields DriveNative objects; otherwise DriveNativeForLsp wraps
                // the same native pointer.
                if (runLocally)
                {
                    drives.Add(new DriveNative(name, dt, ptr, logger));
                }
                else
                {
                    drives.Add(new DriveNativeForLsp(name, dt, ptr, logger));
                }

                i++;
            }

            return drives;
        }

        private const int NativeTypeRemovable = 0;
        private const int NativeTypeHardDiskPartition = 1;
        private const int NativeTypeCdRom = 2;
        private const int NativeTypeHardDiskFullDrive = 3;
        private const int NativeTypeHardDiskPartitionExternal = 4;
        private const int NativeTypeHardDiskFullDriveExternal = 5;
        private const int NativeTypeUnknown = -1;

        /// <summary>
        /// Transforms a native drive type to the correct <code>VmCoreConstants.DriveType</code>.
        /// </summary>
        /// <param name="type">the native type indicator</param>
        /// <returns>the <code>VmCoreConstants.DriveType</code></returns>
        private static VmCoreConstants.DriveType DriveTypeFromNative(int type)
        {
            switch (type)
            {
                case NativeTypeRemovable:
                    {
                        return VmCoreConstants.DriveType.REMOVABLE;
                    }
                case NativeTypeHardDiskPartition:
                    {
                        return VmCoreConstants.DriveType.HARD_DISK_PARTITION;
                    }
                case NativeTypeCdRom:
                    {
                        return VmCoreConstants.DriveType.CDROM;
                    }
                case NativeTypeHardDiskFullDrive:
                    {
                        return VmCoreConstants.DriveType.HARD_DISK_FULL;
                    }
                case NativeTypeHardDiskPartitionExternal:
                    {
                        return VmCoreConstants.DriveType.HARD_DISK_PARTITION_EXTERNAL;
                    }
                case NativeTypeHardDiskFullDriveExternal:
                    {
                        return VmCoreConstants.DriveType.HARD_DISK_FULL_EXTERNAL;
                    }
                case NativeTypeUnknown:
                    {
                        return VmCoreConstants.DriveType.UNKNOWN;
                    }
            }
            // Any value not listed, such as a new type added on the native side, also maps to
            // UNKNOWN instead of throwing.
            return VmCoreConstants.DriveType.UNKNOWN;
        }
    }
}
