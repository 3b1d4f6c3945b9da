/*
 * Tests the audio path against a DeviceServer that each test instance starts and Dispose stops,
 * with a fresh temporary playback file whose path is put in the environment first. Connect loads
 * an audio core, connects it to the device's local port and waits for its Connected event. The
 * tests then compare the device's log lines from WaitFor with the core's device states, the
 * playback file's size and SHA-256, and the quit reason. The last test checks AudioFormat values
 * alone.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Com.Jalsarix.AudioCore;
using Com.Jalsarix.Core.Impl;
using Jalsarix.Stubs;
using log4net;
using Xunit;

namespace Jalsarix.Tests
{
    /// <summary>
    /// Audio: the device stand-in's tone played into the playback file of the audio stand-in, and
    /// the capture stand-in's tone sent to the device.
    /// </summary>
    public class AudioTests : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger("audio");
        private readonly DeviceServer device = new DeviceServer(new DeviceSettings());
        private readonly string playbackFile = Path.GetTempFileName();

        public AudioTests()
        {
            // Set before the device starts and before any connection; the variable is
            // process-wide, so each test instance's constructor replaces it with its own file.
            Environment.SetEnvironmentVariable("JALSARIX_PLAYBACK_FILE", playbackFile);
            device.Start();
        }

        public void Dispose()
        {
            device.Stop();
            File.Delete(playbackFile);
        }

        /// <summary>
        /// The caller passes null for the direction it does not use. The handler is attached before
        /// connecting so that an early Connected event is not missed.
        /// </summary>
        private AudioCore Connect(AudioDevice playback, AudioFormat playbackFormat, AudioDevice capture, AudioFormat captureFormat)
        {
            AudioCore core = AudioCoreFactory.LoadAudioCore(Log, null);
            ManualResetEvent connected = new ManualResetEvent(false);
            core.Connected += s => connected.Set();
            core.ConnectAudioWithEricKey("127.0.0.1", device.Port, false, 3, 0, playback, playbackFormat, capture, captureFormat, device.Settings.Key);
            Assert.True(connected.WaitOne(5000));
            return core;
        }

        [Fact]
        public void DeviceToneReachesThePlaybackFile()
        {
            AudioDevice speaker = AudioDevice.PlaybackDevices.Find(d => d.ToString() == "Jalsarix Playback");
            AudioFormat format = new AudioFormat(22050, 16, 2);
            AudioCore core = Connect(speaker, format, null, null);
            Assert.Contains("playback 22050 Hz 16 bit 2 channels", device.WaitFor("RAP connection request", 1000));
            string sent = device.WaitFor("RAP sent", 5000);
            Assert.Equal(AudioCoreConstants.DeviceState.PLAYING, core.GetPlaybackDeviceState());
            // The third space-separated word of the line is taken as the byte count, so a line
            // "RAP sent 88200 ..." gives 88200.
            long expected = long.Parse(sent.Split(' ')[2]);
            // Polls for up to 50 × 100 ms, 5 s, until the file reaches that size; a shorter file
            // then fails the hash check.
            for (int i = 0; i < 50 && new FileInfo(playbackFile).Length < expected; i++) Thread.Sleep(100);
            using (SHA256 h = SHA256.Create())
            {
                // The SHA-256 of the whole file, in BinToHex form, must end the device's line.
                Assert.EndsWith(Util.BinToHex(h.ComputeHash(File.ReadAllBytes(playbackFile))), sent);
            }
            core.Disconnect();
            Assert.Contains("0x92020003", device.WaitFor("RAP quit", 5000));
        }

        [Fact]
        public void CapturedToneReachesTheDevice()
        {
            AudioDevice mic = AudioDevice.CaptureDevices.Find(d => d.ToString() == "Jalsarix Capture");
            AudioCore core = Connect(null, null, mic, new AudioFormat(8000, 16, 1));
            // The capture stand-in's 1 kHz tone at 8 kHz: samples 0 and 5656 first.
            Assert.Contains("starting 00 00 18 16", device.WaitFor("RAP received", 5000));
            Assert.Equal(AudioCoreConstants.DeviceState.PLAYING, core.GetCaptureDeviceState());
            core.Disconnect();
            Assert.NotNull(device.WaitFor("RAP quit", 5000));
        }

        [Fact]
        public void WrongKeyIsRefused()
        {
            AudioDevice speaker = AudioDevice.PlaybackDevices[0];
            AudioCore core = AudioCoreFactory.LoadAudioCore(Log, null);
            Exception error = null;
            ManualResetEvent down = new ManualResetEvent(false);
            // Attached before connecting; it keeps the exception the core reports for the type
            // check below.
            core.Disconnected += (s, locally, e) => { error = e; down.Set(); };
            core.ConnectAudioWithEricKey("127.0.0.1", device.Port, false, 3, 0, speaker, new AudioFormat(8000, 8, 1), null, null, "wrong");
            Assert.True(down.WaitOne(5000));
            Assert.IsType<AudioException>(error);
            Assert.NotNull(device.WaitFor("RAP authentication refused", 1000));
        }

        [Fact]
        public void AudioFormatShortStringRoundTripAndValueEquality()
        {
            AudioFormat f = new AudioFormat(44100, 16, 2);
            // 44100 samples/s × 2 bytes per 16-bit sample × 2 channels = 176400.
            Assert.Equal(176400, f.AverageBytesPerSecond);
            Assert.Equal(f, AudioFormat.FromShortString(f.ToShortString()));
            Assert.Equal(f.GetHashCode(), new AudioFormat(44100, 16, 2).GetHashCode());
            Assert.NotEqual(f, new AudioFormat(44100, 8, 2));
            Assert.Throws<FormatException>(() => AudioFormat.FromShortString("pcm"));
        }
    }
}
