/*
 * Builds a manifest of a modded game install from several sources: the game's data folder, the
 * BepInEx plugin, patcher and core folders, package metadata, and optionally config files. Build
 * drives the whole scan. It copies the header and game entries, lists DLLs, and matches each
 * loaded plugin against that DLL list. It adds the folders of "talvotor." plugins to the
 * own-folder set, then scans own files, bundles and per-folder listings, and packages. Last, it
 * derives a fingerprint. With hash false, values that would be hashed are recorded as "pending"
 * instead, and the header's "pending" flag is taken from the manifest afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace PackCheck
{
    internal static class Scanner
    {
        /// <summary>
        /// Matched as case-insensitive suffixes by IsConfigFile, so "a.JSON" counts as a config
        /// file.
        /// </summary>
        internal static readonly string[] ConfigExtensions = { ".cfg", ".json", ".xml", ".txt" };
        /// <summary>
        /// Files ending in one of these are recorded as assets with hash "-", meaning size only and
        /// no content hash.
        /// </summary>
        internal static readonly string[] BundleExtensions = { ".lethalbundle", ".assetbundle", ".bundle", ".unity3d", ".weatherbundle", ".duskmod" };

        /// <summary>
        /// Used only by ScanAssets. DLLs are left out there because ScanDlls already walks the
        /// plugins folder recursively.
        /// </summary>
        private static readonly string[] SkipExtensions = { ".dll", ".old", ".bak", ".pdb" };

        /// <summary>
        /// Returns a case-insensitive map whose values are a hash, "pending" or "missing".
        /// "managedCount" and "dataFiles" are only present when their folder was actually listed.
        /// </summary>
        internal static Dictionary<string, string> ScanGame(ScanPaths p, HashCache cache, bool hash)
        {
            var g = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // ReadBuildGuid gives "missing" when boot.config is absent, and "" when it has no
            // build-guid line or cannot be read.
            g["buildGuid"] = ReadBuildGuid(Path.Combine(p.DataDir, "boot.config"));
            g["exe"] = HashOrPending(cache, p.ExePath, hash);
            g["assemblyCSharp"] = HashOrPending(cache, Path.Combine(Path.Combine(p.DataDir, "Managed"), "Assembly-CSharp.dll"), hash);
            g["unityPlayer"] = HashOrPending(cache, Path.Combine(p.GameRoot, "UnityPlayer.dll"), hash);
            string managed = Path.Combine(p.DataDir, "Managed");
            // The hash flag is tested before the folder check, so without hashing this is
            // "pending" even when the Managed folder does not exist.
            if (!hash) g["managed"] = "pending";
            else if (Directory.Exists(managed))
            {
                var parts = new List<string>();
                foreach (var f in Directory.GetFiles(managed, "*.dll"))
                {
                    string name = Path.GetFileName(f);
                    if (name.StartsWith("MMHOOK_", StringComparison.OrdinalIgnoreCase)) continue;
                    // Entries look like "assembly-csharp.dll|<hash>". The lowercased name keeps
                    // the entry independent of how the file name is cased on disk.
                    parts.Add(name.ToLowerInvariant() + "|" + cache.Get(f));
                }
                g["managed"] = Hashing.Combine(parts);
                g["managedCount"] = parts.Count.ToString();
            }
            else g["managed"] = "missing";
            // This listing uses only relative paths and sizes, never contents, so it is built even
            // when hash is false.
            if (Directory.Exists(p.DataDir))
            {
                var parts = new List<string>();
                foreach (var f in Directory.GetFiles(p.DataDir, "*", SearchOption.AllDirectories))
                {
                    string rel = Util.Rel(p.DataDir, f);
                    string fn = Path.GetFileName(f);
                    // Files whose name starts with MMHOOK_ are skipped in any subfolder of the
                    // data folder, not just in Managed.
                    if (fn.StartsWith("MMHOOK_", StringComparison.OrdinalIgnoreCase)) continue;
                    // The size stays 0 if the file cannot be examined, for example when it
                    // vanished after the directory listing.
                    long size = 0; try { size = new FileInfo(f).Length; } catch { }
                    parts.Add(rel.ToLowerInvariant() + "|" + size);
                }
                g["dataListing"] = Hashing.Combine(parts);
                g["dataFiles"] = parts.Count.ToString();
            }
            else g["dataListing"] = "missing";
            return g;
        }

        /// <summary>
        /// Existence is checked first, so a missing file reports "missing" rather than "pending"
        /// even when hashing is off.
        /// </summary>
        private static string HashOrPending(HashCache cache, string path, bool hash)
        {
            if (!File.Exists(path)) return "missing";
            if (!hash) return "pending";
            return cache.Get(path);
        }

        /// <summary>
        /// The first line starting with "build-guid=" (any case) wins and its value is trimmed. For
        /// example, "build-guid= abc " yields "abc".
        /// </summary>
        internal static string ReadBuildGuid(string bootConfig)
        {
            try
            {
                if (!File.Exists(bootConfig)) return "missing";
                foreach (var l in File.ReadAllLines(bootConfig))
                    if (l.StartsWith("build-guid=", StringComparison.OrdinalIgnoreCase))
                        return l.Substring("build-guid=".Length).Trim();
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Walks the plugin, patcher and core roots recursively. Each path is stored relative to
        /// BepInExRoot with forward slashes, and the list is sorted case-insensitively.
        /// </summary>
        internal static List<FileRec> ScanDlls(ScanPaths p, HashCache cache, bool hash)
        {
            var list = new List<FileRec>();
            string[] roots = { p.PluginsDir, p.PatchersDir, p.CoreDir };
            foreach (var root in roots)
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                foreach (var f in Directory.GetFiles(root, "*.dll", SearchOption.AllDirectories))
                {
                    // The "*.dll" search pattern can also match longer extensions that begin with
                    // "dll", so the suffix is checked again here.
                    if (!f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) continue;
                    string rel = Util.Rel(p.BepInExRoot, f);
                    long size = 0; try { size = new FileInfo(f).Length; } catch { }
                    // MMHOOK DLLs are listed with their size, but hash "-" keeps them from being
                    // hashed.
                    if (IsMmhook(rel)) { list.Add(new FileRec { Path = rel, Size = size, Hash = "-" }); continue; }
                    // A null result from the cache is recorded as "missing".
                    list.Add(new FileRec { Path = rel, Size = size, Hash = hash ? (cache.Get(f) ?? "missing") : "pending" });
                }
            }
            list.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        /// <summary>
        /// Expects a path relative to BepInExRoot as produced by Util.Rel. For example,
        /// "plugins/MMHOOK/Foo.dll" matches, while "plugins/Other/MMHOOK/Foo.dll" does not.
        /// </summary>
        internal static bool IsMmhook(string rel)
        {
            return rel.StartsWith("plugins/MMHOOK/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hashes every file under the named plugin folders. Duplicate names, compared
        /// case-insensitively, are scanned once, since Build can add the same folder both from
        /// rules and from a plugin.
        /// </summary>
        internal static List<FileRec> ScanOwnFolders(ScanPaths p, HashCache cache, Rules rules, IEnumerable<string> folders, bool hash)
        {
            var list = new List<FileRec>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in folders)
            {
                if (string.IsNullOrEmpty(folder) || !seen.Add(folder)) continue;
                string dir = Path.Combine(p.PluginsDir, folder);
                if (!Directory.Exists(dir)) continue;
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    string rel = Util.Rel(p.PluginsDir, f);
                    // The skip rule sees the path relative to PluginsDir (for example
                    // "Foo/a.cfg"), while the stored record uses the path relative to BepInExRoot.
                    if (rules.SkipOwnFile(rel)) continue;
                    long size = 0; try { size = new FileInfo(f).Length; } catch { }
                    list.Add(new FileRec { Path = Util.Rel(p.BepInExRoot, f), Size = size, Hash = hash ? (cache.Get(f) ?? "missing") : "pending" });
                }
            }
            list.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        internal static bool IsBundle(string path)
        {
            foreach (var e in BundleExtensions)
                if (path.EndsWith(e, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Visits each top-level folder under PluginsDir except MMHOOK and the own folders, which
        /// ScanOwnFolders already covers. Loose files directly inside PluginsDir are not visited.
        /// Bundle files are added to assets, and each folder that has any kept files gets one
        /// listing record.
        /// </summary>
        internal static void ScanAssets(ScanPaths p, ICollection<string> ownFolders,
            List<FileRec> assets, List<FolderRec> listings)
        {
            if (!Directory.Exists(p.PluginsDir)) return;
            foreach (var dir in Directory.GetDirectories(p.PluginsDir))
            {
                string folder = Path.GetFileName(dir);
                if (folder.Equals("MMHOOK", StringComparison.OrdinalIgnoreCase)) continue;
                if (Hashing.Contains(ownFolders, folder)) continue;
                var listing = new List<string>();
                long bytes = 0;
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    // The test matches anywhere in the path below the plugins folder, so any folder
                    // or file name there that contains "backup" is excluded.
                    bool skip = Util.Rel(p.PluginsDir, f).IndexOf("backup", StringComparison.OrdinalIgnoreCase) >= 0; // backup/timestamped copy dirs
                    foreach (var e in SkipExtensions) if (f.EndsWith(e, StringComparison.OrdinalIgnoreCase)) skip = true;
                    if (skip) continue;
                    long size = 0; try { size = new FileInfo(f).Length; } catch { }
                    string rel = Util.Rel(p.BepInExRoot, f);
                    // A bundle goes into assets and is still included in the folder listing below.
                    if (IsBundle(f)) assets.Add(new FileRec { Path = rel, Size = size, Hash = "-" });
                    listing.Add(rel.ToLowerInvariant() + "|" + size);
                    bytes += size;
                }
                if (listing.Count > 0)
                    listings.Add(new FolderRec { Folder = folder, Hash = Hashing.Combine(listing).Substring(0, 16), Count = listing.Count, Bytes = bytes });
            }
            // Only assets is sorted. Listings stay in directory enumeration order.
            assets.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Packages from mods.yml come first, then packages from manifest.json files. hasModsYml is
        /// true only when the yml parsed to at least one entry, and any read or parse failure
        /// leaves it false.
        /// </summary>
        internal static List<PackageRec> ScanPackages(ScanPaths p, out bool hasModsYml, out int manifestCount)
        {
            var all = new List<PackageRec>();
            hasModsYml = false;
            string yml = Path.Combine(p.ProfileRoot, "mods.yml");
            if (File.Exists(yml))
            {
                try
                {
                    var text = Encoding.UTF8.GetString(Hashing.ReadAllShared(yml));
                    var list = Packages.ParseModsYml(text);
                    if (list.Count > 0) { hasModsYml = true; all.AddRange(list); }
                }
                catch { }
            }
            var manifests = ScanManifests(p);
            // manifestCount counts only the manifest-derived packages, not the ones from mods.yml.
            manifestCount = manifests.Count;
            all.AddRange(manifests);
            return all;
        }

        /// <summary>
        /// Looks only for a manifest.json placed directly in each top-level plugin folder.
        /// Unreadable or unparsable manifests, and null parse results, are skipped.
        /// </summary>
        internal static List<PackageRec> ScanManifests(ScanPaths p)
        {
            var all = new List<PackageRec>();
            if (!Directory.Exists(p.PluginsDir)) return all;
            foreach (var dir in Directory.GetDirectories(p.PluginsDir))
            {
                string folder = Path.GetFileName(dir);
                string manifest = Path.Combine(dir, "manifest.json");
                if (!File.Exists(manifest)) continue;
                try
                {
                    var rec = Packages.ParseManifest(folder, File.ReadAllText(manifest));
                    if (rec != null) all.Add(rec);
                }
                catch { }
            }
            return all;
        }

        /// <summary>
        /// When onlyThese is given, only files whose path relative to configDir is in it are
        /// parsed. A file that fails to read or parse is left out without any error.
        /// </summary>
        internal static List<CfgFile> ScanConfigs(string configDir, Rules rules, ICollection<string> onlyThese = null)
        {
            var list = new List<CfgFile>();
            if (!Directory.Exists(configDir)) return list;
            foreach (var f in Directory.GetFiles(configDir, "*", SearchOption.AllDirectories))
            {
                if (!IsConfigFile(f)) continue;
                string rel = Util.Rel(configDir, f);
                if (onlyThese != null && !Hashing.Contains(onlyThese, rel)) continue;
                try
                {
                    string text = Encoding.UTF8.GetString(Hashing.ReadAllShared(f));
                    list.Add(CfgParser.Parse(rel, text, rules));
                }
                catch { }
            }
            list.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        internal static bool IsConfigFile(string path)
        {
            foreach (var e in ConfigExtensions)
                if (path.EndsWith(e, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Configs is null when Build ran without config scanning, and Ms is Build's elapsed time
        /// in milliseconds.
        /// </summary>
        internal sealed class BuildResult
        {
            public Manifest Manifest;
            public List<CfgFile> Configs;
            public string Fingerprint;
            public long Ms;
        }

        // Scans the entire game (or a chosen profile) and returns the manifest.
        // gameCache / dllCache, when supplied, replace the game and plugin-DLL halves of the
        // scan byte-for-byte.
        internal static BuildResult Build(ScanPaths p, HashCache cache, Rules rules, List<LoadedPlugin> loaded,
            Dictionary<string, string> mainThreadGame, Dictionary<string, string> header, bool hash, bool scanConfigs,
            Dictionary<string, string> gameCache = null, List<FileRec> dllCache = null)
        {
            var sw = Stopwatch.StartNew();
            var m = new Manifest();
            // The caller's header is copied first, so the "modsyml", "manifests", "fingerprint"
            // and "pending" values set later overwrite any keys with the same name.
            if (header != null) foreach (var kv in header) m.Header[kv.Key] = kv.Value;

            // A non-null gameCache replaces the whole ScanGame result.
            foreach (var kv in gameCache ?? ScanGame(p, cache, hash)) m.Game[kv.Key] = kv.Value;
            // the main thread's own reads win over the background thread's copies
            if (mainThreadGame != null) foreach (var kv in mainThreadGame) m.Game[kv.Key] = kv.Value;

            m.Dlls = dllCache ?? ScanDlls(p, cache, hash);
            // Plugins look up their hash here by path relative to BepInExRoot, so a DLL already
            // hashed by ScanDlls is not read again.
            var dllByPath = new Dictionary<string, FileRec>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in m.Dlls) dllByPath[d.Path] = d;

            // plugin folders = declared folders + folders of "talvotor.*" plugins (own parts auto-included)
            var ownFolders = new List<string>(rules.OwnModFolders);
            foreach (var lp in loaded)
            {
                string rel = Util.Rel(p.BepInExRoot, lp.Location);
                string h;
                if (dllByPath.TryGetValue(rel, out FileRec fr)) h = fr.Hash;
                else if (File.Exists(lp.Location)) h = hash ? cache.Get(lp.Location) : "pending";
                else h = "missing";
                m.Plugins.Add(new PluginRec { Guid = lp.Guid, Name = lp.Name, Version = lp.Version, Path = rel, Hash = h });
                if (lp.Guid.StartsWith("talvotor.", StringComparison.OrdinalIgnoreCase))
                {
                    string f = Manifest.PluginFolder(rel);
                    // A null folder from PluginFolder adds nothing.
                    if (f != null) ownFolders.Add(f);
                }
            }
            m.Plugins.Sort((a, b) => string.Compare(a.Guid, b.Guid, StringComparison.OrdinalIgnoreCase));

            // ownFolders must be complete before these two calls, because ScanAssets leaves out
            // exactly these folders.
            m.OwnFiles = ScanOwnFolders(p, cache, rules, ownFolders, hash);
            ScanAssets(p, ownFolders, m.Assets, m.Listings);
            m.Packages = ScanPackages(p, out bool hasModsYml, out int manifestCount);
            m.Header["modsyml"] = hasModsYml ? "1" : "0";
            m.Header["manifests"] = manifestCount.ToString();

            List<CfgFile> cfgs = null;
            if (scanConfigs)
            {
                cfgs = ScanConfigs(p.ConfigDir, rules);
                // Only a summary of each config goes into the manifest, while the full parsed
                // configs are returned in the result.
                foreach (var c in cfgs) m.Configs.Add(new CfgFileRec { Path = c.Path, Hash = c.Hash, Keys = c.KeyCount, Kind = c.Kind });
            }

            var keys = new List<Hashing.PluginKey>();
            foreach (var pl in m.Plugins) keys.Add(new Hashing.PluginKey { Guid = pl.Guid, Version = pl.Version, Hash = pl.Hash });
            // The fingerprint takes only the build GUID, the Assembly-CSharp hash, the GUID-sorted
            // plugin keys and the allowed extras. Other manifest entries such as assets or configs
            // do not feed into it.
            string fingerprint = Hashing.Fingerprint(m.G("buildGuid"), m.G("assemblyCSharp"), keys, rules.AllowedExtraPlugins);
            m.Header["fingerprint"] = fingerprint;
            // This is set last so that every "pending" value written above is taken into account.
            m.Header["pending"] = m.AnyPending ? "1" : "0";

            sw.Stop();
            return new BuildResult { Manifest = m, Configs = cfgs, Fingerprint = fingerprint, Ms = sw.ElapsedMilliseconds };
        }
    }
}
