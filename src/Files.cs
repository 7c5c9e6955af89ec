using System;
using System.IO;
using System.Linq;

namespace PackCheck
{
    // Report-file helpers for BepInEx/PackCheck.
    internal static class Files
    {
        /// <summary>
        /// The file is replaced whole or not at all: the text goes to a temporary file beside it,
        /// which is then moved over the old one.
        /// </summary>
        internal static void WriteAtomic(string path, string text)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            File.Move(tmp, path, true);
        }

        /// <summary>
        /// Keeps the newest keep files named prefix*suffix in dir and deletes the older ones. The
        /// prefix + "latest" + suffix file and the alsoKeep file name (null for none) are never
        /// deleted or counted.
        /// </summary>
        internal static void Prune(string dir, string prefix, string suffix, int keep, string alsoKeep)
        {
            string latest = prefix + "latest" + suffix;
            var old = new DirectoryInfo(dir).GetFiles(prefix + "*" + suffix)
                .Where(f => !Util.Ci.Equals(f.Name, latest) && !Util.Ci.Equals(f.Name, alsoKeep))
                .OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name, StringComparer.Ordinal)
                .Skip(keep);
            // A file that can't be deleted now is tried again on the next prune.
            foreach (var f in old) { try { f.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }
}
