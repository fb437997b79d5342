using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

// Where each loaded island lies right now. A charted island gives its offset
// from its chart's root; an island without a chart gives a circle kept clear
// round its root. The key names that layout in whole metres, so the same
// layout always gives the same key.
namespace EconomyOverhaul
{
    internal sealed class ScrambledInput
    {
        internal string Key;

        // The radius kept clear round an uncharted island whose own size
        // cannot be measured.
        internal const float CircleRadius = 2000f;

        // Each charted island's offset from its chart's root, by island index.
        internal readonly Dictionary<int, Vector2> Offsets = new Dictionary<int, Vector2>();

        // One circle per uncharted island: x and y are its world position on
        // the sea plane, z the radius kept clear round it.
        internal readonly List<Vector3> Circles = new List<Vector3>();

        // One line per decision, for the log.
        internal readonly List<string> Notes = new List<string>();

        // Measured radii of uncharted islands, by island index.
        private static readonly Dictionary<int, float> radiusOf = new Dictionary<int, float>();

        internal static ScrambledInput Read()
        {
            FloatingOriginManager fom = FloatingOriginManager.instance;
            var f = new ScrambledInput();
            var prime = new StringBuilder();
            var charts = IslandCharts.Islands;
            // The position in Refs.islands is the island index used as the chart key. A null array
            // reads as no islands.
            for (int i = 0; Refs.islands != null && i < Refs.islands.Length; i++)
            {
                Transform tr = Refs.islands[i];
                // Destroyed Unity objects compare false and are skipped.
                if (!tr) continue;
                // This works in real coordinates so that offsets and the key do not move with the
                // floating origin's shift.
                Vector3 p = fom.ShiftingPosToRealPos(tr.position);
                LandChart chart;
                if (charts.TryGetValue(i, out chart))
                {
                    var offset = new Vector2((float)(p.x - chart.RootX), (float)(p.z - chart.RootZ));
                    f.Offsets[i] = offset;
                    // Offsets are rounded to whole metres. For example, island 3 at offset (12.4,
                    // -7.6) adds "3:12,-8;".
                    prime.Append(i).Append(':').Append(Mathf.RoundToInt(offset.x))
                         .Append(',').Append(Mathf.RoundToInt(offset.y)).Append(';');
                }
                else
                {
                    float radius;
                    // The cache is static and keyed by index, so the first measurement is kept for
                    // every later Read, even if the island's scene loads later.
                    if (!radiusOf.TryGetValue(i, out radius))
                        radiusOf[i] = radius = UnchartedRadius(tr);
                    f.Circles.Add(new Vector3(p.x, p.z, radius));
                    // The "c" keeps circle entries apart from chart entries. Only the rounded
                    // position goes into the key, not the radius: (1234.6, -50.2) for island 5
                    // adds "5c:1235,-50;".
                    prime.Append(i).Append("c:").Append(Mathf.RoundToInt(p.x))
                         .Append(',').Append(Mathf.RoundToInt(p.z)).Append(';');
                    f.Notes.Add("Scrambled lanes: island " + i + " (" + tr.name + ") has no chart: kept clear as a circle of "
                                + radius.ToString("F0") + " m round its root.");
                }
            }
            f.Key = prime.ToString();
            return f;
        }

        // The farthest solid collider corner from the island's root, on the sea
        // plane, counting the island's own scene where it is loaded; the default
        // radius where that comes out implausible or cannot be measured.
        private static float UnchartedRadius(Transform t)
        {
            try
            {
                // Inactive children count too.
                var colliders = new List<Collider>(t.GetComponentsInChildren<Collider>(true));
                IslandHorizon horizon = t.GetComponent<IslandHorizon>();
                // islandIndex is used as a build index. Index 0 and out-of-range values are not
                // looked up.
                if (horizon && horizon.islandIndex > 0 && horizon.islandIndex < SceneManager.sceneCountInBuildSettings)
                {
                    Scene scene = SceneManager.GetSceneByBuildIndex(horizon.islandIndex);
                    if (scene.isLoaded)
                        foreach (GameObject root in scene.GetRootGameObjects())
                            colliders.AddRange(root.GetComponentsInChildren<Collider>(true));
                }
                float radius = 0f;
                Vector3 centre = t.position;
                foreach (Collider col in colliders)
                {
                    // Triggers are not solid, so they do not widen the radius.
                    if (!col || col.isTrigger) continue;
                    Bounds b = col.bounds;
                    // These are the four corners of the bounds on the sea plane, measured from the
                    // root.
                    foreach (float x in new[] { b.min.x, b.max.x })
                        foreach (float z in new[] { b.min.z, b.max.z })
                            radius = Mathf.Max(radius, new Vector2(x - centre.x, z - centre.z).magnitude);
                }
                // If no collider is found, the radius stays 0, which falls back to 2000. Anything
                // at 50 m or less, or at 20000 m or more, also falls back.
                return radius > 50f && radius < 20000f ? radius : CircleRadius;
            }
            catch
            {
                // If measuring throws for any reason, the default radius is used.
                return CircleRadius;
            }
        }
    }
}
