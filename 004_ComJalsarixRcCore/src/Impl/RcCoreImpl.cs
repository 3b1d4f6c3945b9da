using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Net.Security;

using log4net;

using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb;
using Com.Jalsarix.RcCore.Impl.Render;
using Com.Jalsarix.RcCore.Impl.Mouse;
using Com.Jalsarix.RcCore.Impl.Keyboard;
using System.Collections.Generic;
using System.Linq;

namespace Com.Jalsarix.RcCore.Impl
{	
	/// <summary>
	/// Abstract because each subclass supplies its renderer through LoadRenderer. Everything else
	/// (state caching, settings replay, connection handling and the RcCore events) lives here.
	/// Instances come from the static Load* factories, which also run Init.
	/// </summary>
	internal abstract class RcCoreImpl : CoreImpl, RcCore
	{
		#region Initialization
		
		/// <summary>
		/// Fallbacks the encoding getters use when neither the device nor a local setter has
		/// supplied a value. The ICT pair replaces the plain pair once ICT support has been
		/// reported. For example, with no depth known and ictSupported true, GetEncodingColorDepth
		/// yields COLOR_24_BIT rather than COLOR_16_BIT.
		/// </summary>
		internal const RcCoreConstants.Smoothing DefaultSmoothing = RcCoreConstants.Smoothing.LOW;
		internal const RcCoreConstants.Compression DefaultCompression = RcCoreConstants.Compression.UNCOMPRESSED;
		internal const RcCoreConstants.ColorDepth DefaultColorDepth = RcCoreConstants.ColorDepth.COLOR_16_BIT;
		internal const RcCoreConstants.Compression DefaultCompressionICT = RcCoreConstants.Compression.JPEG_75;
		internal const RcCoreConstants.ColorDepth DefaultColorDepthICT = RcCoreConstants.ColorDepth.COLOR_24_BIT;
		/// <summary>
		/// Subsampling has a single fallback with no ICT split; GetEncodingColorSubsampling and,
		/// through it, GetActualColorSubsampling end up here.
		/// </summary>
		internal const RcCoreConstants.ColorSubsampling DefaultSubsampling = RcCoreConstants.ColorSubsampling.UNSPECIFIED;
		
		/// <summary>
		/// Created by Init through LoadRenderer and disposed and cleared by Dispose. Most proxy
		/// methods test it for null and return a fixed default. SyncMouse,
		/// SetSingleMouseModeHotkey, SetHotkeys, SendKeyboardMacro and ConnectToHost use it without
		/// a check, so they need it to be set.
		/// </summary>
		protected RemoteConsoleRenderer renderer;
		
		/// <summary>
		/// Set only by ConnectToHost and cleared by a failed connect, by Disconnect and by Dispose.
		/// While it is null, setters only store their value for the next connect, and commands such
		/// as video or mouse requests return without effect.
		/// </summary>
		private RfbHandler rfbHandler;
		
		/// <summary>
		/// Called once from Init with the parent control. ConnectToHost opens the returned
		/// renderer, Disconnect closes it and Dispose disposes it.
		/// </summary>
		protected abstract RemoteConsoleRenderer LoadRenderer(Control parent);
		
		/// <summary>
		/// Loads and embeds a GPU accelerated RcCore into the given container control
		/// </summary>
		/// <param name="parentControl">Control to embed into</param>
		/// <param name="initialResolution">Initial desktop resolution; may be null</param>
		/// <param name="container">Container control (client area of a specific size)</param>
		/// <returns>RcCore instance</returns>
		public static RcCore LoadAcceleratedGraphicalRcCore(ILog logger, Control parentControl, Size? initialResolution, out Control container)
		{
			// The accelerated core is held through its graphical base type, which supplies
			// GetControl. Init runs before the control is fetched, so the renderer and the event
			// caching already exist when the caller receives the core.
			RcCoreImplGraphical rcCore = new RcCoreImplAccelerated(logger, parentControl, initialResolution);
			rcCore.Init();
			container = rcCore.GetControl();
			return rcCore;
		}
		
		/// <summary>
		/// Loads and embeds a GDI only RcCore into the given container control
		/// </summary>
		/// <param name="parentControl">Control to embed into</param>
		/// <param name="initialResolution">Initial desktop resolution; may be null</param>
		/// <param name="container">Container control (client area of a specific size)</param>
		/// <returns>RcCore instance</returns>
		public static RcCore LoadGraphicalRcCore(ILog logger, Control parentControl, Size? initialResolution, out Control container)
		{
			RcCoreImplGraphical rcCore = new RcCoreImplGraphical(logger, parentControl, initialResolution);
			rcCore.Init();
			container = rcCore.GetControl();
			return rcCore;
		}
		
		/// <summary>
		/// Loads and embeds a GPU accelerated RcCore in monitor mode with the OSD disabled
		/// </summary>
		/// <param name="parentControl">Control to embed into</param>
		/// <param name="initialResolution">Initial desktop resolution; may be null</param>
		/// <param name="container">Container control (client area of a specific size)</param>
		/// <returns>RcCore instance</returns>
		public static RcCore LoadAcceleratedGraphicalReadOnlyRcCore(ILog logger, Control parentControl, Size? initialResolution, out Control container)
		{
			// No connection exists yet, so SetMonitorMode only sets the monitorMode flag here;
			// ConnectToHost later turns MonitorOnly on in the new handler after Connect. The OSD
			// flag goes straight to the renderer that Init created.
			RcCore rcCore = LoadAcceleratedGraphicalRcCore(logger, parentControl, initialResolution, out container);
			rcCore.SetMonitorMode(true);
			rcCore.SetOsdDisabled(true);
			return rcCore;
		}
		
		/// <summary>
		/// Loads and embeds a GDI only RcCore in monitor mode with the OSD disabled
		/// </summary>
		/// <param name="parentControl">Control to embed into</param>
		/// <param name="initialResolution">Initial desktop resolution; may be null</param>
		/// <param name="container">Container control (client area of a specific size)</param>
		/// <returns>RcCore instance</returns>
		public static RcCore LoadGraphicalReadOnlyRcCore(ILog logger, Control parentControl, Size? initialResolution, out Control container)
		{
			// Same sequence as the accelerated read-only factory, built on the non-accelerated
			// graphical core.
			RcCore rcCore = LoadGraphicalRcCore(logger, parentControl, initialResolution, out container);
			rcCore.SetMonitorMode(true);
			rcCore.SetOsdDisabled(true);
			return rcCore;
		}
		
		/// <summary>
		/// Loads and embeds a simplified RcCore to be used to gather data which may be accessed without connecting to a device
		/// or with readonly access only.
		/// </summary>
		/// <param name="logger">Logger used for logging</param>
		/// <param name="parentControl">Parent control for modal messages</param>
		/// <returns>RcCore instance</returns>
		public static RcCore LoadSimpleRcCore(ILog logger, Control parentControl)
		{
			// No container is handed out. Init still runs, so the event subscriptions exist and
			// the capability queries reflect whatever the core later receives.
			RcCoreImpl rcCore = new RcCoreImplSimple(logger, parentControl);
			rcCore.Init();
			return rcCore;
		}
		
		/// <summary>
		/// Null whenever no connection is open, so callers need to check before using it.
		/// </summary>
		public RfbHandler RfbHandler {
			get{ return rfbHandler; }
		}
		
		/// <summary>
		/// Replaced by a copy in SetClientSessionInitProperties and handed to the handler in
		/// ConnectToHost before Connect. It starts empty, so a connect without a prior call sends
		/// no extra properties.
		/// </summary>
		private Dictionary<RcCoreConstants.ClientSessionInitProperties, string> clientSessionInitProps = new Dictionary<RcCoreConstants.ClientSessionInitProperties, string>();
		/// <summary>
		/// This list and the three below are replaced by a fresh copy on each change event. Their
		/// getters return the stored instance itself, so a caller that edits it alters what later
		/// calls return until the next event swaps in a new copy.
		/// </summary>
		private List<RcCoreConstants.Predefine> supportedPredefines = new List<RcCoreConstants.Predefine>();
		private List<RcCoreConstants.ColorDepth> supportedColorDepths = new List<RcCoreConstants.ColorDepth>();
		private List<RcCoreConstants.Compression> supportedCompressions = new List<RcCoreConstants.Compression>();
		private List<RcCoreConstants.ColorSubsampling> supportedSubsamplings = new List<RcCoreConstants.ColorSubsampling>();
		/// <summary>
		/// Reported desktop resolution; it reads 640x480 until the first ResolutionChanged event.
		/// </summary>
		private Size resolution = new Size(640, 480);
		/// <summary>
		/// Unlike the lists above, this keeps the list object that arrives with
		/// RawVideoSnapshotSupportedChanged without copying it. RequestRawVideoSnapshot checks
		/// requested formats against it.
		/// </summary>
		private List<RcCoreConstants.ColorFormat> supportedColorFormats = new List<RcCoreConstants.ColorFormat>();
		private RcCoreConstants.VideoStatus videoStatus = RcCoreConstants.VideoStatus.UNKNOWN;
		private List<RcCoreConstants.MouseMode> mouseModes = new List<RcCoreConstants.MouseMode>();
		private List<RcCoreConstants.KeyboardLed> keyboardState = new List<RcCoreConstants.KeyboardLed>();
		/// <summary>
		/// Holds deep copies: OnRemoteIsoListChanged copies each VMMountRequestResponse entry, not
		/// only the list.
		/// </summary>
		private List<VMMountRequestResponse> remoteIsoList = new List<VMMountRequestResponse>();
		/// <summary>
		/// Starts as an empty list rather than null, and OnPortListChanged replaces it with a copy.
		/// Only Dispose sets it to null, which SwitchKvmPort(KvmPort) treats as having no list to
		/// check against.
		/// </summary>
		private KvmPortList kvmPortList = new KvmPortList();
		
		/// <summary>
		/// Returned by GetProtocolVersion until the device reports a version through
		/// ProtocolVersionChanged.
		/// </summary>
		private string protocolVersion = "1.0";
		private string deviceName = T._("Device");
		private string rendererType = "";
		
		/// <summary>
		/// Both audio states start as (false, null). OnAudioSettingsChanged replaces them with the
		/// objects it receives, without copying.
		/// </summary>
		private AudioStatus speakerStatus = new AudioStatus(false, null);
		private AudioStatus micStatus = new AudioStatus(false, null);
		
		/// <summary>
		/// Default terminal block configuration until a change event arrives or
		/// UpdateTerminalBlockConfig stores one. GetTerminalBlockConfig hands out copies of
		/// whichever is current.
		/// </summary>
		private TerminalBlockConfig terminalBlockConfig = new TerminalBlockConfig(true, TerminalBlockConfig.ActionType.OFF, 1);
		
		/// <summary>
		/// Only stored and returned by the preferred connection type accessors; nothing else here
		/// reads it.
		/// </summary>
		private RcCoreConstants.PreferredConnectionType _preferredConnectionType = RcCoreConstants.PreferredConnectionType.VIDEO;
		
		/// <summary>
		/// Only passes logger and parent to CoreImpl. The renderer and the event wiring wait for
		/// Init, so a core built this way is not ready until Init has run.
		/// </summary>
		public RcCoreImpl(ILog logger, Control parentControl) : base(logger, parentControl)
		{
		}
		
		/// <summary>
		/// The factories call this once, right after construction. Without the subscriptions below,
		/// each query method would keep returning its initial default, because the On* handlers are
		/// the only place the cached fields are updated from the device.
		/// </summary>
		public void Init()
		{
			renderer = LoadRenderer(parentControl);
			
			// monitoring channel callbacks
			this.PortListChanged += OnPortListChanged;
			this.PortListRefreshSupportChanged += OnPortListRefreshSupportChanged;
			this.ServerSessionIdChanged += OnServerSessionIdChanged;
			this.EricSessionIdChanged += OnEricSessionIdChanged;
			this.ConnectedUsersChanged += OnConnectedUsersChanged;
			this.MonitorModePermissionChanged += OnMonitorModePermissionChanged;
			this.MonitorModeChanged += OnMonitorModeChanged;
			this.ExclusiveModePermissionChanged += OnExclusiveModePermissionChanged;
			this.ExclusiveModeChanged += OnExclusiveModeChanged;
			this.ProtocolVersionChanged += OnProtocolVersionChanged;
			this.DeviceNameChanged += OnDeviceNameChanged;
			this.IncomingTrafficSpeed += OnIncomingTrafficSpeed;
			this.OutgoingTrafficSpeed += OnOutgoingTrafficSpeed;
			this.FramesPerSecond += OnFramesPerSecond;
			this.RendererTypeChanged += OnRendererTypeChanged;
			this.RenderedFramesPerSecond += OnRenderedFramesPerSecond;
			this.CimLanguageOptionsSupportedChanged += OnCimLanguageOptionsSupportedChanged;
			this.EthernetGigabitSupportedChanged += OnEthernetGigabitSupportedChanged;
			this.LicenseFeatureSupportChanged += OnLicenseFeatureSupportChanged;
			this.PowerControlEnabledChanged += OnPowerControlEnabledChanged;
			this.SmartCardSupportedChanged += OnSmartCardSupportedChanged;
			this.TerminalBlockSupportedChanged += OnTerminalBlockSupportedChanged;
			this.TerminalBlockPulseSupportedChanged += OnTerminalBlockPulseSupportedChanged;
			this.TerminalBlockConfigChanged += OnTerminalBlockConfigChanged;
			this.TerminalBlockInputSettingsChanged += OnTerminalBlockInputSettingsChanged;
			
			// protocol handler callbacks
			this.HideClientMenuEnforcedChanged += OnHideClientMenuEnforcedChanged;
			this.PortScanSupportChanged += OnPortScanSupportChanged;
			this.KeyboardLedStateChanged += OnKeyboardLedStateChanged;
			this.SunKeyboardSupported += OnSunKeyboardSupported;
			this.MouseModeChangeSupportChanged += OnMouseModeChangeSupportChanged;
			this.SupportedMouseModesChanged += OnSupportedMouseModesChanged;
			this.MouseModeChanged += OnMouseModeChanged;
			this.SingleCursorModeSupportChanged += OnSingleCursorModeSupportChanged;
			this.SingleCursorModeChanged += OnSingleCursorModeChanged;
			this.MouseSyncSupportChanged += OnMouseSyncSupportChanged;
			this.EncodingChangeAllowed += OnEncodingChangeAllowed;
			this.EncodingAutoSupportedChanged += OnEncodingAutoSupportedChanged;
			this.SupportedEncodingPredefinesChanged += OnSupportedEncodingPredefinesChanged;
			this.SupportedEncodingColorDepthsChanged += OnSupportedEncodingColorDepthsChanged;
			this.SupportedEncodingCompressionsChanged += OnSupportedEncodingCompressionsChanged;
			this.SupportedEncodingColorSubsamplingsChanged += OnSupportedEncodingColorSubsamplingsChanged;
			this.EncodingLossySupportedChanged += OnEncodingLossySupportedChanged;
			this.EncodingIctSupportedChanged += OnEncodingIctSupportedChanged;
			this.EncodingIct4KSupportedChanged += OnEncodingIct4KSupportedChanged;
			this.EncodingIct4k444ForAllResolutionsSupportedChanged += OnEncodingIct4k444ForAllResolutionsSupportedChanged;
			this.EncodingAutoChanged += OnEncodingAutoChanged;
			this.EncodingColorDepthChanged += OnEncodingColorDepthChanged;
			this.EncodingCompressionChanged += OnEncodingCompressionChanged;
			this.EncodingColorSubsamplingChanged += OnEncodingColorSubsamplingChanged;
			this.EncodingActualColorSubsamplingChanged += OnEncodingActualColorSubsamplingChanged;
			this.EncodingLossyChanged += OnEncodingLossyChanged;
			this.VideoSettingsSupportChanged += OnVideoSettingsSupportChanged;
			this.VideoAutoAdjustSupportChanged += OnVideoAutoAdjustSupportChanged;
			this.ColorCalibrationSupportChanged += OnColorCalibrationSupportChanged;
			this.VideoRefreshSupportChanged += OnVideoRefreshSupportChanged;
			this.VideoSettingsUpdated += OnVideoSettingsUpdated;
			this.ResolutionChanged += OnResolutionChanged;
			this.RawVideoSnapshotSupportedChanged += OnRawVideoSnapshotSupportedChanged;
			this.VideoSettingsClearCacheSupportChanged += OnVideoSettingsClearCacheSupportChanged;
			this.VideoStatusChanged += OnVideoStatusChanged;
			this.VirtualMediaSupportChanged += OnVirtualMediaSupportChanged;
			this.VirtualMediaReadOnlyChanged += OnVirtualMediaReadOnlyChanged;
			this.VirtualMediaDriveCountChanged += OnVirtualMediaDriveCountChanged;
			this.RemoteIsoSupportChanged += OnRemoteIsoSupportChanged;
			this.RemoteIsoListChanged += OnRemoteIsoListChanged;
			this.UsbProfileListChanged += OnUsbProfileListChanged;
			this.VirtualMediaConfigChanged += OnVirtualMediaConfigChanged;

			// Audio events feed IsAudioSupported, GetSpeakerStatus, GetMicrophoneStatus,
			// IsHdmiAudioSupported and GetHdmiAudioFormat.
			this.AudioSupportedChanged += OnAudioSupportedChanged;
			this.AudioSettingsChanged += OnAudioSettingsChanged;
			this.HdmiAudioSupportedChanged += OnHdmiAudioSupportedChanged;
			this.HdmiAudioFormatChanged += OnHdmiAudioFormatChanged;
		}
		
		/// <summary>
		/// base.Dispose runs first; as the note below says, it cleans up the connector. The
		/// renderer is disposed afterwards. Clearing the event fields drops both the
		/// self-subscriptions made in Init and any external subscribers, so none of them stays
		/// referenced from this object.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();
			
			if (renderer != null) {
				renderer.Dispose();
				renderer = null;
			}
			// connector was cleaned up by base class so the reference is now invalid
			connector = null;
			rfbHandler = null;
			
			// release item delegates
			supportedPredefines = null;
			supportedColorDepths = null;
			supportedCompressions = null;
			videoSettings = null;
			mouseModes = null;
			keyboardState = null;
			remoteIsoList = null;
			vmConfig = null;
			usbProfileList = null;
			kvmPortList = null;
			
			// delete callbacks
			PortListChanged = null;
			PortListRefreshSupportChanged = null;
			ServerSessionIdChanged = null;
			EricSessionIdChanged = null;
			ConnectedUsersChanged = null;
			MonitorModePermissionChanged = null;
			MonitorModeChanged = null;
			ExclusiveModePermissionChanged = null;
			ExclusiveModeChanged = null;
			ProtocolVersionChanged = null;
			DeviceNameChanged = null;
			IncomingTrafficSpeed = null;
			OutgoingTrafficSpeed = null;
			FramesPerSecond = null;
			CimLanguageOptionsSupportedChanged = null;
			EthernetGigabitSupportedChanged = null;
			LicenseFeatureSupportChanged = null;
			PowerControlEnabledChanged = null;
			SwitchedToPort = null;
			HideClientMenuEnforcedChanged = null;
			RendererTypeChanged = null;
			RenderedFramesPerSecond = null;
			PortScanSupportChanged = null;
			KeyCodeEvent = null;
			HotkeyDetected = null;
			KeyboardLedStateChanged = null;
			SunKeyboardSupported = null;
			MouseModeChangeSupportChanged = null;
			SupportedMouseModesChanged = null;
			MouseModeChanged = null;
			SingleCursorModeSupportChanged = null;
			SingleCursorModeChanged = null;
			MouseSyncSupportChanged = null;
			EncodingChangeAllowed = null;
			EncodingAutoSupportedChanged = null;
			SupportedEncodingPredefinesChanged = null;
			SupportedEncodingColorDepthsChanged = null;
			SupportedEncodingCompressionsChanged = null;
			SupportedEncodingColorSubsamplingsChanged = null;
			EncodingLossySupportedChanged = null;
			EncodingAutoChanged = null;
			EncodingColorDepthChanged = null;
			EncodingCompressionChanged = null;
			EncodingColorSubsamplingChanged = null;
			EncodingActualColorSubsamplingChanged = null;
			EncodingLossyChanged = null;
			EncodingIctSupportedChanged = null;
			EncodingIct4KSupportedChanged = null;
			EncodingIct4k444ForAllResolutionsSupportedChanged = null;
			VideoSettingsSupportChanged = null;
			VideoAutoAdjustSupportChanged = null;
			ColorCalibrationSupportChanged = null;
			VideoRefreshSupportChanged = null;
			VideoSettingsUpdated = null;
			ResolutionChanged = null;
			OsdMessageReceived = null;
			VideoUpdateReceived = null;
			VideoUpdateWithDataReceived = null;
			VideoStatusChanged = null;
			RawVideoSnapshotSupportedChanged = null;
			RawVideoSnapshotReceived = null;
			VideoSettingsClearCacheSupportChanged = null;
			VirtualMediaSupportChanged = null;
			VirtualMediaReadOnlyChanged = null;
			VirtualMediaDriveCountChanged = null;
			RemoteIsoSupportChanged = null;
			RemoteIsoListChanged = null;
			RemoteIsoMountFinished = null;
			UsbProfileListChanged = null;
			VirtualMediaConfigChanged = null;
			AudioSupportedChanged = null;
			AudioSettingsChanged = null;
			HdmiAudioSupportedChanged = null;
			HdmiAudioFormatChanged = null;
			SmartCardSupportedChanged = null;
			TerminalBlockSupportedChanged = null;
			TerminalBlockPulseSupportedChanged = null;
			TerminalBlockConfigChanged = null;
			
			// Runs a full, blocking garbage collection on the calling thread once all the
			// references above have been dropped.
			System.GC.Collect();
		}
		
		/// <summary>
		/// Core type string handed to CoreImpl: the fixed text "KVM".
		/// </summary>
		protected override string GetCoreType()
		{
			return "KVM";
		}
		
		#endregion
		#region Capabilities/state for queries

		/// <summary>
		/// Each capability below follows one pattern: a field with a default (mostly false, zero or
		/// null), a private On* handler wired in Init that overwrites it, and a public getter. The
		/// values mirror what was last reported through the matching Handle* method, not a live
		/// query to the device.
		/// </summary>
		bool encodingChangeAllowed = false;
		private void OnEncodingChangeAllowed(object sender, bool allowed)
		{
			encodingChangeAllowed = allowed;
		}
		
		bool autoSupported = false;
		private void OnEncodingAutoSupportedChanged(object sender, bool supported)
		{
			autoSupported = supported;
		}
		
		/// <summary>
		/// Answers from the EncodingChangeAllowed flag; there is no separate "supported" event for
		/// this.
		/// </summary>
		public bool IsEncodingChangeSupported()
		{
			return encodingChangeAllowed;
		}
		
		public bool IsEncodingAutoSupported()
		{
			return autoSupported;
		}
		
		/// <summary>
		/// Copies the list again although HandleSupportedEncodingPredefinesChanged already passed a
		/// copy, so another subscriber editing the event's list cannot change the cached one.
		/// </summary>
		private void OnSupportedEncodingPredefinesChanged(object sender, List<RcCoreConstants.Predefine> predefines)
		{
			supportedPredefines = new List<RcCoreConstants.Predefine>(predefines);
		}
		
		private void OnSupportedEncodingColorDepthsChanged(object sender, List<RcCoreConstants.ColorDepth> depths)
		{
			supportedColorDepths = new List<RcCoreConstants.ColorDepth>(depths);
		}
		
		private void OnSupportedEncodingCompressionsChanged(object sender, List<RcCoreConstants.Compression> compressions)
		{
			supportedCompressions = new List<RcCoreConstants.Compression>(compressions);
		}
		
		private void OnSupportedEncodingColorSubsamplingsChanged(object sender, List<RcCoreConstants.ColorSubsampling> subsamplings)
		{
			supportedSubsamplings = new List<RcCoreConstants.ColorSubsampling>(subsamplings);
		}
		
		/// <summary>
		/// Returns the stored instance, not a copy. It is empty before the first event and null
		/// after Dispose.
		/// </summary>
		public List<RcCoreConstants.Predefine> GetSupportedEncodingPredefines()
		{
			return supportedPredefines;
		}
		
		public List<RcCoreConstants.ColorDepth> GetSupportedEncodingColorDepths()
		{
			return supportedColorDepths;
		}
		
		public List<RcCoreConstants.Compression> GetSupportedEncodingCompressions()
		{
			return supportedCompressions;
		}
		
		public List<RcCoreConstants.ColorSubsampling> GetSupportedEncodingColorSubsamplings()
		{
			return supportedSubsamplings;
		}
		
		private bool lossySupported = false;
		private void OnEncodingLossySupportedChanged(object sender, bool supported)
		{
			lossySupported = supported;
		}
		
		public bool IsEncodingLossySupported()
		{
			return lossySupported;
		}
		
		/// <summary>
		/// Besides its own query, this flag picks the fallback depth and compression in
		/// GetEncodingColorDepth and GetEncodingCompression.
		/// </summary>
		private bool ictSupported = false;
		private void OnEncodingIctSupportedChanged(object sender, bool supported)
		{
			ictSupported = supported;
		}
		
		public bool IsEncodingIctSupported()
		{
			return ictSupported;
		}

		private bool ict4KSupported = false;
		private void OnEncodingIct4KSupportedChanged(object sender, bool supported)
		{
			ict4KSupported = supported;
		}

		public bool IsEncodingIct4KSupported()
		{
			return ict4KSupported;
		}

		private bool is444ForAllResolutionsSupported = false;
		private void OnEncodingIct4k444ForAllResolutionsSupportedChanged(object sender, bool supported)
		{
			is444ForAllResolutionsSupported = supported;
		}

		public bool IsEncodingIct4k444ForAllResolutionsSupported()
		{
			return is444ForAllResolutionsSupported;
		}

		/// <summary>
		/// Written by the device's EncodingAutoChanged event and also by the local encoding
		/// setters, which set it to true (SetEncodingToAuto) or false (every other setter).
		/// ConnectToHost reads it to decide between replaying auto mode and replaying the
		/// individual values.
		/// </summary>
		bool currentAuto = false;
		private void OnEncodingAutoChanged(object sender, bool auto)
		{
			currentAuto = auto;
		}
		
		/// <summary>
		/// Null means neither the device nor SetEncodingColorDepth has supplied a depth.
		/// GetEncodingColorDepth then falls back, and ConnectToHost skips replaying it.
		/// </summary>
		RcCoreConstants.ColorDepth? currentDepth = null;
		private void OnEncodingColorDepthChanged(object sender, RcCoreConstants.ColorDepth colorDepth)
		{
			currentDepth = colorDepth;
		}
		
		RcCoreConstants.Compression? currentCompression = null;
		private void OnEncodingCompressionChanged(object sender, RcCoreConstants.Compression compression)
		{
			currentCompression = compression;
		}
		
		RcCoreConstants.ColorSubsampling? currentSubsampling = null;
		/// <summary>
		/// The requested subsampling and the one the device reports as actually in use are kept
		/// apart. GetActualColorSubsampling prefers the second and falls back to the first.
		/// </summary>
		RcCoreConstants.ColorSubsampling? actualSubsampling = null;
		private void OnEncodingColorSubsamplingChanged(object sender, RcCoreConstants.ColorSubsampling subsampling)
		{
			currentSubsampling = subsampling;
		}

		private void OnEncodingActualColorSubsamplingChanged(object sender, RcCoreConstants.ColorSubsampling subsampling)
		{
			actualSubsampling = subsampling;
		}

		bool currentLossy = false;
		private void OnEncodingLossyChanged(object sender, bool lossy)
		{
			currentLossy = lossy;
		}
		
		public bool IsEncodingAuto()
		{
			return currentAuto;
		}
		
		/// <summary>
		/// Known value first, then the fallback chosen by ictSupported. For example, with
		/// currentDepth null and ictSupported false this returns COLOR_16_BIT, and after the device
		/// reports COLOR_24_BIT it returns that, whatever ictSupported says.
		/// </summary>
		public RcCoreConstants.ColorDepth GetEncodingColorDepth()
		{
			if (currentDepth != null)
				return currentDepth.Value;
			
			return ictSupported ? DefaultColorDepthICT : DefaultColorDepth;
		}
		
		/// <summary>
		/// Same two-step choice as the depth: with currentCompression null it yields JPEG_75 when
		/// ICT is supported and UNCOMPRESSED otherwise.
		/// </summary>
		public RcCoreConstants.Compression GetEncodingCompression()
		{
			if (currentCompression != null)
				return currentCompression.Value;
			
			return ictSupported ? DefaultCompressionICT : DefaultCompression;
		}
		
		public RcCoreConstants.ColorSubsampling GetEncodingColorSubsampling()
		{
			if (currentSubsampling != null)
				return currentSubsampling.Value;
			
			return DefaultSubsampling;
		}
		
		/// <summary>
		/// Three-step fallback: the actual reported value, then the requested value, then
		/// DefaultSubsampling. If only a requested subsampling was set, locally or by event, that
		/// one is returned.
		/// </summary>
		public RcCoreConstants.ColorSubsampling GetActualColorSubsampling()
		{
			if (actualSubsampling != null)
				return actualSubsampling.Value;
			
			return GetEncodingColorSubsampling();
		}
		
		public bool IsEncodingLossy()
		{
			return currentLossy;
		}
		
		private bool videoSettingsSupported = false;
		private void OnVideoSettingsSupportChanged(object sender, bool supported)
		{
			videoSettingsSupported = supported;
		}
		
		public bool IsVideoSettingsSupported()
		{
			return videoSettingsSupported;
		}
		
		private bool videoAutoAdjustSupported = false;
		private void OnVideoAutoAdjustSupportChanged(object sender, bool supported)
		{
			videoAutoAdjustSupported = supported;
		}
		
		public bool IsVideoAutoAdjustSupported()
		{
			return videoAutoAdjustSupported;
		}
		
		private bool colorCalibrationSupported = false;
		private void OnColorCalibrationSupportChanged(object sender, bool supported)
		{
			colorCalibrationSupported = supported;
		}
		
		public bool IsColorCalibrationSupported()
		{
			return colorCalibrationSupported;
		}
		
		private bool videoRefreshSupported = false;
		private void OnVideoRefreshSupportChanged(object sender, bool supported)
		{
			videoRefreshSupported = supported;
		}
		
		public bool IsVideoRefreshSupported()
		{
			return videoRefreshSupported;
		}
		
		private bool videoSettingsClearCacheSupported = false;
		private void OnVideoSettingsClearCacheSupportChanged(object sender, bool supported)
		{
			videoSettingsClearCacheSupported = supported;
		}
		
		public bool IsVideoSettingsClearCacheSupported()
		{
			return videoSettingsClearCacheSupported;
		}
		
		private VideoSettings videoSettings = null;
		/// <summary>
		/// Set and cleared only by RequestVideoSettingsUpdates and StopVideoSettingsUpdates. It
		/// gates GetVideoSettings but not the caching in OnVideoSettingsUpdated.
		/// </summary>
		private bool videoSettingsRequested = false;
		private void OnVideoSettingsUpdated(object sender, VideoSettings settings)
		{
			// Stores a copy of the event's object, which HandleVideoSettingsUpdated had already
			// copied once.
			videoSettings = new VideoSettings(settings);
		}
		
		/// <summary>
		/// Returns null unless updates were requested and at least one settings update has arrived.
		/// After StopVideoSettingsUpdates it returns null even though the last settings stay
		/// cached, and a later RequestVideoSettingsUpdates makes them visible again. Each call
		/// returns a new copy, so callers can edit the result without touching the cache.
		/// </summary>
		public VideoSettings GetVideoSettings()
		{
			if (!videoSettingsRequested || videoSettings == null)
				return null;
			
			return new VideoSettings(videoSettings);
		}
		
		private void OnResolutionChanged(object sender, Size res)
		{
			// Rebuilds the Size from its components. Size is a value type, so the field holds its
			// own value either way.
			resolution = new Size(res.Width, res.Height);
		}
		
		public Size GetResolution()
		{
			return resolution;
		}

		private bool rawVideoSnapshotSupported = false;

		public bool IsRawVideoSnapshotSupported()
		{
			return rawVideoSnapshotSupported;
		}
		
		/// <summary>
		/// Support flag and format list always change together. The list is stored as received, so
		/// a null list here would make RequestRawVideoSnapshot fail on Contains once support is
		/// reported.
		/// </summary>
		private void OnRawVideoSnapshotSupportedChanged(object sender, bool supported, List<RcCoreConstants.ColorFormat> colorFormats)
		{
			rawVideoSnapshotSupported = supported;
			supportedColorFormats = colorFormats;
		}

		public List<RcCoreConstants.ColorFormat> GetSupportedColorFormatsForRawVideo()
		{
			return supportedColorFormats;
		}

		public RcCoreConstants.VideoStatus GetVideoStatus()
		{
			return videoStatus;
		}
		
		private void OnVideoStatusChanged(object sender, RcCoreConstants.VideoStatus status)
		{
			videoStatus = status;
		}
		
		private bool mouseModeChangeSupported = false;
		private void OnMouseModeChangeSupportChanged(object sender, bool supported)
		{
			mouseModeChangeSupported = supported;
		}
		
		public bool IsMouseModeChangeSupported()
		{
			return mouseModeChangeSupported;
		}
		
		private void OnSupportedMouseModesChanged(object sender, List<RcCoreConstants.MouseMode> modes)
		{
			mouseModes = new List<RcCoreConstants.MouseMode>(modes);
		}
		
		public List<RcCoreConstants.MouseMode> GetSupportedMouseModes()
		{
			return mouseModes;
		}
		
		/// <summary>
		/// Reports Off until the device sends MouseModeChanged; SetMouseMode does not update it
		/// locally.
		/// </summary>
		private RcCoreConstants.MouseMode currentMouseMode = RcCoreConstants.MouseMode.Off;
		private void OnMouseModeChanged(object sender, RcCoreConstants.MouseMode mode)
		{
			currentMouseMode = mode;
		}
		
		public RcCoreConstants.MouseMode GetMouseMode()
		{
			return currentMouseMode;
		}
		
		private bool singleCursorSupported = false;
		private void OnSingleCursorModeSupportChanged(object sender, bool supported)
		{
			singleCursorSupported = supported;
		}
		
		public bool IsSingleCursorModeSupported()
		{
			return singleCursorSupported;
		}
		
		private bool singleCursorActive = false;
		private void OnSingleCursorModeChanged(object sender, bool single)
		{
			singleCursorActive = single;
		}
		
		public bool IsSingleCursorMode()
		{
			return singleCursorActive;
		}
		
		private bool mouseSyncSupported = false;
		private void OnMouseSyncSupportChanged(object sender, bool supported)
		{
			mouseSyncSupported = supported;
		}
		
		public bool IsMouseSyncSupported()
		{
			return mouseSyncSupported;
		}
		
		private void OnKeyboardLedStateChanged(object sender, List<RcCoreConstants.KeyboardLed> state)
		{
			// Copied here and in HandleKeyboardLedStateChanged; GetKeyboardLedState returns this
			// stored copy itself.
			keyboardState = new List<RcCoreConstants.KeyboardLed>(state);
		}
		
		public List<RcCoreConstants.KeyboardLed> GetKeyboardLedState()
		{
			return keyboardState;
		}
		
		private bool sunKeyboardSupported = false;
		private void OnSunKeyboardSupported(object sender, bool supported)
		{
			sunKeyboardSupported = supported;
		}
		
		public bool IsSunKeyboardSupported()
		{
			return sunKeyboardSupported;
		}
		
		private bool virtualMediaSupported = false;
		private void OnVirtualMediaSupportChanged(object sender, bool supported)
		{
			virtualMediaSupported = supported;
		}
		
		public bool IsVirtualMediaSupported()
		{
			return virtualMediaSupported;
		}
		
		private bool virtualMediaReadOnly = false;
		private void OnVirtualMediaReadOnlyChanged(object sender, bool readOnly)
		{
			virtualMediaReadOnly = readOnly;
		}
		
		public bool IsVirtualMediaReadOnly()
		{
			return virtualMediaReadOnly;
		}
		
		private int virtualMediaDriveCount = 0;
		private void OnVirtualMediaDriveCountChanged(object sender, int driveCount)
		{
			virtualMediaDriveCount = driveCount;
		}
		
		public int GetVirtualMediaDriveCount()
		{
			return virtualMediaDriveCount;
		}
		
		private bool remoteIsoSupported = false;
		private void OnRemoteIsoSupportChanged(object sender, bool supported)
		{
			remoteIsoSupported = supported;
		}
		
		public bool IsVirtualMediaRemoteIsoSupported()
		{
			return remoteIsoSupported;
		}
		
		/// <summary>
		/// Copies every entry again, not only the list, so edits that other subscribers make to the
		/// entries they received do not reach the cached list. The capacity is preset to the
		/// incoming count, and a null list fails at list.Count.
		/// </summary>
		private void OnRemoteIsoListChanged(object sender, List<VMMountRequestResponse> list)
		{
			List<VMMountRequestResponse> mountList = new List<VMMountRequestResponse>(list.Count);
			foreach (VMMountRequestResponse mount in list)
				mountList.Add(new VMMountRequestResponse(mount));
			
			remoteIsoList = mountList;
		}
		
		public List<VMMountRequestResponse> GetVirtualMediaRemoteIsoList()
		{
			return remoteIsoList;
		}
		
		private UsbProfileList usbProfileList = null;
		private void OnUsbProfileListChanged(object sender, UsbProfileList profileList)
		{
			// Keeps its own clone of the profile list, separate from the clone
			// HandleUsbProfileListChanged passed to all subscribers. It stays null until the first
			// event.
			usbProfileList = (UsbProfileList) profileList.Clone();
		}
		
		public UsbProfileList GetUsbProfileList()
		{
			return usbProfileList;
		}
		
		private VMConfigInfo vmConfig = null;
		private void OnVirtualMediaConfigChanged(object sender, VMConfigInfo config)
		{
			// Stores the instance from the event as is. HandleVirtualMediaConfigChanged already
			// cloned it, but every subscriber of that event receives the same clone.
			vmConfig = config;
		}
		
		public VMConfigInfo GetVirtualMediaConfig()
		{
			return vmConfig;
		}
		
		/// <summary>
		/// Returns null as its reply to the port list event; HandlePortListChanged returns the
		/// string HandleResult produces from the subscribers' replies.
		/// </summary>
		private string OnPortListChanged(object sender, KvmPortList portList)
		{
			this.kvmPortList = new KvmPortList(portList);
			return null;
		}
		
		public KvmPortList GetPortList()
		{
			return kvmPortList;
		}
		
		private bool portListRefreshSupported = false;
		private void OnPortListRefreshSupportChanged(object sender, bool supported)
		{
			portListRefreshSupported = supported;
		}
		
		public bool IsPortListRefreshSupported()
		{
			return portListRefreshSupported;
		}

		/// <summary>
		/// Zero until the device reports a server session id.
		/// </summary>
		private uint serverSessionId = 0;
		private void OnServerSessionIdChanged(object sender, uint serverId)
		{
			serverSessionId = serverId;
		}
		
		public uint GetServerSessionId()
		{
			return serverSessionId;
		}
		
		private string ericSessionId = null;
		private void OnEricSessionIdChanged(object sender, string id)
		{
			ericSessionId = id;
		}
		
		public string GetEricSessionId()
		{
			return ericSessionId;
		}
		
		private int connectedUsers = 0;
		private void OnConnectedUsersChanged(object sender, int users)
		{
			connectedUsers = users;
		}
		
		public int GetConnectedUsers()
		{
			return connectedUsers;
		}
		
		private bool monitorModeAllowed = false;
		private void OnMonitorModePermissionChanged(object sender, bool allowed)
		{
			monitorModeAllowed = allowed;
		}
		
		public bool HasMonitorModePermission()
		{
			return monitorModeAllowed;
		}
		
		private bool monitorMode = false;
		private void OnMonitorModeChanged(object sender, bool monitor)
		{
			monitorMode = monitor;
		}
		
		public bool IsMonitorMode()
		{
			return monitorMode;
		}
		
		private bool exclusiveModeAllowed = false;
		private void OnExclusiveModePermissionChanged(object sender, bool allowed)
		{
			exclusiveModeAllowed = allowed;
		}
		
		public bool HasExclusiveModePermission()
		{
			return exclusiveModeAllowed;
		}
		
		private bool exclusiveMode = false;
		private void OnExclusiveModeChanged(object sender, bool exclusive)
		{
			exclusiveMode = exclusive;
		}
		
		public bool IsExclusiveMode()
		{
			return exclusiveMode;
		}
		
		/// <summary>
		/// Keeps a separate string instance; a null version would already have failed in
		/// string.Copy inside HandleProtocolVersionChanged.
		/// </summary>
		private void OnProtocolVersionChanged(object sender, string protocolVersion)
		{
			this.protocolVersion = string.Copy(protocolVersion);
		}
		
		public string GetProtocolVersion()
		{
			return protocolVersion;
		}
		
		private void OnDeviceNameChanged(object sender, string deviceName)
		{
			this.deviceName = string.Copy(deviceName);
		}
		
		public string GetDeviceName()
		{
			return deviceName;
		}
		
		/// <summary>
		/// Traffic and frame counters hold only the last value reported; nothing here averages or
		/// resets them, and they are not cleared on Disconnect.
		/// </summary>
		int inSpeed = 0;
		private void OnIncomingTrafficSpeed(object sender, int speed)
		{
			inSpeed = speed;
		}
		
		public int GetIncomingTrafficSpeed()
		{
			return inSpeed;
		}
		
		int outSpeed = 0;
		private void OnOutgoingTrafficSpeed(object sender, int speed)
		{
			outSpeed = speed;
		}
		
		public int GetOutgoingTrafficSpeed()
		{
			return outSpeed;
		}
		
		int fps = 0;
		private void OnFramesPerSecond(object sender, int frames)
		{
			fps = frames;
		}
		
		public int GetFramesPerSecond()
		{
			return fps;
		}
		
		private void OnRendererTypeChanged(object sender, string type)
		{
			rendererType = type;
		}

		public string GetRendererType()
		{
			return rendererType;
		}

		int renderedFps = 0;
		private void OnRenderedFramesPerSecond(object sender, int frames)
		{
			renderedFps = frames;
		}
		
		public int GetRenderedFramesPerSecond()
		{
			return renderedFps;
		}
		
		private bool cimLangOptionsSupported = false;
		private void OnCimLanguageOptionsSupportedChanged(object sender, bool supported)
		{
			cimLangOptionsSupported = supported;
		}
		
		public bool IsCimLanguageOptionsSupported()
		{
			return cimLangOptionsSupported;
		}
		
		private bool ethernetGigabitSupported = false;
		private void OnEthernetGigabitSupportedChanged(object sender, bool supported)
		{
			ethernetGigabitSupported = supported;
		}
		
		public bool IsEthernetGigabitSupported()
		{
			return ethernetGigabitSupported;
		}
		
		/// <summary>
		/// Null until the first license report. IsFeatureLicensed treats null as "everything
		/// licensed", and GetLicensedFeatures returns it as is, null included.
		/// </summary>
		Dictionary<string, bool> features = null;
		
		/// <summary>
		/// Once any feature has been reported, unknown names are no longer allowed by default. For
		/// example, before any report IsFeatureLicensed("x") is true; after only "y" is reported as
		/// true, "x" returns false and "y" returns true.
		/// </summary>
		public bool IsFeatureLicensed(string feature)
		{
			if (features == null)
				return true;// features were not configured by the kvm switch so assume this feature is licensed
			
			bool supported;
			if (features.TryGetValue(feature, out supported))
				return supported;
			
			return false;
		}
		
		public Dictionary<string, bool> GetLicensedFeatures()
		{
			return features;
		}
		
		/// <summary>
		/// Creates the dictionary lazily on the first report, so a single report switches
		/// IsFeatureLicensed from allow-all to an explicit list. A later report for the same name
		/// overwrites the earlier value.
		/// </summary>
		private void OnLicenseFeatureSupportChanged(object sender, string feature, bool supported)
		{
			if (features == null)
				features = new Dictionary<string, bool>();

			features[feature] = supported;
		}
		
		private bool powerControlEnabled = false;
		private void OnPowerControlEnabledChanged(object sender, bool enabled)
		{
			powerControlEnabled = enabled;
		}
		
		public bool IsPowerControlEnabled()
		{
			return powerControlEnabled;
		}
		
		bool isHideClientMenuEnforced = false;
		private void OnHideClientMenuEnforcedChanged(object sender, bool hide)
		{
			isHideClientMenuEnforced = hide;
		}
		
		public bool IsHideClientMenuEnforced()
		{
			return isHideClientMenuEnforced;
		}
		
		private bool portScanSupported = false;
		private void OnPortScanSupportChanged(object sender, bool supported)
		{
			portScanSupported = supported;
		}
		
		public bool IsPortScanSupported()
		{
			return portScanSupported;
		}

		private bool audioSupported = false;
		private bool hdmiAudioSupported = false;
		private string hdmiAudioFormat = null;

		public bool IsAudioSupported()
		{
			return audioSupported;
		}

		private void OnAudioSupportedChanged(object sender, bool supported)
		{
			audioSupported = supported;
		}

		/// <summary>
		/// Both statuses change together and are stored as the objects received, so a caller of
		/// GetSpeakerStatus sees the same instance that the event delivered.
		/// </summary>
		private void OnAudioSettingsChanged(object sender, AudioStatus spk, AudioStatus mic)
		{
			speakerStatus = spk;
			micStatus = mic;
		}

		public AudioStatus GetSpeakerStatus()
		{
			return speakerStatus;
		}

		public AudioStatus GetMicrophoneStatus()
		{
			return micStatus;
		}

		public bool IsHdmiAudioSupported()
		{
			return hdmiAudioSupported;
		}

		private void OnHdmiAudioSupportedChanged(object sender, bool supported)
		{
			hdmiAudioSupported = supported;
		}

		public string GetHdmiAudioFormat()
		{
			return hdmiAudioFormat;
		}

		private void OnHdmiAudioFormatChanged(object sender, string format)
		{
			hdmiAudioFormat = format;
		}
		
		private bool smartCardSupported = false;

		public bool IsSmartCardSupported()
		{
			return smartCardSupported;
		}
		
		private void OnSmartCardSupportedChanged(object sender, bool supported)
		{
			smartCardSupported = supported;
		}
		
		private bool terminalBlockSupported = false;

		public bool IsTerminalBlockSupported()
		{
			return terminalBlockSupported;
		}

		private void OnTerminalBlockSupportedChanged(object sender, bool supported)
		{
			terminalBlockSupported = supported;
		}
		
		private bool terminalBlockPulseSupported = false;

		public bool IsTerminalBlockPulseSupported()
		{
			return terminalBlockPulseSupported;
		}

		private void OnTerminalBlockPulseSupportedChanged(object sender, bool supported)
		{
			terminalBlockPulseSupported = supported;
		}
		
		/// <summary>
		/// Returns a new copy on each call, so editing the result does not change the stored
		/// configuration.
		/// </summary>
		public TerminalBlockConfig GetTerminalBlockConfig()
		{
			return new TerminalBlockConfig(terminalBlockConfig);
		}

		/// <summary>
		/// Stores the event's object directly; HandleTerminalBlockConfigChanged passes it through
		/// without copying.
		/// </summary>
		private void OnTerminalBlockConfigChanged(object sender, TerminalBlockConfig config)
		{
			terminalBlockConfig = config;
		}
		
		private TerminalBlockInputSettings terminalBlockInputSettings = null;

		/// <summary>
		/// Null until the device reports input settings; after that each call returns a fresh copy.
		/// </summary>
		public TerminalBlockInputSettings GetTerminalBlockInputSettings()
		{
			if (terminalBlockInputSettings == null) {
				return null;
			}
			return new TerminalBlockInputSettings(terminalBlockInputSettings);
		}

		private void OnTerminalBlockInputSettingsChanged(object sender, TerminalBlockInputSettings settings)
		{
			terminalBlockInputSettings = settings;
		}

		/// <summary>
		/// All three stay at their defaults (null, null, false) until SetAssociatedRcCores runs.
		/// AssociatedRcCores still returns an empty list while associated is null.
		/// </summary>
		List<AssociatedRcCore> associated = null;
		Association association = null;
		bool clientSideMouseAssociations = false;

		/// <summary>
		/// Configure the (monitor) channel association associated state. Can not be be called by the application.
		/// </summary>
		/// <param name="associated">Associated remote console cores</param>
		/// <param name="association">The current association state</param>
		/// <param name="clientSideMouseAssociations">True if client side mouse association is active, false otherwise</param>
		public void SetAssociatedRcCores(List<AssociatedRcCore> associated, Association association, bool clientSideMouseAssociations)
		{
			// A null argument is stored as an empty list, so the Count check below also guards the
			// Select on the original parameter: the Select runs only when that parameter held at
			// least one entry.
			this.associated = (associated != null) ? new List<AssociatedRcCore>(associated) : new List<AssociatedRcCore>();
			this.association = association;
			this.clientSideMouseAssociations = clientSideMouseAssociations;
			// tell rfb handler to recalculate its desktopSize
			if (rfbHandler != null && clientSideMouseAssociations && (this.associated.Count > 0)) {
				// The list handed to the handler contains each associated core plus this one. For
				// example, two associated cores give a list of three, with this core last.
				List<RcCore> allCores = associated.Select(ass => ass.RcCore).ToList();
				allCores.Add(this);
				rfbHandler.InvalidateResolutions(allCores);
			}
		}
		
		/// <summary>
		/// Associates the sessions that show the other monitors of the same target: each one at
		/// the monitor position of its screen configuration, this one at its own, with the client
		/// side mouse association on.
		/// </summary>
		public void SetAssociatedRcCores(List<RcCore> rcCores)
		{
			// Skips this core by reference and casts every other entry to RcCoreImpl, so a list
			// containing another RcCore implementation throws InvalidCastException. Each other
			// core is placed at its own screen offset, and this core uses its own offset, with
			// client-side mouse association switched on.
			List<AssociatedRcCore> others = rcCores.Where(c => c != this)
				.Select(c => new AssociatedRcCore(c, ((RcCoreImpl)c).MonitorAssociation)).ToList();
			SetAssociatedRcCores(others, MonitorAssociation, true);
		}

		private Association MonitorAssociation
		{
			// The stored screen offset becomes the association position, or 0,0 when none was set.
			// For example, an offset of (1920, 0) yields Association(1920, 0).
			get { return new Association(screenOffset.HasValue ? screenOffset.Value.X : 0, screenOffset.HasValue ? screenOffset.Value.Y : 0); }
		}

		/// <summary>
		/// Returns a copy, so callers cannot change the stored association list.
		/// </summary>
		public List<AssociatedRcCore> AssociatedRcCores {
			get{
				if (associated == null)
					return new List<AssociatedRcCore>();

				return new List<AssociatedRcCore>(associated);
			}
		}
		
		public Association Association {
			get{ return association; }
		}
		
		public bool ClientSideMouseAssociations {
			get{ return clientSideMouseAssociations; }
		}

		public RemoteConsoleRenderer Renderer {
			get {
				return renderer;
			}
		}

		/// <summary>
		/// Values kept so ConnectToHost can push them into a new handler. Contrast and
		/// post-processing are read back from the handler while connected and from these fields
		/// otherwise.
		/// </summary>
		Size? desktopResolution = null;
		Point? screenOffset = null;
		int contrastEnhancement = 0;
		bool clientPostprocessingEnabled = false;
		uint? _preferredNumberOfDecoderThreads = null;
		uint? _fpsThrottling = null;

		/// <summary>
		/// Stored first so that a later connect replays the values and MonitorAssociation uses the
		/// new offset. They are forwarded at once only when a handler exists.
		/// </summary>
		public void SetMultipleScreenConfiguration(Point? screenOffset, Size? desktopResolution)
		{
			this.screenOffset = screenOffset;
			this.desktopResolution = desktopResolution;
			if (rfbHandler != null)
				rfbHandler.SetMultipleScreenConfiguration(screenOffset, desktopResolution);
		}

		#endregion
		#region Renderer configuration
		
		/// <summary>
		/// All snapshot overloads funnel into the four-argument form, using Rectangle.Empty for the
		/// region and Format32bppArgb for the pixel format when those are not given.
		/// </summary>
		public Bitmap GetSnapshot()
		{
			return GetSnapshot(Rectangle.Empty, PixelFormat.Format32bppArgb);
		}
		
		public Bitmap GetSnapshot(PixelFormat format)
		{
			return GetSnapshot(Rectangle.Empty, format);
		}
		
		public Bitmap GetSnapshot(Rectangle rectangle)
		{
			return GetSnapshot(rectangle, PixelFormat.Format32bppArgb);
		}
		
		public Bitmap GetSnapshot(Rectangle rectangle, PixelFormat format)
		{
			// With no renderer, the caller gets null instead of a bitmap.
			if (renderer != null)
				return renderer.GetSnapshot(rectangle, format);
			
			return null;
		}

		public void GetScaling(out double x, out double y)
		{
			// Without a renderer both factors come back as 0, not 1, so callers dividing by them
			// need to check.
			if (renderer == null) {
				x = y = 0;
				return;
			}
			
			renderer.GetScaling(out x, out y);
		}
		
		public void GetScaleToFit(out bool scaleToFit, out bool keepAr)
		{
			// Without a renderer both flags read false.
			if (renderer == null) {
				scaleToFit = keepAr = false;
				return;
			}
				
			renderer.GetScaleToFit(out scaleToFit, out keepAr);
		}
		
		public void SetScaling(double xs, double ys)
		{
			if (renderer != null)
				renderer.SetScaling(xs, ys);
		}
		
		public void SetScaleToFit(bool fit, bool keepAr, Size size)
		{
			if (renderer != null)
				renderer.SetScaleToFit(fit, keepAr, size);
		}
		
		/// <summary>
		/// Renderer getters in this region return fixed values when no renderer exists (NONE, NONE,
		/// false, black, white, CENTER_TEXT_WIDTH), and their setters do nothing. A value set
		/// before Init or after Dispose is therefore not kept.
		/// </summary>
		public RcCoreConstants.Interpolation GetInterpolation()
		{
			if (renderer == null)
				return RcCoreConstants.Interpolation.NONE;
			
			return renderer.GetInterpolation();
		}
		
		public void SetInterpolation(RcCoreConstants.Interpolation interpolation)
		{
			if (renderer != null)
				renderer.SetInterpolation(interpolation);
		}
		
		public RcCoreConstants.Smoothing GetSmoothing()
		{
			if (renderer == null)
				return RcCoreConstants.Smoothing.NONE;
			
			return renderer.Smoothing;
		}
		
		public void SetSmoothing(RcCoreConstants.Smoothing smoothing)
		{
			if (renderer != null)
				renderer.Smoothing = smoothing;
		}
		
		/// <summary>
		/// Only tells the renderer. The device's single cursor state, read by IsSingleCursorMode,
		/// changes only through SingleCursorModeChanged.
		/// </summary>
		public void SetSingleCursorMode(bool mode)
		{
			if (renderer != null)
				renderer.SetSingleCursorMode(mode);
		}
		
		public void SetCaptureRightAway(bool capture)
		{
			if (renderer != null)
				renderer.SetCaptureRightAway(capture);
		}
		
		public void SetCaptureWithoutFocus(bool capture)
		{
			if (renderer != null)
				renderer.SetCaptureWithoutFocus(capture);
		}
		
		public void EnforceSMMHotKeyCheck(bool check)
		{
			if (renderer != null)
				renderer.SetEnforceSmmHotkeyCheck(check);
		}
		
		public void SetOSD(string osdMsg, int duration, bool blank)
		{
			if (renderer != null)
				renderer.SetOSD(osdMsg, duration, blank);
		}
		
		public void SetOSD(string osdMsg, int duration)
		{
			if (renderer != null)
				renderer.SetOSD(osdMsg, duration);
		}
		
		public bool IsOsdDisabled()
		{
			if (renderer == null)
				return false;
			
			return renderer.OsdDisabled;
		}
		
		public void SetOsdDisabled(bool disabled)
		{
			if (renderer != null)
				renderer.OsdDisabled = disabled;
		}
		
		/// <summary>
		/// Reflects the renderer that LoadRenderer produced, not a device capability.
		/// </summary>
		public bool IsHardwareAcceleratedRendering()
		{
			if (renderer == null)
				return false;
			
			return renderer.IsAccelerated;
		}
	  
		public void SetOsdBgColor(Color color)
		{
			if (renderer != null)
				renderer.SetOsdBgColor(color);
		}
		
		public Color GetOsdBgColor()
		{
			if (renderer == null)
				return Color.Black;
				
			return renderer.GetOsdBgColor();
		}
		
		public void SetOsdFgColor(Color color)
		{
			if (renderer != null)
				renderer.SetOsdFgColor(color);
		}
		
		public Color GetOsdFgColor()
		{
			if (renderer == null)
				return Color.White;
				
			return renderer.GetOsdFgColor();
		}
		
		public void SetOsdAlpha(int alphaPercent)
		{
			if (renderer != null)
				renderer.SetOsdAlpha(alphaPercent);
		}
		
		public void SetOsdPosition(RcCoreConstants.OsdPosition position)
		{
			if (renderer != null)
				renderer.SetOsdPosition(position);
		}
		
		public RcCoreConstants.OsdPosition GetOsdPosition()
		{
			if (renderer == null)
				return RcCoreConstants.OsdPosition.CENTER_TEXT_WIDTH;
			
			return renderer.GetOsdPosition();
		}
		
		#endregion
		#region Keyboard/Mouse input
		
		/// <summary>
		/// Prefers the renderer's local mouse handler. Only when the renderer has none is the
		/// request sent to the protocol handler, and with neither it does nothing. The renderer
		/// itself must exist, because it is not checked for null here.
		/// </summary>
		public void SyncMouse(RcCoreConstants.MouseSyncType syncType)
		{
			MouseHandler mouseHandler = renderer.GetMouseHandler();
			if (mouseHandler != null) {
				mouseHandler.DoMouseSync(syncType);
			}
			else if (rfbHandler != null) {
				// Protocol mouse mode may be active, thus forward request to the rfb handler.
				rfbHandler.HandleMouseSync(syncType);
			}
		}
		
		/// <summary>
		/// Uses the renderer without a null check, as do SetHotkeys and SendKeyboardMacro below, so
		/// these calls need to come between Init and Dispose. A renderer without a keyboard handler
		/// makes them do nothing.
		/// </summary>
		public void SetSingleMouseModeHotkey(string name, KeyEventArgs key)
		{
			KeyboardHandler keyboardHandler = renderer.GetKeyboardHandler();
			if (keyboardHandler != null)
				keyboardHandler.SetSingleMouseModeHotkey(name, key);
		}

		public void SetHotkeys(HotkeyList hotkeys)
		{
			KeyboardHandler keyboardHandler = renderer.GetKeyboardHandler();
			if (keyboardHandler != null) {
				keyboardHandler.SetHotkeys(hotkeys);
			}
		}

		public void SendKeyboardMacro(KeyboardMacro macro, bool prependModifiers)
		{
			KeyboardHandler keyboardHandler = renderer.GetKeyboardHandler();
			if (keyboardHandler != null) {
				keyboardHandler.SendKeyboardMacro(macro, prependModifiers);
			}
		}

		/// <summary>
		/// Sends the macro without the modifiers prepended.
		/// </summary>
		public void SendKeyboardMacro(KeyboardMacro macro)
		{
			SendKeyboardMacro(macro, false);
		}

		/// <summary>
		/// Unlike the hotkey and macro methods, this and SetKeyboardInputActive tolerate a missing
		/// renderer.
		/// </summary>
		public void SetKeyboardInputInactive()
		{
			if (renderer == null)
				return;
			
			KeyboardHandler keyboardHandler = renderer.GetKeyboardHandler();
			if (keyboardHandler != null)
				keyboardHandler.Deactivate();
		}
		
		public void SetKeyboardInputActive()
		{
			if (renderer == null)
				return;
			
			KeyboardHandler keyboardHandler = renderer.GetKeyboardHandler();
			if (keyboardHandler != null)
				keyboardHandler.Activate();
		}
		
		#endregion
		#region Protocol handler configuration / Commmands
		
		/// <summary>
		/// Encoding configuration handler methods
		/// </summary>
		
		public void SetEncodingToAuto()
		{
			// The flag is set even when offline, so the next ConnectToHost replays auto mode
			// instead of the individual values.
			currentAuto = true;
			if (rfbHandler != null)
				rfbHandler.SetEncodingToAuto();
		}

		public void SetEncodingPredefine(RcCoreConstants.Predefine encoding)
		{
			// The predefine itself is not stored. Only currentAuto changes here, so a later
			// connect replays whatever depth, compression and subsampling values are cached at
			// that time.
			currentAuto = false;
			if (rfbHandler != null)
				rfbHandler.SetEncodingPredefine(encoding);
		}

		public void SetEncodingColorDepth(RcCoreConstants.ColorDepth colorDepth, bool commit)
		{
			currentAuto = false;
			// Cached whatever commit says, so GetEncodingColorDepth reflects the request
			// immediately and ConnectToHost replays it. The commit flag is only passed on to the
			// handler.
			currentDepth = colorDepth;
			
			if (rfbHandler != null)
				rfbHandler.SetEncodingColorDepth(colorDepth, commit);
		}

		public void SetEncodingCompression(RcCoreConstants.Compression compression, bool commit)
		{
			currentAuto = false;
			currentCompression = compression;
			
			if (rfbHandler != null)
				rfbHandler.SetEncodingCompression(compression, commit);
		}

		public void SetEncodingColorSubsampling(RcCoreConstants.ColorSubsampling subsampling, bool commit)
		{
			currentAuto = false;
			currentSubsampling = subsampling;
			
			if (rfbHandler != null)
				rfbHandler.SetEncodingColorSubsampling(subsampling, commit);
		}

		public void SetEncodingLossy(bool lossy, bool commit)
		{
			currentAuto = false;
			// Updates IsEncodingLossy at once; ConnectToHost's replay covers depth, compression
			// and subsampling.
			currentLossy = lossy;

			if (rfbHandler != null)
				rfbHandler.SetEncodingLossy(lossy, commit);
		}

		/// <summary>
		/// Both lookups need a live handler and return null when offline, so callers must handle a
		/// null list.
		/// </summary>
		public List<RcCoreConstants.ColorDepth> GetSupportedColorDepthsForCompression(RcCoreConstants.Compression compression)
		{
			if (rfbHandler != null)
				return rfbHandler.GetSupportedColorDepthsForCompression(compression);
			
			return null;
		}

		public List<RcCoreConstants.Compression> GetSupportedCompressionsForColorDepth(RcCoreConstants.ColorDepth colorDepth)
		{
			if (rfbHandler != null)
				return rfbHandler.GetSupportedCompressionsForColorDepth(colorDepth);
			
			return null;
		}

		/// <summary>
		/// Offline these predefine lookups answer COLOR_16_BIT, UNCOMPRESSED and false, matching
		/// DefaultColorDepth and DefaultCompression rather than asking the device.
		/// </summary>
		public RcCoreConstants.ColorDepth GetEncodingColorDepthForPredefine(RcCoreConstants.Predefine predefine)
		{
			if (rfbHandler != null)
				return rfbHandler.GetColorDepthForPredefine(predefine);

			return RcCoreConstants.ColorDepth.COLOR_16_BIT;
		}

		public RcCoreConstants.Compression GetEncodingCompressionForPredefine(RcCoreConstants.Predefine predefine)
		{
			if (rfbHandler != null)
				return rfbHandler.GetCompressionForPredefine(predefine);
			
			return RcCoreConstants.Compression.UNCOMPRESSED;
		}

		public bool GetEncodingLossyForPredefine(RcCoreConstants.Predefine predefine)
		{
			// Short-circuits to false when no handler exists, so the handler is never touched
			// while it is null.
			return (rfbHandler != null) && rfbHandler.GetLossyForPredefine(predefine);
		}

		/// <summary>
		/// Video settings related handler methods
		/// </summary>
		
		public void RequestVideoSettingsUpdates()
		{
			// The flag is set before forwarding, so GetVideoSettings starts returning cached
			// settings even if this was called while offline. Only the handler that exists at call
			// time is told to send updates; ConnectToHost does not repeat the request.
			videoSettingsRequested = true;
			if (rfbHandler != null)
				rfbHandler.RequestVideoSettingsUpdates();
		}

		public void StopVideoSettingsUpdates()
		{
			// Clearing the flag makes GetVideoSettings return null immediately, even before the
			// handler has stopped.
			videoSettingsRequested = false;
			if (rfbHandler != null)
				rfbHandler.StopVideoSettingsUpdates();
		}

		/// <summary>
		/// This and the video commands below only act while connected; offline they are dropped and
		/// nothing is stored for replay.
		/// </summary>
		public void SetNoiseFilter(int noiseFilter)
		{
			if (rfbHandler != null)
				rfbHandler.SetNoiseFilter(noiseFilter);
		}

		public void SetVideoSettings(VideoSettings videoSettings)
		{
			if (rfbHandler != null)
				rfbHandler.SetVideoSettings(videoSettings);
		}

		public void SaveVideoSettings()
		{
			if (rfbHandler != null)
				rfbHandler.SaveVideoSettings();
		}

		public void CancelVideoSettings()
		{
			if (rfbHandler != null)
				rfbHandler.CancelVideoSettings();
		}

		public void ResetVideoSettingsAllModes()
		{
			if (rfbHandler != null)
				rfbHandler.ResetVideoSettingsAllModes();
		}

		public void ResetVideoSettingsThisMode()
		{
			if (rfbHandler != null)
				rfbHandler.ResetVideoSettingsThisMode();
		}

		public void ResetVideoSettingsThisPort()
		{
			if (rfbHandler != null)
				rfbHandler.ResetVideoSettingsThisPort();
		}

		public void RequestVideoAutoSense()
		{
			if (rfbHandler != null)
				rfbHandler.RequestVideoAutoSense();
		}

		public void RequestVideoColorCalibration()
		{
			if (rfbHandler != null)
				rfbHandler.RequestVideoColorCalibration();
		}

		public void RequestVideoRefresh()
		{
			if (rfbHandler != null)
				rfbHandler.RequestVideoRefresh();
		}

		public void RequestVideoSettingsClearCache()
		{
			if (rfbHandler != null)
				rfbHandler.RequestVideoSettingsClearCache();
		}
		
		/// <summary>
		/// Mouse handling protocol methods
		/// </summary>
		
		public void SetMouseMode(RcCoreConstants.MouseMode mouseMode)
		{
			// The resulting mode is reported back through MouseModeChanged; GetMouseMode does not
			// change here.
			if (rfbHandler != null)
				rfbHandler.SetMouseMode(mouseMode);
		}
		
		public void SendMouseEvent(bool relative, int x, int y, uint bMask)
		{
			if (rfbHandler != null) {
				// The relative flag picks which handler entry receives x and y; both share the
				// same button mask.
				if (relative)
					rfbHandler.RelativeMouseEventReceived(x, y, bMask);
				else
					rfbHandler.AbsoluteMouseEventReceived(x, y, bMask);
			}
		}
		
		public void SendMouseWheelEvent(int rotation, uint bMask)
		{
			if (rfbHandler != null)
				rfbHandler.MouseWheelEventReceived(rotation, bMask);
		}

		public void SendKeyboardEvent(uint rcKeyCode, bool released)
		{
			if (rfbHandler != null)
				rfbHandler.KeyboardEventReceived(rcKeyCode, released);
		}
		
		//// USB profile() related stuff
		
		public void RequestUsbProfileChange(int profileId)
		{
			if (rfbHandler != null)
				rfbHandler.ChangeUsbProfile(profileId);
		}
		
		// remote iso images
		
		public void MountOrUnmountRemoteIso(VMMountRequestResponse iso)
		{
			if (rfbHandler != null)
				rfbHandler.MountOrUnmountRemoteIso(iso);
		}
		
		public void SwitchKvmPort(string portID)
		{
			if (rfbHandler != null)
				rfbHandler.SwitchKvmPort(portID);
		}

		public void SwitchKvmPort(KvmPort port)
		{
			// A null port is ignored. With no port list (only after Dispose), the switch goes
			// through unchecked. Otherwise it proceeds only if an equal port appears in the last
			// reported list; an unknown port is skipped without any error.
			if (port == null) {
				return;
			}
			if (this.kvmPortList == null) {
				SwitchKvmPort(port.UniquePortId);
				return;
			}
			foreach (KvmPort candidate in this.kvmPortList)
			{
				// Does port exist in list?
				if (candidate.Equals(port))
				{
					SwitchKvmPort(port.UniquePortId);
					return;
				}
			}
		}

		public void SetMonitorMode(bool mode)
		{
			// Stored even when offline, so ConnectToHost enables MonitorOnly after connecting. The
			// device's MonitorModeChanged event can overwrite this flag later.
			monitorMode = mode;
			if (rfbHandler != null)
				rfbHandler.MonitorOnly = mode;
		}
		
		public void SetExclusiveMode(bool mode)
		{
			// Sends the "exclusive" property as "on" or "off". Nothing is stored locally;
			// IsExclusiveMode changes only when the device reports ExclusiveModeChanged, and calls
			// made while offline are lost.
			if (rfbHandler != null) {
				rfbHandler.SendPropertyChange(
					"exclusive",
					mode ? "on" : "off");
			}
		}
		
		/// <summary>
		/// Set property values to be sent with the client session init message.
		/// Must be called before connecting to take effect.
		/// </summary>
		/// <param name="props">A client session init property and its string value.</param>
		public void SetClientSessionInitProperties(Dictionary<RcCoreConstants.ClientSessionInitProperties, string> props)
		{
			// Keeps its own copy, so later edits to the caller's dictionary do not affect the next
			// connect. A null dictionary makes the Dictionary copy constructor throw
			// ArgumentNullException.
			clientSessionInitProps = new Dictionary<RcCoreConstants.ClientSessionInitProperties, string>(props);
		}

		// Preferred connection type
		public void SetPreferredConnectionType(RcCoreConstants.PreferredConnectionType preferred)
		{
			_preferredConnectionType = preferred;
		}

		public RcCoreConstants.PreferredConnectionType GetPreferredConnectionType()
		{
			return _preferredConnectionType;
		}

		public void SetContrastEnhance(int contrast)
		{
			contrastEnhancement = contrast;
			if (rfbHandler != null)
				rfbHandler.ContrastEnhance = contrast;
		}

		public int GetContrastEnhance()
		{
			// While connected, the handler's value is returned and may differ from the last value
			// set here; offline, the stored value is returned.
			if (rfbHandler != null)
				return rfbHandler.ContrastEnhance;
			return contrastEnhancement;
		}

		public void SetClientPostprocessingEnabled(bool enabled)
		{
			clientPostprocessingEnabled = enabled;
			if (rfbHandler != null)
				rfbHandler.ClientPostprocessingEnabled = enabled;
		}

		public bool GetClientPostprocessingEnabled()
		{
			if (rfbHandler != null)
				return rfbHandler.ClientPostprocessingEnabled;
			return clientPostprocessingEnabled;
		}

		public void SetPreferredNumberOfDecoderThreads(uint? threads)
		{
			// Null is a valid value and is passed on as is. There is no getter; the value reaches
			// the next handler in ConnectToHost.
			_preferredNumberOfDecoderThreads = threads;
			if (rfbHandler != null)
				rfbHandler.PreferredNumberOfDecoderThreads = threads;
		}

		public void SetFpsThrottling(uint? fps)
		{
			_fpsThrottling = fps;

			if (rfbHandler != null)
				rfbHandler.SetFpsThrottling(fps);
		}

		public uint? GetFpsThrottling()
		{
			// Returns the stored value, not the handler's, whether connected or not.
			return _fpsThrottling;
		}

		public void PerformPowerControl(RcCoreConstants.PowerControlOperations operation)
		{
			if (rfbHandler != null)
				rfbHandler.PerformPowerControl(operation);
		}
		
		public void RequestRawVideoSnapshot(RcCoreConstants.ColorFormat format)
		{
			// Both checks run before the connection check, so an unsupported format throws
			// RcException even while offline, and a supported request made offline does nothing.
			if (!IsRawVideoSnapshotSupported())
				throw new RcException(T._("Raw Video Snapshot is not supported"));

			if (!GetSupportedColorFormatsForRawVideo().Contains(format))
				throw new RcException(T._("Requested color format is not supported"));

			if (rfbHandler != null)
				rfbHandler.RequestRawVideoSnapshot(format);
		}

		public void RequestPortListRefresh()
		{
			// Throws InvalidOperationException when refresh is not reported as supported; a
			// supported request while offline does nothing.
			if (!IsPortListRefreshSupported())
				throw new InvalidOperationException(T._("Port List Refresh not supported"));

			if (rfbHandler != null)
				rfbHandler.RequestPortListRefresh();
		}

		public void UpdateTerminalBlockConfig(TerminalBlockConfig config)
		{
			if (!IsTerminalBlockSupported())
				throw new InvalidOperationException(T._("Terminal Block not supported"));
			
			// Sets Enabled on the caller's own object and stores that same instance, so later
			// changes the caller makes to it also show up in GetTerminalBlockConfig. It throws
			// when terminal blocks are not reported as supported, and is stored even when offline.
			config.Enabled = true;
			terminalBlockConfig = config;
			if (rfbHandler != null)
				rfbHandler.UpdateTerminalBlockConfig(config);
		}
		
		#endregion
		#region Connection management
		
		public void ConnectRcWithUserLogin(string host, int port, bool sslMode, string portID, string username, string password)
		{
			// Each connect variant fills one credential route: username and password here, an RDM
			// session with proxy details in the next, an ERIC key in the last. The unused slots
			// are null.
			ConnectToHost(host, port, sslMode, portID, username, password, null, null, null, false);
		}
		
		public void ConnectRcWithRdmSession(string host, int port, bool sslMode, string portID, string rdmSession, string proxyConnectionId, bool proxyUseSSL)
		{
			ConnectToHost(host, port, sslMode, portID, null, null, null, rdmSession, proxyConnectionId, proxyUseSSL);
		}
		
		public void ConnectRcWithEricKey(string host, int port, bool sslMode, string portID, string ericKey)
		{
			ConnectToHost(host, port, sslMode, portID, null, null, ericKey, null, null, false);
		}
		
		/// <summary>
		/// Opens the renderer, then connects the network through the base class, then builds the
		/// protocol handler. Stored settings go into the handler before Connect, so it holds them
		/// when the session starts. Any failure after the network connect disposes the handler,
		/// closes the renderer, disconnects the connector and rethrows.
		/// </summary>
		private void ConnectToHost(string host, int port, bool sslMode, string portID, string username, string password, string ericKey, string rdmSessionID, string proxyId, bool proxySSL)
		{
			// The renderer is used without a null check, so connecting after Dispose fails here.
			renderer.Open();
			
			ConnectNetwork(host, port, sslMode, proxyId, proxySSL);
			
			try {
				// The handler is built on the connector the base class opened in ConnectNetwork
				// and receives this core and the renderer.
				rfbHandler = RfbHandler.LoadRfbHandler(connector, logger, this, renderer);
				rfbHandler.PreferredNumberOfDecoderThreads = _preferredNumberOfDecoderThreads;
				rfbHandler.SetMultipleScreenConfiguration(screenOffset, desktopResolution);
				rfbHandler.SetFpsThrottling(_fpsThrottling);

				rfbHandler.SetClientSessionInitProps(clientSessionInitProps);
				
				// Auto mode wins over stored values. Otherwise only the values that are known
				// (non-null) are replayed, each with commit false.
				if (currentAuto) {
					rfbHandler.SetEncodingToAuto();
				}
				else {
					if (currentDepth != null)
						rfbHandler.SetEncodingColorDepth(currentDepth.Value, false);
					
					if (currentCompression != null)
						rfbHandler.SetEncodingCompression(currentCompression.Value, false);
					
					if (currentSubsampling != null)
						rfbHandler.SetEncodingColorSubsampling(currentSubsampling.Value, false);
				}

				rfbHandler.ContrastEnhance = contrastEnhancement;
				rfbHandler.ClientPostprocessingEnabled = clientPostprocessingEnabled;
				
				// MonitorOnly is set only after Connect, and only to true; a false flag leaves the
				// handler's own setting.
				rfbHandler.Connect(portID, username, password, ericKey, rdmSessionID);
				
				if (monitorMode)
					rfbHandler.MonitorOnly = true;
				
				// Subscribed on each successful connect, so teardown runs when the connection
				// drops from the remote side.
				Disconnected += OnDisconnected;
				
			}
			catch (Exception)
			{
				// Rollback runs in reverse order of setup. The handler may still be null if
				// LoadRfbHandler itself threw, which is why it is checked.
				if (rfbHandler != null) {
					rfbHandler.Dispose();
					rfbHandler = null;
				}
				renderer.Close();
				connector.Disconnect();
				throw;
			}
		}

		/// <summary>
		/// Closes the renderer before the handler. The handler is told whether the disconnect was
		/// local, then disposed and cleared, so a second call skips it.
		/// </summary>
		public void Disconnect(bool disconnectedLocally)
		{
			if (renderer != null)
				renderer.Close();
			
			if (rfbHandler != null)
			{
				rfbHandler.Close(disconnectedLocally);
				rfbHandler.Dispose();
				rfbHandler = null;
			}
		}
		
		public void Disconnect()
		{
			Disconnect(true);
		}
		
		/// <summary>
		/// The base class uses this connector for the network side; it gets the logger, the
		/// certificate validation callback kept by the base class, and this core.
		/// </summary>
		protected override NetworkConnector LoadDeviceConnector()
		{
			return new MonitoringNetworkConnector(logger, remoteCertificateValidationCallback, this);
		}
		
		void OnDisconnected(object sender, bool disconnectedLocally, Exception ex)
		{
			// Only remote disconnects are handled here. Exceptions from the teardown are
			// swallowed, so they do not propagate out of the disconnect notification.
			if (!disconnectedLocally) {
				try {
					Disconnect(false);
				}
				catch {
				}
			}
		}
		
		#endregion
		#region RcCore interface
		
		public event KvmInfoEventHandler.PortListChangedHandler PortListChanged;
		/// <summary>
		/// Raises PortListChanged with a copy of the list and returns the result of HandleResult as
		/// a string, or null if that result is not a string. OnPortListChanged, subscribed in Init,
		/// replies null.
		/// </summary>
		public string HandlePortListChanged(KvmPortList portList) {
			// Only one should respond for the server
			return HandleResult(PortListChanged, new KvmPortList(portList)) as string;
		}

		public event KvmInfoEventHandler.PortListRefreshSupportChangedHandler PortListRefreshSupportChanged;
		public void HandlePortListRefreshSupportChanged(bool supported) {
			Handle(PortListRefreshSupportChanged, supported);
		}

		public event KvmInfoEventHandler.ServerSessionIdChangedHandler ServerSessionIdChanged;
		public void HandleServerSessionIdChanged(uint serverId) {
			Handle(ServerSessionIdChanged, serverId);
		}

		public event KvmInfoEventHandler.EricSessionIdChangedHandler EricSessionIdChanged;
		public void HandleEricSessionIdChanged(string ericSessionId) {
			Handle(EricSessionIdChanged, ericSessionId);
		}

		public event KvmInfoEventHandler.ConnectedUsersChangedHandler ConnectedUsersChanged;
		public void HandleConnectedUsersChanged(int users) {
			Handle(ConnectedUsersChanged, users);
		}

		public event KvmInfoEventHandler.MonitorModePermissionChangedHandler MonitorModePermissionChanged;
		public void HandleMonitorModePermissionChanged(bool allowed) {
			Handle(MonitorModePermissionChanged, allowed);
		}

		public event KvmInfoEventHandler.MonitorModeChangedHandler MonitorModeChanged;
		public void HandleMonitorModeChanged(bool monitor) {
			Handle(MonitorModeChanged, monitor);
		}
		
		public event KvmInfoEventHandler.ExclusiveModePermissionChangedHandler ExclusiveModePermissionChanged;
		public void HandleExclusiveModePermissionChanged(bool allowed) {
			Handle(ExclusiveModePermissionChanged, allowed);
		}

		public event KvmInfoEventHandler.ExclusiveModeChangedHandler ExclusiveModeChanged;
		public void HandleExclusiveModeChanged(bool exclusive) {
			Handle(ExclusiveModeChanged, exclusive);
		}

		public event KvmInfoEventHandler.ProtocolVersionChangedHandler ProtocolVersionChanged;
		public void HandleProtocolVersionChanged(string version) {
			// string.Copy hands subscribers a separate string; a null version throws
			// ArgumentNullException before any subscriber runs. HandleDeviceNameChanged and
			// HandleOsdMessageReceived behave the same way.
			Handle(ProtocolVersionChanged, string.Copy(version));
		}

		public event KvmInfoEventHandler.DeviceNameChangedHandler DeviceNameChanged;
		public void HandleDeviceNameChanged(string name) {
			Handle(DeviceNameChanged, string.Copy(name));
		}

		public event KvmInfoEventHandler.IncomingTrafficSpeedHandler IncomingTrafficSpeed;
		public void HandleIncomingTrafficSpeed(int speed) {
			Handle(IncomingTrafficSpeed, speed);
		}

		public event KvmInfoEventHandler.OutgoingTrafficSpeedHandler OutgoingTrafficSpeed;
		public void HandleOutgoingTrafficSpeed(int speed) {
			Handle(OutgoingTrafficSpeed, speed);
		}

		public event KvmInfoEventHandler.FramesPerSecondHandler FramesPerSecond;
		public void HandleFramesPerSecond(int frames) {
			Handle(FramesPerSecond, frames);
		}

		public event KvmInfoEventHandler.CimLanguageOptionsSupportedChangedHandler CimLanguageOptionsSupportedChanged;
		public void HandleCimLanguageOptionsSupportedChanged(bool supported) {
			Handle(CimLanguageOptionsSupportedChanged, supported);
		}

		public event KvmInfoEventHandler.EthernetGigabitSupportedChangedHandler EthernetGigabitSupportedChanged;
		public void HandleEthernetGigabitSupportedChanged(bool supported) {
			Handle(EthernetGigabitSupportedChanged, supported);
		}

		public event KvmInfoEventHandler.LicenseFeatureSupportChangedHandler LicenseFeatureSupportChanged;
		public void HandleLicenseFeatureSupportChanged(string feature, bool supported) {
			// The feature name and flag are passed through unchanged;
			// OnLicenseFeatureSupportChanged builds the feature dictionary from these calls.
			Handle(LicenseFeatureSupportChanged, feature, supported);
		}

		public event KvmInfoEventHandler.PowerControlEnabledChangedHandler PowerControlEnabledChanged;
		public void HandlePowerControlEnabledChanged(bool enabled) {
			Handle(PowerControlEnabledChanged, enabled);
		}

		public event KvmInfoEventHandler.SwitchedToPortHandler SwitchedToPort;
		public void HandleSwitchedToPort(string portId) {
			// Switched-port, key code, hotkey and macro notifications have no cached field; they
			// only reach the subscribers of their events.
			Handle(SwitchedToPort, portId);
		}

		public event KvmInfoEventHandler.HideClientMenuEnforcedChangedHandler HideClientMenuEnforcedChanged;
		public void HandleHideClientMenuEnforcedChanged(bool hide) {
			Handle(HideClientMenuEnforcedChanged, hide);
		}
		public event KvmInfoEventHandler.RendererTypeChangedHandler RendererTypeChanged;
		public void HandleRendererTypeChanged(string type) {
			Handle(RendererTypeChanged, type);
		}
		public event KvmInfoEventHandler.RenderedFramesPerSecondHandler RenderedFramesPerSecond;
		public void HandleRenderedFramesPerSecond(int frames) {
			Handle(RenderedFramesPerSecond, frames);
		}
		public event KvmInfoEventHandler.PortScanSupportChangedHandler PortScanSupportChanged;
		public void HandlePortScanSupportChanged(bool supported) {
			Handle(PortScanSupportChanged, supported);
		}
		public event KeyboardEventHandler.KeyCodeEventHandler KeyCodeEvent;
		public void HandleKeyCodeEvent(int rcKeyCode, bool released) {
			Handle(KeyCodeEvent, rcKeyCode, released);
		}
		public event KeyboardEventHandler.HotkeyDetectedHandler HotkeyDetected;
		public void HandleHotkeyDetected(int hotkey) {
			Handle(HotkeyDetected, hotkey);
		}

		public event KeyboardEventHandler.KeyboardMacroSentHandler KeyboardMacroSent;
		public void HandleKeyboardMacroSent(KeyboardMacro macro) {
			Handle(KeyboardMacroSent, macro);
		}

		public event KeyboardInfoHandler.KeyboardLedStateChangedHandler KeyboardLedStateChanged;
		public void HandleKeyboardLedStateChanged(List<RcCoreConstants.KeyboardLed> state) {
			// Each list event gets a fresh copy of the incoming list, so changes made later to the
			// caller's list do not reach subscribers.
			Handle(KeyboardLedStateChanged, new List<RcCoreConstants.KeyboardLed>(state));
		}

		public event KeyboardInfoHandler.SunKeyboardSupportedHandler SunKeyboardSupported;
		public void HandleSunKeyboardSupported(bool supported) {
			Handle(SunKeyboardSupported, supported);
		}

		public event MouseModeHandler.MouseModeChangeSupportChangedHandler MouseModeChangeSupportChanged;
		public void HandleMouseModeChangeSupportChanged(bool supported) {
			Handle(MouseModeChangeSupportChanged, supported);
		}

		public event MouseModeHandler.SupportedMouseModesChangedHandler SupportedMouseModesChanged;
		public void HandleSupportedMouseModesChanged(List<RcCoreConstants.MouseMode> modes) {
			Handle(SupportedMouseModesChanged, new List<RcCoreConstants.MouseMode>(modes));
		}

		public event MouseModeHandler.MouseModeChangedHandler MouseModeChanged;
		public void HandleMouseModeChanged(RcCoreConstants.MouseMode mode) {
			Handle(MouseModeChanged, mode);
		}

		public event MouseModeHandler.SingleCursorModeSupportChangedHandler SingleCursorModeSupportChanged;
		public void HandleSingleCursorModeSupportChanged(bool supported) {
			Handle(SingleCursorModeSupportChanged, supported);
		}

		public event MouseModeHandler.SingleCursorModeChangedHandler SingleCursorModeChanged;
		public void HandleSingleCursorModeChanged(bool single) {
			Handle(SingleCursorModeChanged, single);
		}

		public event MouseModeHandler.MouseSyncSupportChangedHandler MouseSyncSupportChanged;
		public void HandleMouseSyncSupportChanged(bool supported) {
			Handle(MouseSyncSupportChanged, supported);
		}

		public event VideoEventHandler.EncodingChangeAllowedHandler EncodingChangeAllowed;
		public void HandleEncodingChangeAllowed(bool allowed) {
			Handle(EncodingChangeAllowed, allowed);
		}

		public event VideoEventHandler.EncodingAutoSupportedChangedHandler EncodingAutoSupportedChanged;
		public void HandleEncodingAutoSupportedChanged(bool supported) {
			Handle(EncodingAutoSupportedChanged, supported);
		}

		public event VideoEventHandler.SupportedEncodingPredefinesChangedHandler SupportedEncodingPredefinesChanged;
		public void HandleSupportedEncodingPredefinesChanged(List<RcCoreConstants.Predefine> predefines) {
			Handle(SupportedEncodingPredefinesChanged, new List<RcCoreConstants.Predefine>(predefines));
		}

		public event VideoEventHandler.SupportedEncodingColorDepthsChangedHandler SupportedEncodingColorDepthsChanged;
		public void HandleSupportedEncodingColorDepthsChanged(List<RcCoreConstants.ColorDepth> depths) {
			Handle(SupportedEncodingColorDepthsChanged, new List<RcCoreConstants.ColorDepth>(depths));
		}

		public event VideoEventHandler.SupportedEncodingCompressionsChangedHandler SupportedEncodingCompressionsChanged;
		public void HandleSupportedEncodingCompressionsChanged(List<RcCoreConstants.Compression> compressions) {
			Handle(SupportedEncodingCompressionsChanged,  new List<RcCoreConstants.Compression>(compressions));
		}

		public event VideoEventHandler.SupportedEncodingColorSubsamplingsChangedHandler SupportedEncodingColorSubsamplingsChanged;
		public void HandleSupportedEncodingColorSubsamplingsChanged(List<RcCoreConstants.ColorSubsampling> subsamplings) {
			Handle(SupportedEncodingColorSubsamplingsChanged, new List<RcCoreConstants.ColorSubsampling>(subsamplings));
		}

		public event VideoEventHandler.EncodingLossySupportedChangedHandler EncodingLossySupportedChanged;
		public void HandleEncodingLossySupportedChanged(bool supported) {
			Handle(EncodingLossySupportedChanged, supported);
		}

		public event VideoEventHandler.EncodingIctSupportedChangedHandler EncodingIctSupportedChanged;
		public void HandleEncodingIctSupportedChanged(bool supported) {
			Handle(EncodingIctSupportedChanged, supported);
		}

		public event VideoEventHandler.EncodingIct4KSupportedChangedHandler EncodingIct4KSupportedChanged;
		public void HandleEncodingIct4KSupportedChanged(bool supported) {
			Handle(EncodingIct4KSupportedChanged, supported);
		}

		public event VideoEventHandler.EncodingIct4k444ForAllResolutionsSupportedChangedHandler EncodingIct4k444ForAllResolutionsSupportedChanged;
		public void HandleEncodingIct4k444ForAllResolutionsSupportedChanged(bool supported) {
			Handle(EncodingIct4k444ForAllResolutionsSupportedChanged, supported);
		}

		public event VideoEventHandler.EncodingAutoChangedHandler EncodingAutoChanged;
		public void HandleEncodingAutoChanged(bool auto) {
			Handle(EncodingAutoChanged, auto);
		}

		public event VideoEventHandler.EncodingColorDepthChangedHandler EncodingColorDepthChanged;
		public void HandleEncodingColorDepthChanged(RcCoreConstants.ColorDepth colorDepth) {
			Handle(EncodingColorDepthChanged, colorDepth);
		}

		public event VideoEventHandler.EncodingCompressionChangedHandler EncodingCompressionChanged;
		public void HandleEncodingCompressionChanged(RcCoreConstants.Compression compression) {
			Handle(EncodingCompressionChanged, compression);
		}

		public event VideoEventHandler.EncodingColorSubsamplingChangedHandler EncodingColorSubsamplingChanged;
		public void HandleEncodingColorSubsamplingChanged(RcCoreConstants.ColorSubsampling subsampling) {
			Handle(EncodingColorSubsamplingChanged, subsampling);
		}

		public event VideoEventHandler.EncodingActualColorSubsamplingChangedHandler EncodingActualColorSubsamplingChanged;
		public void HandleEncodingActualColorSubsamplingChanged(RcCoreConstants.ColorSubsampling subsampling) {
			Handle(EncodingActualColorSubsamplingChanged, subsampling);
		}

		public event VideoEventHandler.EncodingLossyChangedHandler EncodingLossyChanged;
		public void HandleEncodingLossyChanged(bool lossy) {
			Handle(EncodingLossyChanged, lossy);
		}

		public event VideoEventHandler.VideoSettingsSupportChangedHandler VideoSettingsSupportChanged;
		public void HandleVideoSettingsSupportChanged(bool supported) {
			Handle(VideoSettingsSupportChanged, supported);
		}

		public event VideoEventHandler.VideoAutoAdjustSupportChangedHandler VideoAutoAdjustSupportChanged;
		public void HandleVideoAutoAdjustSupportChanged(bool supported) {
			Handle(VideoAutoAdjustSupportChanged, supported);
		}

		public event VideoEventHandler.ColorCalibrationSupportChangedHandler ColorCalibrationSupportChanged;
		public void HandleColorCalibrationSupportChanged(bool supported) {
			Handle(ColorCalibrationSupportChanged, supported);
		}

		public event VideoEventHandler.VideoRefreshSupportChangedHandler VideoRefreshSupportChanged;
		public void HandleVideoRefreshSupportChanged(bool supported) {
			Handle(VideoRefreshSupportChanged, supported);
		}

		public event VideoEventHandler.VideoSettingsUpdatedHandler VideoSettingsUpdated;
		public void HandleVideoSettingsUpdated(VideoSettings settings) {
			// Subscribers receive a copy of the settings; OnVideoSettingsUpdated then copies it
			// once more for the cache.
			Handle(VideoSettingsUpdated, new VideoSettings(settings));
		}

		public event VideoEventHandler.ResolutionChangedHandler ResolutionChanged;
		public void HandleResolutionChanged(Size resolution) {
			Handle(ResolutionChanged, new Size(resolution.Width, resolution.Height));
		}

		public event VideoEventHandler.OsdMessageReceivedHandler OsdMessageReceived;
		public void HandleOsdMessageReceived(string osdMessage, bool osdBlank) {
			Handle(OsdMessageReceived, string.Copy(osdMessage), osdBlank);
		}

		public event VideoEventHandler.VideoUpdateHandler VideoUpdateReceived;
		public event VideoEventHandler.VideoUpdateWithDataHandler VideoUpdateWithDataReceived;
		public void HandleVideoUpdate(Rectangle position, int[] videoData) {
			// The same rectangle value goes to both the plain update event and the data event.
			var pos = new Rectangle(position.X, position.Y, position.Width, position.Height);
			Handle(VideoUpdateReceived, pos);
			// The pixel array is cloned only when a data subscriber exists; otherwise only the
			// rectangle event fires and no copy is made. A single clone per update is shared by
			// all data subscribers.
			if ((VideoUpdateWithDataReceived != null) && (VideoUpdateWithDataReceived.GetInvocationList().Length > 0)) {
				Handle(VideoUpdateWithDataReceived, pos, videoData.Clone());
			}
		}

		public event VideoEventHandler.VideoStatusChangedHandler VideoStatusChanged;
		public void HandleVideoStatusChanged(RcCoreConstants.VideoStatus status) {
			Handle(VideoStatusChanged, status);
		}

		public event VideoEventHandler.RawVideoSnapshotSupportedChangedHandler RawVideoSnapshotSupportedChanged;
		public void HandleRawVideoSnapshotSupportedChanged(bool supported, List<RcCoreConstants.ColorFormat> colorFormats) {
			// Passes the support flag and the caller's format list through without copying;
			// OnRawVideoSnapshotSupportedChanged stores that list.
			Handle(RawVideoSnapshotSupportedChanged, supported, colorFormats);
		}

		public event VideoEventHandler.RawVideoSnapshotReceivedHandler RawVideoSnapshotReceived;
		public void HandleRawVideoSnapshotReceived(Snapshot rawSnapshot, Bitmap snapshotImage) {
			// Snapshot and bitmap go to subscribers as received, without copies.
			Handle(RawVideoSnapshotReceived, rawSnapshot, snapshotImage);
		}

		public event VideoEventHandler.VideoSettingsClearCacheSupportChangedHandler VideoSettingsClearCacheSupportChanged;
		public void HandleVideoSettingsClearCacheSupportChanged(bool supported) {
			Handle(VideoSettingsClearCacheSupportChanged, supported);
		}

		public event VirtualMediaInfoHandler.VirtualMediaSupportChangedHandler VirtualMediaSupportChanged;
		public void HandleVirtualMediaSupportChanged(bool supported) {
			Handle(VirtualMediaSupportChanged, supported);
		}

		public event VirtualMediaInfoHandler.VirtualMediaReadOnlyChangedHandler VirtualMediaReadOnlyChanged;
		public void HandleVirtualMediaReadOnlyChanged(bool readOnly) {
			Handle(VirtualMediaReadOnlyChanged, readOnly);
		}

		public event VirtualMediaInfoHandler.VirtualMediaDriveCountChangedHandler VirtualMediaDriveCountChanged;
		public void HandleVirtualMediaDriveCountChanged(int driveCount) {
			Handle(VirtualMediaDriveCountChanged, driveCount);
		}

		public event VirtualMediaInfoHandler.RemoteIsoSupportChangedHandler RemoteIsoSupportChanged;
		public void HandleRemoteIsoSupportChanged(bool supported) {
			Handle(RemoteIsoSupportChanged, supported);
		}

		public event VirtualMediaInfoHandler.RemoteIsoListChangedHandler RemoteIsoListChanged;
		public void HandleRemoteIsoListChanged(List<VMMountRequestResponse> list) {
			// Every entry is copied before the event, so subscribers do not share entries with the
			// caller.
			var mountList = new List<VMMountRequestResponse>();
			foreach (VMMountRequestResponse mount in list)
				mountList.Add(new VMMountRequestResponse(mount));
			Handle(RemoteIsoListChanged, mountList);
		}

		public event VirtualMediaInfoHandler.RemoteIsoMountFinishedHandler RemoteIsoMountFinished;
		public void HandleRemoteIsoMountFinished(VMMountRequestResponse mount) {
			Handle(RemoteIsoMountFinished, new VMMountRequestResponse(mount));
		}

		public event VirtualMediaInfoHandler.UsbProfileListChangedHandler UsbProfileListChanged;
		public void HandleUsbProfileListChanged(UsbProfileList profileList) {
			// Subscribers share one clone of the profile list; the private handler clones it again
			// for its cache.
			Handle(UsbProfileListChanged, (UsbProfileList) profileList.Clone());
		}
		
		public event VirtualMediaInfoHandler.VirtualMediaConfigChangedHandler VirtualMediaConfigChanged;
		public void HandleVirtualMediaConfigChanged(VMConfigInfo config) {
			Handle(VirtualMediaConfigChanged, (VMConfigInfo) config.Clone());
		}

		public event AudioStatusHandler.AudioSupportedChangedHandler AudioSupportedChanged;
		public void HandleAudioSupportedChanged(bool supported) {
			Handle(AudioSupportedChanged, supported);
		}

		public event AudioStatusHandler.AudioSettingsChangedHandler AudioSettingsChanged;
		public void HandleAudioSettingsChanged(AudioStatus speakerStatus, AudioStatus micStatus) {
			// Both statuses go through uncopied, so the cached statuses are the caller's
			// instances.
			Handle(AudioSettingsChanged, speakerStatus, micStatus);
		}

		public event AudioStatusHandler.HdmiAudioSupportedChangedHandler HdmiAudioSupportedChanged;
		public void HandleHdmiAudioSupportedChanged(bool supported) {
			Handle(HdmiAudioSupportedChanged, supported);
		}

		public event AudioStatusHandler.HdmiAudioFormatChangedHandler HdmiAudioFormatChanged;
		public void HandleHdmiAudioFormatChanged(string format) {
			Handle(HdmiAudioFormatChanged, format);
		}

		public event SmartCardStatusHandler.SmartCardSupportedChangedHandler SmartCardSupportedChanged;
		public void HandleSmartCardSupportedChanged(bool supported) {
			Handle(SmartCardSupportedChanged, supported);
		}

		public event TerminalBlockStatusHandler.TerminalBlockSupportedChangedHandler TerminalBlockSupportedChanged;
		public void HandleTerminalBlockSupportedChanged(bool supported) {
			Handle(TerminalBlockSupportedChanged, supported);
		}

		public event TerminalBlockStatusHandler.TerminalBlockPulseSupportedChangedHandler TerminalBlockPulseSupportedChanged;
		public void HandleTerminalBlockPulseSupportedChanged(bool supported) {
			Handle(TerminalBlockPulseSupportedChanged, supported);
		}

		public event TerminalBlockStatusHandler.TerminalBlockConfigChangedHandler TerminalBlockConfigChanged;
		public void HandleTerminalBlockConfigChanged(TerminalBlockConfig config) {
			// Passed through uncopied; the cached terminal block configuration is the caller's
			// instance until GetTerminalBlockConfig copies it.
			Handle(TerminalBlockConfigChanged, config);
		}

		public event TerminalBlockStatusHandler.TerminalBlockInputSettingsChangedHandler TerminalBlockInputSettingsChanged;
		public void HandleTerminalBlockInputSettingsChanged(TerminalBlockInputSettings settings) {
			Handle(TerminalBlockInputSettingsChanged, settings);
		}

		/// <summary>
		/// Interface entry point that hands the callback to CoreImpl, where LoadDeviceConnector
		/// later reads it.
		/// </summary>
		void RcCore.SetCertificateValidationCallback(RemoteCertificateValidationCallback cb) {
			base.SetCertificateValidationCallback(cb);
		}

		/// <summary>
		/// The RcCore connection and notification events are mapped onto CoreImpl's events, so an
		/// interface subscriber attaches directly to the base event and OnDisconnected, added in
		/// ConnectToHost, shares the same Disconnected list.
		/// </summary>
		event ConnectionEventHandler.DisconnectedHandler RcCore.Disconnected {
			add {
				base.Disconnected += value;
			}
			remove {
				base.Disconnected -= value;
			}
		}

		event ConnectionEventHandler.ConnectedHandler RcCore.Connected {
			add {
				base.Connected += value;
			}
			remove {
				base.Connected -= value;
			}
		}

		event NotificationHandler.ReceivedNotificationHandler RcCore.ReceivedNotification {
			add {
				base.ReceivedNotification += value;
			}
			remove {
				base.ReceivedNotification -= value;
			}
		}

		event NotificationHandler.TextNotificationHandler RcCore.TextNotification {
			add {
				base.TextNotification += value;
			}
			remove {
				base.TextNotification -= value;
			}
		}

		#endregion
	}
}
