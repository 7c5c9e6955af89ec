/*
 * Holds a snapshot of an install as grouped records and converts it to and from a line-based text
 * format. Serialize writes one record per line, each led by a one-letter tag and built through
 * Util.Line. Parse splits the text on newlines and passes each line's fields to ParseRecord, which
 * dispatches on the tag. Config details are an F record followed by its V records. ParseRecord
 * remembers the last F file in _cur and attaches later V lines to it, so record order matters.
 * BuildDetail and DetailText emit the same F/V text for a chosen set of files, BuildDetail under a
 * size cap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PackCheck
{
    internal class PluginRec { public string Guid = ""; public string Name = ""; public string Version = ""; public string Path = ""; public string Hash = ""; }
    internal class FileRec { public long Size; public string Path = ""; public string Hash = ""; }
    internal class CfgFileRec { public int Keys; public string Path = ""; public string Hash = ""; public string Kind = "bep";}
    internal class FolderRec { public int Count; public long Bytes; public string Folder = ""; public string Hash = ""; }

    internal class Manifest
    {
        public Dictionary<string, string> Header = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Game = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<PluginRec> Plugins = new List<PluginRec>();
        public List<FileRec> Dlls = new List<FileRec>();
        public List<FileRec> OwnFiles = new List<FileRec>();
        public List<PackageRec> Packages = new List<PackageRec>();
        public List<FileRec> Assets = new List<FileRec>();
        public List<FolderRec> Listings = new List<FolderRec>();
        public List<CfgFileRec> Configs = new List<CfgFileRec>();
        public Dictionary<string, CfgFile> Details = new Dictionary<string, CfgFile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Missing keys give "" rather than null, so a missing key and an empty value look the same
        /// to callers.
        /// </summary>
        public string H(string key) { string v; return Header.TryGetValue(key, out v) ? v : ""; }
        public string G(string key) { string v; return Game.TryGetValue(key, out v) ? v : ""; }

        public bool HasModsYml { get { return H("modsyml") == "1"; } }
        private CfgFile _cur; // current file while parsing detail (F) records

        /// <summary>
        /// Matches Source exactly and case-sensitively, keeping the stored order.
        /// </summary>
        public List<PackageRec> PackagesFrom(string source)
        {
            var r = new List<PackageRec>();
            foreach (var p in Packages) if (p.Source == source) r.Add(p);
            return r;
        }
        /// <summary>
        /// True if any game value, plugin hash or DLL hash is exactly "pending". Own files, assets
        /// and configs are not checked.
        /// </summary>
        public bool AnyPending
        {
            get
            {
                foreach (var kv in Game) if (kv.Value == "pending") return true;
                foreach (var p in Plugins) if (p.Hash == "pending") return true;
                foreach (var d in Dlls) if (d.Hash == "pending") return true;
                return false;
            }
        }

        /// <summary>
        /// Records are grouped by tag in a fixed order. Numbers use the invariant culture so Parse
        /// reads them back in any locale. Asset lines carry no hash, and Parse fills it as "-".
        /// </summary>
        public string Serialize(bool includeDetails)
        {
            var sb = new StringBuilder(32 * 1024);
            foreach (var kv in Header) sb.Append(Util.Line("H", kv.Key, kv.Value)).Append('\n');
            foreach (var kv in Game) sb.Append(Util.Line("G", kv.Key, kv.Value)).Append('\n');
            foreach (var p in Plugins) sb.Append(Util.Line("P", p.Guid, p.Name, p.Version, p.Path, p.Hash)).Append('\n');
            foreach (var d in Dlls) sb.Append(Util.Line("D", d.Path, d.Size.ToString(CultureInfo.InvariantCulture), d.Hash)).Append('\n');
            foreach (var e in OwnFiles) sb.Append(Util.Line("E", e.Path, e.Size.ToString(CultureInfo.InvariantCulture), e.Hash)).Append('\n');
            foreach (var a in Assets) sb.Append(Util.Line("A", a.Path, a.Size.ToString(CultureInfo.InvariantCulture))).Append('\n');
            foreach (var l in Listings) sb.Append(Util.Line("L", l.Folder, l.Hash, l.Count.ToString(CultureInfo.InvariantCulture), l.Bytes.ToString(CultureInfo.InvariantCulture))).Append('\n');
            foreach (var k in Packages) sb.Append(Util.Line("K", k.Name, k.Version, k.Enabled ? "1" : "0", k.Source, k.Display)).Append('\n');
            foreach (var c in Configs) sb.Append(Util.Line("C", c.Path, c.Hash, c.Keys.ToString(CultureInfo.InvariantCulture), c.Kind)).Append('\n');
            // Detail blocks come after every other record, so each F line is followed only by its
            // own V lines.
            if (includeDetails) foreach (var f in Details.Values) AppendDetail(sb, f);
            return sb.ToString();
        }

        internal static void AppendDetail(StringBuilder sb, CfgFile f)
        {
            sb.Append(Util.Line("F", f.Path, f.Kind, f.Hash, f.OwnerGuid ?? "", f.OwnerName ?? "", f.OwnerVersion ?? "")).Append('\n');
            foreach (var e in f.Entries)
            {
                // When the value equals the default, the default field is left empty and the "="
                // flag tells ParseRecord to copy Value into Default. "d" means the default differs
                // and sits in field 4. No flag means no default. Example: Value "5" and Default
                // "5" give flags "=" and an empty field, and parsing restores Default "5".
                bool isDefault = e.HasDefault && e.Default == e.Value;
                string flags = (e.Orphan ? "o" : "") + (e.ReadOnly ? "r" : "") + (e.HasDefault ? (isDefault ? "=" : "d") : "");
                sb.Append(Util.Line("V", e.Section, e.Key, e.Value, isDefault ? "" : (e.Default ?? ""), e.Type ?? "", flags)).Append('\n');
            }
        }

        internal static string BuildDetail(IEnumerable<CfgFile> files, int capBytes, out List<string> omitted)
        {
            var sb = new StringBuilder();
            omitted = new List<string>();
            var list = new List<CfgFile>(files);
            foreach (var f in list)
            {
                var one = new StringBuilder(); AppendDetail(one, f);
                // Each file's block is built on its own and skipped whole if it would pass the cap
                // minus 80 per file plus one, which leaves room for the T and X lines. Example:
                // capBytes 10000 with 3 files gives a limit of 9680. A skipped large file does not
                // stop later smaller ones from fitting.
                if (sb.Length + one.Length > capBytes - (80 * (list.Count + 1))) { omitted.Add(f.Path); continue; }
                sb.Append(one);
            }
            if (omitted.Count > 0)
            {
                // ParseRecord stores T as Header "truncated" and each X path as a Header key
                // "omitted:<path>".
                sb.Append(Util.Line("T", omitted.Count.ToString(CultureInfo.InvariantCulture))).Append('\n');
                foreach (var p in omitted) sb.Append(Util.Line("X", p)).Append('\n');
            }
            return sb.ToString();
        }

        // Same format as the detail records written by Serialize.
        internal static string DetailText(IEnumerable<CfgFile> files)
        {
            var sb = new StringBuilder();
            foreach (var f in files) AppendDetail(sb, f);
            return sb.ToString();
        }

        public static Manifest Parse(string text)
        {
            var m = new Manifest();
            if (string.IsNullOrEmpty(text)) return m;
            foreach (var raw in text.Split('\n'))
            {
                // Stripping the trailing CR accepts CRLF text. Blank lines are skipped.
                var line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                var f = Util.Fields(line);
                try { m.ParseRecord(f); }
                catch { } // a bad record must not invalidate the whole manifest
            }
            return m;
        }

        /// <summary>
        /// Unknown tags are ignored. A failed TryParse leaves its number at 0.
        /// </summary>
        internal void ParseRecord(string[] f)
        {
            long l; int i;
            switch (f[0])
            {
                case "H": Header[Util.F(f, 1)] = Util.F(f, 2); break;
                case "G": Game[Util.F(f, 1)] = Util.F(f, 2); break;
                case "P": Plugins.Add(new PluginRec { Guid = Util.F(f, 1), Name = Util.F(f, 2), Version = Util.F(f, 3), Path = Util.F(f, 4), Hash = Util.F(f, 5) }); break;
                // D and E share the layout path, size, hash and differ only in the target list.
                case "D": case "E": long.TryParse(Util.F(f, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out l); (f[0] == "D" ? Dlls : OwnFiles).Add(new FileRec { Path = Util.F(f, 1), Size = l, Hash = Util.F(f, 3) }); break;
                case "A": long.TryParse(Util.F(f, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out l); Assets.Add(new FileRec { Path = Util.F(f, 1), Size = l, Hash = "-" }); break;
                case "L": int fc; int.TryParse(Util.F(f, 3), NumberStyles.Integer, CultureInfo.InvariantCulture, out fc); long fb; long.TryParse(Util.F(f, 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out fb); Listings.Add(new FolderRec { Folder = Util.F(f, 1), Hash = Util.F(f, 2), Count = fc, Bytes = fb }); break;
                case "K": Packages.Add(new PackageRec { Name = Util.F(f, 1), Version = Util.F(f, 2), Enabled = Util.F(f, 3) != "0", Source = Util.F(f, 4), Display = Util.F(f, 5) }); break;
                // An empty kind falls back to "bep", the same as the CfgFileRec default.
                case "C": int.TryParse(Util.F(f, 3), NumberStyles.Integer, CultureInfo.InvariantCulture, out i); Configs.Add(new CfgFileRec { Path = Util.F(f, 1), Hash = Util.F(f, 2), Keys = i, Kind = Util.F(f, 4) == "" ? "bep" : Util.F(f, 4) }); break;
                // An F record with an already known path (compared case-insensitively) replaces
                // the earlier entry. It also becomes the target for the V records that follow.
                case "F": { var c = new CfgFile { Path = Util.F(f, 1), Kind = Util.F(f, 2), Hash = Util.F(f, 3) }; c.OwnerGuid = NullIfEmpty(Util.F(f, 4)); c.OwnerName = NullIfEmpty(Util.F(f, 5)); c.OwnerVersion = NullIfEmpty(Util.F(f, 6)); Details[c.Path] = c; _cur = c; break; }
                // V records that come before any F are dropped.
                case "V": if (_cur != null) { var flags = Util.F(f, 6); var val = Util.F(f, 3); _cur.Entries.Add(new CfgEntry { Section = Util.F(f, 1), Key = Util.F(f, 2), Value = val, Default = flags.IndexOf('=') >= 0 ? val : (flags.IndexOf('d') >= 0 ? Util.F(f, 4) : null), Type = NullIfEmpty(Util.F(f, 5)), Orphan = flags.IndexOf('o') >= 0, ReadOnly = flags.IndexOf('r') >= 0 }); } break;
                case "T": Header["truncated"] = Util.F(f, 1); break;
                case "X": Header["omitted:" + Util.F(f, 1)] = "1"; break;
            }
        }

        private static string NullIfEmpty(string s) { return string.IsNullOrEmpty(s) ? null : s; }

        /// <summary>
        /// Returns the first folder under plugins, with either slash style and a case-insensitive
        /// prefix. Example: "plugins\Foo\bar.dll" gives "Foo". "plugins/bar.dll" or a path outside
        /// plugins gives null. Substring(8) drops the "plugins/" prefix.
        /// </summary>
        internal static string PluginFolder(string relPath)
        {
            if (string.IsNullOrEmpty(relPath)) return null;
            var p = relPath.Replace('\\', '/');
            if (!p.StartsWith("plugins/", StringComparison.OrdinalIgnoreCase)) return null;
            p = p.Substring(8);
            int slash = p.IndexOf('/');
            if (slash <= 0) return null; // file sits at the top of plugins\, not inside a named folder
            return p.Substring(0, slash);
        }
    }
}
