using System;
using Microsoft.Win32;

namespace Com.Jalsarix.Core.Impl
{
    /// <summary>
    /// Follows the session lock state through the session-switch events; a platform without them
    /// is always unlocked.
    /// </summary>
    internal static class WorkstationUnlockDetectorImpl
    {
        private static volatile bool locked;

        static WorkstationUnlockDetectorImpl()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                SystemEvents.SessionSwitch += (s, e) =>
                {
                    if (e.Reason == SessionSwitchReason.SessionLock)
                        locked = true;
                    else if (e.Reason == SessionSwitchReason.SessionUnlock)
                        locked = false;
                };
            }
        }

        public static bool IsWorkstationUnlocked()
        {
            return !locked;
        }
    }
}
