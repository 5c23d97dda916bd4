// Stand-in for System.Windows.Threading of the Windows Phone 7.1 SDK: one UI thread with a
// queue. BeginInvoke/InvokeAsync run queued work in order on that thread, which carries a
// SynchronizationContext so that awaits in page code resume on it; DispatcherTimer ticks there,
// run by that thread's own loop (not by the thread pool).
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace System.Windows.Threading
{
    public class DispatcherOperation
    {
        internal readonly TaskCompletionSource<object> Completion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

        public System.Runtime.CompilerServices.TaskAwaiter GetAwaiter()
        {
            return ((Task)Completion.Task).GetAwaiter();
        }
    }

    public sealed class Dispatcher
    {
        static readonly object gate = new object();
        static Dispatcher ui;

        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly System.Collections.Generic.List<DispatcherTimer> timers = new System.Collections.Generic.List<DispatcherTimer>();
        readonly Thread thread;

        Dispatcher()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "UI thread" };
            thread.Start();
        }

        /// <summary>The phone's one UI thread, started on first use.</summary>
        public static Dispatcher UIThread
        {
            get
            {
                lock (gate)
                {
                    if (ui == null)
                        ui = new Dispatcher();
                    return ui;
                }
            }
        }

        void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(this));
            while (true)
            {
                // timers that are due tick before queued work, as they would have ticked first
                DispatcherTimer due;
                while ((due = NextDue()) != null)
                {
                    due.Due = DateTime.UtcNow + (due.Interval > TimeSpan.Zero ? due.Interval : TimeSpan.FromMilliseconds(1));
                    Do(due.RaiseTick);
                }
                Action work;
                if (queue.TryTake(out work, UntilNextTick()))
                    Do(work);
            }
        }

        static void Do(Action work)
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                // An exception not taken by Application.ReportUnhandled is only printed, and the
                // loop goes on to the next work, whereas on the phone an unhandled exception on
                // the UI thread closes the app.
                if (!Application.ReportUnhandled(ex))
                    Console.Error.WriteLine("Unhandled exception on the UI thread: " + ex);
            }
        }

        internal void Schedule(DispatcherTimer timer, bool enabled)
        {
            lock (timers)
            {
                timers.Remove(timer);
                if (enabled)
                    timers.Add(timer);
            }
            // wakes the loop, so that it waits for this timer too
            Post(() => { });
        }

        DispatcherTimer NextDue()
        {
            lock (timers)
                return timers.Find(t => t.Due <= DateTime.UtcNow);
        }

        int UntilNextTick()
        {
            lock (timers)
            {
                if (timers.Count == 0)
                    return Timeout.Infinite;
                DateTime next = DateTime.MaxValue;
                foreach (var t in timers)
                    if (t.Due < next)
                        next = t.Due;
                return (int)Math.Max(0, Math.Ceiling((next - DateTime.UtcNow).TotalMilliseconds));
            }
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == thread;
        }

        internal void Post(Action work)
        {
            queue.Add(work);
        }

        public DispatcherOperation BeginInvoke(Action a)
        {
            var op = new DispatcherOperation();
            Post(() =>
            {
                try
                {
                    a();
                    op.Completion.TrySetResult(null);
                }
                catch (Exception ex)
                {
                    op.Completion.TrySetException(ex);
                    throw;
                }
            });
            return op;
        }

        public DispatcherOperation InvokeAsync(Action a)
        {
            return BeginInvoke(a);
        }

        /// <summary>Runs the work on the UI thread and waits for it (the phone host's own call).</summary>
        public T Invoke<T>(Func<T> work)
        {
            // Silverlight's Dispatcher has no synchronous Invoke, only BeginInvoke and
            // CheckAccess. Here the calling thread blocks until the UI thread has run the work,
            // and any exception the work throws is rethrown to that caller.
            if (CheckAccess())
                return work();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try { done.SetResult(work()); }
                catch (Exception ex) { done.SetException(ex); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Action work)
        {
            Invoke<object>(() => { work(); return null; });
        }

        /// <summary>Waits until all work queued so far, and the work it queued in turn, has run.</summary>
        public void Flush()
        {
            for (int i = 0; i < 3; i++)
                Invoke(() => { });
        }
    }

    public sealed class DispatcherSynchronizationContext : SynchronizationContext
    {
        readonly Dispatcher dispatcher;

        public DispatcherSynchronizationContext(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            dispatcher.Post(() => d(state));
        }
    }

    public class DispatcherTimer
    {
        internal DateTime Due;

        public TimeSpan Interval { get; set; }

        public bool IsEnabled { get; private set; }

        public event EventHandler Tick;

        public void Start()
        {
            Due = DateTime.UtcNow + Interval;
            IsEnabled = true;
            Dispatcher.UIThread.Schedule(this, true);
        }

        public void Stop()
        {
            IsEnabled = false;
            Dispatcher.UIThread.Schedule(this, false);
        }

        internal void RaiseTick()
        {
            if (IsEnabled && Tick != null)
                Tick(this, EventArgs.Empty);
        }
    }
}
