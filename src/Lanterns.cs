using System;
using System.Collections.Generic;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Lit lanterns dry cargo near them as if the cargo were partly uncovered. The lights are
    /// looked up every few seconds; the cover each one gives comes from the setting.
    /// </summary>
    internal static class Lanterns
    {
        private const float ScanSeconds = 5f;
        private static readonly List<(Light light, int cover)> lamps = new List<(Light, int)>();
        private static float nextScan = float.NegativeInfinity;

        /// <summary>
        /// The cover setting changed: the lights are looked up again on the next use.
        /// </summary>
        internal static void Changed() { nextScan = float.NegativeInfinity; }

        /// <summary>
        /// The best drying any lit lantern gives at that point, as an uncovered share (0 when none
        /// reaches it).
        /// </summary>
        internal static double Drying(Vector3 at)
        {
            Scan();
            double best = 0;
            foreach (var (light, cover) in lamps)
            {
                if (!light || !light.enabled || !light.gameObject.activeInHierarchy) continue;
                best = Math.Max(best, Rules.LanternDrying(cover, Vector3.Distance(at, light.transform.position), light.range));
            }
            return best;
        }

        private static void Scan()
        {
            if (Time.time < nextScan) return;
            nextScan = Time.time + ScanSeconds;
            lamps.Clear();
            foreach (Light light in UnityEngine.Object.FindObjectsOfType<Light>())
            {
                // Only a lantern the player owns counts: a light on a sold item.
                ShipItem item = light ? light.GetComponentInParent<ShipItem>() : null;
                if (!item || !item.sold) continue;
                SaveablePrefab prefab = item.GetComponent<SaveablePrefab>();
                bool big = prefab && prefab.prefabIndex == Rules.BigLanternPrefab;
                lamps.Add((light, Rules.LanternCover(Settings.LanternCover, big)));
            }
        }
    }
}
