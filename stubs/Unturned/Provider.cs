// Stand-in for the Unturned game (SDG.Unturned), which can't run here: only the members that
// LaunchGuard uses, with a join that answers from the advertised server itself.
using System;
using System.Runtime.CompilerServices;

namespace SDG.Unturned
{
    public class SteamServerAdvertisement
    {
        public string name;
        public bool IsVACSecure;
        public bool IsThirdpartyAntiCheatEnabled;
    }

    // The server's reply to a query, as receiveWorkshopResponse gets it.
    public class ServerReply
    {
        public bool isVACSecure;
        public bool isThirdpartyAntiCheatEnabled;
        public string serverName;
    }

    public enum ESteamConnectionFailureInfo
    {
        NONE,
        CUSTOM
    }

    public static class Provider
    {
        public static bool isConnected;
        public static bool isServer;
        public static string serverName;
        public static SteamServerAdvertisement CurrentServerAdvertisement;
        public static ESteamConnectionFailureInfo connectionFailureInfo;
        public static string connectionFailureReason;
        public static bool isVacActive;
        public static bool isThirdpartyAntiCheatActive;

        // Joins the advertised server, which answers with its own flags.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void connect(SteamServerAdvertisement advertisement)
        {
            CurrentServerAdvertisement = advertisement;
            receiveWorkshopResponse(new ServerReply
            {
                isVACSecure = advertisement.IsVACSecure,
                isThirdpartyAntiCheatEnabled = advertisement.IsThirdpartyAntiCheatEnabled,
                serverName = advertisement.name
            });
        }

        // Completes the connection and turns on the anti-cheat that the server runs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void receiveWorkshopResponse(ServerReply reply)
        {
            isConnected = true;
            serverName = reply != null ? reply.serverName : null;
            isVacActive = reply != null && reply.isVACSecure;
            isThirdpartyAntiCheatActive = reply != null && reply.isThirdpartyAntiCheatEnabled;
        }

        public static void RequestDisconnect(string reason)
        {
            UnturnedLog.info("disconnected: " + reason);
            isConnected = false;
            isVacActive = false;
            isThirdpartyAntiCheatActive = false;
            CurrentServerAdvertisement = null;
        }
    }

    public static class MenuUI
    {
        public static void alert(string message)
        {
            Console.WriteLine("[menu alert] " + message);
        }
    }

    public static class UnturnedLog
    {
        public static void info(string message)
        {
            Console.WriteLine("[log] " + message);
        }
    }
}
