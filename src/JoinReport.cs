/*
 * Holds one join check's data and turns it into text. JoinInput carries what the host compares:
 * both manifests, the rules, names, stage-0 fingerprint and timing. A JoinReport holds the outcome
 * as DiffItems plus counts and renders it two ways: a short Summary for chat and FullText for the
 * report file. Only Level.Mismatch items decide Matches and the Differences section; Info items
 * appear in the file alone. Cat and Prio order the output, Group merges items into one summary
 * line, and GroupName heads them in the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PackCheck
{
    /// <summary>
    /// Everything the host's join check compares and reports, filled in Net.BuildReport on the
    /// main thread and read by JoinDiff on the worker.
    /// </summary>
    internal class JoinInput
    {
        public Manifest Host;
        public Manifest Client;
        public Rules Rules;
        /// <summary>
        /// Stage0 and Timing are copied into FullText as they stand. RerunKey is named in Tip and
        /// in the pending-hashes note.
        /// </summary>
        public string HostName = "", ClientName = "", Stage0 = "", RerunKey = "", HostVersion = "", Timing = "";
        public List<string> NetSyncGuard = new List<string>();
        public DateTime Time;
        public bool DetailReceived;
        /// <summary>
        /// Keyed without regard to case through Util.Ci.
        /// </summary>
        public Dictionary<string, CfgFile> HostDetail = new Dictionary<string, CfgFile>(Util.Ci);
        public Dictionary<string, CfgFile> ClientDetail = new Dictionary<string, CfgFile>(Util.Ci);
    }

    /// <summary>
    /// One difference. Cat: 0 game, 1 mods and packages, 2 own files, 3 configs. Chat is the short
    /// line for chat, Full the line for the report file.
    /// </summary>
    internal class DiffItem
    {
        public Level Level;
        /// <summary>
        /// Lower Prio sorts first, both in Summary and in FullText.
        /// </summary>
        public int Cat, Prio;
        /// <summary>
        /// Summary groups items by Group, while FullText groups them by GroupName; both compare
        /// without case.
        /// </summary>
        public string Group = "", GroupName = "", Chat = "", Full = "";
    }

    internal class JoinReport
    {
        /// <summary>
        /// The relative path the overflow line of Summary points the user to.
        /// </summary>
        internal const string LatestFile = "BepInEx/PackCheck/join-latest.txt";
        /// <summary>
        /// Indexed by Cat; a Cat outside 0 to 3 is listed under "Other".
        /// </summary>
        private static readonly string[] CatNames = { "Game", "Mods and packages", "Own files", "Configs" };

        public JoinInput Input;
        /// <summary>
        /// Either pending flag adds a note to Summary and FullText. SameBuild picks the build
        /// phrase on the Host line.
        /// </summary>
        public bool HostPending, ClientPending, SameBuild;
        public string Version = "";
        public List<string> Notes = new List<string>();
        public List<DiffItem> Items = new List<DiffItem>();
        public List<string> IgnoredList = new List<string>();
        /// <summary>
        /// GameMismatches, ModGroups and ConfigGroups feed Counts. PluginCount, PackageCount and
        /// ConfigCount feed Compared.
        /// </summary>
        public int GameMismatches, ModGroups, ConfigGroups, InfoCount, PluginCount, PackageCount, ConfigCount;

        /// <summary>
        /// True when there are no items or only Info ones.
        /// </summary>
        public bool Matches { get { return !Items.Any(i => i.Level == Level.Mismatch); } }

        /// <summary>"1 game difference, 2 mods, 1 config": only the parts that aren't zero.</summary>
        private string Counts()
        {
            var parts = new List<string>();
            // e.g. 1, 2 and 0 give "1 game difference, 2 mods". If all three are zero, the result
            // is an empty string.
            if (GameMismatches > 0) parts.Add(GameMismatches + " game difference" + (GameMismatches == 1 ? "" : "s"));
            if (ModGroups > 0) parts.Add(ModGroups + " mod" + (ModGroups == 1 ? "" : "s"));
            if (ConfigGroups > 0) parts.Add(ConfigGroups + " config" + (ConfigGroups == 1 ? "" : "s"));
            return string.Join(", ", parts.ToArray());
        }

        private string Compared()
        {
            return PluginCount + " plugins, " + PackageCount + " packages, " + ConfigCount + " configs";
        }

        /// <summary>
        /// The head line, then at most lines mismatches, one per group (lowest Cat, then Prio,
        /// first), then how many more the report file holds.
        /// </summary>
        public string[] Summary(int lines)
        {
            var l = new List<string>();
            string pending = HostPending || ClientPending ? " (some hashes still pending)" : "";
            if (Matches)
            {
                l.Add("Packs match with " + Input.ClientName + ": " + Compared() + " compared" + pending + ".");
                return l.ToArray();
            }
            l.Add("Packs differ from " + Input.ClientName + ": " + Counts() + pending + ".");
            // Each Group's line is its lowest-Prio item. e.g. three items in group "A" with Prio
            // 2, 1 and 5 give the Prio 1 item's Chat plus " (+2 more)". Groups are then ordered by
            // that item's Cat, then Prio.
            var groups = Items.Where(i => i.Level == Level.Mismatch).GroupBy(i => i.Group, Util.Ci)
                .Select(g => new { First = g.OrderBy(i => i.Prio).First(), More = g.Count() - 1 })
                .OrderBy(g => g.First.Cat).ThenBy(g => g.First.Prio).ToList();
            // A negative lines value counts as 0, leaving the head line and the overflow line.
            foreach (var g in groups.Take(Math.Max(0, lines)))
                l.Add(g.First.Chat + (g.More > 0 ? " (+" + g.More + " more)" : ""));
            if (groups.Count > lines) l.Add((groups.Count - Math.Max(0, lines)) + " more in " + LatestFile);
            return l.ToArray();
        }

        public string[] ChatLines(int lines) { return Summary(lines); }

        public string Tip()
        {
            return "Packs differ: " + Counts() + ". " + Input.RerunKey + " repeats the report.";
        }

        public string FullText()
        {
            var sb = new StringBuilder();
            // Invariant culture and a 24-hour clock, so the header reads the same in every locale.
            sb.Append("PackCheck ").Append(Input.HostVersion).Append(" join report, ")
              .Append(Input.Time.ToString("yyyy-MM-dd HH:mm:ss", Util.Inv)).Append(" (local time)\n");
            sb.Append("Client: ").Append(Input.ClientName).Append('\n');
            sb.Append("Result: ").Append(Matches ? "MATCH. " + Compared() + " compared." : "DIFFERENT. " + Counts() + ".").Append('\n');
            // An empty Version prints as "?".
            sb.Append("Host: ").Append(Input.HostName).Append(", game version ").Append(Version == "" ? "?" : Version)
              .Append(SameBuild ? ", same game build on both sides" : ", game build not confirmed the same").Append('\n');
            foreach (string n in Notes) sb.Append("Note: ").Append(n).Append('\n');

            var mismatches = Items.Where(i => i.Level == Level.Mismatch).ToList();
            if (mismatches.Count > 0)
            {
                sb.Append("\n== Differences (\"you\" = host, \"them\" = ").Append(Input.ClientName).Append(")\n");
                // Categories appear in Cat order. Within each, groups are ordered by their lowest
                // Prio, then by name, and items by Prio.
                foreach (var cat in mismatches.GroupBy(i => i.Cat).OrderBy(g => g.Key))
                {
                    sb.Append("\n-- ").Append(cat.Key >= 0 && cat.Key < CatNames.Length ? CatNames[cat.Key] : "Other").Append('\n');
                    foreach (var grp in cat.GroupBy(i => i.GroupName, Util.Ci).OrderBy(g => g.Min(i => i.Prio)).ThenBy(g => g.Key, Util.Ci))
                    {
                        sb.Append(grp.Key).Append(":\n");
                        foreach (DiffItem i in grp.OrderBy(i => i.Prio)) sb.Append("  ").Append(i.Full).Append('\n');
                    }
                }
            }
            var info = Items.Where(i => i.Level == Level.Info).ToList();
            if (info.Count > 0)
            {
                sb.Append("\n== Info (shown, not counted)\n");
                // Info items are not grouped; they are ordered by Cat, then Prio.
                foreach (DiffItem i in info.OrderBy(i => i.Cat).ThenBy(i => i.Prio)) sb.Append(i.Full).Append('\n');
            }
            if (IgnoredList.Count > 0)
            {
                sb.Append("\n== Ignored by the rules\n");
                foreach (string s in IgnoredList) sb.Append(s).Append('\n');
            }
            sb.Append("\n== Compared\n").Append(Compared()).Append(".\n");
            if (HostPending || ClientPending)
                sb.Append("Some hashes were still pending on ").Append(HostPending && ClientPending ? "both sides" : HostPending ? "your side" : "their side")
                  .Append("; press ").Append(Input.RerunKey).Append(" to re-run the check.\n");
            sb.Append("\n== Join fingerprint (stage 0)\n").Append(Input.Stage0).Append('\n');
            Net.AppendRepairs(sb, Input.NetSyncGuard);
            sb.Append("\n== Timing\n").Append(Input.Timing).Append('\n');
            return sb.ToString();
        }
    }
}
