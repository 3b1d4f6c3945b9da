/*
 * Holds the application-wide settings as an immutable value: the constructor takes every setting
 * at once and copies it into a readonly field, and each property only returns its field. ToString
 * renders one "Name : value" line per setting for logging. Equals compares every setting, so a
 * changed set can be told apart from a stored one. The thumbnail size and scan orientation are
 * kept here as a Size and an Orientation. ScanUtils converts them to their XML string forms
 * wherever text is produced.
 */
using System;
using System.Xml.XPath;
using System.Xml.Serialization;
using log4net;
using log4net.Core;

using Com.Jalsarix.RcCore;
using Com.Jalsarix.KxGui.Scan;
using System.Windows.Forms;
using System.Drawing;

namespace Com.Jalsarix.KxGui.Preferences
{
    public class ApplicationPreferences
    {
        /// <summary>
        /// These are the recognised values for CursorShape. The constructor stores whatever string
        /// it is given and does not check it against this set, so a caller choosing a shape should
        /// pass one of these constants.
        /// </summary>
        public const string CURSOR_SHAPE_DEFAULT = "default";
        public const string CURSOR_SHAPE_DOT = "dot";
        public const string CURSOR_SHAPE_CROSSHAIR = "cross";
        public const string CURSOR_SHAPE_TRANSPARENT = "transparent";

        /// <summary>
        /// Every field is readonly and assigned only in the constructor, so an instance never
        /// changes after construction. A different set of preferences means a new object.
        /// </summary>
        private readonly bool _logEnabled;
        private readonly bool _enableLaunchInFS;
        private readonly int _keyboardType;
        private readonly string _singleMouseExitHotKey;
        private readonly string _scalingHotKey;
        private readonly string _keyboardMenuHotKey;
        private readonly string _connectionExitHotKey;
        private readonly int _broadcastPort;
        private readonly string _screen;
        private readonly bool _enableLaunchWithSMM;
        private readonly bool _enableLaunchWithScaling;
        private readonly bool _pinMenuToolbar;
        private readonly int _scanDisplayInterval;
        private readonly int _portScanInterval;
        /// <summary>
        /// Size is a value type, so Equals compares width and height rather than identity.
        /// </summary>
        private readonly Size _scanThumbnailSize;
        /// <summary>
        /// This is the System.Windows.Forms Orientation enum; its text form comes from
        /// ScanUtils.OrientationToXmlString.
        /// </summary>
        private readonly Orientation _scanOrientation;
        private readonly bool _alwaysShowToolbar;
        private readonly bool _alwaysShowStatusBar;
        private readonly bool _disableHardwareAcceleration;
        private readonly bool _adjustFullScreenToTarget;
        /// <summary>
        /// This holds one of the CURSOR_SHAPE_* strings by convention. Equals compares it with
        /// string ==, which compares by value.
        /// </summary>
        private readonly string _cursorShape;

        public bool LogEnabled
        {
            get { return _logEnabled; }
        }

        public bool EnableLaunchInFS
        {
            get { return _enableLaunchInFS; }
        }

        public int KeyboardType
        {
            get { return _keyboardType; }
        }

        public string SingleMouseExitHotKey
        {
            get { return _singleMouseExitHotKey; }
        }

        public string ScalingHotKey
        {
            get { return _scalingHotKey; }
        }

        public string KeyboardMenuHotKey
        {
            get { return _keyboardMenuHotKey; }
        }

        public string ConnectionExitHotKey
        {
            get { return _connectionExitHotKey; }
        }

        public int BroadcastPort
        {
            get { return _broadcastPort; }
        }

        public string Screen
        {
            get { return _screen; }
        }

        public bool EnableLaunchWithSMM
        {
            get { return _enableLaunchWithSMM; }
        }

        public bool EnableLaunchWithScaling
        {
            get { return _enableLaunchWithScaling; }
        }

        public bool PinMenuToolbar
        {
            get { return _pinMenuToolbar; }
        }

        public int ScanDisplayInterval
        {
            get { return _scanDisplayInterval; }
        }

        public int PortScanInterval
        {
            get { return _portScanInterval; }
        }

        public Size ScanThumbnailSize
        {
            get { return _scanThumbnailSize; }
        }

        public Orientation ScanOrientation
        {
            get { return _scanOrientation; }
        }

        public bool AlwaysShowToolbar
        {
            get { return _alwaysShowToolbar; }
        }

        public bool AlwaysShowStatusBar
        {
            get { return _alwaysShowStatusBar; }
        }

        public bool DisableHardwareAcceleration
        {
            get { return _disableHardwareAcceleration; }
        }

        public bool AdjustFullScreenToTarget
        {
            get { return _adjustFullScreenToTarget; }
        }

        public string CursorShape
        {
            get { return _cursorShape; }
        }

        /// <summary>
        /// The constructor takes all twenty-one settings positionally. Many neighbouring parameters
        /// share a type (runs of bools and of strings), so the compiler will not catch two swapped
        /// arguments of the same type.
        /// </summary>
        public ApplicationPreferences(bool logEnabled,
                                      bool enableLaunchInFS,
                                      int keyboardType,
                                      string singleMouseExitHotKey,
                                      string scalingHotKey,
                                      string keyboardMenuHotKey,
                                      string connectionExitHotKey,
                                      int broadcastPort,
                                      string screen,
                                      bool enableLaunchWithSMM,
                                      bool enableLaunchWithScaling,
                                      bool pinMenuToolbar,
                                      int scanDisplayInterval,
                                      int portScanInterval,
                                      Size scanThumbnailSize,
                                      Orientation scanOrientation,
                                      bool alwaysShowToolbar,
                                      bool alwaysShowStatusBar,
                                      bool disableHardwareAcceleration,
                                      bool adjustFullScreenToTarget,
                                      string cursorShape)
        {
            XmlApplicationPreferences prefs = new XmlApplicationPreferences();
            prefs.LogEnabled = logEnabled;
            prefs.EnableLaunchInFS = enableLaunchInFS;
            prefs.KeyboardType = keyboardType;
            prefs.SingleMouseExitHotKey = singleMouseExitHotKey;
            prefs.ScalingHotKey = scalingHotKey;
            prefs.KeyboardMenuHotKey = keyboardMenuHotKey;
            prefs.ConnectionExitHotKey = connectionExitHotKey;
            prefs.BroadcastPort = broadcastPort;
            prefs.Monitor = screen;
            prefs.EnableLaunchWithSMM = enableLaunchWithSMM;
            prefs.EnableLaunchWithScaling = enableLaunchWithScaling;
            prefs.PinMenuToolbar = pinMenuToolbar;
            prefs.ScanDisplayInterval = scanDisplayInterval;
            prefs.PortScanInterval = portScanInterval;
            prefs.ScanThumbnailSize = ScanUtils.SizeToXmlString(scanThumbnailSize);
            prefs.ScanOrientation = ScanUtils.OrientationToXmlString(scanOrientation);
            prefs.AlwaysShowToolbar = alwaysShowToolbar;
            prefs.AlwaysShowStatusBar = alwaysShowStatusBar;
            prefs.DisableHardwareAcceleration = disableHardwareAcceleration;
            prefs.AdjustFullScreenToTarget = adjustFullScreenToTarget;
            prefs.CursorShape = cursorShape;

            // The fields are assigned in a different order from the parameter list, but each is
            // set once from its matching argument. Adding a setting therefore means adding a
            // parameter, a field, a property and a line here, and extending ToString and Equals to
            // match.
            _logEnabled = logEnabled;
            _enableLaunchInFS = enableLaunchInFS;
            _keyboardMenuHotKey = keyboardMenuHotKey;
            _singleMouseExitHotKey = singleMouseExitHotKey;
            _scalingHotKey = scalingHotKey;
            _connectionExitHotKey = connectionExitHotKey;
            _keyboardType = keyboardType;
            _broadcastPort = broadcastPort;
            _screen = screen;
            _enableLaunchWithSMM = enableLaunchWithSMM;
            _enableLaunchWithScaling = enableLaunchWithScaling;
            _pinMenuToolbar = pinMenuToolbar;
            _scanDisplayInterval = scanDisplayInterval;
            _portScanInterval = portScanInterval;
            _scanThumbnailSize = scanThumbnailSize;
            _scanOrientation = scanOrientation;
            _alwaysShowToolbar = alwaysShowToolbar;
            _alwaysShowStatusBar = alwaysShowStatusBar;
            _disableHardwareAcceleration = disableHardwareAcceleration;
            _adjustFullScreenToTarget = adjustFullScreenToTarget;
            _cursorShape = cursorShape;
        }

        /// <summary>
        /// Builds one "Name : value" line per setting, joined by Environment.NewLine, with no
        /// trailing newline. Size and orientation are rendered through the same ScanUtils
        /// conversions used for XML, not through Size's own ToString.
        /// </summary>
        public override string ToString()
        {
            return "ApplicationPreferences : " + Environment.NewLine +
                "LogEnabled : " + LogEnabled + Environment.NewLine +
                "EnableLaunchInFS : " + EnableLaunchInFS + Environment.NewLine +
                "KeyboardType : " + KeyboardType + Environment.NewLine +
                "SingleMouseExitHotKey : " + SingleMouseExitHotKey + Environment.NewLine +
                "ScalingHotkey : " + ScalingHotKey + Environment.NewLine +
                "KeyboardMenuHotKey : " + KeyboardMenuHotKey + Environment.NewLine +
                "ConnectionExitHotKey : " + ConnectionExitHotKey + Environment.NewLine +
                "BroadcastPort : " + BroadcastPort + Environment.NewLine +
                "Screen : " + Screen + Environment.NewLine +
                "EnableLaunchWithSMM : " + EnableLaunchWithSMM + Environment.NewLine +
                "EnableLaunchWithScaling : " + EnableLaunchWithScaling + Environment.NewLine +
                "PinMenuToolbar : " + PinMenuToolbar + Environment.NewLine +
                "ScanDisplayInterval : " + ScanDisplayInterval + Environment.NewLine +
                "PortScanInterval : " + PortScanInterval + Environment.NewLine +
                "ScanThumbnailSize : " + ScanUtils.SizeToXmlString(ScanThumbnailSize) + Environment.NewLine +
                "ScanOrientation : " + ScanUtils.OrientationToXmlString(ScanOrientation) + Environment.NewLine +
                "AlwaysShowToolbar : " + AlwaysShowToolbar + Environment.NewLine +
                "AlwaysShowStatusBar : " + AlwaysShowStatusBar + Environment.NewLine +
                "DisableHardwareAcceleration : " + DisableHardwareAcceleration + Environment.NewLine +
                "AdjustFullScreenToTarget : " + AdjustFullScreenToTarget + Environment.NewLine +
                "CursorShape : " + CursorShape;
        }

        /// <summary>
        /// Only an object whose runtime type is exactly ApplicationPreferences can be equal; null
        /// or a subclass instance gives false. Otherwise all twenty-one settings must match, and
        /// &amp;&amp; stops at the first difference.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj != null && obj.GetType().Equals(typeof(ApplicationPreferences)))
            {
                ApplicationPreferences toCompare = obj as ApplicationPreferences;
                return (LogEnabled == toCompare.LogEnabled) &&
                    (EnableLaunchInFS == toCompare.EnableLaunchInFS) &&
                    (KeyboardType == toCompare.KeyboardType) &&
                    (Object.Equals(SingleMouseExitHotKey, toCompare.SingleMouseExitHotKey)) &&
                    (Object.Equals(ScalingHotKey, toCompare.ScalingHotKey)) &&
                    (Object.Equals(KeyboardMenuHotKey, toCompare.KeyboardMenuHotKey)) &&
                    (Object.Equals(ConnectionExitHotKey, toCompare.ConnectionExitHotKey)) &&
                    (BroadcastPort == toCompare.BroadcastPort) &&
                    (Object.Equals(Screen, toCompare.Screen)) &&
                    (EnableLaunchWithSMM == toCompare.EnableLaunchWithSMM) &&
                    (EnableLaunchWithScaling == toCompare.EnableLaunchWithScaling) &&
                    (PinMenuToolbar == toCompare.PinMenuToolbar) &&
                    (ScanDisplayInterval == toCompare.ScanDisplayInterval) &&
                    (PortScanInterval == toCompare.PortScanInterval) &&
                    (Object.Equals(ScanThumbnailSize, toCompare.ScanThumbnailSize)) &&
                    (ScanOrientation == toCompare.ScanOrientation) &&
                    (AlwaysShowToolbar == toCompare.AlwaysShowToolbar) &&
                    (AlwaysShowStatusBar == toCompare.AlwaysShowStatusBar) &&
                    (DisableHardwareAcceleration == toCompare.DisableHardwareAcceleration) &&
                    (AdjustFullScreenToTarget == toCompare.AdjustFullScreenToTarget) &&
                    (CursorShape == toCompare.CursorShape);
            }
            return false;
        }


        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
