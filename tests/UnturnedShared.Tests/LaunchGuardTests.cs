/*
 * Tests the launch guard by loading it once and capturing its start line, then driving the game's
 * Provider connect paths and a frame loop that runs the watchdog. The guard's last refusal time,
 * the watchdog object and a slot in the AppDomain's data are static and shared, so the constructor
 * resets the connection and the refusal time before each test, and the last test restores the slot
 * and loads again. Refusals are checked by connection state, by failure reason and by the alert
 * text printed to the console.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using SDG.Unturned;
using UnityEngine;
using UnturnedShared;
using Xunit;

// One class, so that the tests, which share the game's and the guard's static state, run one at a time.
public class LaunchGuardTests
{
    const string Slot = "AlvoDor.Unturned.ServerGuard";
    static readonly Type Guard = typeof(LaunchGuard).Assembly.GetType("UnturnedShared.ServerGuard");
    static readonly FieldInfo Watchdog = Guard.GetField("watchdog", BindingFlags.NonPublic | BindingFlags.Static);
    static readonly string StartLog;

    static LaunchGuardTests()
    {
        // Only the first load prints the start line, and a later load prints none, so it is
        // captured once here.
        StartLog = Capture(LaunchGuard.Load);
    }

    public LaunchGuardTests()
    {
        // Each test starts disconnected and not hosting, with no failure reason left over from an
        // earlier test.
        Provider.RequestDisconnect("next test");
        Provider.isServer = false;
        Provider.connectionFailureReason = null;
        // Pushes the last refusal far into the past so that the quiet window opened by an earlier
        // test's refusal cannot let a later connection through.
        Guard.GetField("lastRefusal", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -100f);
    }

    static string Capture(Action action)
    {
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        // The finally puts the console back even if the action throws.
        try { action(); }
        finally { Console.SetOut(previous); }
        return output.ToString();
    }

    static SteamServerAdvertisement Server(bool vac, bool battlEye)
    {
        return new SteamServerAdvertisement { name = "Arena", IsVACSecure = vac, IsThirdpartyAntiCheatEnabled = battlEye };
    }

    static void RunFrames()
    {
        var clock = Stopwatch.StartNew();
        // Runs about 0.6 seconds of frames with 10 ms sleeps, some sixty frames, so that the
        // watchdog gets to run.
        while (clock.Elapsed.TotalSeconds < 0.6)
        {
            MonoBehaviour.RunFrame();
            Thread.Sleep(10);
        }
    }

    [Fact]
    public void LoadPlacesBothChecksAndTheWatchdog()
    {
        Assert.Contains("on - version 1, started by the launcher. Join button check on, server reply check on, watchdog on", StartLog);
        // The cast makes == use GameObject's operator instead of a reference comparison.
        Assert.True((GameObject)Watchdog.GetValue(null) != null);
    }

    [Theory]
    [InlineData(true, false, "This server uses VAC, so")]
    [InlineData(false, true, "This server uses BattlEye, so")]
    [InlineData(true, true, "This server uses VAC and BattlEye, so")]
    public void JoinCheckStopsAServerWithAntiCheat(bool vac, bool battlEye, string message)
    {
        var output = Capture(() => Provider.connect(Server(vac, battlEye)));
        Assert.False(Provider.isConnected);
        Assert.Contains("[menu alert] " + message, output);
        Assert.Contains("[notice: warning from UnturnedServerGuard] " + message, output);
    }

    [Fact]
    public void JoinCheckLetsAServerWithoutAntiCheatConnect()
    {
        Provider.connect(Server(false, false));
        Assert.True(Provider.isConnected);
    }

    [Fact]
    public void ServerReplyWithAntiCheatEndsTheConnection()
    {
        Provider.CurrentServerAdvertisement = Server(false, false);
        // The advertisement is clean, but the reply reports anti-cheat, so the connection ends
        // with a custom failure.
        Provider.receiveWorkshopResponse(new ServerReply { isThirdpartyAntiCheatEnabled = true, serverName = "Arena" });
        Assert.False(Provider.isConnected);
        Assert.Equal(ESteamConnectionFailureInfo.CUSTOM, Provider.connectionFailureInfo);
        Assert.StartsWith("This server uses BattlEye, so", Provider.connectionFailureReason);
    }

    [Fact]
    public void UnreadableServerReplyIsRefusedUnlessACleanAdvertisementIsHeld()
    {
        // A null reply is refused at first; once a clean advertisement is set, the same reply
        // connects.
        Provider.receiveWorkshopResponse(null);
        Assert.False(Provider.isConnected);
        Assert.StartsWith("AlvoDor couldn't check whether this server uses VAC or BattlEye", Provider.connectionFailureReason);

        Provider.CurrentServerAdvertisement = Server(false, false);
        Provider.receiveWorkshopResponse(null);
        Assert.True(Provider.isConnected);
    }

    [Fact]
    public void WatchdogDisconnectsWhenTheGameTurnsAntiCheatOn()
    {
        Provider.connect(Server(false, false));
        Provider.isVacActive = true;
        RunFrames();
        Assert.False(Provider.isConnected);
        Assert.StartsWith("This server uses VAC, so", Provider.connectionFailureReason);
    }

    [Fact]
    public void WatchdogLeavesTheHostAlone()
    {
        Provider.connect(Server(false, false));
        Provider.isServer = true;
        Provider.isThirdpartyAntiCheatActive = true;
        RunFrames();
        Assert.True(Provider.isConnected);
    }

    [Fact]
    public void WatchdogDoesNotRepeatARefusalInsideTheQuietWindow()
    {
        // The first refusal opens the quiet window, so the watchdog leaves alone the anti-cheat
        // that is turned on during the next connection.
        Provider.connect(Server(true, false));
        Provider.connect(Server(false, false));
        Provider.isVacActive = true;
        RunFrames();
        Assert.True(Provider.isConnected);
    }

    [Fact]
    public void SecondLoadStandsDownAndBringsBackTheWatchdog()
    {
        var first = (GameObject)Watchdog.GetValue(null);
        // After the watchdog is destroyed, loading again must create a new one without printing
        // the start line.
        UnityEngine.Object.Destroy(first);
        Assert.DoesNotContain("on - version", Capture(LaunchGuard.Load));
        var second = (GameObject)Watchdog.GetValue(null);
        Assert.True(second != null);
        Assert.NotSame(first, second);
    }

    [Fact]
    public void CopyThatLostTheSlotLetsJoinsThroughAndItsWatchdogRemovesItself()
    {
        var mine = AppDomain.CurrentDomain.GetData(Slot);
        // Puts a newer entry, version 2 against this copy's 1, in the shared slot, so this copy
        // acts as the one that lost it.
        AppDomain.CurrentDomain.SetData(Slot, new object[] { 2, "a newer copy", null });
        try
        {
            Provider.connect(Server(true, true));
            Assert.True(Provider.isConnected);
            RunFrames();
            Assert.True((GameObject)Watchdog.GetValue(null) == null);
        }
        finally
        {
            // Restores the slot and loads again so that the watchdog is back for later tests.
            AppDomain.CurrentDomain.SetData(Slot, mine);
            LaunchGuard.Load();
        }
    }
}
