/*
 * Same shape as DriveNative: a Drive plus a native pointer set once in the constructor, with
 * naming and type behaviour inherited unchanged.
 */
using log4net;
using System;

namespace Com.Jalsarix.VmCore.Impl.Media
{
    internal class DriveNativeForLsp : Drive
    {
        public IntPtr NativePtr { get; private set; }
        public DriveNativeForLsp(string driveName, VmCoreConstants.DriveType driveType, IntPtr nativePtr, ILog logger)
            : base(driveName, driveType, logger)
        {
            NativePtr = nativePtr;
        }
    }
}
