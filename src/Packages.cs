/*
 * Turns package listings into PackageRec entries. ParseModsYml walks mods.yml text line by line
 * with a small indentation-driven state machine: it keeps one record open, fills it from "key:
 * value" lines split by KeyValue, and commits it when the next top-level dash or the end of the
 * text arrives. ParseManifest reads one manifest JSON with two regexes and takes the record's Name
 * from the folder it came from.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PackCheck
{
    /// <summary>
    /// One package entry from either parser; Source is "yml" or "manifest", and the string fields
    /// start empty so a missing key leaves "" rather than null.
    /// </summary>
    internal class PackageRec
    {
        public string Name = "";
        public string Display = "";
        public string Version = "";
        public bool Enabled = true;
        public string Source = "";
    }

    internal static class Packages
    {
        // mods.yml: the parser only understands this shape, one entry per "- " block:
        //     - enabled: true                       (dash at column 0 starts an entry)
        //       versionNumber:
        //         major: 0
        //         minor: 3
        //         patch: 0
        //       name: WarmsUpInWarmBeds
        //       displayName: Warm Start
        internal static List<PackageRec> ParseModsYml(string text)
        {
            var list = new List<PackageRec>();
            if (string.IsNullOrEmpty(text)) return list;
            PackageRec cur = null;
            bool inVer = false;
            string major = null, minor = null, patch = null;
            // Finishes the open record. Version is built only if a major was seen, with missing
            // parts filled by 0 (major 2, patch 1 gives "2.0.1"), and records without a name are
            // dropped. It runs before each new entry and once after the loop so the last entry is
            // kept.
            System.Action commit = () =>
            {
                if (cur == null) return;
                if (major != null) cur.Version = major + "." + (minor ?? "0") + "." + (patch ?? "0");
                if (cur.Name.Length > 0) list.Add(cur);
            };
            foreach (var raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Trim().Length == 0) continue;
                // Only spaces count as indentation, so a tab-indented line matches neither depth 2
                // nor 4 and is ignored.
                int ind = 0;
                while (ind < line.Length && line[ind] == ' ') ind++;
                string body;
                if (ind == 0 && line.StartsWith("- "))
                {
                    commit();
                    cur = new PackageRec { Source = "yml" };
                    inVer = false;
                    major = minor = patch = null;
                    body = line.Substring(2);
                    // The text after the dash is treated as depth 2, so a key on the dash line
                    // ("enabled" in the example) takes the same branch as its siblings.
                    ind = 2;
                }
                else
                {
                    body = line.Substring(ind);
                }
                // Lines before the first dash entry have no record to fill and are skipped.
                if (cur == null) continue;
                if (ind == 2)
                {
                    // Any depth-2 key closes a versionNumber block, so major/minor/patch are read
                    // only from depth-4 lines directly under it.
                    inVer = false;
                    if (!KeyValue(body, out string k, out string v)) continue;
                    switch (k)
                    {
                        case "name": cur.Name = v; break;
                        case "displayName": cur.Display = v; break;
                        // Anything but "false" (any case) counts as enabled, including an empty
                        // value.
                        case "enabled": cur.Enabled = !string.Equals(v, "false", System.StringComparison.OrdinalIgnoreCase); break;
                        case "versionNumber": inVer = true; break;
                    }
                }
                else if (ind == 4 && inVer && KeyValue(body, out string k2, out string v2))
                {
                    if (k2 == "major") major = v2;
                    else if (k2 == "minor") minor = v2;
                    else if (k2 == "patch") patch = v2;
                }
            }
            commit();
            return list;
        }

        private static bool KeyValue(string body, out string key, out string value)
        {
            key = value = null;
            int colon = body.IndexOf(':');
            // No key when there is no colon or the line starts with one.
            if (colon <= 0) return false;
            key = body.Substring(0, colon).Trim();
            value = body.Substring(colon + 1).Trim();
            // strip quotes YAML values are sometimes wrapped in
            if (value.Length >= 2 &&
                ((value[0] == '\'' && value[value.Length - 1] == '\'') || (value[0] == '"' && value[value.Length - 1] == '"')))
                value = value.Substring(1, value.Length - 2);
            return true;
        }

        /// <summary>
        /// The capture allows backslash escapes inside the string but returns them as written,
        /// without unescaping; the first match anywhere in the text wins, nested objects included.
        /// </summary>
        private static readonly Regex JsonName = new Regex("\"name\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        private static readonly Regex JsonVersion = new Regex("\"version_number\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");

        internal static PackageRec ParseManifest(string folder, string json)
        {
            if (json == null) return null;
            Match v = JsonVersion.Match(json);
            // Without version_number there is no record; a missing name falls back to the folder
            // name for Display.
            if (!v.Success) return null;
            Match nm = JsonName.Match(json);
            return new PackageRec
            {
                Name = folder,
                Display = nm.Success ? nm.Groups[1].Value : folder,
                Version = v.Groups[1].Value,
                Source = "manifest",
            };
        }
    }
}
