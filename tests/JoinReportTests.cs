/*
 * Drives JoinDiff.Compare and checks the report it gives: counts, the order and wording of summary
 * and chat lines, the full text, and how own-mod files and folders are classed. Input builds two
 * generated game folders and includes config detail. Pack and Compare assemble manifests by hand
 * with no config detail, under the default rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PackCheck.Tests
{
    public class JoinReportTests
    {
        /// <summary>
        /// These are the default rules except that OwnMod is named as the own-mod folder, so its
        /// files are compared as own files.
        /// </summary>
        private static readonly Rules OwnModRules = Rules.From(Rules.DefIgnoreConfigs, Rules.DefInfoConfigs, Rules.DefHostSynced,
            Rules.DefIgnoreKeys, Rules.DefInfoKeyPatterns, Rules.DefAllowedExtra, "OwnMod", Rules.DefOwnModSkipFiles);

        // What the host's Net.BuildReport hands JoinDiff after the detail round.
        private static JoinInput Input(string host, string client)
        {
            Scanner.BuildResult h = Build(host), c = Build(client);
            var inp = new JoinInput
            {
                Host = h.Manifest, Client = c.Manifest, Rules = OwnModRules, HostName = "Host", ClientName = "Friend",
                Stage0 = "stage 0 evidence", RerunKey = "Shift+F9", HostVersion = "1.0.3", Time = DateTime.Now,
                DetailReceived = true, Timing = "timing line",
            };
            // Config detail is keyed by file path on each side; it is what lets the Lives value
            // difference reach the report.
            foreach (CfgFile f in h.Configs) inp.HostDetail[f.Path] = f;
            foreach (CfgFile f in c.Configs) inp.ClientDetail[f.Path] = f;
            return inp;
        }

        private static Scanner.BuildResult Build(string dir)
        {
            ScanPaths p = TestGame.Paths(dir);
            var loaded = new List<LoadedPlugin> { new LoadedPlugin { Guid = "some.plugina", Name = "Plugin A", Version = "1.0.0", Location = Path.Combine(p.PluginsDir, "PluginA", "PluginA.dll") } };
            var header = new Dictionary<string, string> { { "protocol", "1" }, { "version", "1.0.3" } };
            return Scanner.Build(p, new HashCache(), OwnModRules, loaded, null, header, true, true);
        }

        [Fact]
        public void DifferingFoldersNameEachDifferenceAndEqualFoldersMatch()
        {
            // A "backup" above the plugins folder skips none of the files below it.
            string root = Path.Combine(TestGame.NewDir(), "Backups");
            string host = TestGame.Create(Path.Combine(root, "host"), "1"), friend = TestGame.Create(Path.Combine(root, "friend"), "2");
            Assert.Contains(Build(host).Manifest.Listings, l => l.Folder == "PackB");

            JoinReport r = JoinDiff.Compare(Input(host, friend));
            Assert.False(r.Matches);
            string[] summary = r.Summary(5);
            // The three mods are PackB, Plugin A and OwnMod, and the one config is some.mod.cfg;
            // the lines after the header follow that order.
            Assert.Equal("Packs differ from Friend: 3 mods, 1 config.", summary[0]);
            Assert.Equal("PackB: you 1.0.1, them 1.0.2", summary[1]);
            Assert.Contains("Plugin A 1.0.0: same version, different build", summary[2]);
            Assert.Contains("OwnMod: own.txt differs", summary[3]);
            Assert.Equal("General/Lives 5 vs 6", summary[4]);
            // For the same limit, the chat lines are the summary lines unchanged.
            Assert.Equal(summary, r.ChatLines(5));
            Assert.Equal("Packs differ: 3 mods, 1 config. Shift+F9 repeats the report.", r.Tip());
            string full = r.FullText();
            foreach (string part in new[] { "PackCheck 1.0.3 join report", "Client: Friend", "Result: DIFFERENT. 3 mods, 1 config.",
                "[plugin] Plugin A (some.plugina) 1.0.0: same version, different build", "[package] PackB: you 1.0.1, them 1.0.2",
                "[own] plugins/OwnMod/own.txt: differs", "some.mod.cfg | [General] Lives | 5 | 6", "stage 0 evidence", "timing line" })
                Assert.Contains(part, full);

            // Comparing the host folder with itself gives a match, and the summary shrinks to one
            // line counting the plugins, packages and configs compared.
            JoinReport same = JoinDiff.Compare(Input(host, host));
            Assert.True(same.Matches);
            Assert.Equal(new[] { "Packs match with Friend: 1 plugins, 1 packages, 1 configs compared." }, same.Summary(5));
            Assert.Contains("Result: MATCH.", same.FullText());
        }

        /// <summary>
        /// Builds a manifest for game version 81 with one plugin per guid. All plugins share
        /// version 1.0.0 and the same hash, so they differ only where a test changes them.
        /// </summary>
        private static Manifest Pack(params string[] pluginGuids)
        {
            var m = new Manifest();
            m.Game["versionNum"] = "81";
            foreach (string g in pluginGuids)
                m.Plugins.Add(new PluginRec { Guid = g, Name = g, Version = "1.0.0", Path = "plugins/" + g + "/" + g + ".dll", Hash = "aaaaaaaa" });
            return m;
        }

        private static JoinReport Compare(Manifest host, Manifest client)
        {
            // There is no detail round here, so only the manifests are compared, under the default
            // rules.
            return JoinDiff.Compare(new JoinInput { Host = host, Client = client, Rules = Rules.Defaults(), ClientName = "Friend", RerunKey = "Shift+F9" });
        }

        [Fact]
        public void SummaryIsCutAfterTheGivenLinesGameFirst()
        {
            Manifest client = Pack();
            client.Game["versionNum"] = "80";
            // There are four differences: the game version and three plugins missing on their
            // side. With a limit of two, the game line comes first, then one plugin, then a line
            // pointing to the full report for the other two.
            string[] summary = Compare(Pack("one", "two", "three"), client).Summary(2);
            Assert.Equal(new[]
            {
                "Packs differ from Friend: 1 game difference, 3 mods.",
                "Game version differs (you v81, them v80)",
                "one 1.0.0: missing on their side",
                "2 more in BepInEx/PackCheck/join-latest.txt",
            }, summary);
        }

        [Fact]
        public void OwnPluginBuildDifferenceIsAnOwnFileWithoutThePatchedNote()
        {
            Manifest client = Pack("talvotor.thing");
            client.Plugins[0].Hash = "bbbbbbbb";
            // A different hash with the same guid and version is expected to give category 2, the
            // own-file category seen below, and its full text must not call the file patched or
            // corrupt.
            DiffItem item = Compare(Pack("talvotor.thing"), client).Items.Single();
            Assert.Equal(2, item.Cat);
            Assert.DoesNotContain("patched or corrupt", item.Full);
        }

        [Fact]
        public void OwnFolderMissingOnOneSideIsOneLineAndInfoWhenAllowed()
        {
            Manifest host = Pack();
            host.OwnFiles.Add(new FileRec { Path = "plugins/OwnX/a.cfg", Hash = "1" });
            host.OwnFiles.Add(new FileRec { Path = "plugins/OwnX/b.txt", Hash = "2" });
            // Two files from a folder that exists only on the host fold into one item, not one
            // item per file.
            DiffItem item = Compare(host, Pack()).Items.Single();
            Assert.Equal(Level.Mismatch, item.Level);
            Assert.Equal("OwnX: folder missing on their side", item.Chat);

            // Adding a talvotor.oddsdump plugin in that folder makes the default rules treat the
            // missing folder as information, so the packs count as matching.
            host.Plugins.Add(new PluginRec { Guid = "talvotor.oddsdump", Path = "plugins/OwnX/OddsDump.dll", Hash = "3" });
            JoinReport allowed = Compare(host, Pack());
            Assert.True(allowed.Matches);
            Assert.Equal(Level.Info, allowed.Items.Single(i => i.Cat == 2 && i.Chat.Contains("folder missing")).Level);
        }
    }
}
