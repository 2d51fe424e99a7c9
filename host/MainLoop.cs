/*
 * Runs all posted work on one background thread, taking items from a priority queue by due time
 * and then by posting order, so work due at the same moment runs first in, first out. Any thread
 * may enqueue under the shared lock, and the loop sleeps until the head item is due or a pulse
 * signals new work. lastBusy records when untimed work was last posted or finished; WaitQuiet
 * reads it to judge the app idle, and timer ticks do not count toward it. The dispatcher, the
 * SynchronizationContext and each Timer all feed this same queue.
 */
using System.Diagnostics;
using Microsoft.Maui.Dispatching;

namespace Evvilio.Host;

// The phone's main thread: one loop that runs posted work and timers in order, as the dispatcher, the
// SynchronizationContext and the dispatcher provider of the app.
sealed class MainLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly object gate = new();
    readonly PriorityQueue<(Action Work, bool Timed), (long Due, long Seq)> queue = new();
    readonly Stopwatch clock = Stopwatch.StartNew();
    readonly Thread thread;
    long seq;
    long lastBusy;

    public MainLoop()
    {
        thread = new Thread(Loop) { IsBackground = true, Name = "main" };
        thread.Start();
    }

    public bool IsMainThread => Thread.CurrentThread == thread;

    // Runs after each piece of work on the main thread (the host sends Appearing from there).
    public Action AfterWork { get; set; }

    public void Enqueue(Action work, TimeSpan delay = default)
    {
        lock (gate)
        {
            long now = clock.ElapsedMilliseconds;
            // Only undelayed work counts as activity, so a repeating timer cannot keep WaitQuiet
            // waiting; a timer with a zero Interval does count.
            if (delay <= TimeSpan.Zero)
                lastBusy = now;
            // At now 1000 with a 250 ms delay, the item is due at 1250; a negative delay is due at
            // once.
            queue.Enqueue((work, delay > TimeSpan.Zero), (now + (long)Math.Max(0, delay.TotalMilliseconds), seq++));
            // Wakes the loop so it peeks again, because the new item may be due before the one it
            // is waiting for.
            Monitor.PulseAll(gate);
        }
    }

    // Waits (off the main thread) until no posted work has run for `quiet`, or `max` has passed.
    public void WaitQuiet(TimeSpan quiet, TimeSpan max)
    {
        long end = clock.ElapsedMilliseconds + (long)max.TotalMilliseconds;
        while (clock.ElapsedMilliseconds < end)
        {
            lock (gate)
            {
                bool due = queue.TryPeek(out _, out var key) && key.Due <= clock.ElapsedMilliseconds;
                // With quiet at 150 ms and lastBusy at 1000, this returns once the clock reaches
                // 1150 and nothing is due.
                if (!due && clock.ElapsedMilliseconds - lastBusy >= quiet.TotalMilliseconds)
                    return;
            }
            Thread.Sleep(10);
        }
    }

    void Loop()
    {
        SetSynchronizationContext(this);
        while (true)
        {
            (Action Work, bool Timed) item;
            lock (gate)
            {
                while (true)
                {
                    if (queue.TryPeek(out item, out var key))
                    {
                        long wait = key.Due - clock.ElapsedMilliseconds;
                        if (wait <= 0)
                        {
                            queue.Dequeue();
                            break;
                        }
                        // Sleeps until the head item is due; the cap fits the wait into the int
                        // parameter.
                        Monitor.Wait(gate, (int)Math.Min(wait, int.MaxValue));
                    }
                    else
                        Monitor.Wait(gate);
                }
            }
            try
            {
                // Runs outside the lock so the work can enqueue more. If it throws, AfterWork is
                // skipped for that item and the loop goes on.
                item.Work();
                AfterWork?.Invoke();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[crash] " + e);
            }
            if (!item.Timed)
                lock (gate)
                    lastBusy = Math.Max(lastBusy, clock.ElapsedMilliseconds);
        }
    }

    public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));

    public override void Send(SendOrPostCallback d, object state)
    {
        // On the main thread the callback runs inline, because waiting here for the queue to reach
        // it would never finish.
        if (IsMainThread)
        {
            d(state);
            return;
        }
        using var done = new ManualResetEventSlim();
        Enqueue(() => { try { d(state); } finally { done.Set(); } });
        done.Wait();
    }

    public override SynchronizationContext CreateCopy() => this;

    public bool IsDispatchRequired => !IsMainThread;

    public bool Dispatch(Action action)
    {
        Enqueue(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Enqueue(action, delay);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    // One main thread on this phone: every thread gets its dispatcher.
    public IDispatcher GetForCurrentThread() => this;

    sealed class Timer(MainLoop loop) : IDispatcherTimer
    {
        /// <summary>
        /// Start and Stop each bump the generation. Every queued tick carries the generation it was
        /// scheduled under and drops itself if that has changed, so Stop followed by Start never
        /// leaves two chains ticking.
        /// </summary>
        long generation;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler Tick;

        public void Start()
        {
            if (IsRunning)
                return;
            IsRunning = true;
            Schedule(Interlocked.Increment(ref generation));
        }

        public void Stop()
        {
            IsRunning = false;
            Interlocked.Increment(ref generation);
        }

        void Schedule(long gen) => loop.Enqueue(() =>
        {
            if (gen != Interlocked.Read(ref generation))
                return;
            // A one-shot timer is marked stopped before Tick, so its handler can Start it again.
            if (!IsRepeating)
                IsRunning = false;
            Tick?.Invoke(this, EventArgs.Empty);
            // Reschedules only if the handler neither stopped nor restarted the timer; Interval is
            // read afresh for each tick.
            if (IsRunning && gen == Interlocked.Read(ref generation))
                Schedule(gen);
        }, Interval);
    }
}
