// Stand-in for the game's own classes that the plug-in hooks and reads: the network manager's
// join data and join approval, the main menu and its notification, the lobby (StartOfRound), the
// HUD's tip and chat, and the player. Each one prints what the game would show.
using System;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public int gameVersionNum = 81;
    public bool disableSteam;
    public PlayerControllerB localPlayerController;

    private void Awake() { Instance = this; }

    private void Start()
    {
        NetworkManager.Singleton.ConnectionApprovalCallback = ConnectionApproval;
    }

    /// <summary>Steam mode: "version,steam id"; LAN mode: "version".</summary>
    public void SetConnectionDataBeforeConnecting()
    {
        string data = disableSteam ? gameVersionNum.ToString() : gameVersionNum + "," + Steamworks.SteamClient.SteamId;
        NetworkManager.Singleton.NetworkConfig.ConnectionData = Encoding.ASCII.GetBytes(data);
    }

    /// <summary>Approves a client whose version field equals this game's version.</summary>
    private void ConnectionApproval(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        string version = Encoding.ASCII.GetString(request.Payload ?? new byte[0]).Split(',')[0];
        response.Approved = version == gameVersionNum.ToString();
        response.Reason = response.Approved ? "" : "Game version mismatch! Their version: " + gameVersionNum + ". Your version: " + version;
    }
}

public class MenuManager : MonoBehaviour
{
    public bool isInitScene;
    public GameObject menuNotification;

    private void Start()
    {
        if (menuNotification == null) menuNotification = new GameObject("MenuNotification");
        menuNotification.SetActive(false);
    }

    /// <summary>Shows the notification until its button is pressed (menuNotification is set inactive).</summary>
    public void DisplayMenuNotification(string notificationText, string buttonText, bool showButton)
    {
        menuNotification.SetActive(true);
        Console.WriteLine("[menu notification] " + notificationText + " " + buttonText);
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[4];

    private void Awake() { Instance = this; }

    private void Start() { Console.WriteLine("[lobby] The ship has loaded."); }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    private void Awake() { Instance = this; }

    public void DisplayTip(string headerText, string bodyText, bool isWarning, bool useSave, string prefsKey)
    {
        Console.WriteLine("[tip] " + headerText + ": " + bodyText);
    }

    private void AddChatMessage(string chatMessage, string nameOfUserWhoTyped, int playerWhoSent, bool dontRepeat)
    {
        Console.WriteLine("[chat] " + chatMessage);
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB
    {
        public string playerUsername = "Player";
    }
}
