/*
 * Fallback values for connection settings, paired by variant (ICT or legacy, standard or 4K) so
 * callers pick the one that matches their connection. Because these are const fields, their values
 * are copied into callers at compile time.
 */
using Com.Jalsarix.RcCore;
using static Com.Jalsarix.RcCore.RcCoreConstants;

namespace Com.Jalsarix.KxGui.Helpers
{
    /// <summary>
    /// Holds the connection related default/fallback values.
    /// </summary>
    internal static class DefaultSettings
    {
        public const PreferredConnectionType PREFERRED_CONNECTION_TYPE   = PreferredConnectionType.LEGACY;
        // Preferred for 4k devices with legacy
        public const PreferredConnectionType PREFERRED_CONNECTION_TYPE_4K = PreferredConnectionType.LEGACY_4K;

        public const bool AUTO = false;

        /// <summary>
        /// Image settings come as ICT and legacy pairs.
        /// </summary>
        public const Compression        COMPRESSION_ICT      = Compression.JPEG_MEDIUM;
        public const Compression        COMPRESSION_LEGACY   = Compression.JPEG_HIGH;
        public const ColorDepth         COLORDEPTH_ICT       = ColorDepth.SUB_YCBCR_555;
        public const ColorDepth         COLORDEPTH_LEGACY    = ColorDepth.COLOR_24_BIT;
        public const Smoothing          SMOOTHING_ICT        = Smoothing.NONE;
        public const Smoothing          SMOOTHING_LEGACY     = Smoothing.LOW;
        public const ColorSubsampling   SUBSAMPLING          = ColorSubsampling.UNSPECIFIED;
        /// <summary>
        /// 4K uses 4:4:4 subsampling if it is available, and noise filter 1 instead of 2.
        /// </summary>
        public const ColorSubsampling   SUBSAMPLING_4K       = ColorSubsampling.SUB_444_IfAvail;
        public const int                NOISEFILTER          = 2;
        public const int                NOISEFILTER_4K       = 1;

        /// <summary>
        /// Contrast defaults are 10 for JPEG text and 0 for video and LBE text.
        /// </summary>
        public const int                CONTRAST_VIDEO       =   0;
        public const int                CONTRAST_TEXT_JPEG   =  10;
        public const int                CONTRAST_TEXT_LBE    =   0;
    }
}
