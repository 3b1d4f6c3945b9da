/*
 * Declares only delegate types for the core's event signatures; the events built on them and their
 * raisers are not here. Each delegate takes the sender first and then the new value, and most
 * carry a single bool, int, string or list that holds the value after the change.
 */
using System;
using System.Collections.Generic;

namespace Com.Jalsarix.RcCore
{
    /// <summary>
    /// Delegates of the port and session information events; a port list handler may answer with
    /// the id of the port to connect to.
    /// </summary>
    public static class KvmInfoEventHandler
    {
        /// <summary>
        /// If several handlers are attached and the delegate is invoked directly, only the last
        /// handler's returned port id is received.
        /// </summary>
        public delegate string PortListChangedHandler(Object sender, KvmPortList portList);
        public delegate void PortListRefreshSupportChangedHandler(Object sender, bool supported);
        /// <summary>
        /// The server session id is unsigned, unlike the string Eric session id below.
        /// </summary>
        public delegate void ServerSessionIdChangedHandler(Object sender, uint serverId);
        public delegate void EricSessionIdChangedHandler(Object sender, string ericSessionId);
        public delegate void ConnectedUsersChangedHandler(Object sender, int users);
        public delegate void MonitorModePermissionChangedHandler(Object sender, bool allowed);
        public delegate void MonitorModeChangedHandler(Object sender, bool monitor);
        public delegate void ExclusiveModePermissionChangedHandler(Object sender, bool allowed);
        public delegate void ExclusiveModeChangedHandler(Object sender, bool exclusive);
        public delegate void ProtocolVersionChangedHandler(Object sender, string version);
        public delegate void DeviceNameChangedHandler(Object sender, string name);
        public delegate void IncomingTrafficSpeedHandler(Object sender, int speed);
        public delegate void OutgoingTrafficSpeedHandler(Object sender, int speed);
        public delegate void FramesPerSecondHandler(Object sender, int frames);
        public delegate void CimLanguageOptionsSupportedChangedHandler(Object sender, bool supported);
        public delegate void EthernetGigabitSupportedChangedHandler(Object sender, bool supported);
        /// <summary>
        /// One delegate serves every licensed feature; the feature is named by the string and the
        /// flag tells whether it is supported.
        /// </summary>
        public delegate void LicenseFeatureSupportChangedHandler(Object sender, string feature, bool supported);
        public delegate void PowerControlEnabledChangedHandler(Object sender, bool enabled);
        public delegate void SwitchedToPortHandler(Object sender, string portId);
        public delegate void HideClientMenuEnforcedChangedHandler(Object sender, bool hide);
        public delegate void RendererTypeChangedHandler(Object sender, string type);
        public delegate void RenderedFramesPerSecondHandler(Object sender, int frames);
        public delegate void PortScanSupportChangedHandler(Object sender, bool supported);
    }

    public static class KeyboardEventHandler
    {
        /// <summary>
        /// Carries the device's key code rather than a Windows key, and whether the key was
        /// released.
        /// </summary>
        public delegate void KeyCodeEventHandler(Object sender, int rcKeyCode, bool released);
        public delegate void HotkeyDetectedHandler(Object sender, int hotkey);
        public delegate void KeyboardMacroSentHandler(Object sender, KeyboardMacro macro);
    }

    public static class KeyboardInfoHandler
    {
        /// <summary>
        /// The list holds the keyboard LEDs in the new state.
        /// </summary>
        public delegate void KeyboardLedStateChangedHandler(Object sender, List<RcCoreConstants.KeyboardLed> state);
        public delegate void SunKeyboardSupportedHandler(Object sender, bool supported);
    }

    public static class MouseModeHandler
    {
        public delegate void MouseModeChangeSupportChangedHandler(Object sender, bool supported);
        /// <summary>
        /// Gives the whole list of modes the device accepts, while MouseModeChangedHandler reports
        /// the single mode in use.
        /// </summary>
        public delegate void SupportedMouseModesChangedHandler(Object sender, List<RcCoreConstants.MouseMode> modes);
        public delegate void MouseModeChangedHandler(Object sender, RcCoreConstants.MouseMode mode);
        public delegate void SingleCursorModeSupportChangedHandler(Object sender, bool supported);
        public delegate void SingleCursorModeChangedHandler(Object sender, bool single);
        public delegate void MouseSyncSupportChangedHandler(Object sender, bool supported);
    }

    public static class AudioStatusHandler
    {
        public delegate void AudioSupportedChangedHandler(Object sender, bool supported);
        /// <summary>
        /// Speaker and microphone state arrive together in one call, each as connection flag and
        /// format.
        /// </summary>
        public delegate void AudioSettingsChangedHandler(Object sender, AudioStatus speakerStatus, AudioStatus micStatus);
        public delegate void HdmiAudioSupportedChangedHandler(Object sender, bool supported);
        public delegate void HdmiAudioFormatChangedHandler(Object sender, string format);
    }
}
