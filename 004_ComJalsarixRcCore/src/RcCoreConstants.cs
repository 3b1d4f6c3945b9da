using System;
using System.ComponentModel;

namespace Com.Jalsarix.RcCore
{
    /// <summary>
    /// Shared enums for the core. Members without explicit values are numbered by position, so
    /// reordering or inserting a member changes the underlying int of every member after it.
    /// </summary>
    public static class RcCoreConstants
    {
        /// <summary>
        /// Video Color Depth to be used to open a session
        /// </summary>
        public enum ColorDepth
        {
            /// <summary>
            /// COLOR_32_BIT is 0, so default(ColorDepth) is 32-bit colour. BW_1_BIT is 12, and
            /// SUB_YCBCR_233 is the last member at 25.
            /// </summary>
            COLOR_32_BIT,
            COLOR_24_BIT,
            COLOR_16_BIT,
            COLOR_8_BIT,
            COLOR_4_BIT,
            GREY_8_BIT,
            GREY_7_BIT,
            GREY_6_BIT,
            GREY_5_BIT,
            GREY_4_BIT,
            GREY_3_BIT,
            GREY_2_BIT,
            BW_1_BIT,
            SUB_YCBCR_666,
            SUB_YCBCR_655,
            SUB_YCBCR_644,
            SUB_YCBCR_633,
            SUB_YCBCR_555,
            SUB_YCBCR_544,
            SUB_YCBCR_533,
            SUB_YCBCR_444,
            SUB_YCBCR_433,
            SUB_YCBCR_344,
            SUB_YCBCR_333,
            SUB_YCBCR_244,
            SUB_YCBCR_233
        }

        /// <summary>
        /// Utility enum used internally within RcCore to distinguish the encoding wavelet type.
        /// </summary>
        public enum ColorFormat
        {
            RGB24,
            YCBCR420,
            YCBCR422,
            YCBCR444
        }

        /// <summary>
        /// Subsampling mode to request in the ICT encoding pipe.
        /// Sub_Unspecified means / indicates the server default
        /// </summary>
        public enum ColorSubsampling
        {
            /// <summary>
            /// UNSPECIFIED is 0, so an unset field requests the server default. The Description
            /// texts give display labels, and UNSPECIFIED has no label, so callers reading the
            /// attribute must handle its absence.
            /// </summary>
            UNSPECIFIED,
            [Description("4:2:0")]
            SUB_420,
            [Description("4:2:2")]
            SUB_422,
            [Description("4:4:4")]
            SUB_444,
            /// <summary>The GUI's name for 4:4:4, which the device uses where it has it: the same value.</summary>
            [Description("4:4:4")]
            SUB_444_IfAvail = SUB_444
        }

        /// <summary>
        /// Compression modes to be used to open a session
        /// </summary>
        public enum Compression
        {
            /// <summary>
            /// VIDEO_OPTIMIZED is 0 and is what default(Compression) yields.
            /// </summary>
            VIDEO_OPTIMIZED,
            UNCOMPRESSED,
            LEVEL_1,
            LEVEL_2,
            LEVEL_3,
            LEVEL_4,
            LEVEL_5,
            LEVEL_6,
            LEVEL_7,
            LEVEL_8,
            LEVEL_9,
            JPEG_6_25,
            JPEG_9,
            JPEG_12_5,
            JPEG_18,
            JPEG_25,
            JPEG_31,
            JPEG_36,
            JPEG_42,
            JPEG_50,
            JPEG_60,
            JPEG_65,
            JPEG_70,
            JPEG_75,
            JPEG_80,
            JPEG_85,
            JPEG_87_5,
            JPEG_90,
            JPEG_92_5,
            JPEG_93_75,
            JPEG_LOSSLESS,
            LOW_BANDWIDTH_MODE,
            JPEG_MEDIUM,
            JPEG_HIGH,
            JPEGCompression,
            JPEGCompressionExtraLowQuality,
            LAN,
            COMPRESSION_JPEG420
        }

        /// <summary>
        /// The type of interpolation
        /// </summary>
        public enum Interpolation
        {
            /// <summary>
            /// NONE is 0, so an unset interpolation means none.
            /// </summary>
            NONE,
            FAST,
            MEDIUM,
            GOOD,
            BEST
        }

        /// <summary>
        /// No explicit values are given, so each LED's int is its position, from CAPSLOCK = 0 to
        /// KANA = 4.
        /// </summary>
        public enum KeyboardLed
        {
            LED_CAPSLOCK,
            LED_NUMLOCK,
            LED_SCROLLLOCK,
            LED_COMPOSE,
            LED_KANA
        }

        /// <summary>
        /// Global mouse mode
        /// </summary>
        public enum MouseMode
        {
            /// <summary>
            /// The values are explicit, so they stay fixed even if members are reordered. Keep them
            /// explicit when adding modes.
            /// </summary>
            ABSOLUTE = 0,
            AUTOMATIC = 1,
            STANDARD = 2,
            /// <summary>No mouse mode yet: the device has not reported one.</summary>
            Off = 3
        }

        /// <summary>
        /// if auto mouse syncing is performed there are several sync algorithms possible
        /// FAST - uses far locations for mouse sync without regarding the current mouse position
        /// HARD - centers the remote mouse position and uses a effective virtual mouse velocity of 0.5 pixel/ms (a speed close to 0)
        /// NORMAL - trys to syncronize the mouse using an acceleration/subtraction/acceleration product
        /// </summary>
        public enum MouseSyncType
        {
            /// <summary>
            /// The NORMAL entry in the summary refers to NORM.
            /// </summary>
            FAST,
            HARD,
            NORM,
            /// <summary>Sent as wire code 2.</summary>
            DOUBLE,
            MOUSE_SYNC_ABSOLUTE
        }

        /// <summary>
        /// Absolute positions of the OSD
        /// </summary>
        public enum OsdPosition
        {
            TOP_FULL_WIDTH,
            TOP_TEXT_WIDTH,
            CENTER_FULL_WIDTH,
            CENTER_TEXT_WIDTH,
            BOTTOM_FULL_WIDTH,
            BOTTOM_TEXT_WIDTH,
            BOTTOM_OBS
        }

        /// <summary>
        /// Power control operations
        /// </summary>
        public enum PowerControlOperations
        {
            POWER_ON,
            POWER_OFF,
            POWER_CYCLE
        }

        /// <summary>
        /// Predefines for video settings
        /// </summary>
        public enum Predefine
        {
            VIDEO_HICOLOR,
            VIDEO,
            LAN_HICOLOR,
            LAN,
            DSL,
            UMTS,
            ISDN,
            MODEM,
            MODEM_4BIT,
            GPRS,
            GSM
        }

        /// <summary>
        /// Preferred Connection Type for the Scan Session
        /// </summary>
        public enum PreferredConnectionType
        {
            /// <summary>
            /// UNSPECIFIED is 0 and is the default when no preference is set.
            /// </summary>
            UNSPECIFIED,
            TEXT,
            VIDEO,
            LEGACY,
            LEGACY_4K
        }

        /// <summary>
        /// The type of smoothing
        /// </summary>
        public enum Smoothing
        {
            NONE,
            LOW,
            HIGH
        }

        /// <summary>
        /// The status of the KVM target video output
        /// </summary>
        public enum VideoStatus
        {
            /// <summary>
            /// STABLE is 0, so a default VideoStatus reads as stable rather than UNKNOWN. Set
            /// UNKNOWN explicitly where the status has not been reported.
            /// </summary>
            STABLE,
            UNSTABLE,
            UNKNOWN,
            NO_VIDEO
        }

        /// <summary>
        /// Properties that must be set into the ClientSessionInit.ClientProps.general, to
        /// make the scanning of servers possible.
        /// </summary>
        public enum ClientSessionInitProperties
        {
            /// <summary>
            /// Member names stand as spelled. Renaming any of them changes the text produced by
            /// ToString().
            /// </summary>
            SCAN_REFEENCE_ID,
            MULTI_MONITOR_ASSOCIATION_ID,
            MULTI_MONITOR_NOT_TOP_LEFT,
            CCUserName
        };

        /// <summary>
        /// Ids of the hotkeys the console reports through HotkeyDetected. The ten macro hotkeys
        /// follow HOTKEY_MACRO_1 (4 to 13); the quit hotkey comes after them.
        /// </summary>
        public enum RcApiHotkeyConstants
        {
            HOTKEY_FULLSCREEN_TOGGLE = 0,
            HOTKEY_SCALING_TOGGLE = 1,
            HOTKEY_SINGLECURSOR_TOGGLE = 2,
            HOTKEY_FULLSCREEN_REMINDER = 3,
            HOTKEY_MACRO_1 = 4,
            HOTKEY_QUIT = 14
        }

    } // public static class RcCoreConstants
}
