/*
 * Shared helpers for the scanner and its output: an escaped, tab-separated record format,
 * conversion of paths to "/"-separated paths relative to a root, case-insensitive wildcard
 * matching, and small formatting helpers for hashes, file names, display text and timestamps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PackCheck
{
    internal enum Level { Mismatch, Info, Ignored }

    internal static class Util
    {
        internal static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;
        internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Escapes tab / newline / backslash so one tab-separated record stays on one line.
        internal static string Esc(string s)
        {
            if (s == null) return "";
            // Fast path: when there is nothing to escape, the same string instance is returned.
            if (s.IndexOfAny(new[] { '\\', '\t', '\n', '\r' }) < 0) return s;
            var sb = new StringBuilder(s.Length + 8);
            foreach (var c in s)
            {
                switch (c)
                {
                    // The backslash is doubled, so Unesc can tell a literal backslash from an
                    // escape. For example, "a\tb" becomes "a\\tb".
                    case '\\': sb.Append("\\\\"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        internal static string Unesc(string s)
        {
            // Null gives "" and strings without a backslash come back unchanged. For any non-null
            // s, Unesc(Esc(s)) equals s.
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s ?? "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    switch (n)
                    {
                        case 't': sb.Append('\t'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case '\\': sb.Append('\\'); break;
                        // An unknown escape such as "\q" keeps both characters, and a lone
                        // trailing backslash is kept as it is.
                        default: sb.Append('\\').Append(n); break;
                    }
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // One escaped, tab-separated record - no trailing tab, so empty trailing fields survive.
        internal static string Line(params string[] fields)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0) sb.Append('\t');
                sb.Append(Esc(fields[i]));
            }
            return sb.ToString();
        }

        // Same, with " | " separators.
        internal static string PipedLine(params string[] parts)
        {
            var e = new string[parts.Length];
            // A null part becomes "".
            for (int i = 0; i < parts.Length; i++) e[i] = Esc(parts[i] ?? "");
            return string.Join(" | ", e);
        }

        internal static string[] Fields(string line)
        {
            // Splitting on raw tabs before unescaping is sound because Esc turned every real tab
            // into "\t". Empty fields are kept, so "a\t\t" gives three fields.
            var raw = line.Split('\t');
            for (int i = 0; i < raw.Length; i++) raw[i] = Unesc(raw[i]);
            return raw;
        }

        /// <summary>
        /// An index past the end reads as "", so short records from older writers still parse.
        /// </summary>
        internal static string F(string[] f, int i) => i < f.Length ? f[i] : "";

        internal static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            // Two lowercase hex digits per byte, so 32 bytes give 64 characters.
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        internal static string Short(string hash)
        {
            if (string.IsNullOrEmpty(hash)) return "?";
            if (hash == "pending") return "pending";
            // For example, "a1b2c3d4" becomes "a1b2c3".
            return hash.Length > 6 ? hash.Substring(0, 6) : hash;
        }

        // Path of full relative to root, "/"-separated.
        internal static string Rel(string root, string full)
        {
            if (string.IsNullOrEmpty(full)) return "";
            string f = full.Replace('\\', '/');
            if (string.IsNullOrEmpty(root)) return f;
            // The trailing separator is normalised to exactly one, so the prefix only matches at a
            // folder boundary. Root "C:/G/Bep" does not strip "C:/G/BepInEx/x", while root
            // "C:\G\BepInEx\" turns "C:\G\BepInEx\plugins\a.dll" into "plugins/a.dll".
            string r = root.Replace('\\', '/').TrimEnd('/') + "/";
            // A path outside root comes back in full, with forward slashes.
            return f.StartsWith(r, StringComparison.OrdinalIgnoreCase) ? f.Substring(r.Length) : f;
        }

        // Case-insensitive shell wildcard: * any run, ? one char. For paths, * / ? never
        // cross a separator, and "**/" also matches zero folders.
        internal static bool PathGlob(string pattern, string path)
        {
            if (pattern == null || path == null) return false;
            return GlobAt(pattern.Trim().Replace('\\', '/'), 0, path.Replace('\\', '/'), 0, true);
        }

        internal static bool Wild(string pattern, string text)
        {
            // Without path mode, "**" behaves like two single stars and may span "/".
            if (pattern == null || text == null) return false;
            return GlobAt(pattern.Trim(), 0, text, 0, false);
        }

        /// <summary>
        /// A recursive backtracking matcher. For a star it tries every possible end position for
        /// the run and recurses on the rest of the pattern.
        /// </summary>
        private static bool GlobAt(string p, int pi, string s, int si, bool pathMode)
        {
            while (pi < p.Length)
            {
                char ch = p[pi];
                if (ch == '*')
                {
                    bool dbl = pathMode && pi + 1 < p.Length && p[pi + 1] == '*';
                    int np = pi + (dbl ? 2 : 1);
                    if (dbl && np < p.Length && p[np] == '/' && GlobAt(p, np + 1, s, si, pathMode))
                        return true; // "**/" matching zero segments
                    for (int k = si; k <= s.Length; k++)
                    {
                        if (GlobAt(p, np, s, k, pathMode)) return true;
                        if (k < s.Length && pathMode && !dbl && s[k] == '/') break;
                    }
                    return false;
                }
                // Pattern characters remain but the text is used up.
                if (si >= s.Length) return false;
                if (ch == '?')
                {
                    if (pathMode && s[si] == '/') return false;
                }
                else if (char.ToLowerInvariant(ch) != char.ToLowerInvariant(s[si])) return false;
                pi++;
                si++;
            }
            // A match requires all of the text to be consumed, not just a prefix.
            return si == s.Length;
        }

        /// <summary>
        /// For example, "a, ,b" gives ["a", "b"], and null or "" gives an empty list.
        /// </summary>
        internal static List<string> SplitList(string s)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (var part in s.Split(','))
            {
                string t = part.Trim();
                if (t.Length > 0) list.Add(t);
            }
            return list;
        }

        internal static string SafeName(string name)
        {
            if (string.IsNullOrEmpty(name)) name = "unknown";
            var sb = new StringBuilder();
            foreach (var c in name)
            {
                // Other punctuation is dropped and spaces become underscores, so "My Pack!"
                // becomes "My_Pack".
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.') sb.Append(c);
                else if (c == ' ') sb.Append('_');
            }
            string s = sb.ToString().Trim('.');
            if (s.Length == 0) s = "unknown";
            // Leading and trailing dots are trimmed, an empty result falls back to "unknown", and
            // the result is cut to at most 32 characters.
            return s.Length > 32 ? s.Substring(0, 32) : s;
        }

        internal static string Plain(string s, int max = 60)
        {
            if (s == null) return "";
            s = s.Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ').Replace('<', '(').Replace('>', ')');
            if (s.Length <= max) return s;
            // The result is exactly max characters long. A 100-character string with max 60 gives
            // 57 characters plus "...".
            return s.Substring(0, max - 3) + "...";
        }

        /// <summary>
        /// The invariant culture keeps the digits and the calendar the same regardless of the
        /// user's locale.
        /// </summary>
        internal static string Stamp(DateTime t) => t.ToString("yyyyMMdd-HHmmss", Inv);
    }
}
