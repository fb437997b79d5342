/*
 * Times the parts of each frame and keeps the frames that ran slow, and also holds small Harmony
 * patches for NPC boat hiding, trader-copy cloth and template capture. A caller takes a start
 * stamp from Now, passes it to Add with a part index to add that part's elapsed milliseconds to
 * the shared cur array, and closes the frame with End. End counts frames over SlowMs, records the
 * costliest frame's breakdown, and keeps at most 20 slow frames, ranked by time spent outside
 * Build and Templates. End then clears cur, so Add calls count toward the next End.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UnityEngine;

namespace EconomyOverhaul
{
    // How the frame's work splits between its parts.
    internal static class FrameParts
    {
        /// <summary>
        /// Indexes into cur and names; each value must stay below names.Length.
        /// </summary>
        internal const int Build = 0, Looks = 1, Npc = 2, Scan = 3, ScanPlaces = 4, Release = 5, LitCargo = 6,
                           Begin = 7, Cloth = 8, Show = 9, Wind = 10, Trips = 11, Berths = 12, SaleShips = 13,
                           Contacts = 14, Pose = 15, Sails = 16, Templates = 17;
        static readonly string[] names = { "build", "looks", "npc boats", "scan", "scan places", "release",
                                           "lanterns and cargo", "begin", "cloth", "show steps", "wind",
                                           "trips", "berths", "sale ships", "contacts", "pose", "sails",
                                           "templates" };
        static readonly double[] cur = new double[names.Length];
        internal static string Largest = "";

        internal static long Now { get { return Stopwatch.GetTimestamp(); } }
        internal static void Add(int part, long since)
        {
            // Converts ticks to milliseconds: 50,000 ticks at a Frequency of 10,000,000 add 5 ms.
            cur[part] += (Stopwatch.GetTimestamp() - since) * 1000.0 / Stopwatch.Frequency;
        }

        internal const double SlowMs = 8.0;
        static readonly List<KeyValuePair<double, string>> slow = new List<KeyValuePair<double, string>>();
        internal static int SlowCount;
        /// <summary>
        /// Slow frames, worst own time first.
        /// </summary>
        internal static IEnumerable<string> Slow { get { return slow.OrderByDescending(x => x.Key).Select(x => x.Value); } }

        internal static void End(long since, int drawn)
        {
            double total = (Stopwatch.GetTimestamp() - since) * 1000.0 / Stopwatch.Frequency;
            if (total > SlowMs) SlowCount++;
            // Build and Templates are left out of the ranking. A 12 ms frame with 3 ms build and 2
            // ms templates counts in SlowCount but ranks on 7 ms, which is under SlowMs.
            double own = total - cur[Build] - cur[FrameParts.Templates];
            double least = SlowMs;
            // Once 20 frames are kept, a new one must beat the least of them rather than SlowMs.
            if (own > SlowMs && slow.Count >= 20)
            {
                least = slow[0].Key;
                foreach (var x in slow) if (x.Key < least) least = x.Key;
            }
            if (total > LargestMs || own > least)
            {
                var sb = new StringBuilder();
                sb.Append(total.ToString("F2")).Append(" ms at ").Append(Time.realtimeSinceStartup.ToString("F1")).Append(" s, ").Append(drawn).Append(" drawn:");
                // Parts under 0.05 ms are left out, and the trailing comma is trimmed next.
                for (int i = 0; i < cur.Length; i++) if (cur[i] >= 0.05) sb.Append(' ').Append(names[i]).Append(' ').Append(cur[i].ToString("F2")).Append(',');
                string shape = sb.ToString().TrimEnd(',');
                if (total > LargestMs) { LargestMs = total; Largest = shape; }
                if (own > least)
                {
                    // Drops the least entry so the list never grows past 20.
                    if (slow.Count >= 20) slow.RemoveAt(slow.FindIndex(x => x.Key == least));
                    slow.Add(new KeyValuePair<double, string>(own, shape));
                }
            }
            Array.Clear(cur, 0, cur.Length);
        }
        internal static double LargestMs;
    }

    [HarmonyLib.HarmonyPatch(typeof(BoatHorizonPerformanceSwitcher), "SetHidden")]
    internal static class NpcBoatHiddenPatch
    {
        /// <summary>
        /// Only a request with newState true is changed: boats that sit directly under the shifting
        /// world, carry an NPC or fishing controller, and don't belong to another mod get false
        /// instead.
        /// </summary>
        static void Prefix(BoatHorizon horizon, ref bool newState)
        {
            if (!newState || !VisibleTraders.NpcBoatsHidden || !horizon || !horizon.transform.parent) return;
            Transform root = horizon.transform.parent;
            if (root.parent == Refs.shiftingWorld
                && (root.GetComponent<NPCBoatController>() || root.GetComponent<NPCFishingBoat>())
                && !VisibleTraders.OtherModsBoat(root)) newState = false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(WindCloth), "Update")]
    internal static class WindClothResetPatch
    {
        /// <summary>
        /// For trader copies, Update starts with refreshed set and the timer at zero.
        /// </summary>
        static void Prefix(WindCloth __instance, ref bool ___refreshed, ref float ___refreshTimer)
        {
            if (TraderHulls.IsCopy(__instance)) { ___refreshed = true; ___refreshTimer = 0f; }
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(ReefEffectAnimUniversal), "RefreshCloth")]
    internal static class ReefClothResetPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip RefreshCloth for copies.
        /// </summary>
        static bool Prefix(ReefEffectAnimUniversal __instance) { return !TraderHulls.IsCopy(__instance); }
    }

    [HarmonyLib.HarmonyPatch(typeof(StartMenu), "StartNewGame")]
    internal static class TraderTemplatesNewGamePatch
    {
        /// <summary>
        /// Priority.First runs this prefix ahead of other prefixes on StartNewGame.
        /// </summary>
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
        static void Prefix() { TraderHulls.Capture(); }
    }

    [HarmonyLib.HarmonyPatch(typeof(SaveLoadManager), "LoadGame")]
    internal static class TraderTemplatesLoadPatch
    {
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
        static void Prefix() { TraderHulls.Capture(); }
    }
}
