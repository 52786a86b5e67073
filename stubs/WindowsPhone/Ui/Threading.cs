// Stand-in of the phone's UI thread: one thread with a SynchronizationContext. Async continuations and
// Dispatcher.BeginInvoke run on it; the host can run an action on it and wait until it is idle.
using System.Collections.Generic;
using System.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        internal static Dispatcher Current { get; } = new Dispatcher();

        public bool CheckAccess()
        {
            return UiThread.IsCurrent;
        }

        public void BeginInvoke(Action a)
        {
            UiThread.Post(_ => a(), null);
        }
    }

    internal class UiSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state)
        {
            UiThread.Post(d, state);
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (UiThread.IsCurrent) d(state);
            else UiThread.Run(() => d(state));
        }

        public override void OperationStarted()
        {
            UiThread.OperationStarted();
        }

        public override void OperationCompleted()
        {
            UiThread.OperationCompleted();
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }

    /// <summary>
    /// The queue and its thread. Idle means nothing queued, nothing running and no asynchronous operation
    /// outstanding (async void methods and BackgroundWorkers count theirs through the context).
    /// An exception that escapes to the thread goes to Unhandled.
    /// </summary>
    internal static class UiThread
    {
        private static readonly object gate = new object();
        private static readonly Queue<KeyValuePair<SendOrPostCallback, object>> queue = new Queue<KeyValuePair<SendOrPostCallback, object>>();
        private static Thread thread;
        private static bool running;
        private static int operations;

        public static Action<Exception> Unhandled { get; set; }

        public static bool IsCurrent
        {
            get { return Thread.CurrentThread == thread; }
        }

        public static void Start()
        {
            lock (gate)
            {
                queue.Clear();
                operations = 0;
                if (thread != null) return;
                thread = new Thread(Loop) { IsBackground = true, Name = "UI thread" };
                thread.Start();
            }
        }

        /// <summary>Drops what is queued, as when the app ends.</summary>
        public static void Clear()
        {
            lock (gate)
            {
                queue.Clear();
                operations = 0;
                Monitor.PulseAll(gate);
            }
        }

        public static void Post(SendOrPostCallback d, object state)
        {
            lock (gate)
            {
                queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
                Monitor.PulseAll(gate);
            }
        }

        public static void OperationStarted()
        {
            lock (gate) operations++;
        }

        public static void OperationCompleted()
        {
            lock (gate)
            {
                if (operations > 0) operations--;
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Runs the action on the UI thread and waits until it is idle.</summary>
        public static void Run(Action action)
        {
            Post(_ => action(), null);
            WaitIdle();
        }

        public static void WaitIdle()
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            lock (gate)
            {
                while (queue.Count > 0 || running || operations > 0)
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException("The UI thread did not become idle (" + operations + " operations outstanding)");
                    Monitor.Wait(gate, left);
                }
            }
        }

        private static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext());
            while (true)
            {
                KeyValuePair<SendOrPostCallback, object> item;
                lock (gate)
                {
                    while (queue.Count == 0) Monitor.Wait(gate);
                    item = queue.Dequeue();
                    running = true;
                }
                try
                {
                    item.Key(item.Value);
                }
                catch (Exception ex)
                {
                    if (Unhandled != null) Unhandled(ex);
                }
                finally
                {
                    lock (gate)
                    {
                        running = false;
                        Monitor.PulseAll(gate);
                    }
                }
            }
        }
    }
}
