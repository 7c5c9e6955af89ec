/*
 * Runs the mod's per-frame work on a Unity component. Update drains Worker, fires due timers set
 * by After, snapshots plugins once 30 seconds have passed since Core.StartedAt, ticks the join
 * check, polls hotkeys and retries a pending lobby chat line. Chat goes through
 * HUDManager.AddChatMessage found by reflection; menu popups fall back to chat and then to one
 * queued text. OnGUI draws Core.MenuInfoLine until it expires.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace PackCheck
{
	internal class Runner : MonoBehaviour
	{
		internal static MenuManager Menu;
		static readonly List<KeyValuePair<float, Action>> Timers = new List<KeyValuePair<float, Action>>();
		static string _queuedPopup;         // shown later by ShowQueuedPopup

		internal static void After(float seconds, Action a)
		{
			Timers.Add(new KeyValuePair<float, Action>(Time.realtimeSinceStartup + seconds, a));
		}

		int _netErrors;
		int _uiErrors;
		float _nextLobbyChat;

		void Update()
		{
			Worker.Drain(0.2);
			float now = Time.realtimeSinceStartup;
			// Walks backwards so RemoveAt leaves unvisited entries in place; timers added by a
			// running action land past index i and wait for a later frame.
			for (int i = Timers.Count - 1; i >= 0; i--)
			{
				if (Timers[i].Key > now) continue;
				Action a = Timers[i].Value;
				// Removed before running, so a throwing action is logged once and not retried.
				Timers.RemoveAt(i);
				try { a(); } catch (Exception e) { Plugin.Log.LogWarning("Timer: " + e.Message); }
			}
			if (Core.Plugins == null && now - Core.StartedAt > 30f)
				try { Core.SnapshotPlugins(); } catch (Exception e) { Plugin.Log.LogWarning("Plugin snapshot: " + e.Message); }
			// Each of the two error counters allows 20 failures; after that its step is skipped
			// for the rest of this component's life.
			if (_netErrors < 20) try { Net.Tick(); } catch (Exception e)
			{
				_netErrors++;
				Plugin.Log.LogWarning("Join check error " + _netErrors + "/20" + (_netErrors >= 20 ? " (join check off until restart)" : "") + ": " + e.Message);
			}
			if (_uiErrors < 20) try
			{
				Keys();
				LobbyChat(now);
			}
			catch (Exception e)
			{
				_uiErrors++;
				Plugin.Log.LogWarning("UI error " + _uiErrors + "/20: " + e.Message);
			}
		}

		// Retries the pending lobby chat line once a second until it is sent.
		void LobbyChat(float now)
		{
			if (Core.PendingLobbyChat == null || now < _nextLobbyChat) return;
			_nextLobbyChat = now + 1f;
			// Chat also returns true when UseChat is off, so the line is then used up by being
			// logged.
			if (Chat(Core.PendingLobbyChat)) Core.PendingLobbyChat = null;
		}

		struct KeyCombo { public Key Key; public bool Ctrl, Shift, Alt, Valid; }

		KeyCombo _reportKey, _baselineKey;
		string _reportKeyText, _baselineKeyText;

		static KeyCombo ParseKey(string s)
		{
			KeyCombo k = new KeyCombo();
			if (string.IsNullOrEmpty(s)) return k;
			// Example: Ctrl+Shift+F9 sets Ctrl, Shift and Key F9; names are case-insensitive,
			// unknown parts are dropped, and a later key name replaces an earlier one. Ctrl+Shift
			// alone stays invalid.
			foreach (string part in s.Split('+'))
			{
				string name = part.Trim();
				if (name.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) || name.Equals("Control", StringComparison.OrdinalIgnoreCase)) k.Ctrl = true;
				else if (name.Equals("Shift", StringComparison.OrdinalIgnoreCase)) k.Shift = true;
				else if (name.Equals("Alt", StringComparison.OrdinalIgnoreCase)) k.Alt = true;
				else if (Enum.TryParse(name, true, out Key kk) && kk != Key.None) { k.Key = kk; k.Valid = true; }
			}
			return k;
		}

		static bool Pressed(KeyCombo k)
		{
			if (!k.Valid) return false;
			Keyboard kb = Keyboard.current;
			if (kb == null) return false;
			KeyControl kc = kb[k.Key];
			// Modifiers must match exactly: a Ctrl+F9 combo does not fire while Shift is also
			// held.
			return kc != null && kc.wasPressedThisFrame
				&& kb.ctrlKey.isPressed == k.Ctrl && kb.shiftKey.isPressed == k.Shift && kb.altKey.isPressed == k.Alt;
		}

		void Keys()
		{
			// Re-parsed only when the config text changes, so an invalid name warns once per
			// change rather than every frame.
			if (_reportKeyText != Plugin.ReportKey.Value)
			{
				_reportKeyText = Plugin.ReportKey.Value;
				_reportKey = ParseKey(_reportKeyText);
				if (!_reportKey.Valid) Plugin.Log.LogWarning("ReportKey \"" + _reportKeyText + "\" isn't a key name; it does nothing.");
			}
			if (_baselineKeyText != Plugin.BaselineKey.Value)
			{
				_baselineKeyText = Plugin.BaselineKey.Value;
				_baselineKey = ParseKey(_baselineKeyText);
				if (!_baselineKey.Valid) Plugin.Log.LogWarning("BaselineKey \"" + _baselineKeyText + "\" isn't a key name; it does nothing.");
			}

			// Baseline is checked first; if both combos are pressed in one frame, the report
			// action is skipped.
			if (Pressed(_baselineKey))
			{
				Core.TakeBaseline("key " + _baselineKeyText);
				return;
			}
			if (!Pressed(_reportKey)) return;
			Net.RepeatOrRerun();
		}

		internal static bool CanChat()
		{
			return HUDManager.Instance != null && GameNetworkManager.Instance != null
				&& GameNetworkManager.Instance.localPlayerController != null;
		}

		internal static bool Chat(string line)
		{
			return ChatLines(new[] { line });
		}

		internal static bool ChatLines(IEnumerable<string> lines)
		{
			List<string> l = lines.Where(x => !string.IsNullOrEmpty(x)).Select(x => "[PackCheck] " + Clean(x)).ToList();
			if (l.Count == 0) return true;
			if (Plugin.UseChat != null && !Plugin.UseChat.Value) { Plugin.Log.LogInfo(string.Join(" | ", l.ToArray())); return true; }
			// False means not delivered, so LobbyChat retries and MenuPopup queues the text.
			if (!CanChat()) { Plugin.Log.LogInfo("(chat not available) " + string.Join(" | ", l.ToArray())); return false; }
			// Cached once found; a failed lookup leaves null and is tried again on the next call.
			if (_addChat == null)
				_addChat = AccessTools.Method(typeof(HUDManager), "AddChatMessage", new Type[] { typeof(string), typeof(string), typeof(int), typeof(bool) });
			if (_addChat == null) { Plugin.Log.LogInfo("(HUDManager.AddChatMessage not found) " + string.Join(" | ", l.ToArray())); return false; }
			_addChat.Invoke(HUDManager.Instance, new object[] { string.Join("\n", l.ToArray()), "", -1, false });
			return true;
		}

		static MethodInfo _addChat;

		static string Clean(string s)
		{
			// <...> would read as Unity rich-text tags in-game
			return s.Replace('<', '(').Replace('>', ')');
		}

		internal static void Tip(string header, string body)
		{
			if (HUDManager.Instance == null) return;
			HUDManager.Instance.DisplayTip(header, Clean(body), true, false, "LC_Tip1");
		}

		internal static void MenuPopup(string text)
		{
			MenuPopup(text, 0);
		}

		// Shows a main-menu notification, waiting while another one is open; falls back
		// to chat, and queues the text if neither is available.
		static void MenuPopup(string text, int attempt)
		{
			if (Menu != null && !Menu.isInitScene && Menu.gameObject.activeInHierarchy)
			{
				// Waits in 2-second steps while another notification is open; after 30 retries the
				// text is shown anyway.
				if (Menu.menuNotification != null && Menu.menuNotification.activeSelf && attempt < 30)
				{
					After(2f, () => MenuPopup(text, attempt + 1));
					return;
				}
				Menu.DisplayMenuNotification(text, "[ OK ]", false);
				return;
			}
			if (Chat(text)) return;
			_queuedPopup = text;
		}

		internal static void ShowQueuedPopup()
		{
			if (_queuedPopup == null) return;
			string t = _queuedPopup;
			_queuedPopup = null;
			After(3.5f, () => MenuPopup(t));
		}

		void OnGUI()
		{
			// The main-menu flags line only.
			if (string.IsNullOrEmpty(Core.MenuInfoLine)) return;
			if (Time.realtimeSinceStartup > Core.MenuInfoUntil
				|| Menu == null)
			{
				// An expired line is cleared; an unexpired one is kept while Menu is null and
				// drawn once Menu is set.
				if (Time.realtimeSinceStartup > Core.MenuInfoUntil)
					Core.MenuInfoLine = null;
				return;
			}
			// GUI.skin can only be read inside OnGUI, so the style is built here on first draw.
			if (_style == null)
			{
				_style = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true };
				_style.normal.textColor = new Color(1f, 0.85f, 0.4f, 1f);
			}
			// Example: on a 1920-pixel-wide screen w is 900; the label sits 10 pixels from the
			// left and bottom edges.
			float w = Mathf.Min(900f, Screen.width - 20f);
			float h = _style.CalcHeight(new GUIContent(Core.MenuInfoLine), w);
			GUI.Label(new Rect(10f, Screen.height - h - 10f, w, h), Core.MenuInfoLine, _style);
		}

		GUIStyle _style;
	}
}
