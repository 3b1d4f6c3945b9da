using System;
using System.Drawing;
using System.Windows.Forms;
using Com.Jalsarix.RcCore;

namespace Com.Jalsarix.KxGui.Scan
{
    /// <summary>
    /// The scan options as they are stored ("160x120", "Horizontal") and shown, the status LED of a
    /// port's state and its tooltip.
    /// </summary>
    public static class ScanUtils
    {
        public static string SizeToXmlString(Size size)
        {
            return size.Width + "x" + size.Height;
        }

        /// <summary>The stored size; 160x120 for a missing or unreadable one.</summary>
        public static Size SizeFromXmlString(string s)
        {
            string[] parts = (s ?? "").Split('x');
            int w, h;
            if (parts.Length == 2 && int.TryParse(parts[0], out w) && int.TryParse(parts[1], out h))
            {
                return new Size(w, h);
            }
            return new Size(160, 120);
        }

        public static string OrientationToXmlString(Orientation orientation)
        {
            return orientation.ToString();
        }

        /// <summary>The stored orientation; horizontal for a missing or unreadable one.</summary>
        public static Orientation OrientationFromXmlString(string s)
        {
            Orientation o;
            return Enum.TryParse(s, true, out o) ? o : Orientation.Horizontal;
        }

        public static string SizeToUiString(Size size)
        {
            return size.Width + " x " + size.Height;
        }

        public static Size SizeFromUiString(string s)
        {
            return SizeFromXmlString((s ?? "").Replace(" ", ""));
        }

        public static string OrientationToUiString(Orientation orientation)
        {
            return orientation == Orientation.Vertical ? KxGuiResources.Scan_Vertical : KxGuiResources.Scan_Horizontal;
        }

        public static Orientation OrientationFromUiString(string s)
        {
            return s == KxGuiResources.Scan_Vertical ? Orientation.Vertical : Orientation.Horizontal;
        }

        /// <summary>The LED of a port's state: green connected, red down, yellow busy, white inactive.</summary>
        public static Bitmap BitmapForState(TargetState state)
        {
            switch (state)
            {
                case TargetState.CONNECTED: return KxGuiResources.img_Common_led_green;
                case TargetState.DOWN: return KxGuiResources.img_Common_led_red;
                case TargetState.BUSY: return KxGuiResources.img_Common_led_yellow;
                default: return KxGuiResources.img_Common_led_white;
            }
        }

        public static string FormatPort(KvmPort port)
        {
            return string.IsNullOrEmpty(port.PortNo) ? port.PortName : port.PortNo + ": " + port.PortName;
        }
    }
}
