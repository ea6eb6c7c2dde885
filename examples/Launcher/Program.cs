// Does the game launcher's part for UnturnedShared: loads the mod, then lets the player join each server
// named on the command line as NAME=none|vac|battleye|both.
using System;
using System.Diagnostics;
using System.Threading;
using SDG.Unturned;
using UnityEngine;
using UnturnedShared;

static class Program
{
    static int Main(string[] args)
    {
        LaunchGuard.Load();
        foreach (var arg in args)
        {
            var parts = arg.Split('=');
            // No "=" means "none", and an unrecognised kind sets neither flag.
            var kind = parts.Length > 1 ? parts[1].ToLowerInvariant() : "none";
            // Cleared before every join, so a reason left from the previous server is not reported
            // for this one.
            Provider.connectionFailureReason = null;
            Provider.connect(new SteamServerAdvertisement
            {
                name = parts[0],
                IsVACSecure = kind == "vac" || kind == "both",
                IsThirdpartyAntiCheatEnabled = kind == "battleye" || kind == "both"
            });
            var clock = Stopwatch.StartNew();
            // About 25 frames at 20 ms each let the join settle, and a join that takes longer is
            // reported as stopped.
            while (clock.Elapsed.TotalSeconds < 0.5)
            {
                MonoBehaviour.RunFrame();
                Thread.Sleep(20);
            }
            Console.WriteLine(parts[0] + ": " + (Provider.isConnected ? "connected"
                : "stopped" + (Provider.connectionFailureReason != null ? " - " + Provider.connectionFailureReason : " at the join")));
            // Disconnecting lets the next server start from an unconnected state.
            if (Provider.isConnected) Provider.RequestDisconnect("leaving " + parts[0]);
        }
        return 0;
    }
}
