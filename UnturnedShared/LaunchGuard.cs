using System;
using System.Collections.Generic;
using System.Reflection;
using ModHub;
using SDG.Unturned;
using UnityEngine;

namespace UnturnedShared
{
    // Refuses to play on a server that runs anti-cheat (VAC or BattlEye).
    //
    // Three checks:
    //  1. A prefix on the Provider.connect overload that takes a server
    //     advertisement stops a join before it starts.
    //  2. A prefix on Provider.receiveWorkshopResponse reads the anti-cheat flags
    //     out of the server's reply.
    //  3. A watchdog keeps checking while connected and disconnects when the game
    //     or the server's advertisement reports VAC or BattlEye.
    //
    // Several copies can be loaded. They share one AppDomain slot: a newer copy
    // takes over, an older or equal one hands back to the running copy.
    public static class LaunchGuard
    {
        public static void Load()
        {
            ServerGuard.Start("the launcher");
        }
    }

    internal static class ServerGuard
    {
        /// <summary>
        /// This is compared against the slot's stored version, so it must be raised for a newer
        /// copy to take over from older ones.
        /// </summary>
        private const int Version = 1;
        private const string Slot = "AlvoDor.Unturned.ServerGuard";

        internal const float WatchEvery = 0.25f;
        private const float QuietAfterRefusal = 5.0f;

        private const string HowToPlayThere =
            "To play there, close Unturned and start it from Steam. Your mods still work in single-player, on LAN and on servers without VAC or BattlEye.";

        private const string CouldNotCheck =
            "AlvoDor couldn't check whether this server uses VAC or BattlEye, so it stopped the join to keep your Steam account safe. "
            + HowToPlayThere;

        private const string NoticeSender = "UnturnedServerGuard";

        /// <summary>
        /// This value is new on every load. IsRunning compares against it, so two loaded copies
        /// never both act, even with the same Version.
        /// </summary>
        private static readonly string Token =
            "AlvoDor.Unturned.ServerGuard." + Guid.NewGuid().ToString("N");
        private static readonly FieldInfo VacActive =
            typeof(Provider).GetField("isVacActive", AnyStatic);
        private static readonly FieldInfo BattlEyeActive =
            typeof(Provider).GetField("isThirdpartyAntiCheatActive", AnyStatic);
        private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private static GameObject watchdog;
        private static string owner = "AlvoDor";
        /// <summary>
        /// Starting far in the past means the first Watch is never held back by the quiet window.
        /// </summary>
        private static float lastRefusal = -100f;

        internal static void Start(string modId)
        {
            try
            {
                var previous = AppDomain.CurrentDomain.GetData(Slot) as object[];
                // A stored version equal to or above this copy's wins, so an equal copy also
                // stands down. The running copy's action is called so it can bring back its
                // watchdog if that was destroyed.
                if (previous != null && previous.Length >= 3 && previous[0] is int && (int)previous[0] >= Version)
                {
                    var reclaim = previous[2] as Action;
                    if (reclaim != null) reclaim();
                    return;
                }

                // An empty or null id falls back to the default owner name used in the log.
                owner = String.IsNullOrEmpty(modId) ? "AlvoDor" : modId;

                var joined = Guard(FindJoin(), "BeforeJoin");
                var reply = Guard(FindServerReply(), "BeforeServerReply");

                // The slot is written only after both prefixes are placed. From this point
                // IsRunning is true for this copy and false for every earlier one, so their
                // prefixes and watchdogs pass through or remove themselves.
                AppDomain.CurrentDomain.SetData(Slot, new object[] { Version, Token, (Action)KeepWatching });

                KeepWatching();
                Log("on - version " + Version + ", started by " + owner
                    + (previous != null ? " (taking over from an older copy)" : "")
                    + ". Join button check " + (joined ? "on" : "MISSING")
                    + ", server reply check " + (reply ? "on" : "MISSING")
                    + ", watchdog " + (VacActive != null && BattlEyeActive != null ? "on" : "on, but can't read the game's VAC and BattlEye flags"));
            }
            catch (Exception e)
            {
                Log("could not start: " + e);
            }
        }

        // --- Layer 1: the Provider join entry point -----------------------------------

        // Prefix on the Provider.connect overload that takes a server advertisement.
        // Stops the join before it starts when the advertisement reports VAC or BattlEye.
        private static bool BeforeJoin(object[] __args)
        {
            try
            {
                if (!IsRunning() || __args == null) return true;

                SteamServerAdvertisement advertisement = null;
                // The first argument that is a SteamServerAdvertisement is used. With none, the
                // server reply check decides.
                for (int i = 0; i < __args.Length && advertisement == null; i++)
                    advertisement = __args[i] as SteamServerAdvertisement;
                if (advertisement == null) return true;

                var vac = advertisement.IsVACSecure;
                var battlEye = advertisement.IsThirdpartyAntiCheatEnabled;
                if (!vac && !battlEye) return true;

                Refuse(Explain(vac, battlEye), advertisement.name, false);
                return false;
            }
            catch (Exception e)
            {
                Log("join button check failed, the server reply check still applies: " + e.Message);
                // This layer fails open because the server reply check fails closed.
                return true;
            }
        }

        // --- Layer 2: the reply to a server query ------------------------------------

        // Prefix on Provider.receiveWorkshopResponse. Reads isVACSecure and
        // isThirdpartyAntiCheatEnabled out of the reply and refuses when either is
        // set, or when they can't be read and no advertisement vouches for the server.
        private static bool BeforeServerReply(object[] __args)
        {
            // This is read outside the try so the catch can still name the server when it refuses.
            var reply = __args != null && __args.Length > 0 ? __args[0] : null;
            try
            {
                if (!IsRunning()) return true;

                bool? vacFlag = ReadFlag(reply, "isVACSecure");
                bool? battlEyeFlag = ReadFlag(reply, "isThirdpartyAntiCheatEnabled");

                bool vac = vacFlag.GetValueOrDefault();
                bool battlEye = battlEyeFlag.GetValueOrDefault();
                // A flag that is missing or isn't a bool counts as unknown, and an unknown flag
                // alone is enough to refuse with CouldNotCheck.
                bool unverified = vacFlag == null || battlEyeFlag == null;

                // The server's own advertisement, when Provider holds one, settles
                // what the reply could not.
                var advertisement = Provider.CurrentServerAdvertisement;
                if (advertisement != null)
                {
                    vac = vac || advertisement.IsVACSecure;
                    battlEye = battlEye || advertisement.IsThirdpartyAntiCheatEnabled;
                    // Any advertisement Provider holds settles the unknown, and either source
                    // reporting anti-cheat still refuses. For example, a reply that can't be read
                    // plus an advertisement with neither flag set lets the join continue.
                    unverified = false;
                }

                if (!vac && !battlEye && !unverified) return true;

                Refuse(vac || battlEye ? Explain(vac, battlEye) : CouldNotCheck, ReadText(reply, "serverName"), true);
                return false;
            }
            catch (Exception e)
            {
                // If anything about the check has gone wrong, the safe answer is to
                // stop the join rather than wave it through.
                Log("server reply check failed, stopping the join to be safe: " + e.Message);
                // The refusal is best-effort here, but returning false still stops the join even
                // if Refuse throws.
                try { Refuse(CouldNotCheck, ReadText(reply, "serverName"), true); } catch { }
                return false;
            }
        }

        // --- The watchdog ------------------------------------------------------------

        // A hidden GameObject of our own that survives scene loads and drives Watch.
        private static void KeepWatching()
        {
            try
            {
                // There is at most one watchdog per copy. A destroyed GameObject compares equal to
                // null in Unity, so a reclaim after Destroy builds a new one.
                if (watchdog != null) return;
                watchdog = new GameObject("AlvoDorServerGuard");
                watchdog.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(watchdog);
                watchdog.AddComponent<ServerGuardWatchdog>();
            }
            catch (Exception e)
            {
                Log("watchdog could not start: " + e.Message);
            }
        }

        // Called by the watchdog. Once another copy owns the slot the watchdog removes
        // itself; while connected to a server, refuses when the game or the server's
        // advertisement reports VAC or BattlEye.
        internal static void Watch(ServerGuardWatchdog dog)
        {
            if (!IsRunning())
            {
                // The watchdog removes its own GameObject so a copy that lost the slot stops
                // polling.
                if (dog != null)
                    UnityEngine.Object.Destroy(dog.gameObject);
                return;
            }

            // When this client is the host, there is no remote server to guard against.
            if (!Provider.isConnected || Provider.isServer) return;
            // Don't repeat a refusal while the disconnect is under way.
            if (Time.realtimeSinceStartup - lastRefusal < QuietAfterRefusal) return;

            var vac = ReadFlag(VacActive);
            var battlEye = ReadFlag(BattlEyeActive);

            var advertisement = Provider.CurrentServerAdvertisement;
            if (advertisement != null)
            {
                vac = vac || advertisement.IsVACSecure;
                battlEye = battlEye || advertisement.IsThirdpartyAntiCheatEnabled;
            }

            if (!vac && !battlEye) return;

            Refuse(Explain(vac, battlEye),
                advertisement != null ? advertisement.name : Provider.serverName,
                true);
        }

        // --- Refusal ------------------------------------------------------------------

        private static void Refuse(string message, string server, bool connected)
        {
            // The time is stamped before any UI or disconnect call, so the quiet window holds even
            // if those throw.
            lastRefusal = Time.realtimeSinceStartup;
            Log("stopped a join to \"" + server + "\": " + message);
            Notify(message, true);

            // A live connection is ended with a custom failure reason so the message shows after
            // the disconnect. Before connecting, there's nothing to disconnect.
            if (connected)
            {
                Provider.connectionFailureInfo =
                    ESteamConnectionFailureInfo.CUSTOM;
                Provider.connectionFailureReason = message;
                Provider.RequestDisconnect("AlvoDor stopped a join to a VAC or BattlEye server");
            }
            else
            {
                // Not connected yet: show the message in the menu.
                MenuUI.alert(message);
            }
        }

        private static string Explain(bool vac, bool battlEye)
        {
            // For example, vac=true and battlEye=false give "VAC", and true and true give "VAC and
            // BattlEye".
            var which = vac && battlEye ? "VAC and BattlEye" : vac ? "VAC" : "BattlEye";
            return "This server uses " + which + ", so AlvoDor stopped the join to keep your Steam account safe. " + HowToPlayThere;
        }

        private static bool IsRunning()
        {
            var data = AppDomain.CurrentDomain.GetData(Slot) as object[];
            // Only the copy whose Token sits in the slot acts. Superseded copies keep their
            // patches installed, but the patches do nothing.
            return data != null && data.Length >= 2 && String.Equals(data[1] as string, Token);
        }

        // --- Setup --------------------------------------------------------------------

        private static MethodInfo FindJoin()
        {
            foreach (var candidate in typeof(Provider).GetMethods(AnyStatic))
            {
                if (candidate.Name != "connect") continue;
                foreach (var param in candidate.GetParameters())
                {
                    // This returns the first connect overload that has any advertisement
                    // parameter.
                    if (param.ParameterType == typeof(SteamServerAdvertisement))
                        return candidate;
                }
            }
            return null;
        }

        private static MethodInfo FindServerReply()
        {
            foreach (var candidate in typeof(Provider).GetMethods(AnyStatic))
            {
                // Only the single-parameter overload matches, because BeforeServerReply reads the
                // reply from __args[0].
                if (candidate.Name == "receiveWorkshopResponse" && candidate.GetParameters().Length == 1)
                    return candidate;
            }
            return null;
        }

        // Places the check as a prefix and reports whether it landed.
        private static bool Guard(MethodInfo original, string check)
        {
            if (original == null)
            {
                Log("can't find where to put the " + check + " check");
                return false;
            }

            var prefix = typeof(ServerGuard).GetMethod(check, BindingFlags.NonPublic | BindingFlags.Static);
            Patching.Prefix(original, prefix, Token);
            // The result reports whether the patch is confirmed, not whether Prefix returned
            // without error.
            return IsGuarded(original);
        }

        // Confirms the patch landed rather than assuming it did, looking Harmony up
        // by reflection in whichever loaded assembly carries it.
        private static bool IsGuarded(MethodBase original)
        {
            try
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var harmony = assembly.GetType("HarmonyLib.Harmony", false);
                    if (harmony == null) continue;
                    var get = harmony.GetMethod("GetPatchInfo", BindingFlags.Public | BindingFlags.Static);
                    var info = get != null ? get.Invoke(null, new object[] { original }) : null;
                    var prop = info != null ? info.GetType().GetProperty("Owners") : null;
                    var owners = prop != null ? prop.GetValue(info, null) as System.Collections.IEnumerable : null;
                    if (owners == null) continue;
                    foreach (var owner in owners)
                    {
                        // A patch only counts when one of its owners equals this copy's Token, the
                        // id handed to Patching.Prefix. Patches from other copies don't count.
                        if (String.Equals(owner as string, Token)) return true;
                    }
                }
            }
            catch (Exception e)
            {
                Log("couldn't confirm a check is in place: " + e.Message);
            }
            return false;
        }

        // --- Reading a reply -----------------------------------------------------------

        private static bool? ReadFlag(object reply, string field)
        {
            if (reply == null) return null;
            var f = reply.GetType().GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            object value = f != null ? f.GetValue(reply) : null;
            // This returns null when the reply is null, the field is missing, or its value isn't a
            // bool.
            return value is bool ? (bool?)value : null;
        }

        private static bool ReadFlag(FieldInfo field)
        {
            try
            {
                object value = field != null ? field.GetValue(null) : null;
                // A missing or unreadable game flag counts as false here, so the watchdog then
                // relies on the advertisement alone.
                return value is bool && (bool)value;
            }
            catch { return false; }
        }

        private static string ReadText(object reply, string field)
        {
            try
            {
                var f = reply != null ? reply.GetType().GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) : null;
                // This never returns null, so callers can build log text from it.
                return (f != null ? f.GetValue(reply) as string : null) ?? "";
            }
            catch { return ""; }
        }

        // --- Notices and log ------------------------------------------------------------

        // Shows an in-game notice; the log line written by Refuse is the fallback record.
        private static void Notify(string message, bool warning)
        {
            try
            {
                if (warning)
                    PM.Notify.Warning(NoticeSender, message);
                else
                    PM.Notify.Info(NoticeSender, message);
            }
            catch { /* Refuse has already logged the message. */ }
        }

        private static void Log(string text)
        {
            try { UnturnedLog.info("[AlvoDor server guard] " + text); }
            catch { /* Logging is best-effort. */ }
        }
    }

    internal sealed class ServerGuardWatchdog : MonoBehaviour
    {
        private float next;

        private void Update()
        {
            var now = Time.realtimeSinceStartup;
            // This uses real time, so checks keep their 0.25 s pace whatever Time.timeScale is.
            if (now < next) return;
            next = now + ServerGuard.WatchEvery;
            // An exception only skips this tick, and next has already been advanced.
            try { ServerGuard.Watch(this); }
            catch { /* Tried again on the next tick. */ }
        }
    }
}
