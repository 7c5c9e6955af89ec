// The host example: plays BepInEx's and the game's part around the plug-ins installed in
// <game>/BepInEx/plugins. It sets BepInEx's paths, creates the game's network manager, loads the
// plug-ins, runs about 60 frames a second and takes one command a line from standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

static class Program
{
    /// <summary>
    /// The scene objects the commands create. _menu, _lobby and _hud stay null until the menu or
    /// lobby command first creates them. _player is the profile folder's name, which lobby gives
    /// the local player as its username.
    /// </summary>
    static NetworkManager _net;
    static GameNetworkManager _game;
    static MenuManager _menu;
    static StartOfRound _lobby;
    static HUDManager _hud;
    static string _player;

    /// <summary>
    /// Setup runs in order: BepInEx paths and the two managers come before Chainloader.LoadPlugins,
    /// and ListenToApi comes after it because it looks a loaded plug-in up in
    /// Chainloader.PluginInfos. Returns 2 with no arguments, and 0 after quit or the end of input.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.WriteLine("usage: dotnet run --project example -- <game folder> [profile folder] [game version]");
            return 2;
        }
        string game = Path.GetFullPath(args[0]);
        // With no profile folder, the BepInEx tree sits in the game folder. With one, it sits in
        // the profile: e.g. "<game> /p/alice" gives /p/alice/BepInEx and the player name alice.
        string profile = args.Length > 1 ? Path.GetFullPath(args[1]) : game;
        // Single throws unless the game folder holds exactly one .exe.
        string exe = Directory.GetFiles(game, "*.exe").Single();
        string bepinex = Path.Combine(profile, "BepInEx");
        Paths.GameRootPath = game;
        Paths.ExecutablePath = exe;
        // e.g. Game.exe gives <game>/Game_Data/Managed.
        Paths.ManagedPath = Path.Combine(game, Path.GetFileNameWithoutExtension(exe) + "_Data", "Managed");
        Paths.BepInExRootPath = bepinex;
        Paths.ConfigPath = Path.Combine(bepinex, "config");
        Paths.PluginPath = Path.Combine(bepinex, "plugins");
        Paths.PatcherPluginPath = Path.Combine(bepinex, "patchers");
        Paths.BepInExAssemblyDirectory = Path.Combine(bepinex, "core");
        // TrimEnd drops a trailing slash, so ".../alice/" still gives "alice" rather than an empty
        // name.
        _player = Path.GetFileName(profile.TrimEnd('/', '\\'));
        Steamworks.SteamClient.IsValid = true;
        // Adding the process id gives each running copy its own id, so two copies on one machine
        // differ.
        Steamworks.SteamClient.SteamId = new Steamworks.SteamId { Value = 76561190000000000UL + (ulong)Environment.ProcessId };

        _net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        _game = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        if (args.Length > 2) _game.gameVersionNum = int.Parse(args[2]);
        // Press sends keys through Keyboard.current, so it is set here before any command runs.
        Keyboard.current = new Keyboard();
        Chainloader.LoadPlugins(Paths.PluginPath);
        ListenToApi();

        var input = new BlockingCollection<string>();
        // Console.ReadLine blocks, so a background thread feeds lines into the queue and marks it
        // complete at the end of input. Being a background thread, it doesn't keep the process
        // alive after the loop ends.
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) input.Add(l); input.CompleteAdding(); }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        // Clock time in seconds before which no new command is taken. e.g. "wait 2" run at 5.0 s
        // sets it to 7.0.
        double waitUntil = 0;
        while (true)
        {
            // During a wait, frames keep running; only command intake pauses.
            if (clock.Elapsed.TotalSeconds >= waitUntil)
            {
                if (input.TryTake(out string line))
                {
                    double wait = Run(line.Trim());
                    if (wait < 0) break;
                    waitUntil = clock.Elapsed.TotalSeconds + wait;
                }
                else if (input.IsCompleted) break;
            }
            // One engine frame per pass whether or not a command ran. The 16 ms sleep gives
            // roughly 60 frames a second, less the time the frame itself takes.
            EngineLoop.Frame();
            Thread.Sleep(16);
        }
        // Reached on quit or when standard input ends with the queue empty.
        _net.Shutdown();
        return 0;
    }

    /// <summary>Runs one command; gives the seconds to wait before the next, or -1 to quit.</summary>
    static double Run(string line)
    {
        // At most four parts, so the value of "set" keeps its spaces: "set General Name My pack"
        // gives w[3] = "My pack".
        string[] w = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        // A blank line is not echoed and adds no wait.
        if (w.Length == 0) return 0;
        Console.WriteLine("> " + line);
        switch (w[0])
        {
            case "menu":
                // Leave first removes the lobby and HUD. The old menu is destroyed so only one
                // MenuManager exists.
                Leave();
                if (_menu != null) Object.Destroy(_menu.gameObject);
                _menu = new GameObject("MenuManager").AddComponent<MenuManager>();
                break;
            case "ok":
                if (_menu != null && _menu.menuNotification != null) _menu.menuNotification.SetActive(false);
                break;
            case "host":
                _net.Port = int.Parse(w[1]);
                _net.StartHost();
                break;
            case "join":
                // Connection data is set before StartClient, so what
                // SetConnectionDataBeforeConnecting and postfixes on it, such as
                // Hooks.AfterSetConnectionData, put there goes with the join request.
                _game.SetConnectionDataBeforeConnecting();
                _net.Port = int.Parse(w[1]);
                _net.StartClient();
                break;
            case "leave":
                // Networking stops before the scene objects go. Unlike menu, which also calls
                // Leave, this command calls Shutdown.
                _net.Shutdown();
                Leave();
                break;
            case "lobby":
                if (_menu != null) Object.Destroy(_menu.gameObject);
                _lobby = new GameObject("StartOfRound").AddComponent<StartOfRound>();
                _hud = new GameObject("HUDManager").AddComponent<HUDManager>();
                // The local player takes slot 0 of allPlayerScripts, and ClientPlayerList maps
                // this client's id to that slot.
                _game.localPlayerController = new PlayerControllerB { playerUsername = _player };
                _lobby.allPlayerScripts[0] = _game.localPlayerController;
                _lobby.ClientPlayerList[_net.LocalClientId] = 0;
                break;
            case "key":
                Press(w[1]);
                break;
            case "set":
                // The value is optional and becomes an empty string when absent.
                SetConfig(w[1], w[2], w.Length > 3 ? w[3] : "");
                break;
            case "wait":
                // Invariant culture makes "0.5" parse the same in every locale.
                return double.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture);
            case "quit":
                return -1;
            default:
                // An unknown command prints the list and adds no wait.
                Console.WriteLine("Commands: menu, ok, host PORT, join PORT, leave, lobby, key COMBO, set SECTION KEY VALUE, wait SECONDS, quit");
                break;
        }
        return 0;
    }

    /// <summary>
    /// Leaves the network state alone; callers that need it stopped call Shutdown themselves.
    /// </summary>
    static void Leave()
    {
        if (_lobby != null) Object.Destroy(_lobby.gameObject);
        if (_hud != null) Object.Destroy(_hud.gameObject);
        _game.localPlayerController = null;
    }

    // "Ctrl+Shift+F9": the modifiers and one key, held for one frame.
    static void Press(string combo)
    {
        // Names match without case, e.g. "ctrl+shift+f9". With only modifiers, the key stays
        // Key.None. If two keys are named, the later one wins, and an unknown name makes
        // Enum.Parse throw.
        bool ctrl = false, shift = false, alt = false;
        Key key = Key.None;
        foreach (string part in combo.Split('+'))
        {
            if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase)) ctrl = true;
            else if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase)) shift = true;
            else if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase)) alt = true;
            else key = Enum.Parse<Key>(part, true);
        }
        Keyboard.current.Press(key, ctrl, shift, alt);
    }

    // What an in-game config editor does: set the entry's value while the game runs.
    static void SetConfig(string section, string key, string value)
    {
        // The first plug-in in PluginInfos order that has the entry takes the value. A null from
        // the indexer means this plug-in lacks the setting, so the search goes on.
        foreach (PluginInfo info in Chainloader.PluginInfos.Values)
        {
            ConfigEntryBase entry = info.Instance.Config[section, key];
            if (entry == null) continue;
            entry.SetSerializedValue(value);
            return;
        }
        Console.WriteLine("No setting [" + section + "] " + key + ".");
    }

    // The plug-in's Api, as another plug-in uses it (here through reflection, as a soft dependency).
    static void ListenToApi()
    {
        // Does nothing when that plug-in isn't loaded. Reflection lets the host run without
        // referencing its assembly.
        if (!Chainloader.PluginInfos.TryGetValue("talvotor.packcheck", out PluginInfo info)) return;
        Type api = info.Instance.GetType().Assembly.GetType("PackCheck.Api");
        // Reads both static string[] properties (GetValue(null)) and prints only those that aren't
        // empty.
        Action ready = () =>
        {
            foreach (string name in new[] { "LastJoinSummary", "DriftSummary" })
            {
                var lines = (string[])api.GetProperty(name).GetValue(null);
                if (lines.Length > 0) Console.WriteLine("[Api." + name + "] " + string.Join(" | ", lines));
            }
        };
        // A null target adds the handler to a static event.
        api.GetEvent("ReportReady").AddEventHandler(null, ready);
    }
}
