// Test helpers: a small game folder on disk, and one plug-in session started the way the host
// example starts it (BepInEx paths, the game's network manager, the chainloader, frames).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using PackCheck;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PackCheck.Tests
{
    /// <summary>
    /// Builds throwaway game folders and the ScanPaths that describe them; Session and tests share
    /// its layout.
    /// </summary>
    internal static class TestGame
    {
        /// <summary>A game folder with BepInEx; variant "1" and "2" differ in one plug-in DLL, a
        /// package version, an own-mod file and a config value.</summary>
        internal static string Create(string dir, string variant)
        {
            // Both paths are derived once so every plug-in file below lands under BepInEx/plugins.
            string bep = Path.Combine(dir, "BepInEx"), plugins = Path.Combine(bep, "plugins");
            Write(Path.Combine(dir, "Game.exe"), "exe");
            Write(Path.Combine(dir, "UnityPlayer.dll"), "player");
            Write(Path.Combine(dir, "Game_Data", "boot.config"), "build-guid=0123abcd\n");
            Write(Path.Combine(dir, "Game_Data", "Managed", "Assembly-CSharp.dll"), "game code");
            // Lives comes out as 4 plus the variant number, so variant "1" writes 5 (equal to the
            // stated default) and "2" writes 6; a non-numeric variant makes int.Parse throw.
            Write(Path.Combine(bep, "config", "some.mod.cfg"),
                "[General]\n\n## Lives per round.\n# Setting type: Int32\n# Default value: 5\nLives = " + (4 + int.Parse(variant)) + "\n");
            Write(Path.Combine(plugins, "PluginA", "PluginA.dll"), "plugin A build " + variant);
            // The version_number ends in the variant, giving 1.0.1 or 1.0.2.
            Write(Path.Combine(plugins, "PackB", "manifest.json"), "{\"name\":\"PackB\",\"version_number\":\"1.0." + variant + "\"}");
            Write(Path.Combine(plugins, "OwnMod", "own.txt"), "own " + variant);
            Directory.CreateDirectory(Path.Combine(plugins, "PackCheck"));
            // The assembly holding Plugin is copied into its own plug-in folder so the chainloader
            // can find it there; the true flag overwrites an earlier copy.
            File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(plugins, "PackCheck", "PackCheck.dll"), true);
            return dir;
        }

        internal static void Write(string path, string text)
        {
            // Parent folders are created first, so any nested path can be written in one call;
            // existing files are overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Mirrors the folder layout Create writes and Session assigns to BepInEx.Paths, with
        /// ProfileRoot set to the game root; the patchers and core folders are named but Create
        /// does not make them.
        /// </summary>
        internal static ScanPaths Paths(string dir)
        {
            string bep = Path.Combine(dir, "BepInEx");
            return new ScanPaths
            {
                GameRoot = dir, ExePath = Path.Combine(dir, "Game.exe"), DataDir = Path.Combine(dir, "Game_Data"),
                BepInExRoot = bep, ConfigDir = Path.Combine(bep, "config"), PluginsDir = Path.Combine(bep, "plugins"),
                PatchersDir = Path.Combine(bep, "patchers"), CoreDir = Path.Combine(bep, "core"), ProfileRoot = dir,
            };
        }

        internal static string NewDir()
        {
            // The GUID in "N" format gives 32 hex digits without hyphens, so every call yields a
            // fresh folder under the temp path.
            return Path.Combine(Path.GetTempPath(), "packcheck-tests", Guid.NewGuid().ToString("N"));
        }
    }

    /// <summary>
    /// Keeps every BepInEx log message so tests can count how often a text appeared.
    /// </summary>
    internal class LogLines : ILogListener
    {
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Adding and counting share a lock because log events may come from other threads;
        /// appending "" turns a null message into an empty line.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs e) { lock (_lines) _lines.Add(e.Data + ""); }
        /// <summary>
        /// Counts lines containing the text by a case-sensitive substring match.
        /// </summary>
        public int Count(string part) { lock (_lines) return _lines.Count(l => l.Contains(part)); }
        public void Dispose() { }
    }

    /// <summary>The one plug-in session of this test run, started as the host example starts it.</summary>
    internal static class Session
    {
        internal static readonly string Game;
        internal static readonly string OutDir;
        internal static readonly LogLines Log = new LogLines();
        internal static readonly NetworkManager Net;
        internal static readonly GameNetworkManager GameNet;

        /// <summary>
        /// Runs once, on first use of any Session member; the paths, log listener, Steam id,
        /// network managers and keyboard are set before the chainloader starts, so the plug-in sees
        /// them during startup.
        /// </summary>
        static Session()
        {
            Game = TestGame.Create(TestGame.NewDir(), "1");
            string bep = Path.Combine(Game, "BepInEx");
            BepInEx.Paths.GameRootPath = Game;
            BepInEx.Paths.ExecutablePath = Path.Combine(Game, "Game.exe");
            BepInEx.Paths.ManagedPath = Path.Combine(Game, "Game_Data", "Managed");
            BepInEx.Paths.BepInExRootPath = bep;
            BepInEx.Paths.ConfigPath = Path.Combine(bep, "config");
            BepInEx.Paths.PluginPath = Path.Combine(bep, "plugins");
            BepInEx.Paths.PatcherPluginPath = Path.Combine(bep, "patchers");
            BepInEx.Paths.BepInExAssemblyDirectory = Path.Combine(bep, "core");
            OutDir = Path.Combine(bep, "PackCheck");
            Logger.Listeners.Add(Log);
            Steamworks.SteamClient.SteamId = new Steamworks.SteamId { Value = 765 };
            Net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            GameNet = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            Keyboard.current = new Keyboard();
            Chainloader.LoadPlugins(BepInEx.Paths.PluginPath);
            // Frames are run until Core reports its first pass done, within the default 15
            // seconds.
            Pump(() => Core.InitialDone);
        }

        /// <summary>Starts the session once (the static constructor does the work).</summary>
        internal static void Start() { }

        /// <summary>Runs frames until the condition holds or the time is up.</summary>
        internal static bool Pump(Func<bool> until, double seconds = 15)
        {
            // The do-while runs at least one frame even when seconds is zero or less, and checks
            // the condition after each frame.
            var sw = Stopwatch.StartNew();
            do
            {
                EngineLoop.Frame();
                if (until()) return true;
                Thread.Sleep(10);
            } while (sw.Elapsed.TotalSeconds < seconds);
            return false;
        }

        internal static string Out(string name) { return Path.Combine(OutDir, name); }
        /// <summary>
        /// A missing output file reads as an empty string, so tests can compare content without
        /// checking existence first.
        /// </summary>
        internal static string ReadOut(string name) { return File.Exists(Out(name)) ? File.ReadAllText(Out(name)) : ""; }
    }
}
