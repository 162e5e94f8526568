// The wall clock follows the engine's. In the game a second of play takes a second of real time; the
// host runs frames faster, so DateTime.Now reads the host's start time plus the engine time run since.
using System;
using HarmonyLib;

namespace Host
{
    internal static class WallClock
    {
        private static readonly DateTime Started = DateTime.Now;

        public static void Follow() => new Harmony("host").Patch(AccessTools.PropertyGetter(typeof(DateTime), nameof(DateTime.Now)),
            prefix: new HarmonyMethod(typeof(WallClock), nameof(Now)));

        private static bool Now(ref DateTime __result)
        {
            __result = Started + TimeSpan.FromSeconds(UnityEngine.Time.time);
            return false;
        }
    }
}
