using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EconomyOverhaul
{
    internal static class ScrambleGroups
    {
        static readonly string[] Order = { "A", "E", "M", "OM", "H", "C", "F" };

        /// <summary>
        /// Listed groups get their position in Order, so "M" is 2. Unlisted groups follow from
        /// Order.Length in the order LaneMap lists them, so the first unlisted one is 7. A port
        /// with no group gives -1.
        /// </summary>
        internal static int Of(int port)
        {
            string group = VisibleTraderEntry.LaneMap.GroupOf(port);
            if (group == null) return -1;
            int i = Array.IndexOf(Order, group);
            return i >= 0 ? i
                 : Order.Length + Array.IndexOf(
                       VisibleTraderEntry.LaneMap.Groups
                           .Where(n => Array.IndexOf(Order, n) < 0).ToArray(),
                       group);
        }

        internal static HashSet<int> LagoonIslands()
        {
            return new HashSet<int>(
                IslandCharts.Islands.Values
                    .Where(c => VisibleTraderEntry.LaneMap.InLagoon(
                        new Vector2(c.RootX, c.RootZ)))
                    .Select(c => c.Index));
        }
    }

    // Everything the drawing reads off the scene.
    //
    // Key is a fingerprint of every island's position, so a drawing
    // keeps its grids in step with the islands.
    internal sealed class ScrambledInput
    {
        internal readonly Dictionary<int, Vector2> Offsets = new Dictionary<int, Vector2>();
        internal readonly List<Vector3> Circles = new List<Vector3>();   // x, z, radius
        internal string Key;
        internal readonly List<string> Notes = new List<string>();
        internal readonly int[] Lagoon = Content.PortsWith("lagoon");
        // An island without a chart is kept clear as a circle; this is the
        // radius used when its colliders give no sensible one.
        internal const float CircleRadius = 2000f;
        /// <summary>
        /// Static, keyed by island index: each uncharted island's colliders are measured once per
        /// process, and later reads reuse the radius.
        /// </summary>
        static readonly Dictionary<int, float> radiusOf = new Dictionary<int, float>();

        internal static ScrambledInput Read() {
            FloatingOriginManager f = FloatingOriginManager.instance;
            var s = new ScrambledInput();
            var key = new System.Text.StringBuilder();
            Dictionary<int, LandChart> charts = IslandCharts.Islands;
            // With no island list the result is empty and Key is the empty string.
            for (int i = 0; Refs.islands != null && i < Refs.islands.Length; i++) {
                Transform t = Refs.islands[i];
                // Destroyed transforms are skipped, but i stays the array position, which is the
                // chart index.
                if (!t) continue;
                // Real coordinates keep offsets and circles stable when the floating origin
                // shifts.
                Vector3 p = f.ShiftingPosToRealPos(t.position);
                if (charts.TryGetValue(i, out LandChart c)) {
                    // The drift between the chart's root and where the island
                    // really is, so the chart's cells can be moved there.
                    var drift = new Vector2(p.x - c.RootX, p.z - c.RootZ);
                    s.Offsets[i] = drift;
                    // Rounded to whole metres so sub-metre jitter leaves the key unchanged. A
                    // charted entry reads like "3:12,-4;" and holds the drift; an uncharted one
                    // reads like "5c:1200,300;" and holds the position. The "c" keeps the two
                    // kinds apart.
                    key.Append(i).Append(':')
                       .Append(Mathf.RoundToInt(drift.x)).Append(',')
                       .Append(Mathf.RoundToInt(drift.y)).Append(';');
                } else {
                    float radius;
                    if (!radiusOf.TryGetValue(i, out radius))
                        radiusOf[i] = radius = UnchartedRadius(t);
                    s.Circles.Add(new Vector3(p.x, p.z, radius));
                    key.Append(i).Append("c:")
                       .Append(Mathf.RoundToInt(p.x)).Append(',')
                       .Append(Mathf.RoundToInt(p.z)).Append(';');
                    s.Notes.Add("Scrambled lanes: island " + i + " (" + t.name
                        + ") has no chart: kept clear as a circle of "
                        + radius.ToString("F0") + " m round its root.");
                }
            }
            s.Key = key.ToString();
            return s;
        }

        // Extent of an island from its own colliders and those of its loaded
        // scene: from the root to the farthest horizontal bounds corner.
        static float UnchartedRadius(Transform t) {
            try {
                var cols = new List<Collider>(t.GetComponentsInChildren<Collider>(true));
                var ih = t.GetComponent<IslandHorizon>();
                // islandIndex is used as a build index. Index 0 and indices past the build list
                // are excluded.
                if (ih && ih.islandIndex > 0 && ih.islandIndex < SceneManager.sceneCountInBuildSettings) {
                    Scene s = SceneManager.GetSceneByBuildIndex(ih.islandIndex);
                    if (s.isLoaded) foreach (GameObject go in s.GetRootGameObjects())
                        cols.AddRange(go.GetComponentsInChildren<Collider>(true));
                }
                float r = 0f;
                // Collider bounds are in the same shifted space as t.position, so no origin
                // conversion is needed.
                Vector3 o = t.position;
                foreach (Collider c in cols) {
                    if (!c || c.isTrigger) continue;
                    Bounds b = c.bounds;
                    // Every bounds corner is tried. A corner 30 m east and 40 m north of the root
                    // gives 50.
                    foreach (float x in new[] { b.min.x, b.max.x })
                        foreach (float z in new[] { b.min.z, b.max.z })
                            r = Mathf.Max(r, new Vector2(x - o.x, z - o.z).magnitude);
                }
                // Both limits are exclusive, so 50 m and anything at or beyond 20 km fall back to
                // CircleRadius.
                return r > 50f && r < 20000f ? r : CircleRadius;
            } catch {
                return CircleRadius;
            }
        }
    }
}
