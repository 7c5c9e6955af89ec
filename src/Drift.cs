/*
 * Compares a stored baseline manifest with the current one and collects game, mod, plugin-DLL and
 * config-file differences into a DriftReport, alongside a build check and the hashing helpers.
 * Drift.Compare runs in a fixed order: game keys first, then packages and plugins, which record an
 * "after X old -> new" label per updated name or plugin folder, then every config path. A config
 * file whose owning plugin's folder carries one of those labels is grouped under it. CompareFile
 * matches keys by id, pairs keys that became orphaned with new default-valued keys as possible
 * renames, and flags a file as regenerated when enough customised settings fell back to default.
 * DriftReport renders the one-line popup, the menu line and the full grouped text from its item
 * list. GameCheck tests a manifest against an expected build, and Hashing supplies SHA-256
 * helpers, shared reads with retries and a fingerprint that becomes Pending when any counted input
 * is pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PackCheck
{
    // ----------------------------------------------------------------
    // Comparing a run against the stored baseline.
    // ----------------------------------------------------------------

    /// <summary>
    /// What a compare against the baseline produced.
    /// </summary>
    internal class DriftReport
    {
        /// <summary>
        /// Every item Compare and CompareFile add, at both Info and Mismatch level; files at
        /// Ignored level never reach it, and the count properties below look only at Mismatch.
        /// </summary>
        public List<DriftItem> Items = new List<DriftItem>();
        /// <summary>
        /// Holds added, removed, updated, enabled/disabled, gone and rebuilt lines alike, so
        /// MenuLine's "mod update" count covers all of these kinds.
        /// </summary>
        public List<string> ModChanges = new List<string>();
        public List<string> GameChanges = new List<string>();
        public List<string> InfoNotes = new List<string>();
        // Extra lines only shown in the full text - the balloon's one-liner never sees them.
        public List<string> ExtraNotes = new List<string>();
        /// <summary>
        /// Copied from the baseline's "createdUtc" header; Text prints it with a UTC suffix as
        /// given.
        /// </summary>
        public string BaselineTime = "";
        public string BaselineProfile = "";
        // which plugin accounts for each drifted file (name, or null when none),
        // to name the mod in the popup.
        public Dictionary<string, string> FileOwners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The differences that count: not the ones the rules resolved to Info.</summary>
        public IEnumerable<DriftItem> Counted
        {
            // Info items are still printed by Text but never counted and never trigger the popup.
            get { return Items.Where(i => i.Level == Level.Mismatch); }
        }
        /// <summary>Settings that look put back to their defaults.</summary>
        public int Resets
        {
            // Counts every Mismatch item flagged LIKELY RESET, including ones whose baseline value
            // had no known default; CompareFile's own reset tally used for regeneration is
            // stricter, so the two numbers can differ.
            get { return Counted.Count(i => i.Flag == "LIKELY RESET"); }
        }
        /// <summary>Whole config files that now look generated from defaults.</summary>
        public int Regenerated
        {
            get { return Counted.Count(i => i.Flag == "FILE REGENERATED"); }
        }
        /// <summary>Everything counted that isn't a wholesale regeneration.</summary>
        public int Changes
        {
            // LIKELY RESET items count here as well as in Resets; only the per-file regeneration
            // markers are left out, so one key is not counted twice as change and regeneration.
            get { return Counted.Count(i => i.Flag != "FILE REGENERATED"); }
        }
        public bool NeedsPopup
        {
            // Plain CHANGED, NEW or REMOVED items alone never raise the popup.
            get { return Resets > 0 || Regenerated > 0; }
        }

        /// <summary>The balloon's always-one-line version.</summary>
        public string PopupText(string fileRel)
        {
            // Files with a reset or regeneration, de-duplicated case-insensitively; owners are
            // then resolved and de-duplicated, and only three are named. Example: owners A, B, C,
            // D give "A, B, C, ...". The count n is reset settings, while files.Count also
            // includes regenerated files.
            List<string> files = Counted.Where(i => (i.Flag == "LIKELY RESET" || i.Flag == "FILE REGENERATED")).Select(i => i.File).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<string> owners = files.Select(f => Owner(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            string who = string.Join(", ", owners.Take(3).ToArray()) + (owners.Count > 3 ? ", ..." : "");
            int n = Resets;
            string body = "PackCheck: " + n + " setting" + (n == 1 ? "" : "s") + " in " + files.Count + " config" + (files.Count == 1 ? "" : "s") + " look reset to defaults (" + who + ").";
            if (Regenerated > 0) body += " " + Regenerated + " file" + (Regenerated == 1 ? " looks" : "s look") + " regenerated.";
            return body + " Details in " + fileRel;
        }

        /// <summary>
        /// Example: 5 changes, 2 resets and 1 entry in ModChanges give "PackCheck: 5 config changes
        /// since baseline, 2 look reset, 1 mod update"; the mod part is dropped when ModChanges is
        /// empty.
        /// </summary>
        public string MenuLine()
        {
            int changes = Changes;
            return "PackCheck: " + changes + " config change" + (changes == 1 ? "" : "s") + " since baseline, "
                + Resets + " look reset" + (ModChanges.Count > 0 ? ", " + ModChanges.Count + " mod update" + (ModChanges.Count == 1 ? "" : "s") : "");
        }

        /// <summary>
        /// Prefers the plugin name FindOwner stored; otherwise the first folder of the relative
        /// path, else the file name without ".cfg". Example: "Foo/bar.cfg" gives "Foo",
        /// "Some.Mod.cfg" gives "Some.Mod". A path starting with '/' skips the folder branch.
        /// </summary>
        private string Owner(string file)
        {
            string o;
            if (FileOwners.TryGetValue(file, out o) && !string.IsNullOrEmpty(o)) return o;
            string stem = file;
            int slash = stem.IndexOf('/');
            if (slash > 0) return stem.Substring(0, slash);
            if (stem.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)) stem = stem.Substring(0, stem.Length - 4);
            return stem;
        }

        /// <summary>
        /// Section order is fixed: header, notes, game, info, mods, then config items; each section
        /// other than the config list appears only when it has lines.
        /// </summary>
        public string Text(DateTime now)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("PackCheck config drift, ").Append(now.ToString("yyyy-MM-dd HH:mm:ss", Util.Inv)).Append(" (local time)\n");
            sb.Append("Baseline: ").Append(BaselineTime).Append(" UTC, profile ").Append(BaselineProfile).Append('\n');
            sb.Append(MenuLine()).Append('\n');
            foreach (string n in ExtraNotes) sb.Append("Note: ").Append(n).Append('\n');

            if (GameChanges.Count > 0)
            {
                sb.Append("\n== Game changed since baseline\n");
                foreach (string g in GameChanges) sb.Append(g).Append('\n');
            }
            if (InfoNotes.Count > 0)
            {
                sb.Append("\n== Info\n");
                foreach (string m in InfoNotes) sb.Append(m).Append('\n');
            }
            if (ModChanges.Count > 0)
            {
                sb.Append("\n== Mod updates since baseline\n");
                foreach (string m in ModChanges) sb.Append(m).Append('\n');
            }
            sb.Append("\n== Config changes (file | [section] key | baseline -> now | default | flag)\n");
            // "(none)" only when there are no items at all; a report whose items are all Info
            // still lists them here.
            if (Items.Count == 0) sb.Append("(none)\n");

            // Named groups (the "after ..." labels) come first in key order, and ungrouped items
            // go last. The "-- other changes" heading is printed only when a named group also
            // exists. Inside a group, items sort by Level, then Prio (0 LIKELY RESET up to 7
            // REMOVED FILE), then file, section and key.
            foreach (var grp in Items.GroupBy(i => i.Group).OrderBy(g => (g.Key == "" ? 1 : 0)).ThenBy(g => g.Key))
            {
                if (grp.Key != "") sb.Append("-- ").Append(grp.Key).Append('\n');
                else if (Items.Any(i => i.Group != "")) sb.Append("-- other changes\n");
                foreach (DriftItem it in grp.OrderBy(i => i.Level).ThenBy(i => i.Prio).ThenBy(i => i.File, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.Section).ThenBy(i => i.Key))
                    sb.Append(it.Line()).Append('\n');
            }
            return sb.ToString();
        }
    }

    internal static class Drift
    {
        // ================================================================
        // Drift -- run vs baseline
        // ================================================================
        internal static readonly string[] GameKeys = new string[] { "versionNum", "buildGuid", "assemblyCSharp", "exe", "unityPlayer", "managed", "dataListing" };

        /// <summary>
        /// Order matters: the package and plugin passes fill afterUpdate before the config pass
        /// reads it. Package labels are keyed by package name and plugin labels by plugin folder,
        /// while config files look up their owner's folder, so a package label applies only when
        /// the package name equals that folder, ignoring case.
        /// </summary>
        internal static DriftReport Compare(Manifest baseline, Manifest now, Rules rules)
        {
            DriftReport res = new DriftReport { BaselineTime = baseline.H("createdUtc"), BaselineProfile = baseline.H("profile") };

            // --- game ---
            // Skipped when the baseline holds no value or either side is still pending.
            foreach (string k in GameKeys)
            {
                string a = baseline.G(k), b = now.G(k);
                // A difference is listed only when the baseline has a value and neither side is
                // pending; a current empty value against a filled baseline is still listed, e.g.
                // "exe: abc -> ".
                if (a != b && a != "" && a != "pending" && b != "pending")
                    res.GameChanges.Add(k + ": " + a + " -> " + b);
            }
            {
                string bi = baseline.G("steamBuildId"), bn = now.G("steamBuildId");
                // Reported as an info note rather than a game change, and only when both build ids
                // are known.
                if (bi != "" && bn != "" && bi != bn) res.InfoNotes.Add("Steam's install has updated (build " + bi + " -> " + bn + ").");
            }

            // --- mods ---
            // folder -> "after X old -> new" for every update
            Dictionary<string, string> afterUpdate = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Both sides are read from the same source; the yml listing is used only when both
            // manifests carry it.
            string src = (baseline.HasModsYml && now.HasModsYml) ? "yml" : "manifest";
            // Case-insensitive by name; when several records share a name, the first one stands
            // for it.
            Dictionary<string, PackageRec> bp = baseline.PackagesFrom(src).GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            Dictionary<string, PackageRec> np = now.PackagesFrom(src).GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (string name in bp.Keys.Union(np.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                PackageRec oldP, newP; bp.TryGetValue(name, out oldP); np.TryGetValue(name, out newP);
                // The display name comes from the baseline record when present and falls back to
                // the key name; it is used only in the "after" label, with underscores shown as
                // spaces.
                string disp = (oldP ?? newP).Display; if (string.IsNullOrEmpty(disp)) disp = name;
                // Checks run in order: added, removed, version, enabled state. A package that
                // changed version and enabled state together is reported only as UPDATED.
                if (oldP == null) res.ModChanges.Add("ADDED " + name + " " + newP.Version);
                else if (newP == null) res.ModChanges.Add("REMOVED " + name + " " + oldP.Version);
                else if (oldP.Version != newP.Version)
                {
                    string after = "after " + disp.Replace('_', ' ') + " " + oldP.Version + " -> " + newP.Version;
                    res.ModChanges.Add("UPDATED " + name + " " + oldP.Version + " -> " + newP.Version);
                    afterUpdate[name] = after;
                }
                else if (oldP.Enabled != newP.Enabled)
                    res.ModChanges.Add((newP.Enabled ? "ENABLED " : "DISABLED ") + name);
            }
            // plugin DLLs
            Dictionary<string, PluginRec> bm = baseline.Plugins.GroupBy(p => p.Guid, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            Dictionary<string, PluginRec> nm = now.Plugins.GroupBy(p => p.Guid, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (string guid in bm.Keys.Union(nm.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                PluginRec oldP, newP; bm.TryGetValue(guid, out oldP); nm.TryGetValue(guid, out newP);
                if (oldP == null) res.ModChanges.Add("PLUGIN ADDED " + newP.Name + " (" + guid + ") " + newP.Version);
                else if (newP == null) res.ModChanges.Add("PLUGIN GONE " + oldP.Name + " (" + guid + ") " + oldP.Version + " (removed or failed to load)");
                else
                {
                    // Plugins that PluginFolder cannot place in a folder are keyed by their guid
                    // instead.
                    string pf = Manifest.PluginFolder(newP.Path) ?? guid;
                    if (oldP.Version != newP.Version)
                    {
                        // When the folder already has a label, from a package of the same name or
                        // from an earlier plugin in that folder, this plugin's update line is
                        // skipped along with the label. Example: package Foo 1.0 -> 1.1 with its
                        // DLL in folder Foo also 1.0 -> 1.1 yields one UPDATED line.
                        if (!afterUpdate.ContainsKey(pf))
                        {
                            res.ModChanges.Add("PLUGIN UPDATED " + newP.Name + " (" + guid + ") " + oldP.Version + " -> " + newP.Version);
                            afterUpdate[pf] = "after " + newP.Name + " " + oldP.Version + " -> " + newP.Version;
                        }
                    }
                    else if (oldP.Hash != newP.Hash && oldP.Hash != Hashing.Pending && newP.Hash != Hashing.Pending && oldP.Hash != "" && newP.Hash != "")
                        res.ModChanges.Add("PLUGIN REBUILT " + newP.Name + " (" + guid + ") " + newP.Version + ": same version, different DLL (" + Util.Short(oldP.Hash) + " -> " + Util.Short(newP.Hash) + ")");
                }
            }

            // --- config files ---
            SortedSet<string> allPaths = new SortedSet<string>(baseline.Details.Keys.Concat(now.Details.Keys), StringComparer.OrdinalIgnoreCase);
            // The union of both sides' config paths, de-duplicated and ordered case-insensitively,
            // so each path is visited once.
            foreach (string path in allPaths)
            {
                Level fLevel = rules.FileLevel(path);
                if (fLevel == Level.Ignored) continue;   // the user's rule, not an outcome: not counted, not listed
                CfgFile oldF; baseline.Details.TryGetValue(path, out oldF);
                CfgFile newF; now.Details.TryGetValue(path, out newF);

                // The owner is looked up in the current manifest's plugins, using the baseline
                // file's data when the file is gone; the name is stored even for files that end up
                // with no items.
                PluginRec owner = FindOwner(path, newF ?? oldF, now);
                res.FileOwners[path] = owner != null ? owner.Name : null;
                string grp = "";
                if (owner != null)
                {
                    string pf = Manifest.PluginFolder(owner.Path) ?? owner.Guid;
                    string after;
                    if (afterUpdate.TryGetValue(pf, out after)) grp = after;
                }
                // File-level Info holds only for files that are not host-synced; a host-synced
                // Info file, or any other level, is treated as Mismatch here. CompareFile gets the
                // raw rule level and reapplies this through DriftLevel.
                Level fileLevel = (fLevel == Level.Info && !rules.IsHostSyncedFile(path)) ? Level.Info : Level.Mismatch;

                // -- the file itself appeared / vanished --
                if (oldF == null)
                {
                    res.Items.Add(new DriftItem { Flag = "NEW FILE", Prio = 6, File = path, Group = grp, Level = fileLevel, Note = newF.KeyCount + " keys" });
                    continue;
                }
                if (newF == null) { res.Items.Add(new DriftItem { Flag = "REMOVED FILE", Prio = 7, File = path, Group = grp, Level = fileLevel }); continue; }
                // Same hash and kind means no key-level work at all for this file.
                if (oldF.Hash == newF.Hash && oldF.Kind == newF.Kind) continue;
                // If either side is raw, one CHANGED item replaces all key math, even when only
                // the kind changed.
                if (oldF.Kind == "raw" || newF.Kind == "raw")
                {
                    // a non-config file (json, txt): a content difference isn't meaningful as key math
                    res.Items.Add(new DriftItem { Flag = "CHANGED", Prio = 5, File = path, Group = grp, Level = fileLevel, Note = "file content (not a BepInEx config)" });
                    continue;
                }

                CompareFile(res, path, oldF, newF, rules, grp, fLevel);
            }
            return res;
        }

        /// <summary>Key-level comparison of one config file, with renames, resets and the regeneration signature.</summary>
        private static void CompareFile(DriftReport r, string path, CfgFile oldF, CfgFile newF, Rules rules, string grp, Level fileLevel)
        {
            // Entries are looked up by id; with duplicate ids, ById keeps the first one.
            Dictionary<string, CfgEntry> newById = ById(newF);
            Dictionary<string, CfgEntry> oldById = ById(oldF);
            List<CfgEntry> removedActive = new List<CfgEntry>(), addedActive = new List<CfgEntry>();
            // customised counts baseline keys that were active, had a default, were off it and
            // count as Mismatch; resets counts how many of those are now flagged as reset. Only
            // these two feed the regeneration test.
            int customised = 0, resets = 0;
            List<DriftItem> diffs = new List<DriftItem>();

            foreach (CfgEntry o in oldF.Entries)
            {
                // A key ignore-listed on either side is skipped entirely, including as a removal.
                if (rules.IsIgnoredKey(path, o)) continue;

                CfgEntry nw; newById.TryGetValue(o.Id, out nw);
                if (nw != null && rules.IsIgnoredKey(path, nw)) continue;   // ignore-listed COMPLETELY
                Level lvl = DriftLevel(rules, path, o.Section, o.Key, fileLevel);
                bool wasCustom = !o.Orphan && o.HasDefault && !o.IsDefault;
                // Counted before checking whether the key still exists, so a customised key that
                // vanished raises customised but can never raise resets.
                if (wasCustom && lvl == Level.Mismatch) customised++;

                // A key that is missing, or newly orphaned, becomes a removal candidate only if it
                // was active; a key that was already orphaned and then disappeared is dropped
                // silently.
                if (nw == null || (nw.Orphan && !o.Orphan)) { if (!o.Orphan) removedActive.Add(o); continue; }
                if (CfgParser.SameValue(o, nw)) continue;

                string def = nw.Default ?? o.Default ?? "";
                bool nowDef = nw.HasDefault && nw.IsDefault;
                // ownsDef is true when the baseline was already at default or equals the new
                // default, so a value merely matching a moved default is not called a reset.
                // Example: baseline 10 (not default), now 5, new default 5 gives LIKELY RESET.
                bool ownsDef = o.IsDefault || (nw.HasDefault && CfgParser.SameValue(nw.Type ?? o.Type, o.Value, nw.Default));
                DriftItem item = new DriftItem { File = path, Section = o.Section, Key = o.Key, Baseline = o.Value, Now = nw.Value, Default = def, Group = grp, Level = lvl };
                if (nowDef && !ownsDef)
                {
                    // a value now at its default where the baseline held a non-default value
                    item.Flag = "LIKELY RESET"; item.Prio = 0;
                    // Only Mismatch keys that were customised feed the regeneration tally, even
                    // though every qualifying item gets the flag.
                    if (lvl == Level.Mismatch && wasCustom) resets++;
                }
                else { item.Flag = "CHANGED"; item.Prio = 3; }
                // Both defaults must exist; compared with the new entry's type, so a pure
                // formatting difference is not noted.
                if (o.HasDefault && nw.HasDefault && !CfgParser.SameValue(nw.Type, o.Default, nw.Default))
                    item.Note = "default changed " + o.Default + " -> " + nw.Default;
                diffs.Add(item);
            }

            // New active keys that are not ignored and were either absent or orphaned in the
            // baseline.
            foreach (CfgEntry n in newF.Entries)
                if (!n.Orphan && !rules.IsIgnoredKey(path, n)) { CfgEntry ex; if (!oldById.TryGetValue(n.Id, out ex) || ex.Orphan) addedActive.Add(n); }

            // renames: a key gone from the active ones and left orphaned, paired with a
            // new key in the same section that sits at its default.
            HashSet<CfgEntry> pairedRenameNew = new HashSet<CfgEntry>();
            // Pairing is tried only when the old key is still present as an orphan. The first
            // unpaired added key in the same section (ignoring case) that sits at its default is
            // taken, greedily in removal order, and each new key is used once. Example: [General]
            // Speed=7 orphaned plus new MoveSpeed at default gives "Speed -> MoveSpeed?".
            foreach (CfgEntry o in removedActive)
            {
                CfgEntry ox; newById.TryGetValue(o.Id, out ox);
                bool wasOrph = ox != null && ox.Orphan;
                CfgEntry rename = null;
                if (wasOrph)
                    foreach (CfgEntry a in addedActive)
                        if (!pairedRenameNew.Contains(a) && string.Equals(a.Section, o.Section, StringComparison.OrdinalIgnoreCase) && a.IsDefault)
                        { rename = a; break; }
                // Level follows the old key's name, for renames too.
                Level lvl = DriftLevel(rules, path, o.Section, o.Key, fileLevel);
                if (rename != null)
                {
                    pairedRenameNew.Add(rename);
                    diffs.Add(new DriftItem { Flag = "POSSIBLY RENAMED", Prio = 2, File = path, Section = o.Section, Key = o.Key + " -> " + rename.Key + "?", Baseline = o.Value, Now = rename.Value, Default = rename.Default ?? "", Group = grp, Level = lvl, Note = "old value " + o.Value + ", new value = default " + rename.Default });
                }
                else
                    diffs.Add(new DriftItem { Flag = "REMOVED KEY", Prio = 5, File = path, Section = o.Section, Key = o.Key, Baseline = o.Value, Now = wasOrph ? ox.Value : "(gone)", Default = o.Default ?? "", Group = grp, Level = lvl, Note = wasOrph ? "now orphaned: the mod no longer uses it" : "" });
            }
            // Added keys already consumed as rename targets are not listed again.
            foreach (CfgEntry n in addedActive)
                if (!pairedRenameNew.Contains(n))
                    diffs.Add(new DriftItem { Flag = "NEW KEY", Prio = 4, File = path, Section = n.Section, Key = n.Key, Baseline = "(none)", Now = n.Value, Default = n.Default ?? "", Group = grp, Level = DriftLevel(rules, path, n.Section, n.Key, fileLevel) });

            // --- the file looks like it was seeded out of defaults this run ---
            // at least 2 customised settings, and at least half of them back at default
            if (customised >= 2 && resets * 2 >= customised)
                r.Items.Add(new DriftItem { Flag = "FILE REGENERATED", Prio = 1, File = path, Group = grp, Note = resets + " of " + customised + " changed settings back at default" });

            r.Items.AddRange(diffs);
        }

        /// <summary>
        /// Which plugin accounts for this config file.
        /// Matching is the file's owner guid first, then the owner name, the file stem, the folder and the
        /// part of the stem before its first dot, each against a plugin's guid or its squashed name.
        /// A 3-character floor keeps a very short name from matching.
        /// </summary>
        internal static PluginRec FindOwner(string path, CfgFile f, Manifest m)
        {
            // An explicit owner guid on the file wins over all name matching.
            if (f != null && !string.IsNullOrEmpty(f.OwnerGuid))
                foreach (PluginRec r in m.Plugins)
                    if (string.Equals(r.Guid, f.OwnerGuid, StringComparison.OrdinalIgnoreCase)) return r;

            int slash = path.LastIndexOf('/');
            // folder is the first path segment, not the immediate parent. Example:
            // "MyMod/sub/com.x.y.cfg" gives folder "MyMod", stem "com.x.y", firstPart "com".
            string folder = slash > 0 ? path.Substring(0, path.IndexOf('/')) : null;
            string file = slash >= 0 ? path.Substring(slash + 1) : path;
            int dot = file.LastIndexOf('.');
            string stem = dot > 0 ? file.Substring(0, dot) : file;
            int fs = stem.IndexOf('.');
            string firstPart = fs > 0 ? stem.Substring(0, fs) : stem;

            // most specific first
            List<string> candidates = new List<string>();
            if (f != null && !string.IsNullOrEmpty(f.OwnerName)) candidates.Add(f.OwnerName);
            candidates.Add(stem);
            if (folder != null) candidates.Add(folder);
            candidates.Add(firstPart);

            // For each candidate in order, the first plugin in m.Plugins that matches wins. Guids
            // are compared with the raw candidate and names in squashed form; the length floor
            // applies before either check, so "com" (3 characters) still goes through.
            foreach (string c in candidates)
            {
                string cs = Squash(c);
                if (cs.Length < 3) continue;                   // too short to mean anything
                foreach (PluginRec r in m.Plugins)
                {
                    if (string.Equals(r.Guid, c, StringComparison.OrdinalIgnoreCase) || Squash(r.Name) == cs) return r;
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps only letters and digits, lower-cased. Example: "My_Mod-2" gives "mymod2".
        /// </summary>
        private static string Squash(string s) { StringBuilder b = new StringBuilder(); foreach (char ch in s ?? "") if (char.IsLetterOrDigit(ch)) b.Append(char.ToLowerInvariant(ch)); return b.ToString(); }

        /// <summary>
        /// Info when the file is info-level and not host-synced, or when the key matches an info pattern;
        /// otherwise the key counts as drift.
        /// </summary>
        internal static Level DriftLevel(Rules rules, string path, string section, string key, Level fileLevel)
        {
            // The file-level Info decision wins unless the file is host-synced; otherwise the
            // patterns are matched against the key name only, never the section.
            if (fileLevel == Level.Info && !rules.IsHostSyncedFile(path)) return Level.Info;
            foreach (string p in rules.InfoKeyPatterns) if (Util.Wild(p, key)) return Level.Info;
            return Level.Mismatch;
        }

        private static Dictionary<string, CfgEntry> ById(CfgFile f)
        {
            Dictionary<string, CfgEntry> d = new Dictionary<string, CfgEntry>(StringComparer.OrdinalIgnoreCase);
            // Case-insensitive by id; the first entry with a given id is kept.
            foreach (CfgEntry e in f.Entries) if (!d.ContainsKey(e.Id)) d[e.Id] = e;
            return d;
        }
    }

    internal static class GameCheck
    {
        // ================================================================
        // Game-files-match check
        // ================================================================
        internal static string Text(string guid, string acs)
        {
            // The Assembly-CSharp part appears only when a hash is passed in, shortened with
            // Util.Short.
            return "PackCheck: game files don't match the expected build (build " + guid + (acs != null ? ", Assembly-CSharp " + Util.Short(acs) : "") + "). Steam may have updated the game.";
        }

        /// <summary>Description of the mismatch, or null when the build's files are as expected.</summary>
        internal static string Mismatch(Manifest m, string expGuid, string expAcs)
        {
            string guid = m.G("buildGuid"), acs = m.G("assemblyCSharp");
            // Each check applies only when both the expectation and the actual value are
            // non-empty, and the assembly check also skips Pending; comparisons ignore case. The
            // text names the assembly hash only when that hash itself mismatched.
            bool bad1 = expGuid.Length > 0 && guid != "" && !string.Equals(guid, expGuid, StringComparison.OrdinalIgnoreCase);
            bool bad2 = expAcs.Length > 0 && acs != "" && acs != Hashing.Pending && !string.Equals(acs, expAcs, StringComparison.OrdinalIgnoreCase);
            if (!bad1 && !bad2) return null;
            return Text(guid, bad2 ? acs : null);
        }
    }

    /// <summary>The content hashes baked into a manifest and the profile fingerprint.</summary>
    internal static class Hashing
    {
        // ================================================================
        // Hashing
        // ================================================================
        /// <summary>A real computation that could not run - the value is a placeholder, never a fingerprint.</summary>
        internal const string Pending = "pending";
        /// <summary>A deliberate choice not to hash a file too large to read safely.</summary>
        internal const string SizeOnly = "-";

        /// <summary>SHA-256 of a byte array as lower-case hex.</summary>
        internal static string Sha256Hex(byte[] data) { using (SHA256 sha = SHA256.Create()) { return Util.Hex(sha.ComputeHash(data)); } }
        /// <summary>SHA-256 of UTF-8 text as lower-case hex.</summary>
        internal static string Sha256Hex(string text) { return Sha256Hex(Encoding.UTF8.GetBytes(text ?? "")); }
        /// <summary>SHA-256 of a whole file, read with delete/read/write sharing.</summary>
        internal static string Sha256File(string path)
        {
            // retry on a transient lock
            int attempt = 0;
            // An IOException is retried after 200 ms while attempt < 3 and the file still exists,
            // giving four tries at most; any other failure, or the last one, propagates. Write and
            // Delete sharing lets another process keep writing, so the hash reflects whatever
            // content is there at read time.
            while (true)
            {
                try
                {
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write, 65536))
                    using (SHA256 sha = SHA256.Create()) return Util.Hex(sha.ComputeHash(fs));
                }
                catch (IOException) when (attempt < 3 && File.Exists(path)) { System.Threading.Thread.Sleep(200); }
                attempt++;
            }
        }

        /// <summary>Whole-file read with delete/read/write sharing, for picking up a config changed under us.</summary>
        internal static byte[] ReadAllShared(string path)
        {
            int attempt = 0;
            while (true)
            {
                try
                {
                    // Capacity is preset to the file length, clamped to the int range, before
                    // copying.
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
                    using (MemoryStream ms = new MemoryStream((int)Math.Max(0, Math.Min(fs.Length, int.MaxValue))))
                    { fs.CopyTo(ms); return ms.ToArray(); }
                }
                catch (IOException) when (attempt < 3 && File.Exists(path)) { System.Threading.Thread.Sleep(200); }
                attempt++;
            }
        }

        // Hash of the lines sorted case-insensitively, one per line.
        internal static string Combine(IEnumerable<string> lines)
        {
            // Sorting a copy leaves the caller's sequence alone; every line is newline-terminated,
            // so the result does not depend on input order except among lines that differ only in
            // case.
            List<string> l = new List<string>(lines);
            l.Sort(StringComparer.OrdinalIgnoreCase);
            StringBuilder sb = new StringBuilder();
            foreach (string x in l) sb.Append(x).Append('\n');
            return Sha256Hex(sb.ToString());
        }

        // The fingerprint is Pending if the Assembly-CSharp hash or any counted DLL
        // hash is; plugins in allowedExtra are skipped.
        internal struct PluginKey { public string Guid; public string Version; public string Hash; }

        /// <summary>
        /// Allowed extras are skipped before the pending check, so a pending hash there does not
        /// make the result Pending. Rows are sorted ordinally so plugin order does not matter; guid
        /// and build are lower-cased, the assembly hash is not, and the result is the first 16 hex
        /// characters of the SHA-256.
        /// </summary>
        internal static string Fingerprint(string buildGuid, string acsHash, IEnumerable<PluginKey> plugins, ICollection<string> allowedExtra)
        {
            if (acsHash == Pending) return Pending;
            List<string> rows = new List<string>();
            foreach (PluginKey p in plugins)
            {
                if (allowedExtra != null && Contains(allowedExtra, p.Guid)) continue;   // a mod we manage: not drift
                if (p.Hash == Pending) return Pending;
                rows.Add((p.Guid ?? "").ToLowerInvariant() + "|" + p.Version + "|" + p.Hash);
            }
            rows.Sort(StringComparer.Ordinal);
            StringBuilder sb = new StringBuilder();
            sb.Append((buildGuid ?? "").ToLowerInvariant()).Append('\n').Append(acsHash ?? "").Append('\n');
            foreach (string r in rows) sb.Append(r).Append('\n');
            return Sha256Hex(sb.ToString()).Substring(0, 16);
        }

        internal static bool Contains(ICollection<string> list, string s)
        {
            // Linear, case-insensitive scan of the collection.
            foreach (string x in list) if (string.Equals(x, s, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
