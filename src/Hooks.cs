using System;
using System.Text;
using Unity.Netcode;

namespace PackCheck
{
    /// <summary>
    /// Harmony postfixes on the game's methods, patched by Plugin.ApplyPatches by name. Each one
    /// logs a warning on failure and never throws into the game.
    /// </summary>
    internal static class Hooks
    {
        // Client, GameNetworkManager.SetConnectionDataBeforeConnecting: Steam-mode data (more
        // than one comma-separated field) gets ",PC1:" and the fingerprint; LAN data stays.
        private static void AfterSetConnectionData()
        {
            try
            {
                if (!Plugin.SendJoinFingerprint.Value) return;
                NetworkConfig cfg = NetworkManager.Singleton.NetworkConfig;
                string data = Encoding.ASCII.GetString(cfg.ConnectionData ?? new byte[0]);
                if (data.Split(',').Length < 2) return;
                cfg.ConnectionData = Encoding.ASCII.GetBytes(data + ",PC1:" + Core.Fingerprint);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Join fingerprint: " + e.Message); }
        }

        // Host, GameNetworkManager.ConnectionApproval: the game's verdict on a join request.
        private static void AfterConnectionApproval(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            try { Net.OnApproval(request.ClientNetworkId, request.Payload, response.Approved, response.Reason); }
            catch (Exception e) { Plugin.Log.LogWarning("Join fingerprint check: " + e.Message); }
        }

        // MenuManager.Start: the init scene only sets Runner.Menu; the real main menu also runs
        // the drift check and shows a pop-up queued while no menu or chat was there.
        private static void AfterMenuStart(MenuManager __instance)
        {
            try
            {
                Runner.Menu = __instance;
                if (__instance.isInitScene) return;
                Core.OnMainMenu();
                Runner.ShowQueuedPopup();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Main menu: " + e.Message); }
        }

        // StartOfRound.Start: the lobby pass.
        private static void AfterStartOfRoundStart()
        {
            try { Core.OnLobby(); }
            catch (Exception e) { Plugin.Log.LogWarning("Lobby pass: " + e.Message); }
        }
    }
}
