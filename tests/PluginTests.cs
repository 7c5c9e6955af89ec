/*
 * Exercises the running plug-in through the game's methods, engine frames and networking. It
 * covers the fingerprint in connection data, reports on a refused or compared join, drift against
 * a baseline, baseline triggers and pruning, and failing listeners. All tests share one session,
 * output folder and settings, so each one restores what it changes. They wait with Session.Pump
 * because results are written on the worker and published on later frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PackCheck.Tests
{
    // Each test runs in the one plug-in session and goes through the game's (patched) methods,
    // the runner's frames and the worker, as the game drives them.
    public class PluginTests
    {
        public PluginTests() { Session.Start(); }

        /// <summary>
        /// Writes a dummy report in the output folder, dated daysAgo days back, so pruning has
        /// older copies to remove.
        /// </summary>
        private static void Seed(string name, int daysAgo)
        {
            string path = Session.Out(name);
            File.WriteAllText(path, "old");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysAgo));
        }

        private static int Count(string prefix)
        {
            return Directory.GetFiles(Session.OutDir, prefix + "*.txt").Count(f => !f.EndsWith("latest.txt"));
        }

        [Fact]
        public void FingerprintIsAddedToSteamConnectionDataOnly()
        {
            GameNetworkManager game = Session.GameNet;
            game.SetConnectionDataBeforeConnecting();
            // With Steam on, the connection data ends with a PC1: field holding the fingerprint;
            // with Steam off, it keeps only the game's own value.
            Assert.Equal("81,765,PC1:" + Core.Fingerprint, Encoding.ASCII.GetString(Session.Net.NetworkConfig.ConnectionData));

            game.disableSteam = true;
            game.SetConnectionDataBeforeConnecting();
            game.disableSteam = false;
            Assert.Equal("81", Encoding.ASCII.GetString(Session.Net.NetworkConfig.ConnectionData));
        }

        [Fact]
        public void RefusedJoinWritesNotComparedReportAndOldReportsArePruned()
        {
            Plugin.KeepFiles.Value = 2;
            // Seeds four old reports aged 9, 8, 7 and 6 days; with KeepFiles at 2, pruning after
            // the new report must leave two.
            for (int i = 1; i <= 4; i++) Seed("join-2020010" + i + "-000000-old.txt", 10 - i);
            // The latest report is deleted so the wait below can only succeed on a newly written
            // one.
            File.Delete(Session.Out("join-latest.txt"));

            var response = new NetworkManager.ConnectionApprovalResponse();
            // The game refuses this payload, and its fingerprint field is still pending, so the
            // report is marked not compared and says the fingerprint was pending.
            Session.Net.ConnectionApprovalCallback(new NetworkManager.ConnectionApprovalRequest { Payload = Encoding.ASCII.GetBytes("80,999,PC1:pending"), ClientNetworkId = 42 }, response);
            Assert.False(response.Approved);
            Assert.True(Session.Pump(() => Session.ReadOut("join-latest.txt").Contains("Result: NOT COMPARED. The game refused the join")));
            Assert.Contains("Their fingerprint was still pending", Session.ReadOut("join-latest.txt"));
            Assert.Equal(2, Count("join-"));
            Plugin.KeepFiles.Value = 30;
        }

        [Fact]
        public void MainMenuComparesConfigsWithTheBaseline()
        {
            // PrepareBuild returns the build step, and it runs here at once, so the baseline
            // records Lives = 5 before the edit.
            Core.SaveBaseline(Core.PrepareBuild(true)(), "test");
            string cfg = Path.Combine(Session.Game, "BepInEx", "config", "some.mod.cfg");
            string before = File.ReadAllText(cfg);
            File.WriteAllText(cfg, before.Replace("Lives = 5", "Lives = 9"));
            File.Delete(Session.Out("drift-latest.txt"));

            // Adding the MenuManager starts the drift check, and Runner.Menu comes to refer to it.
            MenuManager menu = new GameObject("MenuManager").AddComponent<MenuManager>();
            Session.Pump(() => Runner.Menu == menu, 1);
            Assert.Same(menu, Runner.Menu);
            // The report file is written on the worker; the Api summary follows on the main thread.
            Assert.True(Session.Pump(() => Session.ReadOut("drift-latest.txt").Contains("some.mod.cfg | [General] Lives | 5 -> 9 | 5 | CHANGED")
                                           && Api.DriftSummary.Length > 0 && Api.DriftSummary[0].Contains("1 config change")));
            // The config file is put back and the menu removed, so later tests see the original
            // config.
            File.WriteAllText(cfg, before);
            UnityEngine.Object.Destroy(menu.gameObject);
        }

        [Fact]
        public void FirstLobbyCreatesTheBaseline()
        {
            // The baseline is removed so the lobby counts as the first run and must create it.
            File.Delete(Session.Out("baseline.txt"));
            StartOfRound lobby = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            Assert.True(Session.Pump(() => File.Exists(Session.Out("baseline.txt"))));
            Assert.Contains("H\treason\tfirst run", File.ReadAllText(Session.Out("baseline.txt")));
            UnityEngine.Object.Destroy(lobby.gameObject);
        }

        [Fact]
        public void BaselineKeyAndTakeBaselineNowEachTakeABaselineKeepingOldCopies()
        {
            Plugin.KeepBaselines.Value = 2;
            // Seeds four old copies aged 9 to 6 days, plus the one saved next; with KeepBaselines
            // at 2, only two may remain after the key and button baselines are saved as well.
            for (int i = 1; i <= 4; i++) Seed("baseline-2020010" + i + "-000000.txt", 10 - i);
            Core.SaveBaseline(Core.PrepareBuild(true)(), "test");

            // F9 with the first two flags set is logged as Ctrl+Shift+F9, the baseline key.
            Keyboard.current.Press(Key.F9, true, true, false);
            Assert.True(Session.Pump(() => Session.Log.Count("Baseline saved") > 0 && Session.Log.Count("(key Ctrl+Shift+F9)") == 1));
            Plugin.TakeBaselineNow.Value = true;
            // The setting acts as a button: it reads back false straight after being set, and the
            // baseline itself follows on the worker.
            Assert.False(Plugin.TakeBaselineNow.Value);
            Assert.True(Session.Pump(() => Session.Log.Count("(config button)") == 1));
            Assert.Equal(2, Count("baseline-"));
            Assert.False(File.Exists(Session.Out("baseline-20200101-000000.txt")));
            Plugin.KeepBaselines.Value = 10;
        }

        [Fact]
        public void ReportReadyListenersAllRunWhenOneThrows()
        {
            int reached = 0;
            Action bad = () => throw new InvalidOperationException("listener broke");
            Action good = () => reached++;
            Api.ReportReady += bad;
            Api.ReportReady += good;
            Api.SetJoin(new[] { "line" });
            Api.ReportReady -= bad;
            Api.ReportReady -= good;
            // The good listener still ran after the bad one threw, and the failure was logged
            // once.
            Assert.Equal(1, reached);
            Assert.Equal(1, Session.Log.Count("A ReportReady listener failed: listener broke"));
        }

        [Fact]
        public void HostWritesJoinReportWhenAFriendJoinsAndReportKeyRepeatsIt()
        {
            Core.SnapshotPlugins();
            Assert.True(Session.Pump(() => Core.Fingerprint != "pending"));
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            // Binding to port 0 lets the system choose a free port, which is then released for the
            // host to use.
            probe.Stop();
            NetworkManager host = Session.Net;
            host.Port = port;
            host.StartHost();

            // The friend: a second manager on this machine, sending what a client's PackCheck sends.
            NetworkManager friend = new GameObject("Friend").AddComponent<NetworkManager>();
            friend.Port = port;
            // Steam id 4242 and the host's own fingerprint, so the report names the client by that
            // id and finds that the fingerprints match.
            friend.NetworkConfig.ConnectionData = Encoding.ASCII.GetBytes("81,4242,PC1:" + Core.Fingerprint);
            friend.StartClient();
            Assert.True(Session.Pump(() => friend.IsConnectedClient));

            string dir = TestGame.Create(TestGame.NewDir(), "2");
            ScanPaths paths = TestGame.Paths(dir);
            // The second game folder supplies different mods, but configs are read from the host's
            // own config folder.
            paths.ConfigDir = Plugin.ScanPaths.ConfigDir;
            var loaded = new List<LoadedPlugin> { new LoadedPlugin { Guid = Plugin.Guid, Name = Plugin.Name, Version = Plugin.Version, Location = Path.Combine(paths.PluginsDir, "PackCheck", "PackCheck.dll") } };
            var header = new Dictionary<string, string> { { "protocol", "1" }, { "version", "1.0.3" } };
            string hello = Scanner.Build(paths, new HashCache(), Plugin.Rules, loaded, null, header, true, true).Manifest.Serialize(false);
            byte[] raw = Protocol.Encode(hello, out bool gz);
            // The serialized manifest is encoded and split into chunks, each sent to the server as
            // a hello message, as a client's plug-in would send it.
            foreach (byte[] chunk in Protocol.Split(Protocol.Hello, gz, 7, raw, 1024))
                using (var w = new FastBufferWriter(chunk.Length, Allocator.Temp))
                {
                    w.WriteBytesSafe(chunk);
                    friend.CustomMessagingManager.SendNamedMessage(Net.HelloMsg, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableFragmentedSequenced);
                }

            // Waits until the compare started by the hello has published its summary, then reads
            // the written report.
            Assert.True(Session.Pump(() => Api.LastJoinSummary.Contains("PackB: you 1.0.1, them 1.0.2")));
            string report = Session.ReadOut("join-latest.txt");
            Assert.Contains("Client: Steam 4242", report);
            Assert.Contains("[dll] plugins/PluginA/PluginA.dll: different file", report);
            Assert.Contains("Fingerprint matches", report);

            int shown = Session.Log.Count("Packs differ from Steam 4242");
            // F9 with only the second flag set logs the last join summary again.
            Keyboard.current.Press(Key.F9, false, true, false);
            Assert.True(Session.Pump(() => Session.Log.Count("Packs differ from Steam 4242") > shown, 2));

            friend.Shutdown();
            host.Shutdown();
            UnityEngine.Object.Destroy(friend.gameObject);
        }
    }
}
