/*
 * Plain holders for game and BepInEx folder paths and for one loaded plugin's identity.
 */
using System;
using System.IO;
using BepInEx;

namespace PackCheck
{
	// where things live
	internal class ScanPaths
	{
		public string GameRoot = "";
		public string DataDir = "";
		public string ExePath = "";
		public string BepInExRoot = "";
		public string ConfigDir = "";
		public string PluginsDir = "";
		public string PatchersDir = "";
		public string CoreDir = "";
		public string ProfileRoot = "";
		public string ProfileName
		{
			// Takes the last folder name of ProfileRoot after trimming trailing slashes, so
			// profiles/Default/ gives Default; any exception yields an empty string.
			get { try { return Path.GetFileName(ProfileRoot.TrimEnd('/', '\\')); } catch { return ""; } }
		}
	}

	internal class LoadedPlugin
	{
		public string Guid = "";
		public string Name = "";
		public string Version = "";
		public string Location = "";
	}
}
