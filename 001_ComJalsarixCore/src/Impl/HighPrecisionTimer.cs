/*
 * Raises Elapsed on a dedicated background thread every Interval milliseconds, timing with a
 * Stopwatch. Start launches the thread. Stop or Dispose clears the volatile running flag, which
 * the loop checks around each sleep.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Com.Jalsarix.Core.Impl
{
    /// <summary>
    /// A periodic timer on its own thread, steadier than the thread-pool timers at short intervals.
    /// </summary>
    public class HighPrecisionTimer : IDisposable
    {
        private Thread thread;
        private volatile bool running;

        public int Interval { get; set; } = 1;
        public bool IsRunning { get { return running; } }
        public event EventHandler Elapsed;

        public void Start()
        {
            if (running)
            {
                return;
            }
            running = true;
            thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Name = "HighPrecisionTimer";
            thread.Start();
        }

        private void Run()
        {
            Stopwatch watch = Stopwatch.StartNew();
            long next = Interval;
            while (running)
            {
                // Deadlines are counted from the start, not from the last tick, so lateness does
                // not pile up. With Interval 10 and a handler taking 25 ms at the 10 ms tick, the
                // 20 and 30 ms ticks fire at once with no sleep.
                long wait = next - watch.ElapsedMilliseconds;
                if (wait > 0)
                {
                    Thread.Sleep((int)wait);
                }
                // Stop may arrive during the sleep, and this check keeps it from being followed by
                // one more tick.
                if (!running)
                {
                    break;
                }
                next += Interval;
                EventHandler h = Elapsed;
                if (h != null)
                {
                    h(this, EventArgs.Empty);
                }
            }
        }

        public void Stop()
        {
            running = false;
        }

        public void Dispose()
        {
            Stop();
            Elapsed = null;
        }
    }
}
