/*
 * Captures audio on two threads that share a one-second circular buffer. Activate starts a capture
 * thread and a consumer thread. The capture thread runs the subclass's InitCapture, CaptureSound
 * and FinishCapture. The consumer thread waits on consumerEvent, takes fixed-size packets out of
 * the shared stream and passes them to the AudioConsumer. Pause and Resume switch captureActive
 * under captureActiveMtx. Close stops both threads by clearing shouldRun and waking each wait they
 * may block on, and errors on either thread reach the core only while shouldRun is still set.
 */
using System;
using System.Threading;
using Com.Jalsarix.Core;
using log4net;

namespace Com.Jalsarix.AudioCore.Impl.Audio
{
    /// <summary>
    /// Audio capture.
    /// </summary>
    internal abstract class AudioCapture : IDisposable
    {
        protected const bool OVERRIDE_DURATION = true;
        /// <summary>
        /// Default capture packet duration.
        /// (40 ms default)
        /// </summary>
        protected const int DEFAULT_BLOCK_DURATION_CAPTURE = 40;

        protected ILog logger;
        protected AudioFormat format;
        protected AudioConsumer consumer;
        protected Thread thread;
        protected bool shouldRun;
        protected AutoResetEvent threadEvent;
        protected bool captureActive;
        protected int packetSize;

        protected int blockDuration = DEFAULT_BLOCK_DURATION_CAPTURE;

        private AudioCoreImpl coreImpl;

        /// <summary>
        /// Holds one second of audio, AverageBytesPerSecond bytes; ConsumeSound reads it only while
        /// holding lock(stream).
        /// </summary>
        protected CircularBufferStream stream;
        /// <summary>
        /// Auto-reset, so several Sets before a wait release the consumer only once, which is why
        /// ConsumeSound signals itself again when more than one packet is left.
        /// </summary>
        protected AutoResetEvent consumerEvent;
        protected Object captureActiveMtx = new Object();
        protected Thread consumerThread;
        
        /// <summary>
        /// Scratch array for one packet, grown by CheckBufSize and then reused, so the bytes handed
        /// to the consumer are overwritten by the next packet.
        /// </summary>
        protected byte[] buffer;

        protected AudioCapture(ILog logger,
                               AudioFormat format,
                               AudioCoreImpl coreImpl,
                               AudioConsumer consumer)
        {
            this.logger = logger;
            this.format = format;
            this.coreImpl = coreImpl;
            this.consumer = consumer;
            stream = new CircularBufferStream(format.AverageBytesPerSecond);
            threadEvent = new AutoResetEvent(false);
            consumerEvent = new AutoResetEvent(false);
        }

        public virtual void Dispose()
        {
            threadEvent.Close();
            threadEvent = null;
            consumerEvent.Close();
            consumerEvent = null;
        }

        public abstract void CheckDevice();

        /// <summary>
        /// Opens and closes the device once without starting threads; FinishCapture runs even if
        /// InitCapture failed, its own errors are ignored, and the InitCapture exception is thrown
        /// again.
        /// </summary>
        public void Test()
        {
            Exception failure = null;
            try
            {
                InitCapture();
            }
            catch (Exception e)
            {
                failure = e;
            }
            try
            {
                FinishCapture();
            } catch {   // ignore everything
            }
            if (failure != null)
                throw failure;
        }


        protected abstract void InitCapture();

        protected abstract void CaptureSound();

        protected abstract void FinishCapture();

        public void Close()
        {
            // Before Activate there is nothing to stop; after it both thread and consumerThread
            // are set, so both can be joined below.
            if (thread == null) return;
            shouldRun = false;
            // Pulsing captureActiveMtx wakes a thread waiting on it while paused, so that thread
            // can see shouldRun cleared.
            lock (captureActiveMtx)
            {
                System.Threading.Monitor.Pulse(captureActiveMtx);
            }
            threadEvent.Set();
            consumerEvent.Set();
            // Each thread gets up to five seconds to exit on its own before it is aborted.
            thread.Join(5000);
            if (thread.IsAlive)
            {
                logger.Warn(T._("Capture thread still alive, killing forcefully"));
                thread.Abort();
            }
            consumerThread.Join(5000);
            if (consumerThread.IsAlive)
            {
                logger.Warn(T._("Consumer thread still alive, killing forcefully"));
                consumerThread.Abort();
            }
        }

        public void Activate()
        {
            // Activate takes effect once: thread is never reset to null, so any later call, even
            // after Close, returns here.
            if (thread != null) return;
            // Bytes per packet for blockDuration ms, fixed at activation; with 176400 bytes per
            // second and 40 ms this is 176400 * 40 / 1000 = 7056.
            this.packetSize = format.AverageBytesPerSecond * blockDuration / 1000;
            shouldRun = true;
            thread = new Thread(CaptureThread);
            thread.Priority = System.Threading.ThreadPriority.AboveNormal;
            thread.Start();
            consumerThread = new Thread(ConsumerThread);
            consumerThread.Start();
        }

        public void Pause()
        {
            lock (captureActiveMtx)
            {
                captureActive = false;
            }
        }

        public void Resume()
        {
            lock (captureActiveMtx)
            {
                captureActive = true;
                System.Threading.Monitor.Pulse(captureActiveMtx);
            }
        }

        public void SetBlockDuration(int durationMs)
        {
        }

        private void CaptureThread()
        {
            try
            {
                InitCapture();
                CaptureSound();
            }
            catch( Exception ex )
            {
                logger.Error(T._("Error during sound capture"), ex);
                // A failure while the capture should still run is treated as the device going
                // away; the same failure during Close is only logged.
                if (shouldRun) coreImpl.HandleDeviceRemoval(ex);
            }
            try
            {
                // FinishCapture runs whether capture succeeded or not.
                FinishCapture();
            }
            catch ( Exception ex )
            {
                logger.Error(T._("Error during sound capture deactivation"), ex);
            }
            logger.Info(T._("Capture thread finished"));
        }
        private void CheckBufSize( int newSize )
        {
            if (buffer == null || buffer.Length < newSize)
            {
                buffer = new Byte[newSize];
            }
        }

        private void ConsumeSound()
        {
            while (shouldRun)
            {
                consumerEvent.WaitOne();
                // Close sets consumerEvent, so after waking the loop checks shouldRun before
                // touching the stream.
                if ( !shouldRun )
                    break;
                int czs, bytesToRead;
                lock ( this )
                {
                    czs = packetSize;
                }
                lock ( stream )
                {
                    bytesToRead = stream.GetAvailableBytes();
                    // Too little for a full packet: continue releases the lock and waits for the
                    // next signal, so partial packets are never delivered.
                    if (bytesToRead < czs)
                        continue;
                    CheckBufSize(czs);
                    stream.Read(buffer, czs);
                }
                // The consumer runs outside the stream lock, so the lock is not held for the
                // length of its work.
                consumer.ConsumeAudioData(format, buffer, 0, czs);
                // If at least one more full packet remains, the event is set again so it is read
                // without waiting for a new signal; 15000 available minus 7056 read leaves 7944,
                // so another pass follows.
                if (bytesToRead - czs >= czs)
                    consumerEvent.Set();
            }
        }

        private void ConsumerThread()
        {
            try
            {
                ConsumeSound();
            }
            catch (Exception ex)
            {
                // Consumer errors while running are reported as a disconnection rather than as
                // device removal.
                if (shouldRun) coreImpl.HandleDisconnected(false, ex);
                logger.Error(T._("Error during sound capture consuming"), ex);
            }
            logger.Info(T._("Capture Consumer thread finished"));
        }
    }
}
