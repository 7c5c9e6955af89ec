using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PackCheck
{
    /// <summary>
    /// File hashes kept between runs. A file whose size and last-write time match its entry is not
    /// read again. Get runs on the worker and on RunAside threads at once, so every access to the
    /// entries and counters takes the lock; the hashing itself runs outside it.
    /// </summary>
    internal class HashCache
    {
        private class Entry { public long Size; public long Ticks; public string Hash = ""; }

        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private readonly object _lock = new object();
        private int _hits, _misses;
        private long _bytes;

        internal int Hits { get { lock (_lock) return _hits; } }
        internal int Misses { get { lock (_lock) return _misses; } }
        internal long BytesHashed { get { lock (_lock) return _bytes; } }

        internal void ResetCounters()
        {
            lock (_lock) { _hits = 0; _misses = 0; _bytes = 0; }
        }

        /// <summary>
        /// Lower-case SHA-256 hex of the file, or null when it can't be read.
        /// </summary>
        internal string Get(string fullPath)
        {
            try
            {
                var fi = new FileInfo(fullPath);
                if (!fi.Exists) return null;
                long size = fi.Length, ticks = fi.LastWriteTimeUtc.Ticks;
                lock (_lock)
                {
                    Entry e;
                    if (_entries.TryGetValue(fullPath, out e) && e.Size == size && e.Ticks == ticks) { _hits++; return e.Hash; }
                }
                string hash = Hashing.Sha256File(fullPath);
                lock (_lock)
                {
                    _misses++;
                    _bytes += size;
                    _entries[fullPath] = new Entry { Size = size, Ticks = ticks, Hash = hash };
                }
                return hash;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// One record per file: path, size, last-write ticks, hash. A missing or damaged file
        /// leaves the cache empty.
        /// </summary>
        internal void Load(string path)
        {
            lock (_lock)
            {
                _entries.Clear();
                try
                {
                    if (!File.Exists(path)) return;
                    foreach (var line in File.ReadAllLines(path))
                    {
                        if (line.Length == 0) continue;
                        var f = Util.Fields(line);
                        if (f.Length < 4) throw new InvalidDataException("short record");
                        _entries[f[0]] = new Entry { Size = long.Parse(f[1], Util.Inv), Ticks = long.Parse(f[2], Util.Inv), Hash = f[3] };
                    }
                }
                catch (Exception) { _entries.Clear(); }
            }
        }

        internal void Save(string path)
        {
            var sb = new StringBuilder();
            lock (_lock)
                foreach (var kv in _entries)
                    sb.Append(Util.Line(kv.Key, kv.Value.Size.ToString(Util.Inv), kv.Value.Ticks.ToString(Util.Inv), kv.Value.Hash)).Append('\n');
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Files.WriteAtomic(path, sb.ToString());
        }
    }
}
