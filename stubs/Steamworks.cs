// Stand-in for the Steam client API (Steamworks): whether Steam is running, this user's Steam id
// and the installed build. The host sets them; nothing here talks to Steam.
namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public override string ToString() { return Value.ToString(); }
    }

    public static class SteamClient
    {
        public static bool IsValid { get; set; }
        public static SteamId SteamId { get; set; }
    }

    public static class SteamApps
    {
        public static int BuildId { get; set; }
        public static string CurrentBetaName { get; set; }
    }
}
