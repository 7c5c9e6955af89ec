/*
 * A BepInEx log listener that keeps timestamped text from warnings logged by the NetSyncGuard
 * source whose message starts with a fixed prefix, all under one lock. Install registers a single
 * shared instance. Callers can read Count to mark a position, then pass it to Since to get only
 * the entries added after it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace PackCheck
{
    // Counts NetSyncGuard repairs.
    internal class LogWatch : ILogListener
    {
        private static LogWatch _instance;
        internal static void Install() { if (_instance != null) return; _instance = new LogWatch(); Logger.Listeners.Add(_instance); }
        internal static int Count { get { lock (Lock) return Repairs.Count; } }
        /// <summary>
        /// An index below zero is treated as zero. An index at or past Count yields an empty list.
        /// </summary>
        internal static List<string> Since(int index)
        {
            lock (Lock) { var r = new List<string>(); for (int i = Math.Max(0, index); i < Repairs.Count; i++) r.Add(Repairs[i]); return r; }
        }
        public void LogEvent(object sender, LogEventArgs e)
        {
            try
            {
                if (e == null || e.Level != LogLevel.Warning || e.Source == null || e.Source.SourceName != "NetSyncGuard") return;
                var t = e.Data != null ? e.Data.ToString() : "";
                const string key = "Fixed an object that would have broken joining: ";
                if (!t.StartsWith(key, StringComparison.Ordinal)) return;
                // Entries past 500 are dropped, so Count stops growing and Since returns nothing
                // new from then on.
                lock (Lock) { if (Repairs.Count < 500) Repairs.Add(DateTime.Now.ToString("HH:mm:ss") + " " + t.Substring(key.Length)); }
            }
            catch { }
        }
        public void Dispose() { }
        private static readonly List<string> Repairs = new List<string>();
        private static readonly object Lock = new object();
    }
}
