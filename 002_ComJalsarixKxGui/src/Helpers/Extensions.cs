/*
 * Adds extension helpers that turn an enum value into its Description attribute text, falling back
 * to the value's name, and that measure a control's display scaling against 96 DPI, using a
 * per-monitor query on Windows 8.1 and later and a graphics-context DPI on Windows 7 and later.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.KxGui.Helpers
{
    /// <summary>
    /// Extension methods for the windows forms.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Extension method to get the description of the Enums.
        /// </summary>
        /// <param name="value">value</param>
        /// <returns>Description</returns>
        public static string GetDescription(this Enum value)
        {
            Type type = value.GetType();
            // GetName returns null for a value matching no single named constant, such as an
            // undefined number, so it skips the lookup and falls back to ToString.
            string name = Enum.GetName(type, value);
            if (name != null)
            {
                FieldInfo field = type.GetField(name);
                if (field != null)
                {
                    DescriptionAttribute attr =
                           Attribute.GetCustomAttribute(field,
                             typeof(DescriptionAttribute)) as DescriptionAttribute;
                    if (attr != null)
                    {
                        return attr.Description;
                    }
                }
            }
            return value.ToString();
        }

        /// <summary>
        /// Get the current scaling factor
        /// </summary>
        /// <returns>Current Scaling factor</returns>
        public static double GetScalingFactor(this Control control)
        {
            // Stays 1.0 when the runtime major version is below 4 or both Windows version checks
            // fail.
            double scaling = 1.0;
            if (Environment.Version.Major >= 4)
            {
                // Win 8.1 or higher
                if (WindowsVersion.IsWin81OrHigher())
                {
                    Win32.POINT pt = new Win32.POINT();
                    // A parentless control's bounds are taken as screen coordinates; the point one
                    // pixel inside its top-left corner selects its monitor, or the nearest one if
                    // off-screen.
                    System.Drawing.Rectangle bounds = control.Parent != null
                        ? control.Parent.RectangleToScreen(control.Bounds)
                        : control.Bounds;
                    pt.x = bounds.Left + 1;
                    pt.y = bounds.Top + 1;
                    IntPtr monitor = Win32.MonitorFromPoint(pt, Win32.MonitorOptions.MONITOR_DEFAULTTONEAREST);
                    UInt32 dpiX;
                    UInt32 dpiY;
                    Win32.GetDpiForMonitor(monitor, Win32.DpiType.Effective, out dpiX, out dpiY);
                    // Only horizontal DPI counts: 144 DPI gives 144 / 96 = 1.5.
                    scaling = (Double)dpiX / 96.0;

                }
                // Windows 7 or higher
                else if (WindowsVersion.IsWin7OrHigher()) 
                {
                    System.Drawing.Graphics g = control.CreateGraphics();
                    try
                    {
                        scaling = g.DpiX / 96.0;
                    }
                    finally
                    {
                        g.Dispose();
                    }
                }
            }
            return scaling;
        }
    }
}
