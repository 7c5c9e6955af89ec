/*
 * Checks that HashCache behaves correctly across starts. A cache saved after a first scan and
 * loaded on the next start answers unchanged files without hashing them. Only a file whose
 * contents changed is hashed again. A cache file it cannot trust is dropped.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace PackCheck.Tests
{
    public class HashCacheTests
    {
        // The first hash pass as Core runs it: game files, DLLs and own-mod files.
        private static string Pass(ScanPaths p, HashCache cache, Rules rules)
        {
            var game = Scanner.ScanGame(p, cache, true);
            var dlls = Scanner.ScanDlls(p, cache, true);
            var own = Scanner.ScanOwnFolders(p, cache, rules, rules.OwnModFolders, true);
            // The game hashes, the DLL count, one DLL hash and one own-mod hash are joined into
            // one string, so a change in any of them changes the string.
            return string.Join("|", game["exe"], game["assemblyCSharp"], game["managed"], dlls.Count, dlls[1].Hash, own[0].Hash);
        }

        [Fact]
        public void SecondStartReadsUnchangedFilesFromCacheAndRehashesAChangedOne()
        {
            string dir = TestGame.Create(TestGame.NewDir(), "1");
            ScanPaths p = TestGame.Paths(dir);
            Rules rules = Rules.From("", "", "", "", "", "", "OwnMod", "");
            string file = Path.Combine(dir, "BepInEx", "PackCheck", "hashcache.txt");

            var first = new HashCache();
            first.Load(file);
            string hashes = Pass(p, first, rules);
            first.Save(file);
            Assert.True(first.Misses > 0);
            // A rescan through the filled cache gives the same value as hashing the exe directly,
            // so the cached entries hold real SHA-256 hashes.
            Assert.Equal(Hashing.Sha256File(p.ExePath), Scanner.ScanGame(p, first, true)["exe"]);

            var second = new HashCache();
            second.Load(file);
            second.ResetCounters();
            Assert.Equal(hashes, Pass(p, second, rules));
            Assert.Equal(0, second.Misses);
            Assert.Equal(0, second.BytesHashed);

            // The new contents are 16 characters long, which is why exactly one miss and 16 hashed
            // bytes are expected below.
            File.WriteAllText(Path.Combine(p.PluginsDir, "PluginA", "PluginA.dll"), "a rebuilt plugin");
            second.ResetCounters();
            Assert.NotEqual(hashes, Pass(p, second, rules));
            Assert.Equal(1, second.Misses);
            Assert.Equal(16, second.BytesHashed);
        }

        [Fact]
        public void DamagedCacheFileStartsEmpty()
        {
            string dir = TestGame.Create(TestGame.NewDir(), "1");
            ScanPaths p = TestGame.Paths(dir);
            string file = Path.Combine(dir, "hashcache.txt");
            var exe = new FileInfo(p.ExePath);
            // One entry has the real exe's true size and time but a bad hash, and it is followed
            // by a line that cannot be parsed.
            File.WriteAllText(file, Util.Line(p.ExePath, exe.Length.ToString(), exe.LastWriteTimeUtc.Ticks.ToString(), "not a hash") + "\nbroken line\n");

            var cache = new HashCache();
            cache.Load(file);
            Assert.Equal(Hashing.Sha256File(p.ExePath), cache.Get(p.ExePath));
            // The single miss shows that the bad entry was not used and that the exe was hashed
            // afresh.
            Assert.Equal(1, cache.Misses);
            Assert.Null(cache.Get(Path.Combine(dir, "no such file.dll")));
        }
    }
}
