/*
 * Compares two installation manifests, "you" (Host) and "them" (Client), and collects every
 * difference as a DiffItem in a JoinReport. Compare runs four passes in a fixed order: game files,
 * plugins and other plugin-folder files, packages, then configs. It tallies the report's counters
 * from the finished item list afterwards. Each item carries a Level, a category (0 game, 1 mod, 2
 * own mod, 3 config), a case-insensitive group key used for counting, a priority, and a short chat
 * line plus a full line. ConfigsToRequest is separate: it picks the config paths whose per-key
 * detail CompareConfigs needs.
 */
using System.Collections.Generic;
using System.Linq;

namespace PackCheck
{
    internal static class JoinDiff
    {
        /// <summary>
        /// Mismatch keys in priority order. CompareGame numbers them 1 to 9 by their place in this
        /// array, so reordering them changes each item's Prio.
        /// </summary>
        internal static readonly string[] GameKeysMismatch = { "versionNum", "buildGuid", "assemblyCSharp", "exe", "unityPlayer", "managed", "dataListing", "unityVersion", "bepinexVersion" };
        /// <summary>
        /// Game keys whose differences are only reported as Info at priority 50, with no "pending"
        /// filter.
        /// </summary>
        internal static readonly string[] GameKeysInfo = { "steamBuildId", "steamBeta", "copy" };

        /// <summary>
        /// Builds the whole report. The summary counts are read from r.Items only after all four
        /// passes have run, so new passes must be called before them.
        /// </summary>
        internal static JoinReport Compare(JoinInput inp)
        {
            JoinReport r = new JoinReport();
            r.Input = inp;
            Manifest h = inp.Host;
            Manifest c = inp.Client;
            Rules rules = inp.Rules;

            r.HostPending = h.AnyPending;
            r.ClientPending = c.AnyPending;
            r.Version = h.G("versionNum");
            // A build counts as the same only when the host has a non-empty buildGuid that equals
            // the client's; two empty values give false.
            r.SameBuild = h.G("buildGuid") != "" && h.G("buildGuid") == c.G("buildGuid");
            // The note is skipped when the client reports no protocol at all, so only a real
            // disagreement between two known protocols is mentioned.
            if (h.H("protocol") != c.H("protocol") && c.H("protocol") != "")
                r.Notes.Add("PackCheck versions differ (you " + h.H("version") + ", them " + c.H("version") + "); compared whatever parsed.");

            CompareGame(r, h, c);
            ComparePlugins(r, h, c, rules);
            ComparePackages(r, h, c);
            CompareConfigs(r, inp);

            // Game mismatches are counted per item, while mod and config mismatches below are
            // counted per distinct group.
            r.GameMismatches = r.Items.Count(x => x.Level == Level.Mismatch && x.Cat == 0);
            // Categories 1 and 2 (other and own mods) share one tally. Groups "mod:Foo" and
            // "mod:foo" count once because of the case-insensitive distinct.
            r.ModGroups = r.Items.Where(x => x.Level == Level.Mismatch && (x.Cat == 1 || x.Cat == 2)).Select(x => x.Group).Distinct(System.StringComparer.OrdinalIgnoreCase).Count();
            r.ConfigGroups = r.Items.Where(x => x.Level == Level.Mismatch && x.Cat == 3).Select(x => x.Group).Distinct(System.StringComparer.OrdinalIgnoreCase).Count();
            r.InfoCount = r.Items.Count(x => x.Level == Level.Info);
            r.PluginCount = h.Plugins.Count;
            // Chooses the package source from the host alone. ComparePackages falls back to
            // manifest mode whenever either side lacks mods.yml.
            r.PackageCount = h.HasModsYml ? h.PackagesFrom("yml").Count : h.PackagesFrom("manifest").Count;
            return r;
        }

        /// <summary>
        /// Appends one finished item to the report. Every pass goes through here, so each item gets
        /// all seven fields set.
        /// </summary>
        private static void Add(JoinReport r, Level lvl, int cat, string group, string groupName, int prio, string chat, string full)
        {
            DiffItem i = new DiffItem();
            i.Level = lvl; i.Cat = cat; i.Group = group; i.GroupName = groupName; i.Prio = prio; i.Chat = chat; i.Full = full;
            r.Items.Add(i);
        }

        // ------------------------------------------------------------------ game
        private static void CompareGame(JoinReport r, Manifest H, Manifest C)
        {
            // prio is bumped before any skip, so a key keeps its fixed number even when earlier
            // keys matched. For example, "exe" is always 4.
            int prio = 0;
            foreach (string k in GameKeysMismatch)
            {
                prio++;
                string a = H.G(k);
                string b = C.G(k);
                // Equal values, empty values on both sides, or a value still marked "pending" on
                // either side produce no item.
                if (a == b) continue;
                if (a == "" && b == "") continue;
                if (a == "pending" || b == "pending") continue;
                string chat;
                // Only the chat wording depends on the key; the full line always has the same
                // "[game] key | you | them" form.
                if (k == "buildGuid")
                    chat = "Game build differs (you " + Util.Short(a) + ", them " + Util.Short(b) + ")";
                else if (k == "versionNum")
                    chat = "Game version differs (you v" + a + ", them v" + b + ")";
                else if (k == "unityVersion" || k == "bepinexVersion")
                    chat = (k == "unityVersion" ? "Unity" : "BepInEx") + " version differs (you " + a + ", them " + b + ")";
                else
                    chat = "Game files differ: " + k + " (you " + Util.Short(a) + ", them " + Util.Short(b) + ")";
                Add(r, Level.Mismatch, 0, "game", "Game", prio, chat, "[game] " + k + " | you: " + a + " | them: " + b);
            }
            foreach (string k in GameKeysInfo)
            {
                string a = H.G(k);
                string b = C.G(k);
                if (a == b) continue;
                Add(r, Level.Info, 0, "game", "Game", 50, "Game " + k + " differs", "[game] " + k + " | you: " + a + " | them: " + b + " (info only)");
            }
        }

        /// <summary>
        /// Group key for a mod path: "mod:" plus its plugin folder, or the fallback when
        /// PluginFolder gives null. For example, a plugin with no folder is grouped by its GUID.
        /// </summary>
        private static string ModGroup(string path, string fallback)
        {
            string folder = Manifest.PluginFolder(path);
            return "mod:" + (folder != null ? folder : fallback);
        }

        // ------------------------------------------------------------------ plugins
        private static void ComparePlugins(JoinReport r, Manifest H, Manifest C, Rules rules)
        {
            // Plugins are keyed by GUID ignoring case; see ToDict for duplicates.
            Dictionary<string, PluginRec> ph = ToDict(H.Plugins);
            Dictionary<string, PluginRec> pc = ToDict(C.Plugins);
            // Sets of DLL paths present on each side. They let a missing plugin be told apart as
            // "DLL there but not loaded" versus "not installed".
            HashSet<string> dllh = new HashSet<string>(H.Dlls.Select(d => d.Path), System.StringComparer.OrdinalIgnoreCase);
            HashSet<string> dllc = new HashSet<string>(C.Dlls.Select(d => d.Path), System.StringComparer.OrdinalIgnoreCase);

            // Folders holding a plugin whose GUID the rules allow as an extra, from either side.
            // Missing DLLs and own folders inside them are downgraded to Info.
            HashSet<string> allowedFolders = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (PluginRec p in H.Plugins.Concat(C.Plugins))
                if (rules.IsAllowedExtra(p.Guid))
                {
                    string f = Manifest.PluginFolder(p.Path);
                    if (f != null) allowedFolders.Add(f);
                }

            // Folders holding own files on either side. The DLL pass skips these because the
            // own-files pass reports them.
            HashSet<string> ownFolders = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (FileRec f in H.OwnFiles.Concat(C.OwnFiles))
            {
                string folder = Manifest.PluginFolder(f.Path);
                if (folder != null) ownFolders.Add(folder);
            }

            // DLLs that already appear as loaded plugins. The DLL pass skips them so one file is
            // not reported twice.
            HashSet<string> pluginDllPaths = new HashSet<string>(H.Plugins.Concat(C.Plugins).Select(p => p.Path), System.StringComparer.OrdinalIgnoreCase);

            // loaded plugins
            foreach (string guid in ph.Keys.Union(pc.Keys, System.StringComparer.OrdinalIgnoreCase).OrderBy(g => g, System.StringComparer.OrdinalIgnoreCase))
            {
                PluginRec a, b;
                ph.TryGetValue(guid, out a);
                pc.TryGetValue(guid, out b);
                // p is whichever side has the plugin. The host record wins when both exist, so
                // path and name come from the host.
                PluginRec p = a ?? b;
                string folder = Manifest.PluginFolder(p.Path);
                // A plugin counts as own (category 2) by its fixed GUID prefix or by the rules
                // listing its folder as own.
                bool own = guid.StartsWith("talvotor.", System.StringComparison.OrdinalIgnoreCase) || (folder != null && rules.IsOwnFolder(folder));
                int cat = own ? 2 : 1;
                string group = ModGroup(p.Path, guid);
                string display = string.IsNullOrEmpty(p.Name) ? guid : p.Name;

                // One-sided plugin, checked in this order: an allowed extra is Info at prio 5, a
                // DLL present but not loaded is Mismatch at prio 1, and anything else is Mismatch
                // at prio 0.
                if (a == null || b == null)
                {
                    string whoMissing = (a == null) ? "your" : "their";
                    string whoHas = (a == null) ? "them" : "you";
                    // Looks on the side that lacks the plugin for the DLL path the other side
                    // loaded it from.
                    bool dllOnMissingSide = a == null ? dllh.Contains(b.Path) : dllc.Contains(a.Path);
                    if (rules.IsAllowedExtra(guid))
                        Add(r, Level.Info, cat, group, display, 5, display + ": only on " + (a == null ? "their" : "your") + " side (allowed)", "[plugin] " + display + " (" + guid + ") " + p.Version + ": only on " + (a == null ? "their" : "your") + " side (AllowedExtraPlugins)");
                    else if (dllOnMissingSide)
                        Add(r, Level.Mismatch, cat, group, display, 1, display + " " + p.Version + ": not loaded on " + whoMissing + " side", "[plugin] " + display + " (" + guid + ") " + p.Version + ": loaded for " + whoHas + ", not loaded on " + whoMissing + " side although the DLL is there (" + p.Path + "); missing dependency or failed load, see that side's LogOutput.log");
                    else
                        Add(r, Level.Mismatch, cat, group, display, 0, display + " " + p.Version + ": missing on " + whoMissing + " side", "[plugin] " + display + " (" + guid + ") " + p.Version + ": missing on " + whoMissing + " side (" + p.Path + ")");
                    continue;
                }
                // A version difference outranks a hash difference, so a plugin yields at most one
                // of the two items.
                if (a.Version != b.Version)
                    Add(r, Level.Mismatch, cat, group, display, 1, display + ": you " + a.Version + ", them " + b.Version, "[plugin] " + display + " (" + guid + "): you " + a.Version + " (" + Util.Short(a.Hash) + "), them " + b.Version + " (" + Util.Short(b.Hash) + ")");
                else if (a.Hash != b.Hash && a.Hash != "pending" && b.Hash != "pending")
                {
                    // Only non-own plugins get the patched or corrupt hint on a same-version hash
                    // difference.
                    string note = own ? "" : "; patched or corrupt copy on one side";
                    Add(r, Level.Mismatch, cat, group, display, 2, display + " " + a.Version + ": same version, different build (you " + Util.Short(a.Hash) + ", them " + Util.Short(b.Hash) + ")", "[plugin] " + display + " (" + guid + ") " + a.Version + ": same version, different build (you " + a.Hash + ", them " + b.Hash + ")" + note);
                }
            }

            // plugin DLLs
            Dictionary<string, FileRec> dh = H.Dlls.ToDictionary(d => d.Path, System.StringComparer.OrdinalIgnoreCase);
            // ToDictionary throws on duplicate keys, so DLL paths must be unique per side ignoring
            // case. The same holds for assets, listings, own files and config paths below.
            Dictionary<string, FileRec> dc = C.Dlls.ToDictionary(d => d.Path, System.StringComparer.OrdinalIgnoreCase);
            foreach (string path in dh.Keys.Union(dc.Keys, System.StringComparer.OrdinalIgnoreCase).OrderBy(x => x, System.StringComparer.OrdinalIgnoreCase))
            {
                // Skips DLLs already judged as loaded plugins, and DLLs inside own folders.
                if (pluginDllPaths.Contains(path)) continue;
                string folder = Manifest.PluginFolder(path);
                if (folder != null && ownFolders.Contains(folder)) continue;
                FileRec a, b;
                dh.TryGetValue(path, out a);
                dc.TryGetValue(path, out b);
                string group = ModGroup(path, path);
                string groupName = folder != null ? folder : path;
                // A missing DLL is only Info when its folder belongs to an allowed extra plugin; a
                // DLL with no folder is never allowed.
                bool allowed = folder != null && allowedFolders.Contains(folder);
                // MMHOOK files are compared by size only, never by hash. Every one goes into the
                // single "mmhook" group at Info prio 50, and equal sizes on both sides produce
                // nothing.
                if (Scanner.IsMmhook(path))
                {
                    if (a != null && b != null && a.Size == b.Size) continue;
                    string why = a == null ? "missing on your side" : (b == null ? "missing on their side" : "size you " + a.Size + ", them " + b.Size);
                    Add(r, Level.Info, 1, "mmhook", "MMHOOK", 50, "MMHOOK differs", "[mmhook] " + path + ": " + why + " (regenerated per machine, info only)");
                    continue;
                }
                // A DLL on one side only is prio 3. A DLL on both sides with different,
                // non-pending hashes is a Mismatch at prio 4.
                if (a == null || b == null)
                {
                    string whoMissing = (a == null) ? "your" : "their";
                    Add(r, allowed ? Level.Info : Level.Mismatch, 1, group, groupName, 3, Short(path) + ": missing on " + whoMissing + " side", "[dll] " + path + ": missing on " + whoMissing + " side");
                }
                else if (a.Hash != b.Hash && a.Hash != "pending" && b.Hash != "pending")
                    Add(r, Level.Mismatch, 1, group, groupName, 4, Short(path) + ": different file (you " + Util.Short(a.Hash) + ", them " + Util.Short(b.Hash) + ")", "[dll] " + path + ": different file (you " + a.Hash + ", them " + b.Hash + "); patched or corrupt copy on one side");
            }

            // assets (size only)
            Dictionary<string, FileRec> ah = H.Assets.ToDictionary(d => d.Path, System.StringComparer.OrdinalIgnoreCase);
            // Assets are judged by byte size alone, and unlike DLLs they are never downgraded for
            // allowed folders.
            Dictionary<string, FileRec> ac = C.Assets.ToDictionary(d => d.Path, System.StringComparer.OrdinalIgnoreCase);
            foreach (string path in ah.Keys.Union(ac.Keys, System.StringComparer.OrdinalIgnoreCase).OrderBy(x => x, System.StringComparer.OrdinalIgnoreCase))
            {
                FileRec a, b;
                ah.TryGetValue(path, out a);
                ac.TryGetValue(path, out b);
                string folder = Manifest.PluginFolder(path);
                string groupName = folder != null ? folder : path;
                string group = "mod:" + groupName;
                if (a == null || b == null)
                {
                    string whoMissing = (a == null) ? "your" : "their";
                    Add(r, Level.Mismatch, 1, group, groupName, 3, Short(path) + ": missing on " + whoMissing + " side", "[asset] " + path + ": missing on " + whoMissing + " side");
                }
                else if (a.Size != b.Size)
                    Add(r, Level.Mismatch, 1, group, groupName, 4, Short(path) + ": size differs (you " + a.Size + ", them " + b.Size + " bytes)", "[asset] " + path + ": size differs (you " + a.Size + ", them " + b.Size + " bytes); different version, or a broken download on one side");
            }

            // folder listings
            Dictionary<string, FolderRec> fh = H.Listings.ToDictionary(d => d.Folder, System.StringComparer.OrdinalIgnoreCase);
            Dictionary<string, FolderRec> fc = C.Listings.ToDictionary(d => d.Folder, System.StringComparer.OrdinalIgnoreCase);
            // Only folders listed on both sides are compared, so a folder missing on one side
            // produces no listing item here.
            foreach (string folder in fh.Keys.Intersect(fc.Keys, System.StringComparer.OrdinalIgnoreCase).OrderBy(x => x, System.StringComparer.OrdinalIgnoreCase))
            {
                FolderRec a = fh[folder];
                FolderRec b = fc[folder];
                // A differing listing hash is Info at prio 60, reporting the file count and byte
                // total from each side.
                if (a.Hash == b.Hash) continue;
                Add(r, Level.Info, 1, "mod:" + folder, folder, 60, folder + ": other files differ", "[files] plugins/" + folder + "/: non-DLL files differ (you " + a.Count + " files, " + a.Bytes + " bytes; them " + b.Count + " files, " + b.Bytes + " bytes; sounds, json, docs...; info only)");
            }

            // own files
            Dictionary<string, FileRec> oh = H.OwnFiles.ToDictionary(d => d.Path, System.StringComparer.OrdinalIgnoreCase);
            Dictionary<string, FileRec> oc = C.OwnFiles.ToDictionary(d => d.Path, System.StringComparer.OrdinalIgnoreCase);
            // Folders holding own files on each side. Paths with no plugin folder map to "". This
            // decides whether a missing file means the whole folder is absent on that side.
            HashSet<string> inH = new HashSet<string>(H.OwnFiles.Select(e => Manifest.PluginFolder(e.Path) ?? ""), System.StringComparer.OrdinalIgnoreCase);
            HashSet<string> inC = new HashSet<string>(C.OwnFiles.Select(e => Manifest.PluginFolder(e.Path) ?? ""), System.StringComparer.OrdinalIgnoreCase);
            // Records folders already reported missing, so a folder of N files yields one item
            // rather than N.
            HashSet<string> folderNoted = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string path in oh.Keys.Union(oc.Keys, System.StringComparer.OrdinalIgnoreCase).OrderBy(x => x, System.StringComparer.OrdinalIgnoreCase))
            {
                FileRec a, b;
                oh.TryGetValue(path, out a);
                oc.TryGetValue(path, out b);
                string folder = Manifest.PluginFolder(path) ?? "";
                string group = "mod:" + folder;
                bool allowed = allowedFolders.Contains(folder);
                if (a == null || b == null)
                {
                    // The folder counts as missing on a side when that side has no own file in it
                    // at all.
                    bool whole = (a == null) ? !inH.Contains(folder) : !inC.Contains(folder);
                    string whoMissing = (a == null) ? "your" : "their";
                    if (whole)
                    {
                        // HashSet.Add returns false for a folder already noted, which suppresses
                        // repeats. Allowed folders are reported as Info.
                        if (folderNoted.Add(folder))
                            Add(r, allowed ? Level.Info : Level.Mismatch, 2, group, folder, 3, folder + ": folder missing on " + whoMissing + " side", "[own] plugins/" + folder + "/: folder missing on " + whoMissing + " side" + (allowed ? " (allowed extra plugin)" : ""));
                    }
                    else
                        Add(r, Level.Mismatch, 2, group, folder, 4, folder + ": " + FileIn(path) + " missing on " + whoMissing + " side", "[own] " + path + ": missing on " + whoMissing + " side");
                }
                else if (a.Hash != b.Hash && a.Hash != "pending" && b.Hash != "pending")
                    Add(r, Level.Mismatch, 2, group, folder, 5, folder + ": " + FileIn(path) + " differs (you " + Util.Short(a.Hash) + ", them " + Util.Short(b.Hash) + ")", "[own] " + path + ": differs (you " + a.Hash + ", " + a.Size + " bytes; them " + b.Hash + ", " + b.Size + " bytes)");
            }
        }

        /// <summary>
        /// File name after the last '/'. For example, "plugins/Foo/bar.dll" gives "bar.dll", and a
        /// path with no '/' is returned unchanged.
        /// </summary>
        private static string Short(string path)
        {
            int i = path.LastIndexOf('/');
            return i >= 0 ? path.Substring(i + 1) : path;
        }

        /// <summary>
        /// Path inside the plugin folder. For example, "plugins/Foo/sub/a.txt" loses "plugins/" (8
        /// characters) and then "Foo/", giving "sub/a.txt".
        /// </summary>
        private static string FileIn(string path)
        {
            string p = path;
            if (p.StartsWith("plugins/", System.StringComparison.OrdinalIgnoreCase)) p = p.Substring(8);
            int i = p.IndexOf('/');
            return i >= 0 ? p.Substring(i + 1) : p;
        }

        /// <summary>
        /// Keeps the first record for each GUID, ignoring case; later duplicates in the list are
        /// dropped instead of throwing.
        /// </summary>
        private static Dictionary<string, PluginRec> ToDict(List<PluginRec> list)
        {
            Dictionary<string, PluginRec> d = new Dictionary<string, PluginRec>(System.StringComparer.OrdinalIgnoreCase);
            foreach (PluginRec p in list)
                if (!d.ContainsKey(p.Guid)) d[p.Guid] = p;
            return d;
        }

        // ------------------------------------------------------------------ packages
        private static void ComparePackages(JoinReport r, Manifest H, Manifest C)
        {
            // mods.yml data is used only when both sides have it; otherwise both are read from
            // manifest.json files, so each side is read from the same source.
            string mode = "yml";
            if (!H.HasModsYml || !C.HasModsYml)
            {
                mode = "manifest";
                // The note is added only when exactly one side lacks mods.yml and names the side
                // that has none.
                if (H.HasModsYml != C.HasModsYml)
                    r.Notes.Add((H.HasModsYml ? "They have" : "You have") + " no mods.yml (installed from a zip or another manager?): packages compared from manifest.json files.");
            }
            Dictionary<string, PackageRec> ph = PkgDict(H.PackagesFrom(mode));
            Dictionary<string, PackageRec> pc = PkgDict(C.PackagesFrom(mode));
            foreach (string name in ph.Keys.Union(pc.Keys, System.StringComparer.OrdinalIgnoreCase).OrderBy(x => x, System.StringComparer.OrdinalIgnoreCase))
            {
                PackageRec a, b;
                ph.TryGetValue(name, out a);
                pc.TryGetValue(name, out b);
                PackageRec p = a ?? b;
                // Underscores in the display name become spaces; an empty display falls back to
                // the package name.
                string display = string.IsNullOrEmpty(p.Display) ? name : p.Display.Replace('_', ' ');
                string group = "mod:" + name;
                if (a == null || b == null)
                {
                    // A package present on one side but disabled there is not reported.
                    PackageRec any = a ?? b;
                    if (!any.Enabled) continue;
                    string whoMissing = (a == null) ? "your" : "their";
                    Add(r, Level.Mismatch, 1, group, display, 0, display + " " + p.Version + ": missing on " + whoMissing + " side", "[package] " + name + " " + p.Version + ": missing on " + whoMissing + " side");
                    continue;
                }
                // Packages disabled on both sides are skipped. A disabled/enabled split is
                // reported instead of any version difference.
                if (!a.Enabled && !b.Enabled) continue;
                if (a.Enabled != b.Enabled)
                {
                    string offSide = a.Enabled ? "their" : "your";
                    Add(r, Level.Mismatch, 1, group, display, 0, display + ": disabled on " + offSide + " side", "[package] " + name + ": disabled on " + offSide + " side (r2modman)");
                }
                else if (a.Version != b.Version)
                    Add(r, Level.Mismatch, 1, group, display, 1, display + ": you " + a.Version + ", them " + b.Version, "[package] " + name + ": you " + a.Version + ", them " + b.Version);
            }
        }

        /// <summary>
        /// Unlike ToDict, a later package with the same name, ignoring case, overwrites the earlier
        /// one.
        /// </summary>
        private static Dictionary<string, PackageRec> PkgDict(List<PackageRec> list)
        {
            Dictionary<string, PackageRec> d = new Dictionary<string, PackageRec>(System.StringComparer.OrdinalIgnoreCase);
            foreach (PackageRec p in list) d[p.Name] = p;
            return d;
        }

        // ------------------------------------------------------------------ configs
        internal static List<string> ConfigsToRequest(Manifest H, Manifest C, Rules rules)
        {
            // Returns client config paths, in client order, that the host also has with a
            // different hash and that the rules do not ignore. These are exactly the files
            // CompareConfigs would look up in the detail maps.
            Dictionary<string, CfgFileRec> hi = H.Configs.ToDictionary(c => c.Path, System.StringComparer.OrdinalIgnoreCase);
            List<string> list = new List<string>();
            foreach (CfgFileRec c in C.Configs)
            {
                CfgFileRec m;
                if (!hi.TryGetValue(c.Path, out m)) continue;
                if (m.Hash == c.Hash) continue;
                if (rules.FileLevel(c.Path) == Level.Ignored) continue;
                list.Add(c.Path);
            }
            return list;
        }

        private static void CompareConfigs(JoinReport r, JoinInput inp)
        {
            Manifest H = inp.Host, C = inp.Client;
            Rules rules = inp.Rules;
            Dictionary<string, CfgFileRec> hi = H.Configs.ToDictionary(c => c.Path, System.StringComparer.OrdinalIgnoreCase);
            Dictionary<string, CfgFileRec> ci = C.Configs.ToDictionary(c => c.Path, System.StringComparer.OrdinalIgnoreCase);

            // n counts every non-ignored config path, including identical ones, and ends up as
            // ConfigCount.
            int n = 0;
            foreach (string path in hi.Keys.Union(ci.Keys, System.StringComparer.OrdinalIgnoreCase).OrderBy(x => x, System.StringComparer.OrdinalIgnoreCase))
            {
                CfgFileRec a, b;
                hi.TryGetValue(path, out a);
                ci.TryGetValue(path, out b);
                Level fileLevel = rules.FileLevel(path);
                // Ignored files are only listed in IgnoredList and never produce an item or count.
                if (fileLevel == Level.Ignored)
                {
                    r.IgnoredList.Add("config " + path);
                    continue;
                }
                n++;
                string group = "cfg:" + path;
                // Missing and whole-file items take the file's own level from the rules, so they
                // may be Info rather than Mismatch.
                if (a == null || b == null)
                {
                    string whoMissing = (a == null) ? "your" : "their";
                    string hnote = rules.IsHostSyncedFile(path) ? " (host-synced: host's value applies)" : (fileLevel == Level.Info ? " (client-side setting)" : "");
                    Add(r, fileLevel, 3, group, path, 0, path + ": missing on " + whoMissing + " side", "[config] " + path + ": missing on " + whoMissing + " side (mod not loaded yet there, or not installed)" + hnote);
                    continue;
                }
                // Matching hashes mean identical files, so no key-level work is done.
                if (a.Hash == b.Hash) continue;

                CfgFile hf, cf;
                inp.HostDetail.TryGetValue(path, out hf);
                inp.ClientDetail.TryGetValue(path, out cf);
                string hostnote = rules.IsHostSyncedFile(path) ? " (host-synced: host's value applies)" : (fileLevel == Level.Info ? " (client-side setting)" : "");
                // Without parsed detail from both sides only a file-level item can be made. The
                // reason is the client's "omitted:" flag first, then whether detail arrived at
                // all.
                if (hf == null || cf == null)
                {
                    string why = (C.H("omitted:" + path) == "1") ? "details left out (over MaxDetailKB)" : (inp.DetailReceived ? "details missing" : "details not received");
                    Add(r, fileLevel, 3, group, path, 1, path + ": differs (" + why + ")", "[config] " + path + ": differs, " + why + hostnote);
                    continue;
                }
                // Raw files have no sections or keys, so they are reported as a whole.
                if (hf.Kind == "raw" || cf.Kind == "raw")
                {
                    Add(r, fileLevel, 3, group, path, 1, path + ": content differs", "[config] " + path + ": content differs (not a BepInEx config; compare by hand)" + hostnote);
                    continue;
                }
                CompareKeys(r, path, hf, cf, rules);
            }
            r.ConfigCount = n;
        }

        private static void CompareKeys(JoinReport r, string path, CfgFile hf, CfgFile cf, Rules rules)
        {
            string group = "cfg:" + path;
            // Key order is host entries first, then client-only entries, with each Id kept once
            // ignoring case.
            List<string> order = new List<string>();
            HashSet<string> seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (CfgEntry e in hf.Entries.Concat(cf.Entries))
                if (seen.Add(e.Id)) order.Add(e.Id);

            Dictionary<string, CfgEntry> hd = ById(hf);
            Dictionary<string, CfgEntry> cd = ById(cf);
            foreach (string id in order)
            {
                CfgEntry a, b;
                hd.TryGetValue(id, out a);
                cd.TryGetValue(id, out b);
                CfgEntry e = a ?? b;
                string why;
                // A key is treated as read-only when either side marks it so; the rules may also
                // return a reason through why.
                Level lvl = rules.KeyLevel(path, e.Section, e.Key, (a != null && a.ReadOnly) || (b != null && b.ReadOnly), out why);
                if (lvl == Level.Ignored)
                {
                    // Ignored keys are listed only when they are missing on a side or their values
                    // differ.
                    if (a == null || b == null || !CfgParser.SameValue(a, b))
                        r.IgnoredList.Add("key " + path + " [" + e.Section + "] " + e.Key + (why != null ? " (" + why + ")" : ""));
                    continue;
                }
                string label = ShortSection(e.Section) + "/" + e.Key;
                if (a == null || b == null)
                {
                    string whoMissing = (a == null) ? "your" : "their";
                    Add(r, lvl, 3, group, path, 20, label + " missing on " + whoMissing + " side", Util.PipedLine(path, "[" + e.Section + "] " + e.Key, (a == null) ? "(missing)" : a.Value, (b == null) ? "(missing)" : b.Value, e.Default ?? "", "key missing on " + whoMissing + " side" + (why != null ? "; " + why : "")));
                    continue;
                }
                // Values are compared with CfgParser.SameValue rather than by string, so keys it
                // treats as equal are skipped.
                if (CfgParser.SameValue(a, b)) continue;
                List<string> notes = new List<string>();
                bool theyDefault = b.IsDefault;
                bool youDefault = a.IsDefault;
                // Notes flag a side that holds the default value and any orphaned entry. The
                // default shown is the host's, then the client's, then "".
                if (theyDefault && !youDefault) notes.Add("friend's value is the default, possibly reset on their side");
                if (youDefault && !theyDefault) notes.Add("your value is the default");
                if (a.Orphan || b.Orphan) notes.Add("orphaned on " + ((a.Orphan && b.Orphan) ? "both sides" : (a.Orphan ? "your side" : "their side")));
                if (why != null) notes.Add(why);
                Add(r, lvl, 3, group, path, 10, label + " " + Util.Plain(a.Value, 20) + " vs " + Util.Plain(b.Value, 20), Util.PipedLine(path, "[" + a.Section + "] " + a.Key, a.Value, b.Value, a.Default ?? b.Default ?? "", string.Join("; ", notes.ToArray())));
            }
        }

        /// <summary>
        /// Indexes entries by Id, ignoring case; the first entry wins on duplicates.
        /// </summary>
        private static Dictionary<string, CfgEntry> ById(CfgFile f)
        {
            Dictionary<string, CfgEntry> d = new Dictionary<string, CfgEntry>(System.StringComparer.OrdinalIgnoreCase);
            foreach (CfgEntry e in f.Entries)
                if (!d.ContainsKey(e.Id)) d[e.Id] = e;
            return d;
        }

        private static string ShortSection(string s)
        {
            // Removes zero-width spaces, trims, and cuts to 24 characters; null becomes "".
            s = (s ?? "").Replace("\u200B", "").Trim();
            if (s.Length <= 24) return s;
            return s.Substring(0, 24);
        }
    }
}
