/*
 * Runs the plugin's background checks in a fixed order and feeds the results to logs, files, menu
 * lines and chat. StartInitialScan hashes game files and DLLs on the worker, and SnapshotPlugins
 * copies the loaded plugin list; whichever of the two finishes last triggers the one-time join
 * fingerprint. OnMainMenu and OnLobby then each run one drift pass against baseline.txt, and the
 * lobby pass reports only what the menu pass did not already show. Every build goes through
 * PrepareBuild, which reads settings and game info on the calling thread and returns a closure the
 * worker can run. Baseline reads and writes share BaselineLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;

namespace PackCheck
{
    /// <summary>Worker glue: scan phases, baseline logic, reports, UI plumbing.</summary>
    static class Core
    {
        /// <summary>
        /// Both paths are built from Plugin.OutDir on every read, so a changed output folder takes
        /// effect without any reset.
        /// </summary>
        internal static string HashCacheFile { get { return Path.Combine(Plugin.OutDir, "hashcache.txt"); } }
        internal static string BaselineFile { get { return Path.Combine(Plugin.OutDir, "baseline.txt"); } }

        /// <summary>
        /// Loaded and saved by the first hash pass, and saved again by every later build that runs
        /// after that pass has finished.
        /// </summary>
        internal readonly static HashCache Cache = new HashCache();
        /// <summary>
        /// Written on the worker by the fingerprint job; it reads "pending" until that job has run.
        /// </summary>
        internal static volatile string Fingerprint = "pending";
        /// <summary>
        /// Set after GameBlock and Dlls are assigned, so a reader that sees true through this
        /// volatile field also sees both of them.
        /// </summary>
        internal static volatile bool InitialDone;
        internal static readonly object BaselineLock = new object();

        internal static Dictionary<string, string> GameBlock;                         // set once by the first hash pass
        internal static List<FileRec> Dlls;
        /// <summary>
        /// PrepareBuild copies this list, so worker closures never share the list itself.
        /// </summary>
        internal static List<LoadedPlugin> Plugins;                        // snapshot, read only by workers via copies made before
        internal static float StartedAt;

        /// <summary>
        /// One-shot guards: the menu pass is queued at most once and the lobby pass runs at most
        /// once per session.
        /// </summary>
        static bool _pass1Queued, _pass2Done;
        /// <summary>
        /// Set only when the menu pass finishes; if a lobby opens before that, OnLobby sees null
        /// and reports the full drift instead of the difference.
        /// </summary>
        static DriftReport _pass1;

        /// <summary>A read-only line for the main menu. Rolls off after a while so it doesn't stay on the menu forever.</summary>
        internal static string MenuInfoLine;
        /// <summary>
        /// Compared against Time.realtimeSinceStartup, so the line stays for real seconds even when
        /// the game is paused.
        /// </summary>
        internal static float MenuInfoUntil;

        /// <summary>Message to post once the lobby chat is available.</summary>
        internal static string PendingLobbyChat;

        // ---------------------------------------------------------------- startup

        /// <summary>First hash pass: game files, DLLs and own-mod folders, run on the worker.</summary>
        internal static void StartInitialScan()
        {
            StartedAt = Time.realtimeSinceStartup;
            // Settings are captured here, before the job is queued, so the worker never reads
            // Plugin's fields.
            var paths = Plugin.ScanPaths;
            var rules = Plugin.Rules;
            Worker.Enqueue("first hash pass", delegate
            {
                var sw = Stopwatch.StartNew();
                Cache.Load(HashCacheFile);
                long tCache = sw.ElapsedMilliseconds;
                // Counters are reset after loading, so hits, misses and bytes count only the
                // hashing in this pass.
                Cache.ResetCounters();
                var game = Scanner.ScanGame(paths, Cache, true);
                long tGame = sw.ElapsedMilliseconds;
                var dlls = Scanner.ScanDlls(paths, Cache, true);
                long tDll = sw.ElapsedMilliseconds;
                var own = Scanner.ScanOwnFolders(paths, Cache, rules, rules.OwnModFolders, true);
                sw.Stop();
                int hits = Cache.Hits, miss = Cache.Misses;
                long bytes = Cache.BytesHashed;
                // A failed cache save only warns; the hashes in memory are still used.
                try { Cache.Save(HashCacheFile); } catch (Exception ex) { Worker.Warn("Couldn't save the hash cache: " + ex.Message); }
                // This order matters: InitialDone goes last so that nothing sees it true before
                // GameBlock and Dlls are set.
                GameBlock = game; Dlls = dlls; InitialDone = true;
                // The rate leaves out cache load time, and Math.Max keeps the divisor above zero;
                // 0 ms of hashing counts as 0.001 s. The MB/s figure is printed only when
                // something was re-hashed.
                double mb = bytes / 1048576.0, secs = Math.Max(0.001, (sw.ElapsedMilliseconds - tCache) / 1000.0);
                Worker.Log("Hashing done on a background thread in " + sw.ElapsedMilliseconds + " ms: " + (hits + miss)
                    + " files (" + dlls.Count + " DLLs, " + own.Count + " own-mod files, game files), "
                    + miss + " re-hashed (" + mb.ToString("0.0") + " MB" + (miss > 0 ? ", " + (mb / secs).ToString("0") + " MB/s" : "")
                    + "), " + hits + " from cache. Game " + (tGame - tCache) + " ms, DLLs " + (tDll - tGame) + " ms, cache load " + tCache + " ms.");
                // TryBuildFingerprint is also called from SnapshotPlugins, and its guards let only
                // the later of the two callers get through.
                Worker.ToMain(TryBuildFingerprint);
            });
        }

        /// <summary>Main-thread snapshot of BepInEx.Chainloader.PluginInfos, taken once.
        /// Entries without metadata are skipped.</summary>
        internal static void SnapshotPlugins()
        {
            // Only the first call takes a snapshot; later calls still depend on Plugins having
            // been set by it.
            if (Plugins != null) return;
            var list = new List<LoadedPlugin>();
            foreach (var kv in Chainloader.PluginInfos)
            {
                var info = kv.Value;
                if (info == null || info.Metadata == null) continue;
                // Guid falls back to the dictionary key when the metadata has none, and a missing
                // version becomes an empty string.
                list.Add(new LoadedPlugin {
                    Guid = info.Metadata.GUID ?? kv.Key, Name = info.Metadata.Name ?? "",
                    Version = info.Metadata.Version != null ? info.Metadata.Version.ToString() : "",
                    Location = info.Location ?? "" });
            }
            Plugins = list;
            Plugin.Log.LogInfo("Snapshot of " + list.Count + " loaded plugins taken.");
            TryBuildFingerprint();
        }

        internal static void TryBuildFingerprint()
        {
            // Requires both the hash pass and the plugin snapshot; otherwise it returns and waits
            // for the other caller.
            if (!InitialDone) return;
            if (Plugins == null) return;
            if (_fpQueued) return;
            // Set before the build is prepared, so a second call cannot queue a duplicate
            // fingerprint job.
            _fpQueued = true;
            var prepared = PrepareBuild(false);
            Worker.Enqueue("fingerprint", delegate
            {
                var r = prepared();
                Fingerprint = r.Fingerprint;
                Worker.Log("Join fingerprint PC1:" + r.Fingerprint + " (" + r.Manifest.Plugins.Count + " plugins, " + r.Manifest.Dlls.Count + " DLLs, built in " + r.Ms + " ms).");
            });
        }
        static bool _fpQueued;

        /// <summary>Everything main-thread readable that a build needs, captured once; the returned
        /// closure may run on the worker. Nothing the closure captures is mutated afterwards.</summary>
        internal static Func<Scanner.BuildResult> PrepareBuild(bool withConfigs)
        {
            var paths = Plugin.ScanPaths;
            var rules = Plugin.Rules;
            // The copy is made here, and later changes to Plugins do not reach a closure that has
            // already been prepared.
            var plugins = Plugins != null ? new List<LoadedPlugin>(Plugins) : new List<LoadedPlugin>();
            var game = MainThreadGame();
            var header = new Dictionary<string, string> { {"protocol", Plugin.ProtocolVersion.ToString()}, {"version", Plugin.Version}, {"profile", paths.ProfileName} };
            return delegate
            {
                // InitialDone is read when the closure runs, not when it is prepared. Before the
                // first pass ends, Build gets null game and DLL blocks with initial=false, and the
                // cache is not saved.
                bool initial = InitialDone;
                var r = Scanner.Build(paths, Cache, rules, plugins, game, header, initial, withConfigs,
                                      initial ? GameBlock : null, initial ? Dlls : null);
                // Errors from saving the cache are ignored here so that the build result is still
                // returned.
                if (initial) { try { Cache.Save(HashCacheFile); } catch { } }
                return r;
            };
        }

        internal static Dictionary<string, string> MainThreadGame()
        {
            var g = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each probe has its own try, so a failure in one (such as no network manager yet)
            // leaves the other keys in place.
            try { if (GameNetworkManager.Instance != null) g["versionNum"] = GameNetworkManager.Instance.gameVersionNum.ToString(); } catch { }
            try { g["unityVersion"] = Application.unityVersion; } catch { }
            try { g["bepinexVersion"] = typeof(Paths).Assembly.GetName().Version.ToString(); } catch { }
            try { SteamInfo(g); } catch { }
            // The "copy" key is always present, unlike the keys from the guarded probes.
            g["copy"] = CopyKind();
            return g;
        }

        /// <summary>Steam calls only when the SteamClient got initialized. Kept apart so the
        /// callers never load Facepunch.Steamworks themselves.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void SteamInfo(Dictionary<string, string> g)
        {
            // With no valid Steam client, the steamBuildId and steamBeta keys are left out
            // entirely.
            if (!Steamworks.SteamClient.IsValid) return;
            g["steamBuildId"] = Steamworks.SteamApps.BuildId.ToString();
            string beta = Steamworks.SteamApps.CurrentBetaName;
            // An empty beta name is recorded as "public".
            g["steamBeta"] = string.IsNullOrEmpty(beta) ? "public" : beta;
        }

        internal static bool FrozenSet()
        {
            // Null, empty or whitespace-only paths count as not set.
            return !string.IsNullOrEmpty((Plugin.FrozenGamePath.Value ?? "").Trim());
        }

        /// <summary>Where this copy is running from: "frozen" if it's the configured output folder,
        /// "steam" if it's under steamapps\common, else "other". Informational only.</summary>
        internal static string CopyKind()
        {
            // Both sides are normalized to forward slashes with no trailing slash before they are
            // compared; for example, C:\Games\LC\ becomes C:/Games/LC.
            string root = (Plugin.ScanPaths.GameRoot ?? "").Replace('\\', '/').TrimEnd('/');
            string frozen = (Plugin.FrozenGamePath.Value ?? "").Replace('\\', '/').TrimEnd('/');
            // Frozen is tested first, so a frozen folder that lies under steamapps/common still
            // reports "frozen".
            if (frozen.Length > 0 && string.Equals(root, frozen, StringComparison.OrdinalIgnoreCase)) return "frozen";
            if (root.IndexOf("steamapps/common", StringComparison.OrdinalIgnoreCase) >= 0) return "steam";
            return "other";
        }

        // ---------------------------------------------------------------- launch check (pass 1)

        /// <summary>First drift pass, after the main menu has settled. Reports in-game on the main menu.</summary>
        internal static void OnMainMenu()
        {
            // The snapshot is taken first so that the build prepared in RunPass1 has the plugin
            // list.
            SnapshotPlugins();
            if (_pass1Queued) return;
            _pass1Queued = true;
            // The warning needs three conditions: the option is on, a frozen path is set, and this
            // copy is under steamapps/common.
            if (Plugin.WarnIfSteamCopy.Value && FrozenSet() && CopyKind() == "steam")
                ShowMenuInfo("PackCheck: running the Steam copy, not the frozen one (" + Plugin.FrozenGamePath.Value + ").");
            // The pass waits 3 seconds through Runner.After before it starts building.
            Runner.After(3f, RunPass1);
        }

        static void RunPass1()
        {
            var prepared = PrepareBuild(true);
            bool check = Plugin.CheckOnLaunch.Value;
            var rules = Plugin.Rules;
            // Values are trimmed on the calling thread; empty values mean nothing is pinned, and
            // in that case FrozenCheck returns null.
            string expGuid = Plugin.ExpectedBuildGuid.Value.Trim(), expAcs = Plugin.ExpectedAssemblySha256.Value.Trim();
            Worker.Enqueue("drift pass 1", delegate
            {
                var sw = Stopwatch.StartNew();
                var res = prepared();
                // The pinned build check runs even when CheckOnLaunch is off or no baseline
                // exists.
                string frozenMsg = FrozenCheck(res.Manifest, expGuid, expAcs);
                if (frozenMsg != null) Worker.Warn(frozenMsg);
                DriftReport drift = null;
                var baseline = LoadBaseline();
                // A drift report is built only when checking is on and a baseline exists; in every
                // other case drift stays null.
                if (check && baseline != null)
                {
                    var cur = WithDetails(res);
                    drift = Drift.Compare(baseline, cur, rules);
                    // Adding the frozen mismatch to the notes puts it in the written report as
                    // well as in the log.
                    if (frozenMsg != null) drift.ExtraNotes.Add(frozenMsg);
                    WriteDrift(drift);
                }
                long ms = sw.ElapsedMilliseconds;
                Worker.ToMain(delegate
                {
                    _pass1 = drift;
                    // Configs can be null, and both counts then fall back to 0.
                    int keys = res.Configs != null ? res.Configs.Sum(c => c.KeyCount) : 0;
                    Plugin.Log.LogInfo("Launch check (main menu): " + (res.Configs != null ? res.Configs.Count : 0) + " config files, " + keys + " keys parsed in " + ms
                        + " ms on the worker. " + (drift != null ? drift.MenuLine() : baseline != null ? "Drift check off." : "No baseline yet."));
                    var menuBits = new List<string>();
                    if (frozenMsg != null) menuBits.Add(frozenMsg);
                    if (drift != null)
                    {
                        Api.SetDrift(drift);
                        // The popup is used only when the report needs one and the option allows
                        // it. In every other case, including a report that needs a popup while
                        // popups are off, any item or mod change gets a menu line instead.
                        if (drift.NeedsPopup && Plugin.PopupOnLikelyReset.Value)
                            menuBits.Add(drift.PopupText("BepInEx/PackCheck/drift-latest.txt"));
                        else if (drift.Items.Count > 0 || drift.ModChanges.Count > 0) ShowMenuInfo(drift.MenuLine());   // info level, shown on the main menu only
                        // Up to 20 mismatches flagged LIKELY RESET or FILE REGENERATED also go to
                        // the log as warnings.
                        foreach (var i in drift.Items.Where(x => x.Level == Level.Mismatch && (x.Flag == "LIKELY RESET" || x.Flag == "FILE REGENERATED")).Take(20))
                            Plugin.Log.LogWarning("Drift: " + i.Line());
                    }
                    // At most three messages are joined into a single popup.
                    if (menuBits.Count > 0) Runner.MenuPopup(string.Join("\n", menuBits.Take(3).ToArray()));
                });
            });
        }

        // ---------------------------------------------------------------- lobby pass (pass 2)

        /// <summary>Second drift pass when a lobby is opened: seeds the baseline on the first run, otherwise
        /// reports what's new since the main-menu pass (configs written late) through the lobby chat.</summary>
        internal static void OnLobby()
        {
            if (_pass2Done) return;
            _pass2Done = true;
            SnapshotPlugins();
            var prepared = PrepareBuild(true);
            bool check = Plugin.CheckOnLaunch.Value, auto = Plugin.AutoCreateBaseline.Value;
            var rules = Plugin.Rules;
            var pass1 = _pass1;
            Worker.Enqueue("drift pass 2", delegate
            {
                var res = prepared();
                var baseline = LoadBaseline();
                // With no baseline there is nothing to compare. If AutoCreateBaseline is on, the
                // current state becomes the baseline; if it is off, the pass ends silently.
                if (baseline == null)
                {
                    // LoadBaseline also returns null when the file can't be read, so an unreadable
                    // baseline leads here as well; SaveBaseline first copies the existing file
                    // aside.
                    if (!auto) return;
                    SaveBaseline(res, "first run");
                    Worker.ToMain(delegate
                    {
                        Plugin.Log.LogInfo("No baseline existed: created BepInEx/PackCheck/baseline.txt from the current configs.");
                        PendingLobbyChat = "No baseline yet, so I saved one from your current configs. If any were already reset, compare with the Config Changes Log first.";
                    });
                    return;
                }
                if (!check) return;
                var drift = Drift.Compare(baseline, WithDetails(res), rules);
                // Items are matched by their Line text. If the menu pass had two items and this
                // pass has those two plus one more, fresh holds one. An item whose current value
                // changed produces different text, so it also counts as fresh.
                var before = new HashSet<string>(pass1 != null ? pass1.Items.Select(i => i.Line()) : Enumerable.Empty<string>());
                var fresh = drift.Items.Where(i => !before.Contains(i.Line())).ToList();
                WriteDrift(drift);
                Worker.ToMain(delegate
                {
                    Api.SetDrift(drift);
                    // The early return applies only when the menu pass exists. With no menu pass,
                    // an empty report still goes on to post the summary line in chat.
                    if (fresh.Count == 0 && pass1 != null)
                    {
                        Plugin.Log.LogInfo("Lobby drift pass: nothing new since the main-menu pass.");
                        return;
                    }
                    foreach (var i in fresh.Where(x => x.Level == Level.Mismatch).Take(20))
                        Plugin.Log.LogInfo("Drift (lobby pass): " + i.Line());
                    int reset = fresh.Count(i => i.Level == Level.Mismatch && i.Flag == "LIKELY RESET");
                    int changed = fresh.Count(i => i.Level == Level.Mismatch);
                    // Example: with the menu pass present, changed=1 and reset=0, the chat reads
                    // "1 more config change since baseline (late-written configs), 0 look reset.
                    // See …". With no menu pass, it posts the report's menu line with the
                    // "PackCheck: " prefix removed.
                    if (changed > 0 || pass1 == null)
                        PendingLobbyChat = (pass1 == null ? drift.MenuLine().Replace("PackCheck: ", "")
                            : changed + " more config change" + (changed == 1 ? "" : "s") + " since baseline (late-written configs), " + reset + " look reset")
                            + ". See BepInEx/PackCheck/drift-latest.txt";
                });
            });
        }

        /// <summary>
        /// Modifies the build's own manifest in place: Details is cleared, then filled keyed by
        /// config path, and a later file with the same path replaces an earlier one.
        /// </summary>
        static Manifest WithDetails(Scanner.BuildResult res)
        {
            var m = res.Manifest;
            m.Details.Clear();
            if (res.Configs != null) foreach (var f in res.Configs) m.Details[f.Path] = f;
            return m;
        }

        /// <summary>Mismatch line for the pinned build GUID / assembly hash.
        /// Null when nothing is pinned or everything matches.</summary>
        internal static string FrozenCheck(Manifest m, string expGuid, string expAcs)
        {
            return GameCheck.Mismatch(m, expGuid, expAcs);
        }

        // ---------------------------------------------------------------- baselines

        internal static Manifest LoadBaseline()
        {
            // The lock matches the one in SaveBaseline, so a read never sees a half-written file.
            // Any read or parse error is warned about and treated like a missing baseline.
            lock (BaselineLock)
            {
                try { return File.Exists(BaselineFile) ? Manifest.Parse(File.ReadAllText(BaselineFile)) : null; }
                catch (Exception ex) { Worker.Warn("Couldn't read the baseline: " + ex.Message); return null; }
            }
        }

        internal static void SaveBaseline(Scanner.BuildResult res, string why)
        {
            var m = WithDetails(res);
            m.Header["kind"] = "baseline";
            // The creation time is written in UTC with a fixed format and Util.Inv, while backup
            // file names use local time.
            m.Header["createdUtc"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", Util.Inv);
            m.Header["reason"] = why;
            lock (BaselineLock)
            {
                Directory.CreateDirectory(Plugin.OutDir);
                // The current baseline is copied to a time-stamped file before it is replaced. If
                // that copy fails, the code warns and still writes the new baseline.
                if (File.Exists(BaselineFile))
                {
                    string old = Path.Combine(Plugin.OutDir, "baseline-" + Util.Stamp(DateTime.Now) + ".txt");
                    try { File.Copy(BaselineFile, old, true); } catch (Exception ex) { Worker.Warn("Couldn't keep the old baseline: " + ex.Message); }
                }
                Files.WriteAtomic(BaselineFile, m.Serialize(true));
                // Pruning runs after the write, so the number of baseline- backups kept follows
                // KeepBaselines.
                Files.Prune(Plugin.OutDir, "baseline-", ".txt", Plugin.KeepBaselines.Value, null);
            }
        }

        /// <summary>Saves a new baseline from the current configs on the worker and reports it in chat
        /// (or as a menu popup when there's no chat).</summary>
        internal static void TakeBaseline(string why)
        {
            SnapshotPlugins();
            var prepared = PrepareBuild(true);
            Worker.Enqueue("baseline", delegate
            {
                var res = prepared();
                SaveBaseline(res, why);
                int keys = res.Configs.Sum(c => c.KeyCount);
                Worker.ToMain(delegate
                {
                    string msg = "Baseline saved: " + res.Configs.Count + " configs, " + keys + " keys, " + res.Manifest.Plugins.Count + " plugins. The previous one was kept.";
                    Plugin.Log.LogInfo(msg + " (" + why + ")");
                    // When Runner.Chat returns false, the same message is shown as a menu popup
                    // instead.
                    if (!Runner.Chat(msg)) Runner.MenuPopup("PackCheck: " + msg);
                });
            });
        }

        // ---------------------------------------------------------------- reports & popups

        static void WriteDrift(DriftReport d)
        {
            // The whole write is wrapped, so a disk error only warns and never stops a drift pass.
            try
            {
                Directory.CreateDirectory(Plugin.OutDir);
                var text = d.Text(DateTime.Now);
                // Each report is written twice: a time-stamped copy, then drift-latest.txt, which
                // is replaced every time. The older time-stamped copies are pruned to KeepFiles.
                File.WriteAllText(Path.Combine(Plugin.OutDir, "drift-" + Util.Stamp(DateTime.Now) + ".txt"), text);
                Files.WriteAtomic(Path.Combine(Plugin.OutDir, "drift-latest.txt"), text);
                Files.Prune(Plugin.OutDir, "drift-", ".txt", Plugin.KeepFiles.Value, null);
            }
            catch (Exception ex) { Worker.Warn("Couldn't write the drift report: " + ex.Message); }
        }

        /// <summary>A read-only line for the main menu, appended to any current one; shown for 20 seconds.</summary>
        internal static void ShowMenuInfo(string line)
        {
            // Each call resets the timer, so the whole stacked block stays for 20 seconds after
            // the most recent line.
            MenuInfoLine = string.IsNullOrEmpty(MenuInfoLine) ? line : MenuInfoLine + "\n" + line;
            MenuInfoUntil = Time.realtimeSinceStartup + 20f;
        }
    }
}
