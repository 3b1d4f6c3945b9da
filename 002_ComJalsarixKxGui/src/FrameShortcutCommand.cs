using Com.Jalsarix.RcCore;

namespace Com.Jalsarix.KxGui
{
    /// <summary>
    /// The console window's hotkeys, by the ids that HotkeyDetected reports back.
    /// </summary>
    internal enum FrameShortcutCommand
    {
        /// <summary>Leaves full screen (the keyboard menu hotkey).</summary>
        ToggleKeyboardMenu = RcCoreConstants.RcApiHotkeyConstants.HOTKEY_FULLSCREEN_TOGGLE,
        Scaling = RcCoreConstants.RcApiHotkeyConstants.HOTKEY_SCALING_TOGGLE,
        /// <summary>Leaves the single cursor mode.</summary>
        ReleaseSmm = RcCoreConstants.RcApiHotkeyConstants.HOTKEY_SINGLECURSOR_TOGGLE,
        /// <summary>Any Ctrl+Alt key: it goes on to the device, and in full screen the exit key is recalled.</summary>
        ToggleServerHotkey = RcCoreConstants.RcApiHotkeyConstants.HOTKEY_FULLSCREEN_REMINDER,
        /// <summary>The first of the ten macro hotkeys.</summary>
        MacroStart = RcCoreConstants.RcApiHotkeyConstants.HOTKEY_MACRO_1
    }
}
