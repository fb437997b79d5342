using System;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    // Every shipyard is shown to the wharf's lists as it wakes, so its lists can be compared with the wharf's.
    [HarmonyPatch(typeof(Shipyard), "Awake")]
    internal static class WharfYardCopyPatch
    {
        private static bool failed;

        // Before Shipyard.Awake, and first among the other prefixes.
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Shipyard __instance)
        {
            // The exception is caught here, so Shipyard.Awake still runs when the comparison
            // fails.
            try { if (__instance) WharfYardLists.Seen(__instance); }
            catch (Exception e) { if (!failed) { failed = true; Plugin.Log.LogWarning("Trade office: a shipyard's lists not compared with the wharf's (the wharf keeps its list): " + e); } }
        }
    }

}
