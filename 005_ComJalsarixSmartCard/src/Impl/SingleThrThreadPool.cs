using System;
using System.Threading;

namespace Com.Jalsarix.SmartCard.Impl {
    /// <summary>
    /// An executor with one worker thread, made by the factory when work arrives. The worker ends
    /// after idleTimeoutMs without work, so what it holds for its thread is released on it; the
    /// next task starts a new one.
    /// </summary>
    internal class SingleThrThreadPool {
        private readonly IThreadFactory _factory;
        private readonly BlockingQueue<IRunnableTask> _queue;
        private readonly object _lock = new object();
        private Thread _worker;
        private bool _shutdown;

        public SingleThrThreadPool(IThreadFactory factory, int idleTimeoutMs) {
            _factory = factory;
            _queue = new BlockingQueue<IRunnableTask>(idleTimeoutMs);
        }

        public static string FormatName(Type owner, string tag) {
            return owner.Name + "-" + tag;
        }

        public ICancellableTask<T> Submit<T>(ICallable<T> callable) where T : class {
            FutureTask<T> task = new FutureTask<T>(callable);
            lock (_lock) {
                if (_shutdown) {
                    task.Fail(new InvalidOperationException("Thread pool is shut down"));
                    return task;
                }
                _queue.Enqueue(task);
                if (_worker == null) {
                    _worker = _factory.NewThread(Work);
                    _worker.Start();
                }
            }
            return task;
        }

        private void Work() {
            while (true) {
                IRunnableTask task;
                try {
                    task = _queue.Dequeue();
                } catch (TimeoutException) {
                    lock (_lock) {
                        // Work queued while the wait timed out is taken by this worker still.
                        if (_queue.Count == 0 || _shutdown) {
                            _worker = null;
                            return;
                        }
                    }
                    continue;
                }
                task.Run();
            }
        }

        /// <summary>
        /// Refuses new work; the worker ends when it is idle.
        /// </summary>
        public void Shutdown() {
            lock (_lock) {
                _shutdown = true;
            }
        }

        /// <summary>
        /// A task whose result is waited for by Get; a failure comes out of Get wrapped in a
        /// TaskExecutionException.
        /// </summary>
        private class FutureTask<T> : IRunnableTask, ICancellableTask<T> where T : class {
            private readonly ICallable<T> _callable;
            private readonly ManualResetEvent _done = new ManualResetEvent(false);
            private T _result;
            private Exception _error;
            private bool _cancelled;
            private bool _finished;

            public FutureTask(ICallable<T> callable) {
                _callable = callable;
            }

            public object GetTask() {
                return _callable;
            }

            public void Run() {
                lock (this) {
                    if (_cancelled) return;
                }
                try {
                    _result = _callable.Call();
                } catch (Exception e) {
                    _error = e;
                }
                Complete();
            }

            internal void Fail(Exception e) {
                _error = e;
                Complete();
            }

            private void Complete() {
                lock (this) {
                    _finished = true;
                }
                _done.Set();
            }

            public bool Cancel() {
                lock (this) {
                    if (_finished || _cancelled) return false;
                    _cancelled = true;
                }
                _done.Set();
                return true;
            }

            public bool IsCancelled() {
                lock (this) return _cancelled;
            }

            public bool IsDone() {
                lock (this) return _finished || _cancelled;
            }

            public T Get() {
                _done.WaitOne();
                if (IsCancelled()) throw new TaskExecutionException(new OperationCanceledException());
                if (_error != null) throw new TaskExecutionException(_error);
                return _result;
            }
        }
    }
}
