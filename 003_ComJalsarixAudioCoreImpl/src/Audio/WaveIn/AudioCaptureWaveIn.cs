/*
 * Records from one waveIn device by polling. InitCapture opens the device and prepares two buffers
 * of whole frames. CaptureSound runs on the capture thread: it waits while capture is inactive,
 * then queues both buffers and starts the device once. After that it takes the buffers back in the
 * order they were queued, appends each one's recorded bytes to the shared stream, signals the
 * consumer and queues the buffer again. FinishCapture stops the device and releases it.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Com.Jalsarix.AudioCore.Impl.Audio.PInvoke;
using log4net;

namespace Com.Jalsarix.AudioCore.Impl.Audio.WaveIn
{
    /// <summary>
    /// Records from a waveIn device into the capture buffer, with two wave buffers in turn. While
    /// capture is paused (the device's microphone is off) the recording waits.
    /// </summary>
    internal class AudioCaptureWaveIn : AudioCapture
    {
        private readonly uint deviceId;
        private IntPtr hWaveIn = IntPtr.Zero;
        private WinMM.WaveBuffer[] buffers;

        public AudioCaptureWaveIn(uint deviceId, ILog logger, AudioFormat format, AudioCoreImpl coreImpl, AudioConsumer consumer)
            : base(logger, format, coreImpl, consumer)
        {
            this.deviceId = deviceId;
        }

        public override void CheckDevice()
        {
            // Device ids run from 0 to the count minus 1. With two devices, an id of 2 or higher
            // means the device is gone.
            if (WinMM.waveInGetNumDevs() <= deviceId)
            {
                throw new AudioException(Core.T._("The capture device has been removed"));
            }
        }

        protected override void InitCapture()
        {
            WinMM.Check(WinMM.waveInOpen(out hWaveIn, deviceId, new WinMM.WAVEFORMATEX(format), IntPtr.Zero, IntPtr.Zero, WinMM.CALLBACK_NULL), "waveInOpen");
            // The size is about blockDuration milliseconds of audio, rounded down to whole frames,
            // with a minimum of one frame. For 44100 Hz, 16 bit, stereo and 20 ms: 176400 * 20 /
            // 1000 = 3528 bytes, a multiple of 4.
            int size = Math.Max(format.BlockAlign, format.AverageBytesPerSecond * blockDuration / 1000 / format.BlockAlign * format.BlockAlign);
            buffers = new WinMM.WaveBuffer[2];
            for (int i = 0; i < buffers.Length; i++)
            {
                buffers[i] = new WinMM.WaveBuffer(size);
                WinMM.Check(WinMM.waveInPrepareHeader(hWaveIn, buffers[i].Header, WinMM.WaveBuffer.HeaderSize), "waveInPrepareHeader");
            }
        }

        protected override void CaptureSound()
        {
            byte[] data = new byte[buffers[0].Size];
            bool started = false;
            while (shouldRun)
            {
                lock (captureActiveMtx)
                {
                    while (!captureActive && shouldRun)
                    {
                        Monitor.Wait(captureActiveMtx);
                    }
                }
                if (!shouldRun)
                {
                    break;
                }
                // The device is started only once. During a pause it stays started, and only the
                // taking of buffers stops.
                if (!started)
                {
                    foreach (WinMM.WaveBuffer b in buffers)
                    {
                        b.Fill(data, b.Size);
                        WinMM.Check(WinMM.waveInAddBuffer(hWaveIn, b.Header, WinMM.WaveBuffer.HeaderSize), "waveInAddBuffer");
                    }
                    WinMM.Check(WinMM.waveInStart(hWaveIn), "waveInStart");
                    started = true;
                }
                foreach (WinMM.WaveBuffer b in buffers)
                {
                    // With CALLBACK_NULL no notification arrives, so completion is polled every
                    // millisecond.
                    while (!b.Done && shouldRun)
                    {
                        Thread.Sleep(1);
                    }
                    // This leaves only the foreach loop; the outer while then ends on shouldRun.
                    if (!shouldRun)
                    {
                        break;
                    }
                    int n = b.Recorded;
                    Marshal.Copy(b.Data, data, 0, n);
                    // consumerEvent is set only after the locked write, so whatever waits on it
                    // finds the bytes already in the stream.
                    lock (stream)
                    {
                        stream.Write(data, 0, n);
                    }
                    consumerEvent.Set();
                    // Fill resets the length to the full size and clears the done flag. The next
                    // wait on this buffer therefore lasts until the device fills it again.
                    b.Fill(data, b.Size);
                    WinMM.Check(WinMM.waveInAddBuffer(hWaveIn, b.Header, WinMM.WaveBuffer.HeaderSize), "waveInAddBuffer");
                }
            }
        }

        protected override void FinishCapture()
        {
            // The handle is zero if opening failed or capture has already finished, so this
            // returns without doing anything.
            if (hWaveIn == IntPtr.Zero)
            {
                return;
            }
            // Reset hands the queued buffers back so they can be unprepared. Results are not
            // checked, so teardown continues past errors.
            WinMM.waveInReset(hWaveIn);
            foreach (WinMM.WaveBuffer b in buffers)
            {
                WinMM.waveInUnprepareHeader(hWaveIn, b.Header, WinMM.WaveBuffer.HeaderSize);
                b.Dispose();
            }
            WinMM.waveInClose(hWaveIn);
            hWaveIn = IntPtr.Zero;
        }
    }
}
