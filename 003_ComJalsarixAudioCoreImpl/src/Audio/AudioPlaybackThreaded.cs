/*
 * Plays audio on one thread fed through a one-second circular buffer. Callers push samples with
 * ConsumeAudioData, which wakes the playback thread once more than one block is cached and on
 * every push after that. The thread runs the subclass's InitPlayback, SoundPlayback and
 * FinishPlayback, and PullAudio and the protected Reconfigure are there for that playback code.
 * The public Reconfigure only records a pending format. Buffer, format and pending-format changes
 * are made while locking circularStream.
 */
using System;
using System.Threading;
using Com.Jalsarix.Core;
using log4net;

namespace Com.Jalsarix.AudioCore.Impl.Audio
{
    /// <summary>
    /// Audio playback.
    /// </summary>
    internal abstract class AudioPlaybackThreaded : AudioPlayback, AudioConsumer
    {
        protected ILog logger;

        protected AudioFormat format;
        /// <summary>
        /// Format asked for through Reconfigure(format) and applied later by the playback thread;
        /// null when no change is pending.
        /// </summary>
        protected AudioFormat pendingFormat;

        protected AutoResetEvent threadEvent;
        protected Thread thread;

        protected bool shouldRun;
        protected CircularBufferStream circularStream;

        /// <summary>
        /// False until more than one block is buffered; while false, pushes with data do not wake
        /// the playback thread.
        /// </summary>
        private bool sufficientlyCached;

        /// <summary>
        /// Silence value used for padding: 0x80 for 8-bit samples, which are unsigned in PCM,
        /// otherwise 0.
        /// </summary>
        private byte zero;

        private AudioCoreImpl coreImpl;

        protected int blockDuration = 40; //ms

        protected AudioPlaybackThreaded(ILog logger, AudioFormat format, AudioCoreImpl coreImpl)
        {
            this.logger = logger;
            this.format = format;
            this.coreImpl = coreImpl;
            threadEvent = new AutoResetEvent(false);
            circularStream = new CircularBufferStream(format.AverageBytesPerSecond);
            sufficientlyCached = false;
            zero = format.BitsPerSample == 8 ? (byte)0x80 : (byte)0;
        }

        public virtual void Dispose()
        {
            threadEvent.Close();
            threadEvent = null;
            circularStream = null;
        }

        public abstract void CheckDevice();

        /// <summary>
        /// An equal format is ignored; otherwise it is stored and the thread woken, and true is
        /// returned in both cases.
        /// </summary>
        public bool Reconfigure(AudioFormat format)
        {
            if (!this.format.Equals(format))
            {
                lock (circularStream)
                {
                    pendingFormat = format;
                    threadEvent.Set();
                }
            }
            return true;
        }

        protected bool Reconfigure()
        {
            lock (circularStream)
            {
                if (pendingFormat != null)
                {
                    logger.Info("Reconfiguring audio format to " + pendingFormat);
                    ReconfigureInternal();
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Runs with circularStream locked by Reconfigure(): buffered data is dropped, the buffer
        /// is resized to one second of the new format, and the device is closed and opened again.
        /// </summary>
        protected virtual void ReconfigureInternal()
        {
            circularStream.BufReset(pendingFormat.AverageBytesPerSecond);
            zero = pendingFormat.BitsPerSample == 8 ? (byte)0x80 : (byte)0;
            format = pendingFormat;
            pendingFormat = null;
            FinishPlayback();
            InitPlayback();
        }

        public void ConsumeAudioData(AudioFormat format, byte[] buffer, int offset, int size)
        {
            // Data in any format but the current one is dropped, including new-format data that
            // arrives before a pending change is applied.
            if (!this.format.Equals(format)) return;
            int total;
            lock (circularStream)
            {
                // An overrun is only logged; the write still goes ahead.
                if (size > circularStream.GetWritableBytes())
                {
                    logger.Info(T._("Buffer overrun detected, expect choppiness"));
                }
                circularStream.Write(buffer, offset, size);
                total = circularStream.GetAvailableBytes();
            }

            int blockDurationLocalCopy;
            lock (this)
            {
                blockDurationLocalCopy = blockDuration;
            }

            // A zero-size push wakes the thread even before enough is cached.
            if (sufficientlyCached || size == 0)
            {
                threadEvent.Set();
            }
            else
            {
                // Prebuffering threshold of one block: at 176400 bytes per second and 40 ms it is
                // 7056, so the thread is first woken once more than 7056 bytes wait.
                int maxBytes = format.AverageBytesPerSecond * blockDurationLocalCopy / 1000;
                if (total > maxBytes)
                {
                    sufficientlyCached = true;
                    threadEvent.Set();
                }
            }
        }


        /// <summary>
        /// Returns the count of real bytes copied and fills the rest of dst up to size with
        /// silence; size 7056 with 3000 buffered returns 3000 and pads 4056 bytes.
        /// </summary>
        protected int PullAudio(byte[] dst, int size)
        {
            int available;
            lock (circularStream)
            {
                available = Math.Min(size, circularStream.GetAvailableBytes());
                circularStream.Read(dst, available);
            }
            for (int end = available; end < size; ++end)
                dst[end] = zero;
            return available;
        }

        /// <summary>
        /// Drops buffered audio and starts prebuffering over again.
        /// </summary>
        public void FlushBuffers()
        {
            lock (circularStream)
            {
                circularStream.BufReset();
                sufficientlyCached = false;
            }
        }

        public void Close()
        {
            if (thread == null) return;
            shouldRun = false;
            threadEvent.Set();
            thread.Join(5000);
            if (thread.IsAlive)
            {
                logger.Warn(T._("Playback thread still alive, killing forcefully"));
                thread.Abort();
            }
        }

        protected abstract void InitPlayback();
        protected abstract void SoundPlayback();
        protected abstract void FinishPlayback();

        public void Test()
        {
            Exception failure = null;
            try
            {
                InitPlayback();
            } catch (Exception e)
            {
                failure = e;
            }
            try
            {
                FinishPlayback();
            } catch { // ignore everything
            }
            if (failure != null)
                throw failure;
        }

        public void Activate()
        {
            if (thread != null) return;
            shouldRun = true;
            thread = new Thread(PlaybackThread);
            thread.Priority = System.Threading.ThreadPriority.AboveNormal;
            thread.Start();
        }

        public void Pause()
        {
        }

        /// <summary>
        /// Resume drops any buffered audio and restarts prebuffering, while Pause does nothing.
        /// </summary>
        public void Resume()
        {
            FlushBuffers();
        }

        public void SetBlockDuration(int durationMs)
        {
            // ConsumeAudioData reads blockDuration under the same lock, so the new value applies
            // from the next push.
            lock (this)
            {
                blockDuration = durationMs;
            }
        }

        private void PlaybackThread()
        {
            try
            {
                InitPlayback();
                SoundPlayback();
            }
            catch (Exception ex)
            {
                logger.Error(T._("Error during sound playback"), ex);
                // A failure while playback should still run is treated as device removal; during
                // Close it is only logged.
                if (shouldRun) coreImpl.HandleDeviceRemoval(ex);
            }
            try
            {
                FinishPlayback();
            }
            catch (Exception ex)
            {
                logger.Error(T._("Error during sound playback deactivation"), ex);
            }
            logger.Info(T._("Playback thread finished"));
        }
    }
}
