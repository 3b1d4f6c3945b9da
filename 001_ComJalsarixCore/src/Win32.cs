/*
 * Declares the user32, gdi32, shcore, shell32 and urlmon functions the client calls, with the
 * structs, enums and constants they take. Each private import sits behind a public wrapper that
 * checks IsWindows. Off Windows the wrapper returns a neutral value, does nothing, or does the
 * work with Windows Forms, as SetCapture, ReleaseCapture and PostQuitMessage do. The public gdi32
 * imports have no such check.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Com.Jalsarix.Core
{
    /// <summary>
    /// The Windows API calls of the client. Off Windows the calls that have a managed equivalent
    /// take it, and those that only tune Windows do nothing.
    /// </summary>
    public static class Win32
    {
        /// <summary>
        /// Sent through SendMessage with a nonzero lParam, this puts the elevation shield on a
        /// button.
        /// </summary>
        public const uint BCM_SETSHIELD = 0x160C;
        /// <summary>
        /// The urlmon session option that holds the user agent string, read and set through
        /// UrlMkGetSessionOption and UrlMkSetSessionOption.
        /// </summary>
        public const int URLMON_OPTION_USERAGENT = 0x10000001;

        private static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        /// <summary>
        /// Sequential layout keeps x before y as in the native POINT, so the struct can be passed
        /// by value to MonitorFromPoint.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
        }

        public enum StretchMode
        {
            COLORONCOLOR = 3,
            HALFTONE = 4
        }

        public enum TernaryRasterOperations : uint
        {
            SRCCOPY = 0x00CC0020
        }

        public enum MonitorOptions : uint
        {
            /// <summary>
            /// Makes MonitorFromPoint return the nearest monitor, rather than none, when the point
            /// lies off every screen.
            /// </summary>
            MONITOR_DEFAULTTONEAREST = 2
        }

        public enum DpiType
        {
            Effective = 0
        }

        public enum OLECMDID
        {
            /// <summary>
            /// Passed to ExecWB with the zoom percent in pvaIn to set the page zoom.
            /// </summary>
            OLECMDID_OPTICAL_ZOOM = 63
        }

        public enum OLECMDEXECOPT
        {
            OLECMDEXECOPT_DONTPROMPTUSER = 2
        }

        /// <summary>
        /// The one method of the browser's automation interface that the client calls; the slots
        /// before it keep the interface's layout.
        /// </summary>
        [ComImport, Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        public interface IWebBrowser2
        {
            [DispId(0x1F6)]
            void ExecWB(OLECMDID cmdID, OLECMDEXECOPT cmdexecopt, ref object pvaIn, ref object pvaOut);
        }

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessageNative(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        public static IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            // Off Windows the message is dropped and IntPtr.Zero is the result.
            return IsWindows ? SendMessageNative(hWnd, msg, wParam, lParam) : IntPtr.Zero;
        }

        [DllImport("user32.dll", EntryPoint = "SetCapture")]
        private static extern IntPtr SetCaptureNative(IntPtr hWnd);

        public static IntPtr SetCapture(IntPtr hWnd)
        {
            if (IsWindows)
            {
                return SetCaptureNative(hWnd);
            }
            // Off Windows only a managed control can take the capture. A handle with no Control
            // behind it is ignored, and no previous holder is reported, so IntPtr.Zero is
            // returned.
            Control c = Control.FromHandle(hWnd);
            if (c != null)
            {
                c.Capture = true;
            }
            return IntPtr.Zero;
        }

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCaptureNative();

        public static bool ReleaseCapture()
        {
            if (IsWindows)
            {
                return ReleaseCaptureNative();
            }
            // Control.FromHandle of IntPtr.Zero gives null, so when no control holds the capture
            // nothing changes and true is still returned.
            Control c = Control.FromHandle(GetCaptureHandle());
            if (c != null)
            {
                c.Capture = false;
            }
            return true;
        }

        private static IntPtr GetCaptureHandle()
        {
            // Searches the forms in Application.OpenForms order and returns the handle of the
            // first capturing control, or IntPtr.Zero when none has it.
            foreach (Form f in Application.OpenForms)
            {
                Control c = FindCapture(f);
                if (c != null)
                {
                    return c.Handle;
                }
            }
            return IntPtr.Zero;
        }

        private static Control FindCapture(Control parent)
        {
            // The search is depth-first with the parent checked before its children, so a form
            // holding the capture itself is found before any of its controls.
            if (parent.Capture)
            {
                return parent;
            }
            foreach (Control child in parent.Controls)
            {
                Control c = FindCapture(child);
                if (c != null)
                {
                    return c;
                }
            }
            return null;
        }

        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        private static extern bool SetProcessDPIAwareNative();

        public static bool SetProcessDPIAware()
        {
            // Off Windows it does nothing and reports success.
            return !IsWindows || SetProcessDPIAwareNative();
        }

        public const int WPF_RESTORETOMAXIMIZED = 0x0002;

        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPLACEMENT
        {
            /// <summary>
            /// length must hold the struct's size before GetWindowPlacement is called: 3 ints, 2
            /// POINTs of 2 ints each and 4 ints make 11 ints, so Marshal.SizeOf gives 44.
            /// </summary>
            public int length;
            public int flags;
            public int showCmd;
            public POINT ptMinPosition;
            public POINT ptMaxPosition;
            public int left, top, right, bottom;
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowPlacement")]
        private static extern bool GetWindowPlacementNative(IntPtr hWnd, ref WINDOWPLACEMENT placement);

        /// <summary>
        /// Reads the window's placement; off Windows there is none and the call returns false.
        /// </summary>
        public static bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT placement)
        {
            return IsWindows && GetWindowPlacementNative(hWnd, ref placement);
        }

        [DllImport("user32.dll", EntryPoint = "PostQuitMessage")]
        private static extern void PostQuitMessageNative(int exitCode);

        /// <summary>
        /// Ends the message loop of the calling thread.
        /// </summary>
        public static void PostQuitMessage(int exitCode)
        {
            if (IsWindows)
            {
                PostQuitMessageNative(exitCode);
            }
            else
            {
                // Application.ExitThread ends the calling thread's message loop and closes its
                // forms; the exit code goes unused.
                Application.ExitThread();
            }
        }

        [DllImport("user32.dll", EntryPoint = "MonitorFromPoint")]
        private static extern IntPtr MonitorFromPointNative(POINT pt, MonitorOptions dwFlags);

        public static IntPtr MonitorFromPoint(POINT pt, MonitorOptions dwFlags)
        {
            // Off Windows IntPtr.Zero is returned, and GetDpiForMonitor then gives 96 dpi without
            // looking at the handle.
            return IsWindows ? MonitorFromPointNative(pt, dwFlags) : IntPtr.Zero;
        }

        [DllImport("shcore.dll", EntryPoint = "GetDpiForMonitor")]
        private static extern int GetDpiForMonitorNative(IntPtr hmonitor, DpiType dpiType, out uint dpiX, out uint dpiY);

        /// <summary>
        /// Off Windows every monitor has the standard 96 dpi.
        /// </summary>
        public static int GetDpiForMonitor(IntPtr hmonitor, DpiType dpiType, out uint dpiX, out uint dpiY)
        {
            if (IsWindows)
            {
                return GetDpiForMonitorNative(hmonitor, dpiType, out dpiX, out dpiY);
            }
            // 0 is S_OK, so callers see success. A scale of dpiX / 96 then comes to 1.0, where 144
            // dpi on Windows would give 1.5.
            dpiX = dpiY = 96;
            return 0;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "ExtractIconEx")]
        private static extern uint ExtractIconExNative(string szFileName, int nIconIndex, ref IntPtr phiconLarge, ref IntPtr phiconSmall, uint nIcons);

        public static uint ExtractIconEx(string szFileName, int nIconIndex, ref IntPtr phiconLarge, ref IntPtr phiconSmall, uint nIcons)
        {
            // Off Windows 0 icons are extracted and both handles keep the values passed in.
            return IsWindows ? ExtractIconExNative(szFileName, nIconIndex, ref phiconLarge, ref phiconSmall, nIcons) : 0;
        }

        /// <summary>
        /// Handles from CreateCompatibleDC are freed with DeleteDC. Objects selected into a DC are
        /// freed with DeleteObject once the previous object has been selected back.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern int SetStretchBltMode(IntPtr hdc, StretchMode iStretchMode);

        [DllImport("gdi32.dll")]
        public static extern bool BitBlt(IntPtr hdc, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, TernaryRasterOperations dwRop);

        [DllImport("gdi32.dll")]
        public static extern bool StretchBlt(IntPtr hdcDest, int nXOriginDest, int nYOriginDest, int nWidthDest, int nHeightDest, IntPtr hdcSrc, int nXOriginSrc, int nYOriginSrc, int nWidthSrc, int nHeightSrc, TernaryRasterOperations dwRop);

        [DllImport("urlmon.dll", CharSet = CharSet.Ansi, EntryPoint = "UrlMkGetSessionOption")]
        private static extern int UrlMkGetSessionOptionNative(int dwOption, StringBuilder pBuffer, int dwBufferLength, ref int pdwBufferLength, int dwReserved);

        /// <summary>
        /// The buffer is read as ANSI: dwBufferLength is its capacity and pdwBufferLength receives
        /// the length urlmon reports. Off Windows 0 is returned and the buffer and length keep
        /// their values.
        /// </summary>
        public static int UrlMkGetSessionOption(int dwOption, StringBuilder pBuffer, int dwBufferLength, ref int pdwBufferLength, int dwReserved)
        {
            return IsWindows ? UrlMkGetSessionOptionNative(dwOption, pBuffer, dwBufferLength, ref pdwBufferLength, dwReserved) : 0;
        }

        [DllImport("urlmon.dll", CharSet = CharSet.Ansi, EntryPoint = "UrlMkSetSessionOption")]
        private static extern int UrlMkSetSessionOptionNative(int dwOption, string pBuffer, int dwBufferLength, int dwReserved);

        public static int UrlMkSetSessionOption(int dwOption, string pBuffer, int dwBufferLength, int dwReserved)
        {
            // Off Windows nothing is set and 0, the success code, is returned.
            return IsWindows ? UrlMkSetSessionOptionNative(dwOption, pBuffer, dwBufferLength, dwReserved) : 0;
        }
    }
}
