/*
 * Groups delegate types for session notifications into static holder classes by area: video,
 * virtual media, smart card and terminal block. Each delegate takes the sending object first, then
 * the new value or payload, and returns nothing, so it can be used as an event type. Many carry a
 * single bool that reports whether a feature is supported or allowed. Others pass the new setting
 * or a list of the values that are supported.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Com.Jalsarix.RcCore
{
    /// <summary>
    /// The video delegates cover encoding settings, lists of supported options, resolution, status,
    /// OSD messages, snapshots and screen updates.
    /// </summary>
    public static class VideoEventHandler
    {
        public delegate void ColorCalibrationSupportChangedHandler(Object sender, bool supported);
        /// <summary>
        /// Carries the subsampling actually in use, apart from
        /// EncodingColorSubsamplingChangedHandler. Because SUB_444_IfAvail is defined equal to
        /// SUB_444, a handler cannot tell those two values apart.
        /// </summary>
        public delegate void EncodingActualColorSubsamplingChangedHandler(Object sender, RcCoreConstants.ColorSubsampling subsampling);
        public delegate void EncodingAutoChangedHandler(Object sender, bool auto);
        public delegate void EncodingAutoSupportedChangedHandler(Object sender, bool supported);
        public delegate void EncodingChangeAllowedHandler(Object sender, bool allowed);
        public delegate void EncodingColorDepthChangedHandler(Object sender, RcCoreConstants.ColorDepth colorDepth);
        public delegate void EncodingColorSubsamplingChangedHandler(Object sender, RcCoreConstants.ColorSubsampling subsampling);
        public delegate void EncodingCompressionChangedHandler(Object sender, RcCoreConstants.Compression compression);
        public delegate void EncodingIct4KSupportedChangedHandler(Object sender, bool supported);
        public delegate void EncodingIct4k444ForAllResolutionsSupportedChangedHandler(Object sender, bool supported);
        public delegate void EncodingIctSupportedChangedHandler(Object sender, bool supported);
        public delegate void EncodingLossyChangedHandler(Object sender, bool lossy);
        public delegate void EncodingLossySupportedChangedHandler(Object sender, bool supported);
        public delegate void OsdMessageReceivedHandler(Object sender, string osdMessage, bool osdBlank);
        /// <summary>
        /// Passes both the raw snapshot and a Bitmap of it, so a handler can use either form.
        /// </summary>
        public delegate void RawVideoSnapshotReceivedHandler(Object sender, Snapshot rawSnapshot, Bitmap snapshotImage);
        /// <summary>
        /// Delivers the supported flag together with the list of ColorFormat values that goes with
        /// it.
        /// </summary>
        public delegate void RawVideoSnapshotSupportedChangedHandler(Object sender, bool supported, List<RcCoreConstants.ColorFormat> colorFormats);
        public delegate void ResolutionChangedHandler(Object sender, Size resolution);
        public delegate void SupportedEncodingColorDepthsChangedHandler(Object sender, List<RcCoreConstants.ColorDepth> depths);
        public delegate void SupportedEncodingColorSubsamplingsChangedHandler(Object sender, List<RcCoreConstants.ColorSubsampling> subsamplings);
        public delegate void SupportedEncodingCompressionsChangedHandler(Object sender, List<RcCoreConstants.Compression> compressions);
        public delegate void SupportedEncodingPredefinesChangedHandler(Object sender, List<RcCoreConstants.Predefine> predefines);
        public delegate void VideoAutoAdjustSupportChangedHandler(Object sender, bool supported);
        public delegate void VideoRefreshSupportChangedHandler(Object sender, bool supported);
        public delegate void VideoSettingsClearCacheSupportChangedHandler(Object sender, bool supported);
        public delegate void VideoSettingsSupportChangedHandler(Object sender, bool supported);
        public delegate void VideoSettingsUpdatedHandler(Object sender, VideoSettings videoSettings);
        /// <summary>
        /// A handler gets one of four VideoStatus values, and UNKNOWN and NO_VIDEO are distinct
        /// from UNSTABLE.
        /// </summary>
        public delegate void VideoStatusChangedHandler(Object sender, RcCoreConstants.VideoStatus status);
        public delegate void VideoUpdateHandler(Object sender, Rectangle position);
        /// <summary>
        /// VideoUpdateHandler gives only the changed area. This variant adds the pixels as ints,
        /// the form that RemoteConsoleRenderer.DrawRemoteConsoleData accepts.
        /// </summary>
        public delegate void VideoUpdateWithDataHandler(Object sender, Rectangle position, int[] videoData);
    }

    /// <summary>
    /// The virtual media delegates report ISO lists and mount results, USB profiles, drive count,
    /// read-only state and support.
    /// </summary>
    public static class VirtualMediaInfoHandler
    {
        public delegate void RemoteIsoListChangedHandler(Object sender, List<VMMountRequestResponse> list);
        public delegate void RemoteIsoMountFinishedHandler(Object sender, VMMountRequestResponse mount);
        public delegate void RemoteIsoSupportChangedHandler(Object sender, bool supported);
        public delegate void UsbProfileListChangedHandler(Object sender, UsbProfileList profileList);
        public delegate void VirtualMediaConfigChangedHandler(Object sender, VMConfigInfo config);
        public delegate void VirtualMediaDriveCountChangedHandler(Object sender, int driveCount);
        public delegate void VirtualMediaReadOnlyChangedHandler(Object sender, bool readOnly);
        public delegate void VirtualMediaSupportChangedHandler(Object sender, bool supported);
    }

    /// <summary>
    /// Holds a single delegate, for smart card support.
    /// </summary>
    public static class SmartCardStatusHandler
    {
        public delegate void SmartCardSupportedChangedHandler(Object sender, bool supported);
    }

    /// <summary>
    /// The terminal block delegates carry its configuration and input settings, plus two support
    /// flags, one of them for pulses.
    /// </summary>
    public static class TerminalBlockStatusHandler
    {
        public delegate void TerminalBlockConfigChangedHandler(Object sender, TerminalBlockConfig config);
        public delegate void TerminalBlockSupportedChangedHandler(Object sender, bool supported);
        public delegate void TerminalBlockInputSettingsChangedHandler(Object sender, TerminalBlockInputSettings settings);
        public delegate void TerminalBlockPulseSupportedChangedHandler(Object sender, bool supported);
    }

}
