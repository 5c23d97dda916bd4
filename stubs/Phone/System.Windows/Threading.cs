// Stand-in for System.Windows.Threading of the Windows Phone 7.1 SDK: one UI thread with a
// queue. BeginInvoke/InvokeAsync run queued work in order on that thread, which carries a
// SynchronizationContext so that awaits in page code resume on it; DispatcherTimer ticks there.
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
            foreach (var work in queue.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    if (!Application.ReportUnhandled(ex))
                        Console.Error.WriteLine("Unhandled exception on the UI thread: " + ex);
                }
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
        Timer timer;

        public TimeSpan Interval { get; set; }

        public bool IsEnabled { get { return timer != null; } }

        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            var ms = Math.Max(1, (int)Interval.TotalMilliseconds);
            timer = new Timer(_ => Dispatcher.UIThread.Post(() =>
            {
                if (timer != null && Tick != null)
                    Tick(this, EventArgs.Empty);
            }), null, ms, ms);
        }

        public void Stop()
        {
            if (timer != null)
                timer.Dispose();
            timer = null;
        }
    }
}
