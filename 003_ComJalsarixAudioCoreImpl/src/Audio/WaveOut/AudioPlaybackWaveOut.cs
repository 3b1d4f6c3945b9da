/*
 * Plays on one waveOut device by polling. InitPlayback opens the device and prepares two buffers
 * of about blockDuration milliseconds each. SoundPlayback wakes when threadEvent is set or after
 * blockDuration ms and calls Reconfigure. It then pulls blocks until none are left, writing each
 * into the next buffer once the device has finished with that buffer. FinishPlayback stops the
 * device and frees the buffers.
 */
using System;
using System.Threading;
using Com.Jalsarix.AudioCore.Impl.Audio.PInvoke;
using log4net;

namespace Com.Jalsarix.AudioCore.Impl.Audio.WaveOut
{
    /// <summary>
    /// Plays on a waveOut device: whenever data has arrived, it is taken from the buffer a block at
    /// a time and queued on the device in one of two alternating wave buffers.
    /// </summary>
    internal class AudioPlaybackWaveOut : AudioPlaybackThreaded
    {
        private readonly uint deviceId;
        private IntPtr hWaveOut = IntPtr.Zero;
        private WinMM.WaveBuffer[] buffers;
        private byte[] block;

        public AudioPlaybackWaveOut(uint deviceId, ILog logger, AudioFormat format, AudioCoreImpl coreImpl)
            : base(logger, format, coreImpl)
        {
            this.deviceId = deviceId;
        }

        public override void CheckDevice()
        {
            if (WinMM.waveOutGetNumDevs() <= deviceId)
            {
                throw new AudioException(Core.T._("The playback device has been removed"));
            }
        }

        protected override void InitPlayback()
        {
            WinMM.Check(WinMM.waveOutOpen(out hWaveOut, deviceId, new WinMM.WAVEFORMATEX(format), IntPtr.Zero, IntPtr.Zero, WinMM.CALLBACK_NULL), "waveOutOpen");
            int size;
            lock (this)
            {
                // Sized the same way as in capture, with blockDuration read under the object's
                // lock. For example, 8000 Hz, 8 bit, mono and 20 ms give 160 bytes.
                size = Math.Max(format.BlockAlign, format.AverageBytesPerSecond * blockDuration / 1000 / format.BlockAlign * format.BlockAlign);
            }
            block = new byte[size];
            buffers = new WinMM.WaveBuffer[2];
            for (int i = 0; i < buffers.Length; i++)
            {
                buffers[i] = new WinMM.WaveBuffer(size);
                WinMM.Check(WinMM.waveOutPrepareHeader(hWaveOut, buffers[i].Header, WinMM.WaveBuffer.HeaderSize), "waveOutPrepareHeader");
            }
        }

        protected override void SoundPlayback()
        {
            // The index of the next buffer to use. It persists across wakeups, so writes keep
            // alternating 0, 1, 0 and so on.
            int next = 0;
            while (shouldRun)
            {
                threadEvent.WaitOne(blockDuration);
                if (!shouldRun)
                {
                    break;
                }
                Reconfigure();
                int n;
                while (shouldRun && (n = PullAudio(block, block.Length)) > 0)
                {
                    WinMM.WaveBuffer b = buffers[next];
                    // The headers start with the done flag set, so the first two writes don't
                    // wait. Later writes wait until the device has played that buffer.
                    while (!b.Done && shouldRun)
                    {
                        Thread.Sleep(1);
                    }
                    // Fill sets the header length to n, so a short last block plays only its n
                    // bytes.
                    b.Fill(block, n);
                    WinMM.Check(WinMM.waveOutWrite(hWaveOut, b.Header, WinMM.WaveBuffer.HeaderSize), "waveOutWrite");
                    next = (next + 1) % buffers.Length;
                }
            }
        }

        protected override void FinishPlayback()
        {
            if (hWaveOut == IntPtr.Zero)
            {
                return;
            }
            // Reset stops playback and hands back the pending buffers so they can be unprepared.
            WinMM.waveOutReset(hWaveOut);
            foreach (WinMM.WaveBuffer b in buffers)
            {
                WinMM.waveOutUnprepareHeader(hWaveOut, b.Header, WinMM.WaveBuffer.HeaderSize);
                b.Dispose();
            }
            WinMM.waveOutClose(hWaveOut);
            hWaveOut = IntPtr.Zero;
        }
    }
}
