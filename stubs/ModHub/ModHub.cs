// Stand-in for the game launcher's mod API (ModHub), which hands it to the mods it loads:
// patches go through Harmony, and notices are printed where the launcher would show them.
using System;
using System.Reflection;
using HarmonyLib;

namespace ModHub
{
    public static class Patching
    {
        public static void Prefix(MethodBase original, MethodInfo prefix, string owner)
        {
            new Harmony(owner).Patch(original, prefix: new HarmonyMethod(prefix));
        }
    }

    public static class PM
    {
        public static class Notify
        {
            public static void Warning(string sender, string message)
            {
                Console.WriteLine("[notice: warning from " + sender + "] " + message);
            }

            public static void Info(string sender, string message)
            {
                Console.WriteLine("[notice from " + sender + "] " + message);
            }
        }
    }
}
