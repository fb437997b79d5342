using System;
using System.Collections.Generic;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// The bilge water surfaces of the boats. Each registered surface keeps its mesh's triangles
    /// (read through WaterGeometry, which also knows the meshes the game does not let be read),
    /// so cargo can ask how high the water stands under it.
    /// </summary>
    internal static class BoatWater
    {
        private sealed class Entry
        {
            internal BoatDamageWater water;
            internal Transform boat;
            internal MeshFilter filter;
            internal Vector3[] vertices;
            internal int[] triangles;
        }

        private static readonly List<Entry> entries = new List<Entry>();

        internal static void Register(BoatDamageWater water)
        {
            if (!water || entries.Exists(e => e.water == water)) return;
            MeshFilter filter = water.GetComponent<MeshFilter>() ?? water.GetComponentInChildren<MeshFilter>(true);
            if (!filter || !filter.sharedMesh) return;
            Tuple<Vector3[], int[]> mesh = WaterGeometry.Read(filter.sharedMesh);
            BoatDamage damage = water.GetComponentInParent<BoatDamage>();
            entries.Add(new Entry
            {
                water = water,
                boat = damage ? damage.transform : water.transform.root,
                filter = filter,
                vertices = mesh.Item1,
                triangles = mesh.Item2
            });
        }

        /// <summary>
        /// The height of the highest water surface of that boat straight above or below the point,
        /// or NaN where none is.
        /// </summary>
        internal static float Level(Transform boat, Vector3 at)
        {
            entries.RemoveAll(e => !e.water || !e.filter);
            float best = float.NaN;
            if (!boat) return best;
            foreach (Entry e in entries)
            {
                if (!boat.IsChildOf(e.boat) && !e.boat.IsChildOf(boat)) continue;
                Renderer shown = e.filter.GetComponent<Renderer>();
                if (!e.filter.gameObject.activeInHierarchy || shown && !shown.enabled) continue;
                Transform t = e.filter.transform;
                Vector3 local = t.InverseTransformPoint(at);
                for (int i = 0; i + 2 < e.triangles.Length; i += 3)
                {
                    Vector3 a = e.vertices[e.triangles[i]], b = e.vertices[e.triangles[i + 1]], c = e.vertices[e.triangles[i + 2]];
                    if (!Over(local.x, local.z, a, b, c, out float y)) continue;
                    float world = t.TransformPoint(new Vector3(local.x, y, local.z)).y;
                    if (float.IsNaN(best) || world > best) best = world;
                }
            }
            return best;
        }

        /// <summary>
        /// Whether (x, z) lies in the triangle seen from above, and its height there.
        /// </summary>
        private static bool Over(float x, float z, Vector3 a, Vector3 b, Vector3 c, out float y)
        {
            y = 0f;
            float d = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (Mathf.Abs(d) < 1e-8f) return false;
            float u = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / d;
            float v = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / d;
            float w = 1f - u - v;
            if (u < 0f || v < 0f || w < 0f) return false;
            y = u * a.y + v * b.y + w * c.y;
            return true;
        }
    }
}
