/*
 * BepInEx entry point that wires the mod together at load. Awake binds every config entry, stops
 * early if the master switch is off, records the loader's folder layout in ScanPaths, builds Rules
 * from the config strings and subscribes to config changes. Only then does it install the log
 * watcher, hook four game methods with Harmony postfixes, create a hidden persistent GameObject
 * carrying Runner, and start Worker and the first scan. Rules depends on bound config, so
 * BindConfig must precede RebuildRules and the change handler. Any exception during startup is
 * logged and the remaining steps are skipped.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace PackCheck
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id when the hooks are applied.
        /// </summary>
        public const string Guid = "talvotor.packcheck";
        public const string Name = "PackCheck";
        public const string Version = "1.0.3";
        internal const int ProtocolVersion = 1;

        /// <summary>
        /// Log is assigned before the try in Awake, so it is set even when startup fails.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;
        /// <summary>
        /// Rules is replaced as a whole object by RebuildRules, never edited in place; volatile
        /// makes a reader on another thread see the latest reference. It starts as Defaults, so it
        /// has a value before config is bound.
        /// </summary>
        internal static volatile Rules Rules = PackCheck.Rules.Defaults();

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> CheckOnJoin;
        internal static ConfigEntry<bool> SendJoinFingerprint;
        internal static ConfigEntry<bool> ShowReportWhenClient;
        internal static ConfigEntry<int> HelloTimeoutSeconds;
        internal static ConfigEntry<int> ChunkKB;
        internal static ConfigEntry<int> MaxDetailKB;
        internal static ConfigEntry<int> ChatLines;
        internal static ConfigEntry<int> KeepFiles;
        internal static ConfigEntry<bool> ShowTip;
        internal static ConfigEntry<bool> UseChat;
        internal static ConfigEntry<string> ReportKey;
        internal static ConfigEntry<string> BaselineKey;
        internal static ConfigEntry<bool> CheckOnLaunch;
        internal static ConfigEntry<bool> AutoCreateBaseline;
        internal static ConfigEntry<bool> PopupOnLikelyReset;
        internal static ConfigEntry<bool> TakeBaselineNow;
        internal static ConfigEntry<int> KeepBaselines;
        internal static ConfigEntry<string> FrozenGamePath;
        internal static ConfigEntry<string> ExpectedBuildGuid;
        internal static ConfigEntry<string> ExpectedAssemblySha256;
        internal static ConfigEntry<bool> WarnIfSteamCopy;
        internal static ConfigEntry<string> OwnModFolders;
        internal static ConfigEntry<string> OwnModSkipFiles;
        internal static ConfigEntry<string> IgnoreConfigs;
        internal static ConfigEntry<string> InfoConfigs;
        internal static ConfigEntry<string> HostSyncedConfigs;
        internal static ConfigEntry<string> IgnoreKeys;
        internal static ConfigEntry<string> InfoKeyPatterns;
        internal static ConfigEntry<string> AllowedExtraPlugins;

        /// <summary>
        /// ScanPaths and OutDir are set only when the master switch is on; with it off they stay
        /// null.
        /// </summary>
        internal static ScanPaths ScanPaths;
        internal static string OutDir;

        /// <summary>
        /// Used only as examples in the Game section descriptions. Those entries default to blank,
        /// so no build or hash check runs unless a user pastes a value in.
        /// </summary>
        internal const string V81BuildGuid = "2ef0cde3b693468cbb8621cc6980bb67";
        internal const string V81AssemblySha256 = "5f7db5538b78dc408845a3002907619785ac9f9c6b6059d13dc9a602d9b65731";

        private void Awake()
        {
            Log = Logger;
            Instance = this;
            try
            {
                BindConfig();
                // Returning here skips the hooks, the runner, the worker and the change handler.
                // Turning Enabled on later therefore has no effect until the next launch.
                if (!Enabled.Value)
                {
                    Logger.LogInfo(Name + " " + Version + " is switched off in its config (General/Enabled).");
                    return;
                }
                // DataDir is the parent of the Managed folder. ProfileRoot is the parent of the
                // BepInEx folder; trimming trailing separators first matters, because a path such
                // as "Profile/BepInEx/" would otherwise yield "Profile/BepInEx" itself instead of
                // "Profile".
                ScanPaths = new ScanPaths
                {
                    GameRoot = Paths.GameRootPath,
                    ExePath = Paths.ExecutablePath,
                    DataDir = Path.GetDirectoryName(Paths.ManagedPath),
                    BepInExRoot = Paths.BepInExRootPath,
                    ConfigDir = Paths.ConfigPath,
                    PluginsDir = Paths.PluginPath,
                    PatchersDir = Paths.PatcherPluginPath,
                    CoreDir = Paths.BepInExAssemblyDirectory,
                    ProfileRoot = Path.GetDirectoryName(Paths.BepInExRootPath.TrimEnd('/', '\\')),
                };
                // Report and baseline files go to a folder named after the plugin under the
                // BepInEx root.
                OutDir = Path.Combine(Paths.BepInExRootPath, Name);
                RebuildRules();
                // Every setting change rebuilds Rules, whether or not it is a rule setting.
                // TakeBaselineNow works as a one-shot button: it is reset to false before the
                // baseline is taken. That reset fires this handler again, which rebuilds Rules
                // once more but finds the value false, so it does not loop.
                Config.SettingChanged += (s, e) =>
                {
                    try
                    {
                        RebuildRules();
                        if (e != null && e.ChangedSetting == TakeBaselineNow && TakeBaselineNow.Value)
                        {
                            TakeBaselineNow.Value = false;
                            Core.TakeBaseline("config button");
                        }
                    }
                    catch (Exception x) { Logger.LogWarning("Config change: " + x.Message); }
                };
                // Hooks, runner and worker start only after config, paths and Rules exist, because
                // all of them can run code that reads those fields.
                LogWatch.Install();
                ApplyPatches(new Harmony(Guid));
                var go = new GameObject("PackCheckRunner");
                // HideAndDontSave keeps the runner out of the hierarchy and scene saves;
                // DontDestroyOnLoad keeps it alive across scene loads.
                go.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(go);
                go.AddComponent<Runner>();
                Worker.Start();
                Core.StartInitialScan();
                Logger.LogInfo(Name + " " + Version + " loaded. Profile " + ScanPaths.ProfileName +
                    ", game at " + ScanPaths.GameRoot +
                    ". Join check " + (CheckOnJoin.Value ? "on" : "off") + ", drift check " + (CheckOnLaunch.Value ? "on" : "off") +
                    ". Keys: " + ReportKey.Value + " (repeat report), " + BaselineKey.Value + " (take baseline).");
            }
            catch (Exception e)
            {
                // Logs the full exception with its stack. Steps before the failing one have
                // already taken effect, and the later ones never run.
                Logger.LogError("PackCheck failed to start and is inactive this session: " + e);
            }
        }

        private void OnDestroy()
        {
        }

        /// <summary>
        /// Config.Bind returns the value stored in the plugin's cfg file if one exists, else the
        /// default. Entries with an AcceptableValueRange are held inside that range by BepInEx, for
        /// example HelloTimeoutSeconds between 10 and 600.
        /// </summary>
        private void BindConfig()
        {
            Enabled = Config.Bind("General", "Enabled", true, "Master switch.");
            CheckOnJoin = Config.Bind("Join", "CheckOnJoin", true,
                "Host: compare packs when a client joins. Client: reply to the host's check.");
            SendJoinFingerprint = Config.Bind("Join", "SendJoinFingerprint", true,
                "Client: add a short pack fingerprint (,PC1:<hash>) to the join request (Steam mode only). The game ignores it; the host's PackCheck logs whether it matches.");
            HelloTimeoutSeconds = Config.Bind("Join", "HelloTimeoutSeconds", 45,
                new ConfigDescription("Host: give up waiting for a client's PackCheck reply after this many seconds.", new AcceptableValueRange<int>(10, 600)));
            ChunkKB = Config.Bind("Join", "ChunkKB", 8,
                new ConfigDescription("Largest piece of data per network message, in KB.", new AcceptableValueRange<int>(1, 60)));
            MaxDetailKB = Config.Bind("Join", "MaxDetailKB", 512,
                new ConfigDescription("Client: cap on the config detail sent to the host, in KB (before compression).", new AcceptableValueRange<int>(16, 4096)));
            ShowReportWhenClient = Config.Bind("Join", "ShowReportWhenClient", false,
                "When you join someone else, ask their PackCheck for the summary and show it in your chat.");

            // A value of 0 leaves only the HUD tip and no chat lines.
            ChatLines = Config.Bind("Report", "ChatLines", 5, new ConfigDescription(
                "Most lines in the local chat summary (0 = tip only).", new AcceptableValueRange<int>(0, 20)));
            ShowTip = Config.Bind("Report", "ShowTip", true, "Show a HUD tip when differences are found.");
            UseChat = Config.Bind("Report", "UseChat", false,
                "Write PackCheck results into the local chat. Off: results go to the log and BepInEx/PackCheck files only (plus the HUD tip when something differs).");
            ReportKey = Config.Bind("Report", "ReportKey", "Shift+F9", "Repeat the last join summary in chat (and re-run the check if hashes were still pending). Modifiers: Ctrl, Shift, Alt.");
            KeepFiles = Config.Bind("Report", "KeepFiles", 30, new ConfigDescription("Old join and drift report files kept.", new AcceptableValueRange<int>(1, 500)));

            CheckOnLaunch = Config.Bind("Drift", "CheckOnLaunch", true,
                "Compare configs with the baseline at the main menu and on the first lobby load.");
            BaselineKey = Config.Bind("Drift", "BaselineKey", "Ctrl+Shift+F9", "Take a new baseline now.");
            AutoCreateBaseline = Config.Bind("Drift", "AutoCreateBaseline", true,
                "Create a baseline automatically on first run (after the first lobby load) if there is none.");
            PopupOnLikelyReset = Config.Bind("Drift", "PopupOnLikelyReset", true,
                "Main-menu pop-up when settings look reset to defaults or a config looks regenerated.");
            KeepBaselines = Config.Bind("Drift", "KeepBaselines", 10,
                new ConfigDescription("Old baselines kept.", new AcceptableValueRange<int>(1, 100)));
            TakeBaselineNow = Config.Bind("Drift", "TakeBaselineNow", false,
                "Set to true (e.g. in LethalConfig) to take a baseline now; it switches itself back off.");

            FrozenGamePath = Config.Bind("Game", "FrozenGamePath", "",
                "Folder of a separate, frozen game copy you launch instead of the Steam one (optional). Blank = no frozen copy; the Steam-copy menu line is off.");
            ExpectedBuildGuid = Config.Bind("Game", "ExpectedBuildGuid", "",
                "Unity build GUID (boot.config) the game files should have, e.g. " + V81BuildGuid + " for v81. Main-menu pop-up when they don't match. Blank = don't check.");
            ExpectedAssemblySha256 = Config.Bind("Game", "ExpectedAssemblySha256", "",
                "SHA-256 the game's Assembly-CSharp.dll should have, e.g. " + V81AssemblySha256 + " for v81. Main-menu pop-up when it doesn't match. Blank = don't check.");
            WarnIfSteamCopy = Config.Bind("Game", "WarnIfSteamCopy", false,
                "Show an info line in the main menu when running the Steam copy instead of the frozen one. Needs FrozenGamePath.");

            // Defaults for the Hashing and Ignore entries come from Rules' Def* constants; the
            // entries hold comma-separated lists that Rules.From parses.
            OwnModFolders = Config.Bind("Hashing", "OwnModFolders", PackCheck.Rules.DefOwnModFolders,
                "Extra plugins/ folders whose every file is hashed and compared (comma-separated folder names). Folders of plugins whose GUID starts with talvotor. are added automatically.");
            OwnModSkipFiles = Config.Bind("Hashing", "OwnModSkipFiles", PackCheck.Rules.DefOwnModSkipFiles,
                "Files in those mod folders that are never compared (backups, per-player settings). Name patterns, or Folder/name (* doesn't cross /).");

            IgnoreConfigs = Config.Bind("Ignore", "IgnoreConfigs",
                PackCheck.Rules.DefIgnoreConfigs,
                "Config files never compared (per-player or per-machine). Globs relative to BepInEx/config; ** matches subfolders.");
            InfoConfigs = Config.Bind("Ignore", "InfoConfigs",
                PackCheck.Rules.DefInfoConfigs,
                "Config files whose differences are shown but not counted (client-side visuals/audio/loader settings).");
            HostSyncedConfigs = Config.Bind("Ignore", "HostSyncedConfigs",
                PackCheck.Rules.DefHostSynced,
                "Differences shown as \"host's value applies\" (not counted). Entries are file or file|section|key.");
            IgnoreKeys = Config.Bind("Ignore", "IgnoreKeys",
                PackCheck.Rules.DefIgnoreKeys,
                "file|section|key patterns (* wildcards) never compared. Keys whose description says Read-only are also skipped.");
            InfoKeyPatterns = Config.Bind("Ignore", "InfoKeyPatterns",
                PackCheck.Rules.DefInfoKeyPatterns,
                "Key-name patterns treated as per-player preferences (shown, not counted).");
            AllowedExtraPlugins = Config.Bind("Ignore", "AllowedExtraPlugins",
                PackCheck.Rules.DefAllowedExtra,
                "Plugin GUIDs allowed on one side only. If both sides have one and they differ, that still counts.");
        }

        /// <summary>
        /// Reads all eight list settings and installs the result with one assignment, so a reader
        /// sees either the old rule set or the new one, never a mix.
        /// </summary>
        internal static void RebuildRules()
        {
            Rules = PackCheck.Rules.From(IgnoreConfigs.Value, InfoConfigs.Value, HostSyncedConfigs.Value,
                IgnoreKeys.Value, InfoKeyPatterns.Value, AllowedExtraPlugins.Value,
                OwnModFolders.Value, OwnModSkipFiles.Value);
        }

        /// <summary>
        /// Each hook is attached separately, so a missing or failing target turns off only its own
        /// feature and the others still install.
        /// </summary>
        private void ApplyPatches(Harmony h)
        {
            Patch(h, typeof(GameNetworkManager), "SetConnectionDataBeforeConnecting", "AfterSetConnectionData", "join fingerprint (stage 0, client)");
            Patch(h, typeof(GameNetworkManager), "ConnectionApproval", "AfterConnectionApproval", "join fingerprint check (stage 0, host)");
            Patch(h, typeof(MenuManager), "Start", "AfterMenuStart", "main-menu drift check");
            Patch(h, typeof(StartOfRound), "Start", "AfterStartOfRoundStart", "lobby drift pass");
        }

        /// <summary>
        /// AccessTools.Method finds the target at any visibility. A missing target is logged and
        /// skipped. The postfix is looked up by name on Hooks, and an error there, or anywhere in
        /// patching, is caught so it can't stop startup.
        /// </summary>
        private void Patch(Harmony h, Type type, string method, string postfix, string feature)
        {
            try
            {
                MethodInfo target = AccessTools.Method(type, method);
                if (target == null)
                {
                    Logger.LogWarning("Can't find " + type.Name + "." + method + "; " + feature + " is off.");
                    return;
                }
                h.Patch(target, postfix: new HarmonyMethod(typeof(Hooks), postfix));
            }
            catch (Exception e)
            {
                Logger.LogWarning("Couldn't hook " + type.Name + "." + method + " (" + feature + " is off): " + e.Message);
            }
        }
    }
}
