/*
 * Supplies triangle geometry for boat water meshes. A readable mesh is read directly; otherwise a
 * table embedded as CSV is loaded once and matched against the mesh by vertex count and bounds.
 */
using System; using System.Collections.Generic; using System.Globalization; using UnityEngine;
namespace EconomyOverhaul
{
	internal struct WayLook { internal bool Blocked; internal bool SingleFile; internal float At, Aside, StretchStart; }
	internal static class WaterGeometry
	{
		sealed class Entry { internal int count; internal Bounds bounds; internal Tuple<Vector3[], int[]> triangles; }
		static readonly List<Entry> entries = new List<Entry>();
		internal static Tuple<Vector3[], int[]> Read(Mesh mesh)
		{
			if (mesh.isReadable) return Tuple.Create(mesh.vertices, mesh.triangles);
			// Row layout: column 1 is the vertex count to match, columns 2–4 are the centre, 5–7
			// are the extents (doubled into a size), and the rest are xyz triples. Indices run
			// 0..n-1, so each three rows of vertices form one unshared triangle; 17 columns give 3
			// vertices and one triangle.
			if (entries.Count == 0) foreach (string[] row in Embedded.Csv("water.csv", false)) { Func<int, float> P = i => float.Parse(row[i], CultureInfo.InvariantCulture); Entry e = new Entry { count = int.Parse(row[1]), bounds = new Bounds(new Vector3(P(2), P(3), P(4)), new Vector3(P(5), P(6), P(7)) * 2f) }; Vector3[] v = new Vector3[(row.Length - 8) / 3]; int[] t = new int[v.Length]; for (int i = 0; i < v.Length; i++) { v[i] = new Vector3(P(8 + i * 3), P(9 + i * 3), P(10 + i * 3)); t[i] = i; } e.triangles = Tuple.Create(v, t); entries.Add(e); }
			// A squared tolerance of 1e-5 allows about 0.003 units of difference in the centre and
			// the extents.
			foreach (Entry e in entries) if (e.count == mesh.vertexCount && (e.bounds.center - mesh.bounds.center).sqrMagnitude < 1e-5f && (e.bounds.extents - mesh.bounds.extents).sqrMagnitude < 1e-5f) return e.triangles;
			Plugin.Log.LogWarning("Unrecognized unreadable boat-water mesh: " + mesh.name + ". This surface cannot be sampled.");
			// Empty arrays signal that there is nothing to sample, instead of a null.
			return Tuple.Create(new Vector3[0], new int[0]);
		}
	}
}
