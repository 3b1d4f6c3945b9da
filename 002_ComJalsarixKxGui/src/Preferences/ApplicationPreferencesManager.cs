/*
 * Holds the current ApplicationPreferences, read once at construction through XmlSerializer and
 * XmlApplicationPreferences, with built-in defaults when loading fails. PersistAppPreferences
 * swaps in new options and writes them back. It then raises the event of each of five option
 * groups whose value differs from the previous options. FromXml and ToXml map between the two
 * classes, turning thumbnail size and orientation to and from strings through ScanUtils.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Com.Jalsarix.KxGui.Scan;
using log4net;

namespace Com.Jalsarix.KxGui.Preferences
{
    /// <summary>
    /// Loads the application options from AppPreferences.xml in Utils.HOME_DIR (defaults when it is
    /// missing or unreadable), stores changed options there and tells the subscribers of each
    /// changed group.
    /// </summary>
    public class ApplicationPreferencesManager
    {
        public delegate void OptionEventHandler(ApplicationPreferencesManager manager);

        private static readonly ILog Logger = LogManager.GetLogger(typeof(ApplicationPreferencesManager));
        /// <summary>
        /// Computed once when the type initializes. Utils.HOME_DIR has already created the folder,
        /// so writing the file later needs no directory check.
        /// </summary>
        private static readonly string Filepath = Path.Combine(Utils.HOME_DIR, "AppPreferences.xml");

        public event OptionEventHandler LogOptionEvent;
        public event OptionEventHandler SingleMouseOptionEvent;
        public event OptionEventHandler FullScreenOptionEvent;
        public event OptionEventHandler ScalingOptionEvent;
        public event OptionEventHandler ConnectionExitOptionEvent;

        /// <summary>
        /// Never null, because the constructor sets it either from the file or from the defaults.
        /// </summary>
        public ApplicationPreferences AppPreferences { get; private set; }

        public ApplicationPreferencesManager()
        {
            AppPreferences = Load();
        }

        private static ApplicationPreferences Load()
        {
            if (File.Exists(Filepath))
            {
                try
                {
                    using (StreamReader r = new StreamReader(Filepath))
                    {
                        return FromXml((XmlApplicationPreferences)new XmlSerializer(typeof(XmlApplicationPreferences)).Deserialize(r));
                    }
                }
                catch (Exception e)
                {
                    // Any failure, such as malformed XML, is logged and falls through to the
                    // defaults, and the file itself is left untouched.
                    Logger.Warn("Error reading " + Filepath + ", using default ApplicationPreferences", e);
                }
            }
            // The arguments follow the order FromXml uses. The fourth to seventh are the single
            // mouse exit, scaling, keyboard menu and connection exit hotkeys; 5000 is
            // BroadcastPort, null is Monitor, and 160 by 120 is the scan thumbnail size.
            return new ApplicationPreferences(false, false, 0, "Ctrl+Alt+Q", "Ctrl+Alt+S", "Ctrl+Alt+M", "Ctrl+Alt+X", 5000, null,
                false, false, false, 10, 10, new System.Drawing.Size(160, 120), System.Windows.Forms.Orientation.Horizontal,
                true, true, false, false, ApplicationPreferences.CURSOR_SHAPE_DEFAULT);
        }

        private static ApplicationPreferences FromXml(XmlApplicationPreferences x)
        {
            return new ApplicationPreferences(x.LogEnabled, x.EnableLaunchInFS, x.KeyboardType, x.SingleMouseExitHotKey, x.ScalingHotKey,
                x.KeyboardMenuHotKey, x.ConnectionExitHotKey, x.BroadcastPort, x.Monitor, x.EnableLaunchWithSMM, x.EnableLaunchWithScaling,
                x.PinMenuToolbar, x.ScanDisplayInterval, x.PortScanInterval, ScanUtils.SizeFromXmlString(x.ScanThumbnailSize),
                ScanUtils.OrientationFromXmlString(x.ScanOrientation), x.AlwaysShowToolbar, x.AlwaysShowStatusBar,
                x.DisableHardwareAcceleration, x.AdjustFullScreenToTarget, x.CursorShape);
        }

        private static XmlApplicationPreferences ToXml(ApplicationPreferences p)
        {
            // The XML Monitor element holds the Screen property.
            return new XmlApplicationPreferences
            {
                LogEnabled = p.LogEnabled, EnableLaunchInFS = p.EnableLaunchInFS, KeyboardType = p.KeyboardType,
                SingleMouseExitHotKey = p.SingleMouseExitHotKey, ScalingHotKey = p.ScalingHotKey, KeyboardMenuHotKey = p.KeyboardMenuHotKey,
                ConnectionExitHotKey = p.ConnectionExitHotKey, BroadcastPort = p.BroadcastPort, Monitor = p.Screen,
                EnableLaunchWithSMM = p.EnableLaunchWithSMM, EnableLaunchWithScaling = p.EnableLaunchWithScaling, PinMenuToolbar = p.PinMenuToolbar,
                ScanDisplayInterval = p.ScanDisplayInterval, PortScanInterval = p.PortScanInterval,
                ScanThumbnailSize = ScanUtils.SizeToXmlString(p.ScanThumbnailSize), ScanOrientation = ScanUtils.OrientationToXmlString(p.ScanOrientation),
                AlwaysShowToolbar = p.AlwaysShowToolbar, AlwaysShowStatusBar = p.AlwaysShowStatusBar,
                DisableHardwareAcceleration = p.DisableHardwareAcceleration, AdjustFullScreenToTarget = p.AdjustFullScreenToTarget,
                CursorShape = p.CursorShape
            };
        }

        /// <summary>
        /// Stores the options and takes them; then the subscribers of each changed group are told:
        /// logging, and the hotkeys of single mouse, full screen, scaling and connection exit.
        /// </summary>
        public void PersistAppPreferences(ApplicationPreferences preferences)
        {
            // AppPreferences is replaced before the file is written, so if the write throws, the
            // new options stay in memory and no event is raised.
            ApplicationPreferences old = AppPreferences;
            AppPreferences = preferences;
            using (StreamWriter w = new StreamWriter(Filepath))
            {
                new XmlSerializer(typeof(XmlApplicationPreferences)).Serialize(w, ToXml(preferences));
            }
            // Fields are compared one by one, strings by value, and only these five raise events,
            // so a change of BroadcastPort alone raises none. Changing only ScalingHotKey from
            // Ctrl+Alt+S to Ctrl+Alt+Z raises ScalingOptionEvent and nothing else.
            Raise(LogOptionEvent, old.LogEnabled != preferences.LogEnabled);
            Raise(SingleMouseOptionEvent, old.SingleMouseExitHotKey != preferences.SingleMouseExitHotKey);
            Raise(FullScreenOptionEvent, old.KeyboardMenuHotKey != preferences.KeyboardMenuHotKey);
            Raise(ScalingOptionEvent, old.ScalingHotKey != preferences.ScalingHotKey);
            Raise(ConnectionExitOptionEvent, old.ConnectionExitHotKey != preferences.ConnectionExitHotKey);
        }

        private void Raise(OptionEventHandler handler, bool changed)
        {
            // The event's delegate is read once into handler, so a null one, meaning no
            // subscribers, is skipped without a race.
            if (changed && handler != null)
            {
                handler(this);
            }
        }
    }
}
