/*
 * Tells whether the running system is Windows NT-based and at least a given release, by comparing
 * the major and minor numbers of Environment.OSVersion.
 */
using System;

namespace Com.Jalsarix.Core
{
    public static class WindowsVersion
    {
        public static bool IsVistaOrHigher()
        {
            // Every check here returns false on any platform other than Win32NT.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            // Major version 6 covers Vista, 7, 8 and 8.1, so any 6.x or later version passes.
            return Environment.OSVersion.Version.Major >= 6;
        }

        public static bool IsWin7OrHigher()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            // Windows 7 has 6.1
            return (Environment.OSVersion.Version.Major > 6) ||
                (Environment.OSVersion.Version.Major == 6 &&
                 Environment.OSVersion.Version.Minor >= 1);
        }

        public static bool IsWin8OrHigher()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            // Windows 8 has 6.2
            return (Environment.OSVersion.Version.Major > 6) ||
                (Environment.OSVersion.Version.Major == 6 &&
                 Environment.OSVersion.Version.Minor >= 2);
        }

        public static bool IsWin81OrHigher()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            // Windows 8.1 has 6.3
            return (Environment.OSVersion.Version.Major > 6) ||
                (Environment.OSVersion.Version.Major == 6 &&
                 Environment.OSVersion.Version.Minor >= 3);
        }

        public static bool IsWin10OrHigher()
        {
            // Without a manifest declaring support for newer Windows, Environment.OSVersion can
            // report 6.2 on Windows 8.1 and 10, so this check and the 8.1 check may then return
            // false.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            // Windows 10 has 10.x
            return Environment.OSVersion.Version.Major >= 10;
        }
    }
}
