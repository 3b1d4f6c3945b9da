/*
 * A Drive plus a native pointer fixed at construction, with all naming and type behaviour
 * inherited from Drive.
 */
using System;
using log4net;

namespace Com.Jalsarix.VmCore.Impl.Media
{
    internal class DriveNative : Drive
    {
        public IntPtr NativePtr { get; private set; }
        public DriveNative(string driveName, VmCoreConstants.DriveType driveType, IntPtr nativePtr, ILog logger): base(driveName, driveType, logger)
        {
            NativePtr = nativePtr;
        }
    }
}
