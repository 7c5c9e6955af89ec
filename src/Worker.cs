/*
 * Runs named jobs one at a time in FIFO order on a single low-priority background thread. A
 * separate concurrent queue carries actions that must run on the main thread, which the main
 * thread executes in time-limited batches through Drain. Logging from any thread goes through that
 * queue, so messages appear only once Drain runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace PackCheck
{
    // The background worker, so the game's main thread is left alone.
    internal static class Worker
    {
        private static Thread _thread;
        private static volatile bool _stop;
        /// <summary>
        /// Guarded by Lock, because Enqueue can be called from any thread while Loop dequeues.
        /// </summary>
        private static readonly Queue<KeyValuePair<string, Action>> Jobs = new Queue<KeyValuePair<string, Action>>();
        private static readonly object Lock = new object();
        /// <summary>
        /// Wakes Loop when a job or a stop arrives. Loop also waits with a 1-second timeout, so
        /// _stop is noticed within about a second even if no signal comes.
        /// </summary>
        private static readonly AutoResetEvent Signal = new AutoResetEvent(false);

        // Actions the main thread must run.
        private static readonly System.Collections.Concurrent.ConcurrentQueue<Action> Main = new System.Collections.Concurrent.ConcurrentQueue<Action>();
        private static readonly Stopwatch Sw = new Stopwatch();

        /// <summary>
        /// Name of the queued job now running, or null when idle. Jobs started by RunAside never
        /// set it.
        /// </summary>
        internal static volatile string Current;

        internal static void Start()
        {
            // Repeated calls do nothing. Since _thread is never cleared, calling Start after Stop
            // does not start a new thread.
            if (_thread != null) return;
            _thread = new Thread(Loop) { IsBackground = true, Name = "PackCheck worker", Priority = ThreadPriority.BelowNormal };
            _thread.Start();
        }

        internal static void Stop()
        {
            // The running job is allowed to finish, because Loop checks _stop only between jobs.
            // Jobs still queued are never run.
            _stop = true;
            Signal.Set();
        }

        internal static void Enqueue(string name, Action job)
        {
            lock (Lock) Jobs.Enqueue(new KeyValuePair<string, Action>(name, job));
            Signal.Set();
        }

        // A one-off on its own pool thread, for work that must not wait behind the heavy queue
        // jobs.
        internal static void RunAside(string name, Action job) =>
            ThreadPool.QueueUserWorkItem(_ => Run(name, job));

        // -------------------------------------------------------------------
        // main-thread bridge
        internal static void ToMain(Action a) { if (a != null) Main.Enqueue(a); }

        /// <summary>
        /// Routed through the main-thread queue, so the log call itself happens inside Drain.
        /// </summary>
        internal static void Log(string msg) => ToMain(() => Plugin.Log.LogInfo(msg));
        internal static void Warn(string msg) => ToMain(() => Plugin.Log.LogWarning(msg));

        private static void Loop()
        {
            while (!_stop)
            {
                KeyValuePair<string, Action> job;
                bool any;
                lock (Lock)
                {
                    any = Jobs.Count > 0;
                    job = any ? Jobs.Dequeue() : default(KeyValuePair<string, Action>);
                }
                // The lock is released before waiting, so Enqueue is never blocked by an idle
                // worker.
                if (!any) { Signal.WaitOne(1000); continue; }
                Current = job.Key;
                Run(job.Key, job.Value);
                Current = null;
            }
        }

        private static void Run(string name, Action job)
        {
            try
            {
                job();
            }
            catch (Exception e)
            {
                // The failure is reported as a queued warning instead of being rethrown, so one
                // bad job neither stops the loop nor kills a pool thread.
                Warn("Background job '" + name + "' failed: " + e);
            }
        }

        // Runs queued main-thread steps under a time budget, so a long queue cannot stall
        // the frame.
        internal static void Drain(double budgetMs)
        {
            // The budget is checked after each action, so at least one action runs per call and
            // the last one may go over budget. With a 2 ms budget and a 5 ms action, that action
            // runs and the rest wait for the next call.
            Sw.Reset();
            Sw.Start();
            Action a;
            while (Main.TryDequeue(out a))
            {
                // A failure while logging is itself swallowed, so Drain never throws to its
                // caller.
                try { a(); } catch (Exception e) { try { Plugin.Log.LogWarning("Main-thread step failed: " + e.Message); } catch { } }
                if (Sw.Elapsed.TotalMilliseconds >= budgetMs) break;
            }
        }

    }
}
