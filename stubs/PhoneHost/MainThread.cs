// Stands in for the phone OS's UI thread (Android's main looper): one thread that runs the queued
// work of BeginInvokeOnMainThread, the timers of Device.StartTimer and the continuations of the
// awaits begun on it, one at a time. WaitIdle lets the host wait until the app's work has settled.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace PhoneHost
{
    public class MainThread
    {
        readonly object _gate = new object();
        readonly Queue<(Action Work, bool Counted)> _queue = new Queue<(Action, bool)>();
        readonly HashSet<Timer> _timers = new HashSet<Timer>();
        readonly Thread _thread;
        readonly Stopwatch _sinceWork = Stopwatch.StartNew();
        bool _running;

        /// <summary>Where an exception thrown by queued work goes (a phone would end the app).</summary>
        public Action<Exception> OnError { get; set; } = e => Console.Error.WriteLine("[main thread] " + e);

        public MainThread()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            _thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == _thread;

        public void Post(Action work) => Enqueue(work, true);

        /// <summary>Runs the work on the main thread and waits for it, with its result or exception.</summary>
        public T Invoke<T>(Func<T> work)
        {
            if (IsCurrent) return work();
            var done = new TaskCompletionSource<T>();
            Post(() =>
            {
                try { done.SetResult(work()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Action work) => Invoke(() => { work(); return true; });

        /// <summary>Runs the callback on the main thread after each interval while it returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Enqueue(() =>
            {
                if (callback()) timer.Change(interval, Timeout.InfiniteTimeSpan);
                else lock (_gate) { _timers.Remove(timer); timer.Dispose(); }
            }, false), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            lock (_gate) _timers.Add(timer);
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Waits until no queued work (timer ticks aside) has run or waited for the quiet time;
        /// false when that did not happen within the timeout.
        /// </summary>
        public bool WaitIdle(TimeSpan quiet, TimeSpan timeout)
        {
            var deadline = Stopwatch.StartNew();
            lock (_gate)
            {
                while (true)
                {
                    var settled = !_running && _queue.Count == 0 ? _sinceWork.Elapsed : TimeSpan.Zero;
                    if (settled >= quiet) return true;
                    var left = timeout - deadline.Elapsed;
                    if (left <= TimeSpan.Zero) return false;
                    var wait = quiet - settled;
                    Monitor.Wait(_gate, wait < left ? wait : left);
                }
            }
        }

        void Enqueue(Action work, bool counted)
        {
            lock (_gate)
            {
                _queue.Enqueue((work, counted));
                Monitor.PulseAll(_gate);
            }
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainThreadSynchronizationContext(this));
            while (true)
            {
                (Action Work, bool Counted) item;
                lock (_gate)
                {
                    while (_queue.Count == 0) Monitor.Wait(_gate);
                    item = _queue.Dequeue();
                    if (item.Counted) _running = true;
                }
                try { item.Work(); }
                catch (Exception e) { OnError(e); }
                lock (_gate)
                {
                    if (item.Counted)
                    {
                        _running = false;
                        _sinceWork.Restart();
                    }
                    Monitor.PulseAll(_gate);
                }
            }
        }

        class MainThreadSynchronizationContext : SynchronizationContext
        {
            readonly MainThread _mainThread;

            public MainThreadSynchronizationContext(MainThread mainThread) => _mainThread = mainThread;

            public override void Post(SendOrPostCallback d, object state) => _mainThread.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => _mainThread.Invoke(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
