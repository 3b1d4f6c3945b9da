/*
 * Holds the application options in the shape XmlSerializer reads and writes: one root element
 * named ApplicationPreferences with a child element for each public property. Each property is a
 * plain value or a string, so an element missing from the stored XML leaves that property at its
 * default of false, 0 or null.
 */
using System.Xml.Serialization;

namespace Com.Jalsarix.KxGui.Preferences
{
    /// <summary>
    /// The application options as they are stored; ApplicationPreferences is built from it.
    /// </summary>
    [XmlRoot("ApplicationPreferences")]
    public class XmlApplicationPreferences
    {
        public bool LogEnabled { get; set; }
        public bool EnableLaunchInFS { get; set; }
        public int KeyboardType { get; set; }
        public string SingleMouseExitHotKey { get; set; }
        public string ScalingHotKey { get; set; }
        public string KeyboardMenuHotKey { get; set; }
        public string ConnectionExitHotKey { get; set; }
        public int BroadcastPort { get; set; }
        /// <summary>The name of the screen to start on; null for the parent's.</summary>
        public string Monitor { get; set; }
        public bool EnableLaunchWithSMM { get; set; }
        public bool EnableLaunchWithScaling { get; set; }
        public bool PinMenuToolbar { get; set; }
        public int ScanDisplayInterval { get; set; }
        public int PortScanInterval { get; set; }
        /// <summary>
        /// Sizes and orientations are held as text; ScanUtils converts strings such as "160x120"
        /// and the Orientation enum names to and from Size and Orientation, and falls back to
        /// 160x120 and horizontal when the text cannot be read.
        /// </summary>
        public string ScanThumbnailSize { get; set; }
        public string ScanOrientation { get; set; }
        public bool AlwaysShowToolbar { get; set; }
        public bool AlwaysShowStatusBar { get; set; }
        public bool DisableHardwareAcceleration { get; set; }
        public bool AdjustFullScreenToTarget { get; set; }
        public string CursorShape { get; set; }
    }
}
