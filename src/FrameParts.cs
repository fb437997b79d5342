using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UnityEngine;

namespace EconomyOverhaul
{
    // Where the time of a frame's pass goes, part by part. A slow frame records which parts
    // it spent its time in.
    internal static class FrameParts
    {
        /// <summary>
        /// Indices into names and cur; the order must match names.
        /// </summary>
        internal const int Build = 0, Looks = 1, Npc = 2, Scan = 3, ScanPlaces = 4, Release = 5, LitCargo = 6,
            Begin = 7, Cloth = 8, Show = 9, Wind = 10, Trips = 11, Berths = 12, SaleShips = 13, Contacts = 14, Pose = 15, Sails = 16, Templates = 17;
        private static readonly string[] names = { "build", "looks", "npc boats", "scan", "scan places", "release", "lanterns and cargo",
            "begin", "cloth", "show steps", "wind", "trips", "berths", "sale ships", "contacts", "pose", "sails", "templates" };
        /// <summary>
        /// Sized from names, so an index past the last name overflows.
        /// </summary>
        private static readonly double[] cur = new double[names.Length];

        /// <summary>
        /// Adds up over a frame until End. Ticks to ms: 25,000 ticks at a frequency of 10,000,000
        /// is 2.5 ms.
        /// </summary>
        internal static void Add(int part, long since) { cur[part] += (Stopwatch.GetTimestamp() - since) * 1000.0 / Stopwatch.Frequency; }

        internal const double SlowMs = 8.0;

        internal static long Now { get { return Stopwatch.GetTimestamp(); } }

        // How many frames were slow, the largest frame, and the twenty slowest by the time
        // left once building and templates are taken out.
        internal static int SlowCount;
        internal static double LargestMs;
        internal static string Largest = "";
        private static readonly List<KeyValuePair<double, string>> slow = new List<KeyValuePair<double, string>>();
        internal static IEnumerable<string> Slow { get { return slow.OrderByDescending(x => x.Key).Select(x => x.Value); } }

        internal static void End(long since, int drawn)
        {
            double total = (Stopwatch.GetTimestamp() - since) * 1000.0 / Stopwatch.Frequency;
            if (total > SlowMs) SlowCount++;
            // Build and templates are taken out, so a slow frame is ranked only by the rest.
            double unattributed = total - cur[Build] - cur[Templates];
            // Starting at SlowMs means a frame needs more than 8 ms besides build and templates to
            // enter the list.
            double least = SlowMs;
            // Once the list is full a frame has to beat the least of it to get in.
            if (unattributed > SlowMs && slow.Count >= 20)
            {
                least = slow[0].Key;
                foreach (KeyValuePair<double, string> e in slow) if (e.Key < least) least = e.Key;
            }
            if (total > LargestMs || unattributed > least)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(total.ToString("F2")).Append(" ms at ").Append(Clock.Real.ToString("F1"))
                  .Append(" s, ").Append(drawn).Append(" drawn:");
                // Parts under 0.05 ms are left out of the line.
                for (int i = 0; i < cur.Length; i++) if (cur[i] >= 0.05) sb.Append(' ').Append(names[i])
                    .Append(' ').Append(cur[i].ToString("F2")).Append(',');
                string line = sb.ToString().TrimEnd(',');
                if (total > LargestMs) { LargestMs = total; Largest = line; }
                if (unattributed > least)
                {
                    // Removes the first entry holding the least key; the list never passes 20.
                    if (slow.Count >= 20) slow.RemoveAt(slow.FindIndex(x => x.Key == least));
                    slow.Add(new KeyValuePair<double, string>(unattributed, line));
                }
            }
            // Parts start again from zero every frame.
            Array.Clear(cur, 0, cur.Length);
        }
    }

    // While the NPC-boats toggle hides the game's own boats, the game is kept from showing
    // one of them again through its horizon switcher.
    [HarmonyLib.HarmonyPatch(typeof(BoatHorizonPerformanceSwitcher), "SetHidden")]
    internal static class NpcBoatHiddenPatch
    {
        private static void Prefix(BoatHorizon horizon, ref bool newState)
        {
            // Only a direct child of the shifted world that GameNpcBoat accepts is changed, so
            // another mod's boat keeps the state it was given.
            if (!newState || !TraderContacts.NpcBoatsHidden || !horizon || !horizon.transform.parent) return;
            Transform boat = horizon.transform.parent;
            if (boat.parent == Refs.shiftingWorld && TraderContacts.GameNpcBoat(boat)) newState = false;
        }
    }

    // The cloth of a trader's copy is marked as already refreshed, so the game skips its refresh.
    [HarmonyLib.HarmonyPatch(typeof(WindCloth), "Update")]
    internal static class WindClothResetPatch
    {
        private static void Prefix(WindCloth __instance, ref bool ___refreshed, ref float ___refreshTimer)
        {
            if (!TraderHulls.IsCopy(__instance)) return;
            ___refreshed = true;
            ___refreshTimer = 0f;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ReefEffectAnimUniversal), "RefreshCloth")]
    internal static class ReefClothResetPatch
    {
        /// <summary>
        /// Returning false skips the game's cloth refresh for copies only.
        /// </summary>
        private static bool Prefix(ReefEffectAnimUniversal __instance) { return !TraderHulls.IsCopy(__instance); }
    }
}
