/*
 * Tests the GUI's command-line parsing, the saving and reloading of application-wide and
 * per-device preferences, the macro file round trip, and how the audio and smart-card helpers pick
 * a virtual-media slot. The preference and macro tests write to real storage and read it back
 * through new manager instances, so what they check is what a later session would load. The
 * application test writes the original values back at the end, so the default it checks first
 * should hold again on the next run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Com.Jalsarix.KxGui;
using Com.Jalsarix.KxGui.Helpers;
using Com.Jalsarix.KxGui.Preferences;
using Com.Jalsarix.RcCore;
using Xunit;
using Config = Com.Jalsarix.RcCore.VMConfigInfo.Config;
using KeyboardMacro = Com.Jalsarix.KxGui.Preferences.KeyboardMacro;

namespace Jalsarix.Tests
{
    /// <summary>
    /// The GUI's command line, its stored preferences and the choice of the audio slot.
    /// </summary>
    public class GuiTests
    {
        [Fact]
        public void CommandLineParameters()
        {
            // The arguments cover a quoted entry with an upper-case name, an empty value and a
            // switch with no '=', so each case below runs against the same array.
            string[] args = { "/host=device.local", "'PORT=5000'", "/ssl=true", "/portname=", "/bad" };
            Assert.Equal("device.local", ParameterUtils.GetParameter(args, "host"));
            // "'PORT=5000'" still matches "port", so the quotes are dropped and the name match
            // ignores case before the value is parsed as 5000.
            Assert.Equal(5000, ParameterUtils.GetParameter(args, "port", 0));
            Assert.True(ParameterUtils.GetParameter(args, "ssl", false));
            // An empty value is returned as "" and does not fall back to the default, which is
            // used only when the name is absent, as the empty array on the line after next shows.
            Assert.Equal("", ParameterUtils.GetParameter(args, "portname", "unknown"));
            Assert.Null(ParameterUtils.GetParameter(args, "username"));
            // "/bad" has no '=' and so gives no value at all.
            Assert.Null(ParameterUtils.GetParameter(args, "bad"));
            Assert.Equal("unknown", ParameterUtils.GetParameter(new string[0], "portname", "unknown"));
            Assert.Equal(0, ParameterUtils.GetParameter(new[] { "/port=x" }, "port", 0));
            // Only "true" parses as true; "1" falls back to the false default.
            Assert.False(ParameterUtils.GetParameter(new[] { "/ssl=1" }, "ssl", false));
        }

        [Fact]
        public void ApplicationPreferencesPersistAndNotify()
        {
            ApplicationPreferencesManager manager = new ApplicationPreferencesManager();
            ApplicationPreferences p = manager.AppPreferences;
            Assert.Equal("Ctrl+Alt+S", p.ScalingHotKey);
            List<string> raised = new List<string>();
            // Listeners for three option groups are attached, yet only the scaling hot key changes
            // among the values they watch, so exactly one event is expected.
            manager.ScalingOptionEvent += m => raised.Add("scaling");
            manager.LogOptionEvent += m => raised.Add("log");
            manager.SingleMouseOptionEvent += m => raised.Add("mouse");
            manager.PersistAppPreferences(new ApplicationPreferences(p.LogEnabled, true, 2, p.SingleMouseExitHotKey, "Ctrl+Alt+F",
                p.KeyboardMenuHotKey, p.ConnectionExitHotKey, 5001, p.Screen, p.EnableLaunchWithSMM, p.EnableLaunchWithScaling,
                p.PinMenuToolbar, 7, 8, new Size(200, 150), Orientation.Vertical, p.AlwaysShowToolbar, p.AlwaysShowStatusBar,
                p.DisableHardwareAcceleration, p.AdjustFullScreenToTarget, p.CursorShape));
            Assert.Equal(new[] { "scaling" }, raised);

            // A fresh manager reads from storage, which proves the values were written and are not
            // only held in memory.
            ApplicationPreferences read = new ApplicationPreferencesManager().AppPreferences;
            Assert.Equal("Ctrl+Alt+F", read.ScalingHotKey);
            Assert.True(read.EnableLaunchInFS);
            Assert.Equal(2, read.KeyboardType);
            Assert.Equal(5001, read.BroadcastPort);
            Assert.Equal(new Size(200, 150), read.ScanThumbnailSize);
            Assert.Equal(Orientation.Vertical, read.ScanOrientation);
            // Writing the original preferences back leaves storage as the test found it.
            manager.PersistAppPreferences(p);
        }

        [Fact]
        public void DevicePreferencesPersistPerDevice()
        {
            DevicePreferencesManager first = new DevicePreferencesManager("first.device");
            Assert.True(first.DevicePreferences.IsDefault);
            // The first device is written twice, with the second device written in between, so
            // reading back checks that the last write wins and that each device keeps its own
            // entry.
            first.PersistDevicePreferences(Prefs(RcCoreConstants.Compression.JPEG_75, "Reader A"));
            new DevicePreferencesManager("second.device").PersistDevicePreferences(Prefs(RcCoreConstants.Compression.LOW_BANDWIDTH_MODE, "Reader B"));
            first.PersistDevicePreferences(Prefs(RcCoreConstants.Compression.JPEG_90, "Reader C"));

            DevicePreferences a = new DevicePreferencesManager("first.device").DevicePreferences;
            Assert.Equal(RcCoreConstants.Compression.JPEG_90, a.ConnectionSpeed);
            Assert.Equal(RcCoreConstants.ColorDepth.COLOR_24_BIT, a.ColorDepth);
            Assert.Equal(RcCoreConstants.ColorSubsampling.SUB_444_IfAvail, a.ColorSubsampling);
            Assert.Equal(RcCoreConstants.PreferredConnectionType.TEXT, a.PreferredConnectionType);
            Assert.Equal("Reader C", a.SmartCardReaderName);
            Assert.Equal("48000/16/2", a.PlaybackFormat);
            Assert.False(a.IsDefault);
            DevicePreferences b = new DevicePreferencesManager("second.device").DevicePreferences;
            Assert.Equal(RcCoreConstants.Compression.LOW_BANDWIDTH_MODE, b.ConnectionSpeed);
            Assert.Equal("Reader B", b.SmartCardReaderName);
            // A device that was never written still reports default preferences.
            Assert.True(new DevicePreferencesManager("third.device").DevicePreferences.IsDefault);
        }

        private static DevicePreferences Prefs(RcCoreConstants.Compression speed, string reader)
        {
            // Every field except the compression and the reader name is fixed, so the assertions
            // on the read-back values can tell the two devices apart by those two fields alone.
            return new DevicePreferences(RcCoreConstants.ColorDepth.COLOR_24_BIT, RcCoreConstants.Smoothing.LOW, speed,
                RcCoreConstants.ColorSubsampling.SUB_444_IfAvail, RcCoreConstants.PreferredConnectionType.TEXT, 2, reader,
                null, null, null, null, null, true, true, "Speakers", "48000/16/2", 60, true, "Microphone", "8000/8/1", 100);
        }

        [Fact]
        public void KeyboardMacrosPersistThroughXslt()
        {
            string file = Path.Combine(Utils.HOME_DIR, "macros.xml");
            Hashtable macros = new Hashtable();
            macros.Add("Logout", new KeyboardMacro("Logout", 3, "p v17&&p v46&&s 100&&r v46&&r v17"));
            // This constructor takes no hot key, and the reloaded macro reports -1 for it.
            macros.Add("Text", new KeyboardMacro("Text", "p p30&&r p30"));
            KeyboardMacroManager.PersistKeyboardMacros(macros, file);

            Hashtable read = KeyboardMacroManager.LoadKeyboardMacros(file);
            Assert.Equal(2, read.Count);
            KeyboardMacro logout = (KeyboardMacro)read["Logout"];
            Assert.Equal(3, logout.HotKey);
            Assert.Equal("p v17&&p v46&&s 100&&r v46&&r v17", logout.MacroSequence);
            Assert.Equal("p p30&&r p30", ((KeyboardMacro)read["Text"]).MacroSequence);
            Assert.Equal(-1, ((KeyboardMacro)read["Text"]).HotKey);
            // A file that does not exist loads as an empty table rather than throwing.
            Assert.Empty(KeyboardMacroManager.LoadKeyboardMacros(Path.Combine(Utils.HOME_DIR, "none.xml")));
        }

        [Fact]
        public void AudioAndSmartCardSlotsPreferFewestOptionsAndAvoidBusySlot()
        {
            // Each slot offers audio plus a different set of other options; slot 2 offers audio
            // alone.
            List<VMFeatures> slots = new List<VMFeatures>
            {
                new VMFeatures(0, (int)Config.CdAndRemovableAndAudio),
                new VMFeatures(1, (int)Config.SmartCardAndAudio),
                new VMFeatures(2, (int)Config.Audio),
                new VMFeatures(3, (int)Config.RemovableAndAudio),
            };
            AudioIndexHelper helper = new AudioIndexHelper(slots);
            Assert.True(helper.IsAudioAvailable());
            // With no flags and no busy index, the audio-only slot 2 wins because it carries the
            // fewest extra options.
            Assert.Equal(2, helper.GetAudioIndex(false, false, false, -1, -1, -1));
            // Passing 2 as the fourth argument passes over slot 2, and slot 1 is chosen instead.
            Assert.Equal(1, helper.GetAudioIndex(true, false, false, 2, -1, -1));
            Assert.Equal(2, helper.GetAudioIndex(false, true, false, 0, 3, -1));
            // A null slot list counts as no audio rather than failing.
            Assert.False(new AudioIndexHelper(null).IsAudioAvailable());
            // A single slot is used even when busy.
            Assert.Equal(3, new AudioIndexHelper(new List<VMFeatures> { new VMFeatures(3, (int)Config.RemovableAndAudio) }).GetAudioIndex(true, false, false, 3, -1, -1));
            // The smart-card helper likewise returns its only slot even when that slot's index is
            // the one passed as busy.
            Assert.Equal(1, new SmartCardIndexHelper(new List<VMFeatures> { new VMFeatures(1, (int)Config.SmartCardAndAudio) }).GetSmartCardIndex(true, false, false, 1, -1, -1));
        }
    }
}
