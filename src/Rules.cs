/*
 * Holds pattern lists that sort config files and keys into Ignored, Info or Mismatch, and that
 * decide whether a plugin GUID is an allowed extra, a folder is an own mod folder, or a file under
 * one is skipped. Defaults and From fill every list by passing one string each to Util.SplitList.
 * KeyLevel calls FileLevel first and then adds read-only, ignored-key, host-synced and per-player
 * checks, so a whole-file ignore beats every key rule.
 */
using System.Collections.Generic;

namespace PackCheck
{
	internal class Rules
	{
		// Glob patterns, one list per category.

		public List<string> IgnoreConfigs = new List<string>();
		public List<string> InfoConfigs = new List<string>();
		/// <summary>
		/// Mixes two pattern forms: bare path patterns, read by AnyPath for whole files, and
		/// path|Section|Key patterns, read by AnyKey for single keys; each helper skips the form it
		/// doesn't handle.
		/// </summary>
		public List<string> HostSyncedConfigs = new List<string>();
		public List<string> IgnoreKeys = new List<string>();
		public List<string> InfoKeyPatterns = new List<string>();
		public List<string> AllowedExtraPlugins = new List<string>();
		public List<string> OwnModFolders = new List<string>();
		public List<string> OwnModSkipFiles = new List<string>();

		internal const string DefIgnoreConfigs = "BepInEx.cfg, ainavt.lc.lethalconfig.cfg, com.rune580.LethalCompanyInputUtils.cfg, controls/**, talvotor.perfwatcher.cfg, talvotor.packcheck.cfg, talvotor.menuscrollfix.cfg, EliteMasterEric-Coroner/*.xml, MoreSuitsConfig/README.txt";
		internal const string DefInfoConfigs = "LethalPerformance.cfg, com.fumiko.CullFactory.cfg, soundpack.LethalResonance.cfg, AntlerShed.EnemySkinRegistry/config.json, antlershed.lethalcompany.enemyskinregistry.cfg, AutoHookGenPatcher.cfg, HookGenPatcher.cfg, FixPluginTypesSerialization.cfg, MonkeyInjectionLibrary.cfg";
		/// <summary>
		/// The moonrotation entries are key patterns, so only RotateEvery and PercentShown in that
		/// file are host-synced; its other keys are judged like any other key.
		/// </summary>
		internal const string DefHostSynced = "talvotor.SimpleTeamLives.cfg, com.malco.lethalcompany.moreshipupgrades.cfg, talvotor.moonrotation.cfg|General|RotateEvery, talvotor.moonrotation.cfg|General|PercentShown";
		internal const string DefIgnoreKeys = "talvotor.moonrotation.cfg|Info|MoonsInRange, FixPluginTypesSerialization.cfg|*|LastDownloadedGUID, nomnomab.rollinggiant.cfg|*|__version";
		internal const string DefInfoKeyPatterns = "*Volume*, *Keybind*, *Sensitivity*, *Key, MenuMusicVolume, AlwaysShowNews";
		internal const string DefAllowedExtra = "talvotor.oddsdump, talvotor.definitelynotcheats";
		internal const string DefOwnModFolders = "";
		internal const string DefOwnModSkipFiles = "*.bak, *.old, *.pdb, *backup*, *DefinitelyNotCheats/settings.json";

		internal static Rules Defaults()
		{
			return From(DefIgnoreConfigs, DefInfoConfigs, DefHostSynced, DefIgnoreKeys, DefInfoKeyPatterns,
				DefAllowedExtra, DefOwnModFolders, DefOwnModSkipFiles);
		}

		internal static Rules From(string ignoreConfigs, string infoConfigs, string hostSynced, string ignoreKeys,
			string infoKeyPatterns, string allowedExtra, string ownFolders, string ownSkip)
		{
			Rules r = new Rules();
			r.IgnoreConfigs = Util.SplitList(ignoreConfigs);
			r.InfoConfigs = Util.SplitList(infoConfigs);
			r.HostSyncedConfigs = Util.SplitList(hostSynced);
			r.IgnoreKeys = Util.SplitList(ignoreKeys);
			r.InfoKeyPatterns = Util.SplitList(infoKeyPatterns);
			r.AllowedExtraPlugins = Util.SplitList(allowedExtra);
			r.OwnModFolders = Util.SplitList(ownFolders);
			r.OwnModSkipFiles = Util.SplitList(ownSkip);
			return r;
		}

		// path-only patterns match whole file paths; "path|Section|Key" patterns match keys
		static bool AnyPath(List<string> patterns, string path)
		{
			foreach (string p in patterns)
				if (p.IndexOf('|') < 0 && Util.PathGlob(p, path)) return true;
			return false;
		}

		static bool AnyKey(List<string> patterns, string path, string section, string key)
		{
			foreach (string p in patterns)
			{
				string[] t = p.Split('|');
				// Only patterns with exactly three '|' parts count; a bare path pattern splits
				// into one part and is skipped. Example: nomnomab.rollinggiant.cfg|*|__version
				// matches key __version in any section of that file.
				if (t.Length == 3 && Util.Wild(t[0], path) && Util.Wild(t[1], section) && Util.Wild(t[2], key))
					return true;
			}
			return false;
		}

		internal Level FileLevel(string path)
		{
			if (AnyPath(IgnoreConfigs, path)) return Level.Ignored;
			if (AnyPath(InfoConfigs, path) || AnyPath(HostSyncedConfigs, path)) return Level.Info;
			return Level.Mismatch;
		}

		internal bool IsHostSyncedFile(string path)
		{
			return AnyPath(HostSyncedConfigs, path);
		}

		internal bool IsIgnoredKey(string path, CfgEntry e)
		{
			return e.ReadOnly || AnyKey(IgnoreKeys, path, e.Section, e.Key);
		}

		internal Level KeyLevel(string path, string section, string key, bool readOnly, out string note)
		{
			note = null;
			Level fl = FileLevel(path);
			if (fl == Level.Ignored) return Level.Ignored;
			// Checked after the file-level ignore, so keys in ignored files get no note; read-only
			// keys are ignored even in files that would mismatch.
			if (readOnly) { note = "read-only, written by the mod"; return Level.Ignored; }
			if (AnyKey(IgnoreKeys, path, section, key)) return Level.Ignored;
			// Comes before the file's own Info check so a host-synced file gets the host-synced
			// note, even though FileLevel already rated it Info.
			if (IsHostSyncedFile(path) || AnyKey(HostSyncedConfigs, path, section, key))
			{ note = "host-synced: host's value applies"; return Level.Info; }
			if (fl == Level.Info) { note = "client-side setting"; return Level.Info; }
			// Last fallback, tested against the key name alone with path and section left out, so
			// MenuMusicVolume is Info in any file not already decided.
			foreach (string p in InfoKeyPatterns)
				if (Util.Wild(p, key)) { note = "per-player setting"; return Level.Info; }
			return Level.Mismatch;
		}

		internal bool IsAllowedExtra(string guid)
		{
			return Hashing.Contains(AllowedExtraPlugins, guid);
		}

		internal bool IsOwnFolder(string folder)
		{
			return Hashing.Contains(OwnModFolders, folder);
		}

		internal bool SkipOwnFile(string rel)
		{
			string bare = rel;
			int i = rel.LastIndexOf('/');
			if (i >= 0) bare = rel.Substring(i + 1);
			foreach (string p in OwnModSkipFiles)
			{
				// Patterns with a folder part, such as *DefinitelyNotCheats/settings.json, are
				// matched against the full relative path; the rest only against the text after the
				// last '/', so *.bak skips a .bak file at any depth.
				if (p.IndexOf('/') >= 0) { if (Util.PathGlob(p, rel)) return true; continue; }
				if (Util.Wild(p, bare)) return true;
			}
			return false;
		}
	}
}
