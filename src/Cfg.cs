using System;
using System.Collections.Generic;
using System.Text;

namespace PackCheck
{
    /// <summary>One key in a BepInEx .cfg.</summary>
    class CfgEntry
    {
        public string Section = "", Key = "", Value = "";
        public string Type;        // null when there was no type comment (orphan)
        public string Default;     // null if unknown
        public bool Orphan, ReadOnly;

        public string Id { get { return Section + "/" + Key; } }
        public bool HasDefault { get { return Default != null; } }

        /// <summary>Both sides equal after the type-aware normalization. Needs a known default.</summary>
        public bool IsDefault { get { return Default != null && CfgParser.SameValue(Type, Value, Default); } }
    }

    /// <summary>One config-ish file, in whichever shape we parsed it.</summary>
    class CfgFile
    {
        public string Path = "";            // relative to game root, forward slashes
        public string Kind = "bep";         // "bep" or "raw"
        public List<CfgEntry> Entries = new List<CfgEntry>();
        public string OwnerName, OwnerVersion, OwnerGuid;   // from the "## Settings file was created by..." header
        public string Hash = "";

        /// <summary>
        /// This index is built on the first Find call, so Entries must be complete by then. Keys
        /// added later are never found.
        /// </summary>
        Dictionary<string, CfgEntry> _byId;
        /// <summary>First match: BepInEx keeps duplicate keys in a file; the bound value is the first.</summary>
        public CfgEntry Find(string section, string key)
        {
            if (_byId == null)
            {
                // Matching ignores case, so "General/Foo" and "general/foo" find the same entry.
                _byId = new Dictionary<string, CfgEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in Entries)
                    if (!_byId.ContainsKey(e.Id)) _byId[e.Id] = e;
            }
            CfgEntry e2; return _byId.TryGetValue(section + "/" + key, out e2) ? e2 : null;
        }

        public int KeyCount { get { return Entries.Count; } }
    }

    static class CfgParser
    {
        // ------------------------------------------------------------------ parse

        internal static CfgFile Parse(string relPath, string text, Rules rules)
        {
            var file = new CfgFile { Path = relPath.Replace('\\', '/') };
            // Only .cfg files get the BepInEx parse. Every other file is hashed as raw text.
            bool looksBep = relPath.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase);

            if (text == null) text = "";
            // BOM: a leading U+FEFF would otherwise end up inside the first section header.
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);

            if (looksBep) ParseBep(file, text);
            // A .cfg holding only '#' comments and blank lines stays "bep" with zero entries. A
            // .cfg with other text but no key line is hashed raw instead.
            if (!looksBep || (file.Entries.Count == 0 && HasContent(text)))
            {
                // Not a BepInEx file, or one with content but no key=value at all: the hash is the text
                // itself, trailing whitespace/newlines ignored.
                file.Kind = "raw";
                file.Entries.Clear();
                file.Hash = RawHash(text);
                return file;
            }
            file.Hash = FileHash(file, rules);
            return file;
        }

        static bool HasContent(string text)
        {
            foreach (var line in text.Split('\n', StringSplitOptions.None))
            {
                string t = line.Trim();
                if (t.Length == 0 || t[0] == '#') continue;
                return true;
            }
            return false;
        }

        /// <summary>BepInEx format: a comment block describing the key, then `key = value` under a
        /// `[Section]`. Comment prefixes per key:
        ///   ## text                          free text (owner header, description)
        ///   # Setting type: CS type name
        ///   # Default value: value in CS literal form, i.e. escaped
        /// </summary>
        static void ParseBep(CfgFile file, string text)
        {
            string section = null, type = null, def = null;
            var extra = new StringBuilder();

            foreach (var raw in text.Split('\n', StringSplitOptions.None))
            {
                // Trimming the trailing '\r' lets CRLF and LF files parse the same.
                string line = raw.TrimEnd('\r', ' ', '\t').TrimStart();
                if (line.Length == 0) continue;

                if (line.StartsWith("##"))
                {
                    string body = line.Substring(2).Trim();
                    // "##" lines before the first section are the owner header. Later ones collect
                    // into extra, which is checked for "Read-only".
                    if (section == null)
                    {
                        const string owner = "Settings file was created by plugin ";
                        if (body.StartsWith(owner, StringComparison.Ordinal))
                        {
                            string rest = body.Substring(owner.Length);
                            // LastIndexOf splits at the final " v", so "My Mod v1.2.0" gives name
                            // "My Mod" and version "1.2.0". A match at index 0 is treated as
                            // having no version.
                            int v = rest.LastIndexOf(" v", StringComparison.Ordinal);
                            if (v > 0) { file.OwnerName = rest.Substring(0, v); file.OwnerVersion = rest.Substring(v + 2); }
                            else file.OwnerName = rest;
                        }
                        else if (body.StartsWith("Plugin GUID:", StringComparison.Ordinal))
                            file.OwnerGuid = body.Substring("Plugin GUID:".Length).Trim();
                    }
                    else extra.Append(body).Append(' ');
                    continue;
                }

                if (line[0] == '#')
                {
                    string body = line.Substring(1).TrimStart();
                    if (body.StartsWith("Setting type:", StringComparison.Ordinal))
                        type = body.Substring("Setting type:".Length).Trim();
                    else if (body.StartsWith("Default value:", StringComparison.Ordinal))
                    {
                        string v = body.Substring("Default value:".Length);
                        if (v.StartsWith(" ")) v = v.Substring(1);
                        def = Unescape(v.Trim());
                    }
                    continue;
                }

                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2);
                    // A new section drops any pending type or default so they can't attach to the
                    // first key under it.
                    type = def = null;
                    extra.Length = 0;
                    continue;
                }

                // The first " = " is the separator, so "a = b=c" gives key "a" and value "b=c".
                // Without " =  " the first bare '=' is used.
                int eq = line.IndexOf(" = ", StringComparison.Ordinal), eqLen = 3;
                if (eq < 0) { eq = line.IndexOf('='); eqLen = 1; }
                // A line starting with '=' or with no '=' is not a key. It also clears pending
                // metadata so it can't attach to a later key.
                if (eq <= 0) { type = def = null; extra.Length = 0; continue; }   // not a key line

                var e = new CfgEntry
                {
                    Section = section ?? "",
                    Key = line.Substring(0, eq).Trim(),
                    Value = Unescape(line.Substring(eq + eqLen).Trim()),
                    Type = type,
                    Default = def,
                    Orphan = type == null,
                    ReadOnly = extra.ToString().IndexOf("Read-only", StringComparison.OrdinalIgnoreCase) >= 0
                };
                file.Entries.Add(e);
                type = def = null;
                extra.Length = 0;
            }
        }

        /// <summary>BepInEx writes values (and default values) through the C# literal escaper:
        /// " -> \", \ -> \\, \n -> \n, \t -> \t, \r -> \r, plus \0 \a \b \f \v. Anything else after
        /// a backslash is kept verbatim (backslash included).</summary>
        internal static string Unescape(string s)
        {
            // Fast path when there is no backslash. Null comes back as "".
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s ?? "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A lone backslash at the end is kept as written.
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[i + 1];
                char rep;
                switch (n)
                {
                    case '\\': rep = '\\'; break;
                    case '"': rep = '"'; break;
                    case '\'': rep = '\''; break;
                    case 'n': rep = '\n'; break;
                    case 't': rep = '\t'; break;
                    case 'r': rep = '\r'; break;
                    case '0': rep = '\0'; break;
                    case 'a': rep = '\a'; break;
                    case 'b': rep = '\b'; break;
                    case 'f': rep = '\f'; break;
                    case 'v': rep = '\v'; break;
                    // For an unknown escape only the backslash is appended here. The next
                    // character is then copied by the following iteration, so "\q" stays "\q".
                    default: sb.Append(c); continue;   // unknown escape: keep the backslash
                }
                // The i++ skips the escape letter that was just consumed.
                sb.Append(rep); i++;
            }
            return sb.ToString();
        }

        // ---------------------------------------------------------------- values

        /// <summary>Canonical text for comparison; never throws, falls back to the string as given.</summary>
        internal static string Norm(string type, string value)
        {
            value = value ?? "";
            switch (type)
            {
                case "Boolean":
                    // "True" and "true" compare equal.
                    return value.Trim().ToLowerInvariant();
                case "Single":
                {
                    float f; if (float.TryParse(value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out f))
                        return f.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                    return value;
                }
                // Decimal values are normalized as double.
                case "Decimal": case "Double":
                {
                    double d; if (double.TryParse(value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out d))
                        return d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                    return value;
                }
                case "UInt32": case "UInt64": case "UInt16": case "Int32": case "Int64": case "Int16":
                case "SByte": case "Byte":
                {
                    // All integer types go through long, so "007" and "7" are equal. A UInt64
                    // above long.MaxValue fails the parse and is compared as written.
                    long l; if (long.TryParse(value.Trim(), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out l))
                        return l.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return value;
                }
                default:
                    return value;  // Char: case and spaces matter
            }
        }

        /// <summary>Equal after normalizing both sides under the given type.</summary>
        internal static bool SameValue(string type, string a, string b)
        {
            return string.Equals(Norm(type, a), Norm(type, b), StringComparison.Ordinal);
        }

        internal static bool SameValue(CfgEntry a, CfgEntry b)
        {
            // The type comes from a, or from b if a has none (an orphan). If b's type differs, a
            // second try uses it, so a match under either type counts as equal.
            if (SameValue(a.Type ?? b.Type, a.Value, b.Value)) return true;
            if (b.Type != null && b.Type != a.Type && SameValue(b.Type, a.Value, b.Value)) return true;
            return false;
        }

        // ----------------------------------------------------------------- hash

        /// <summary>Type-aware hash of a BepInEx file: `section \x01 key \x01 norm(value)` per line,
        /// ignored keys excluded, lines sorted (case-insensitive, ties by exact text) and CRLF free, so editor reordering and
        /// newline style don't change the hash. `orphan` lines are kept as written.</summary>
        internal static string FileHash(CfgFile file, Rules rules)
        {
            var lines = new List<string>(file.Entries.Count);
            foreach (var e in file.Entries)
            {
                if (rules != null && rules.IsIgnoredKey(file.Path, e)) continue;
                // The \x01 separators keep "a"+"bc" distinct from "ab"+"c". Entries with a null
                // Type hit Norm's default branch and stay as written.
                lines.Add(e.Section + "\x01" + e.Key + "\x01" + Norm(e.Type, e.Value));
            }
            // Sorting makes key order in the file irrelevant. Duplicate keys each add a line, so
            // they still change the hash.
            lines.Sort((x, y) => { int c = StringComparer.OrdinalIgnoreCase.Compare(x, y); return c != 0 ? c : string.CompareOrdinal(x, y); });
            var sb = new StringBuilder();
            foreach (var l in lines) sb.Append(l).Append('\n');
            return Hashing.Sha256Hex(sb.ToString());
        }

        internal static string RawHash(string text)
        {
            // The BOM is stripped again because RawHash is internal and can be called without
            // going through Parse.
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
            var sb = new StringBuilder(text.Length);
            // Only trailing whitespace per line is ignored. Leading indentation still changes the
            // hash.
            foreach (var l in text.Split('\n', StringSplitOptions.None))
                sb.Append(l.TrimEnd('\r', ' ', '\t')).Append('\n');
            // trailing newlines/blank lines don't change the content
            string s = sb.ToString().TrimEnd('\n');
            return Hashing.Sha256Hex(s);
        }
    }
}
