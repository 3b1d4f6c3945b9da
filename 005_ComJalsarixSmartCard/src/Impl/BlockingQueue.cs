using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Com.Jalsarix.SmartCard.Impl {

    /// <summary>
    /// Blocking Queue which implements a Queue using MSDN recommended implmentation for AutoResetEvent. <para/>
    /// Note - Has overhead for autoResetEvent but works better than MonitorInfo trying avoid pulses lost on faulty code.
    /// </summary>
    internal class BlockingQueue<T> {

        /// <summary>
        /// Timeout in millsec for the queue if the dequeue doesn't find any item. Default is infinite
        /// </summary>
        private readonly int _timeout = -1;

        /// <summary>
        /// The queue to be used for storing.
        /// </summary>
        private Queue<T> _queue = new Queue<T>();

        /// <summary>
        /// Lock object on queue.
        /// </summary>
        private Object _queueLock = new Object();

        /// <summary>
        /// Reset work event to be used to wait on dequeue when no elemnts are in queue.
        /// </summary>
        private AutoResetEvent _event = new AutoResetEvent(false);

        /// <summary>
        /// Construct a blocking queue with a give timeout in millsec
        /// </summary>
        /// <param name="timeout"></param>
        public BlockingQueue(int timeout) {
            _timeout = timeout;
        }

        /// <summary>
        /// Construct a blocking queue with infinite timeout
        /// </summary>
        public BlockingQueue() {
        }

        /// <summary>
        /// Enqueue an item in the queue.
        /// </summary>
        /// <param name="item">Item to be queued.</param>
        public void Enqueue(T item) {
            // The count is taken under the lock but the event is set outside it, so a waiter that
            // wakes can take the lock at once.
            int queueCount;

            lock (_queueLock) {
                queueCount = _queue.Count;
                _queue.Enqueue(item);
            }
            // Only the empty to non-empty change signals. A consumer that takes an item while
            // more remain signals again, so one Set is enough to restart them.
            if (queueCount == 0) {
                _event.Set();
            }
        }

        /// <summary>
        /// Dequeue the first available entry from the queue.
        /// </summary>
        /// <returns>Top item from the queue.</returns>
        /// <exception cref="TimeoutException">In case the queue is empty for more than the specified wait time.</exception>
        public T Dequeue() {
            // Check the queue first and wait only when it is empty, so an item added before the
            // wait is never missed.
            do {
                lock (_queueLock) {
                    if (_queue.Count != 0) {
                        T item = _queue.Dequeue();
                        if (_queue.Count != 0) {
                            _event.Set();
                        }
                        return item;
                    } else {
                        // Clear any leftover signal while holding the lock. The next Set then
                        // comes from an Enqueue made after this empty check.
                        _event.Reset();
                    }
                }
            } while (_event.WaitOne(_timeout)); //AutoResetEvent is set, Will block here
            // The timeout restarts on every wake, so the total time spent blocked can exceed
            // _timeout.
            throw new TimeoutException("TimedOut...");
        }

        /// <summary>
        /// Queue item count.
        /// </summary>
        public int Count {
            get {
                lock (_queueLock) {
                    return _queue.Count;
                }
            }
        }
    }

    /// <summary>
    /// Stress test: producers enqueue the range 0..COUNT-1, and consumers drain until Dequeue times
    /// out, then report how many items they received.
    /// </summary>
    internal class Test {
        private static int COUNT = 100000;

        public static void Main(String[] args) {
            if (args.Length < 4) {
                Console.WriteLine("Usage : smartcard.exe <no of producers> <no of consumers> <no of tasks> <timeout in ms>");
                return;
            }

            int numProducers = Int32.Parse(args[0]);
            int numConsumers = Int32.Parse(args[1]);
            // COUNT is static and Mediator.Add reads it, so this assignment must come before any
            // consumer reports.
            COUNT = Int32.Parse(args[2]);
            int timeout = Int32.Parse(args[3]);

            long st = DateTime.Now.Ticks;
            
            BlockingQueue<int> bq = new BlockingQueue<int>(timeout);
            
           
            StartConsumers(numConsumers, new Mediator(bq, st));
            
          
            StartProducers(numProducers, COUNT, bq);

            Console.ReadLine();
        }

        //producers
        private static void StartProducers(int producers, int count, BlockingQueue<int> bq) {
            long st = DateTime.Now.Ticks;
            // Integer division; with 10 items and 3 producers each gets 3, so only 9 items are
            // queued and the final check never fires.
            int perProducerCount = count/producers;

            for (int i = 0; i < producers; i++) {
                Thread producerTrd = new Thread(ProducerRun);
                producerTrd.Name = "Pr" + i;
                // Producer i enqueues [i*per, (i+1)*per); the ranges are disjoint, so every value
                // appears once.
                int start = i*perProducerCount;
                int end = start + perProducerCount;
                producerTrd.Start(new ProducerMediator(bq, start, end));
            }
        }

        private class ProducerMediator {
            private readonly BlockingQueue<int> _bq;
            private readonly int _st;
            private readonly int _end;

            public ProducerMediator(BlockingQueue<int> bq, int st, int end) {
                _bq = bq;
                _st = st;
                _end = end;
            }

            public int End {
                get { return _end; }
            }

            public int St {
                get { return _st; }
            }

            public BlockingQueue<int> Bq {
                get { return _bq; }
            }
        }

        private static void ProducerRun(Object o) {
            ProducerMediator mediator = (ProducerMediator) o;
            for (int i = mediator.St; i < mediator.End; i++) {
                mediator.Bq.Enqueue(i);
            }
        }
        //producers


        //consumers
        private static void StartConsumers(int count, Mediator m) {
            for (int i = 0; i < count; i++) {
                Thread consumer = new Thread(run);
                consumer.Name = "Co" + i;
                consumer.Start(m);
            }
        }

        private class Mediator {
            private readonly BlockingQueue<int> _bq;
            private readonly long _start;
            private readonly List<int> results = new List<int>();

            public Mediator(BlockingQueue<int> bq, long start) {
                _bq = bq;
                _start = start;
            }

            public long Start {
                get { return _start; }
            }

            public BlockingQueue<int> Bq {
                get { return _bq; }
            }

            /// <summary>
            /// Lists from several consumers are merged under the lock; the summary prints once the
            /// merged total reaches COUNT.
            /// </summary>
            public void Add(IList<int> res) {
                if (res.Count == 0) return;

                lock (this) {
                    results.AddRange(res);

                    Console.WriteLine(Thread.CurrentThread.Name + " C:" + res.Count);
                    if (results.Count == COUNT) {
                        results.Sort();
                        new HashSet<int>(results);

                        Console.WriteLine("Count : " + results.Count);
                        // After sorting, the last item equals COUNT-1 only when the top value was
                        // delivered.
                        Console.WriteLine(results[COUNT - 1] == (COUNT - 1));
                        Console.WriteLine("Success");
                        // Ticks are 100 ns, so dividing by 10,000,000 gives whole seconds.
                        Console.WriteLine("Time Taken  = " + (DateTime.Now.Ticks - Start) / 10000000);
                    }
                }
            }

        }

        private static void run(Object o) {
            Random rand = new Random();
            Mediator m = (Mediator) o;
            List<int> list = new List<int>();
            while (true) {
                try {
                    int k = m.Bq.Dequeue();
                    // The random sleep of up to 9 ms interleaves the consumers so that several of
                    // them share the items.
                    Thread.Sleep(rand.Next(10));
                    list.Add(k);
                } catch (Exception) {
                    Console.Write("!" + list.Count + ".");
                    break;
                }
            }
            m.Add(list);
        }
        //consumers
    }
}
