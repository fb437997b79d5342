/*
 * Parses an embedded .obj text resource line by line into meshes. Positions, texture coordinates
 * and normals are gathered into pools for the whole file. Each distinct face-corner text becomes
 * one vertex of the current mesh, cached so that repeated corners share an index. Finish turns the
 * collected vertices into a mesh and clears the per-mesh lists. With split, each "o" or "g" line
 * closes the current mesh; without it, every face lands in one mesh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Reads an embedded Wavefront .obj file into engine meshes: positions, normals and texture
    /// coordinates, with each polygon cut into a fan of triangles. Each "o" or "g" line starts a
    /// new mesh.
    /// </summary>
    internal static class ObjMesh
    {
        /// <summary>The whole file as one mesh.</summary>
        internal static Mesh Load(string resource, string name)
        {
            var parts = Read(resource, name, false);
            // Without split, Finish runs only at the end, so there is at most one mesh; a file
            // with no faces gives none and throws.
            if (parts.Count != 1) throw new InvalidDataException(resource + " holds no mesh");
            return parts[0];
        }

        /// <summary>One mesh per object of the file, in file order.</summary>
        internal static List<Mesh> LoadAll(string resource, string name) => Read(resource, name, true);

        private static List<Mesh> Read(string resource, string name, bool split)
        {
            // These pools span the whole file, so a later object's faces may use vertices declared
            // under earlier objects.
            var v = new List<Vector3>();
            var vt = new List<Vector2>();
            var vn = new List<Vector3>();
            var meshes = new List<Mesh>();
            var positions = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            // Maps a corner's exact text, such as "3/1/2", to its vertex in the current mesh. It
            // is cleared with each mesh because vertex indices restart there.
            var corners = new Dictionary<string, int>();
            void Finish()
            {
                // A group with no faces makes no mesh. Names count only the meshes kept, so they
                // run "name 0", "name 1" with no gaps.
                if (triangles.Count == 0) return;
                var mesh = new Mesh { name = split ? name + " " + meshes.Count : name };
                mesh.vertices = positions.ToArray();
                mesh.uv = uvs.ToArray();
                mesh.normals = normals.ToArray();
                mesh.triangles = triangles.ToArray();
                // A file without normals gets them from its faces.
                if (vn.Count == 0) mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                meshes.Add(mesh);
                positions.Clear(); uvs.Clear(); normals.Clear(); triangles.Clear(); corners.Clear();
            }
            float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
            // Indices are 1-based, or negative counting back from the end of what is read so far.
            int At(string s, int count) { int i = int.Parse(s, CultureInfo.InvariantCulture); return i < 0 ? count + i : i - 1; }
            using (var reader = new StreamReader(typeof(ObjMesh).Assembly.GetManifestResourceStream(resource)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Repeated spaces or tabs give no empty fields.
                    var f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length == 0) continue;
                    // Any other keyword, such as "#", "usemtl" or "s", is skipped.
                    switch (f[0])
                    {
                        case "v": v.Add(new Vector3(F(f[1]), F(f[2]), F(f[3]))); break;
                        case "vt": vt.Add(new Vector2(F(f[1]), F(f[2]))); break;
                        case "vn": vn.Add(new Vector3(F(f[1]), F(f[2]), F(f[3]))); break;
                        case "o": case "g": if (split) Finish(); break;
                        case "f":
                            var face = new List<int>();
                            for (int k = 1; k < f.Length; k++)
                            {
                                if (!corners.TryGetValue(f[k], out int index))
                                {
                                    // Corners come as "v", "v/vt", "v//vn" or "v/vt/vn"; a missing
                                    // or empty field gives a zero texture coordinate or normal.
                                    var c = f[k].Split('/');
                                    index = positions.Count;
                                    positions.Add(v[At(c[0], v.Count)]);
                                    uvs.Add(c.Length > 1 && c[1].Length > 0 ? vt[At(c[1], vt.Count)] : Vector2.zero);
                                    normals.Add(c.Length > 2 && c[2].Length > 0 ? vn[At(c[2], vn.Count)] : Vector3.zero);
                                    corners.Add(f[k], index);
                                }
                                face.Add(index);
                            }
                            // Fan from the first corner: a quad 0,1,2,3 gives triangles (0,1,2)
                            // and (0,2,3). A face with fewer than three corners adds none.
                            for (int k = 1; k + 1 < face.Count; k++) triangles.AddRange(new[] { face[0], face[k], face[k + 1] });
                            break;
                    }
                }
            }
            // Closes the last mesh, or the only one when split is off.
            Finish();
            return meshes;
        }
    }
}
