using System;
using System.Collections.Generic;
using System.Linq;

namespace PackCheck
{
    /// <summary>Small API for other BepInEx plugins. Handlers you attach to <see cref="ReportReady"/> run on
    /// whatever thread raised them, so marshal to the main thread yourself if you touch Unity objects.</summary>
    public static class Api
    {
        /// <summary>One ReportReady listener’s exception shouldn’t stop the others or break the scan.</summary>
        static void Raise()
        {
            // Copying the event to a local first means a listener removed between the null check
            // and the call can't cause a null invocation.
            var h = ReportReady;
            if (h == null) return;
            foreach (Action l in h.GetInvocationList())
            {
                try { l(); }
                catch (Exception ex) { Plugin.Log.LogWarning("A ReportReady listener failed: " + ex.Message); }
            }
        }

        /// <summary>Short human-readable summary of the last join fingerprint (empty if none yet).</summary>
        public static string[] LastJoinSummary { get; private set; } = new string[0];
        /// <summary>Short summary of the last drift report for the menu (empty if no baseline compare yet).</summary>
        public static string[] DriftSummary { get; private set; } = new string[0];
        /// <summary>Time of the last recorded lobby join, or MinValue.</summary>
        public static DateTime LastJoinTime { get; private set; }

        /// <summary>Fires when a new report is available.</summary>
        public static event Action ReportReady;

        // ---------------------------------------------------------------- internal (called from Core)

        internal static void SetJoin(string[] lines)
        {
            // A null argument becomes an empty array, so readers of LastJoinSummary never get
            // null.
            LastJoinSummary = lines ?? new string[0];
            LastJoinTime = DateTime.Now;
            Raise();
        }

        internal static void SetDrift(DriftReport d)
        {
            var lines = new List<string>();
            lines.Add(d.MenuLine());
            // The menu line always comes first. After it go mismatches only, lowest Prio first,
            // capped at 20 lines.
            lines.AddRange(d.Items.Where(i => i.Level == Level.Mismatch)
                                  .OrderBy(i => i.Prio).Take(20).Select(i => i.Line()));
            DriftSummary = lines.ToArray();
            Raise();
        }
    }
}
