/*
 * Public static entry point that forwards the workstation unlock check to its implementation
 * class.
 */
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.Core
{
    public static class WorkstationUnlockDetector
    {
        public static bool IsWorkstationUnlocked()
        {
            return WorkstationUnlockDetectorImpl.IsWorkstationUnlocked();
        }
    }
}
