using System.Collections.Generic;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// The rule under a ledger heading: a hairline from left to right at page height y with a small
    /// diamond at its middle, in black.
    /// </summary>
    internal static class LedgerOrnament
    {
        private static Material ink;

        internal static GameObject Create(Transform page, string name, float left, float right, float y)
        {
            var shader = Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            if (!shader) return null;
            // One material for every ornament, kept for the session.
            if (!ink)
            {
                ink = new Material(shader);
                ink.color = Color.black;
            }
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            float middle = (left + right) / 2f;
            const float line = 0.0004f, diamond = 0.004f;
            // The line stops short of the diamond on both sides.
            Quad(vertices, triangles, new[] { new Vector2(left, y - line), new Vector2(middle - diamond * 1.6f, y - line),
                new Vector2(middle - diamond * 1.6f, y + line), new Vector2(left, y + line) });
            Quad(vertices, triangles, new[] { new Vector2(middle + diamond * 1.6f, y - line), new Vector2(right, y - line),
                new Vector2(right, y + line), new Vector2(middle + diamond * 1.6f, y + line) });
            Quad(vertices, triangles, new[] { new Vector2(middle - diamond, y), new Vector2(middle, y - diamond),
                new Vector2(middle + diamond, y), new Vector2(middle, y + diamond) });
            var mesh = new Mesh();
            mesh.vertices = vertices.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var ornament = new GameObject(name);
            ornament.layer = page.gameObject.layer;
            ornament.transform.SetParent(page, false);
            ornament.AddComponent<MeshFilter>().sharedMesh = mesh;
            ornament.AddComponent<MeshRenderer>().sharedMaterial = ink;
            return ornament;
        }

        // Both windings, so the shape shows from either side of the page.
        private static void Quad(List<Vector3> v, List<int> t, Vector2[] corners)
        {
            int first = v.Count;
            foreach (var c in corners) v.Add(BookUI.Position(c.x, c.y, 0.022f));
            t.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            t.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
        }
    }
}
