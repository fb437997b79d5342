using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using UnityEngine;

namespace EconomyOverhaul
{
    // Trader ships get a helmsman. His body is a copy of an NPC found in the
    // scene, stripped down to its renderers; his clothes are the outfits the
    // NPCs of that scene wear, read once as which parts are on, through which
    // paths and with which materials. Each outfit is baked into one mesh the
    // first time a ship wears it.
    internal static class TraderOutfits
    {
        // One worn outfit. Parts/Materials say which of the helmsman's parts
        // are worn and with what; Mesh/MeshMaterials is the same outfit baked
        // into one mesh. Meshes holds the NPC's own mesh for a part where it
        // differs from the helmsman's.
        internal sealed class Outfit
        {
            internal int Kind;
            internal int[] Parts;
            internal Material[][] Materials;
            internal Mesh[] Meshes;
            internal string From;
            internal Mesh Mesh;
            internal Material[] MeshMaterials;
        }

        internal static IList<Outfit> Outfits
        {
            get { return outfits; }
        }
        private static readonly List<Outfit> outfits = new List<Outfit>();

        // The helmsman's own rig, active under a root of its own that is kept
        // across scene loads.
        internal static GameObject helmRig;

        // The parts of his rig, by path: index is the row of every Outfit's
        // Parts. Paths rather than names, since names repeat.
        private static string[] helmParts = new string[0];
        private static Mesh[] helmMeshes = new Mesh[0];

        // What the last reading of the outfits found.
        internal static string outfitReport = "no outfits read";
        internal static double BakeMsMax;

        // The NPC transform above a root that carries a wardrobe.
        private static Transform NpcRoot(Transform t)
        {
            // This takes the nearest ancestor, itself included, that has a direct
            // "Modular_Characters" child. The result is null at the scene root.
            for (var r = t; r; r = r.parent)
            {
                if (r.Find("Modular_Characters")) return r;
            }
            return null;
        }

        // Where a child sits under the root, as slash-separated names.
        private static string PathUnder(Transform t, Transform root)
        {
            var parts = new List<string>();
            // The root itself is not part of the path, so wardrobe paths start
            // "Modular_Characters/...". If root is not an ancestor, the path runs to the scene
            // root.
            for (var c = t; c && c != root; c = c.parent) parts.Insert(0, c.name);
            return string.Join("/", parts.ToArray());
        }

        private static IEnumerable<SkinnedMeshRenderer> Clothes(Transform root)
        {
            var w = root.Find("Modular_Characters");
            // Inactive parts are included.
            return w ? w.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                : Enumerable.Empty<SkinnedMeshRenderer>();
        }

        // Null when no NPC is around to borrow from.
        internal static GameObject HelmsmanTemplate()
        {
            NPCAnimations anims = null;
            // FindObjectsOfTypeAll also returns prefabs and assets that sit in no scene, so those
            // are skipped.
            foreach (var nbc in Resources.FindObjectsOfTypeAll<NPCBoatController>())
            {
                if (!nbc) continue;
                var s = nbc.gameObject.scene;
                if (!s.IsValid()) continue;
                anims = nbc.GetComponentsInChildren<NPCAnimations>(true).FirstOrDefault();
                if (anims) break;
            }
            if (!anims) return null;
            // Nothing is cleared until an NPC is found. On a null return, the outfits from the
            // last reading stay.
            outfits.Clear();
            helmParts = new string[0];

            var source = NpcRoot(anims.transform);
            if (!source)
            {
                // Older hierarchies keep the graph directly under the named root.
                source = anims.transform;
                // If no "Modular NPC" ancestor exists, the NPC's own transform is the source.
                for (var r = anims.transform; r; r = r.parent)
                {
                    if (r.name == "Modular NPC") { source = r; break; }
                }
            }

            // One row per distinct worn outfit: part paths and their materials.
            var rows = new List<KeyValuePair<string[], Material[][]>>();
            var fromNpc = new List<string>();
            // The meshes and bone counts the NPC itself wears, one per row.
            var rowMeshes = new List<Mesh[]>();
            var rowBones = new List<int[]>();
            var seen = new HashSet<string>();
            int npcs = 0;
            // Outfits are read only when the NPC has a wardrobe. They come only from NPCs in the
            // source's scene.
            if (NpcRoot(anims.transform))
            {
                foreach (var other in Resources.FindObjectsOfTypeAll<NPCAnimations>())
                {
                    if (!other || other.gameObject.scene != source.gameObject.scene) continue;
                    var root = NpcRoot(other.transform);
                    if (!root) continue;
                    // Only renderers with a mesh that TraderHulls.ActiveUnder accepts count as
                    // worn. Pairs are sorted by path so that rows and keys come out in the same
                    // order for every NPC.
                    var worn = Clothes(root)
                        .Where(r => r.sharedMesh && TraderHulls.ActiveUnder(r.transform, root))
                        .Select(r => new KeyValuePair<string, SkinnedMeshRenderer>(PathUnder(r.transform, root), r))
                        .OrderBy(p => p.Key, System.StringComparer.Ordinal).ToList();
                    if (worn.Count == 0) continue;
                    npcs++;
                    // Two NPCs wear the same outfit only when every worn path and every material
                    // instance match. Paths were sorted ordinally, so sibling order does not split
                    // one outfit into two. A null material is written as "-". A repeat still
                    // counts toward npcs but adds no row.
                    var key = string.Join("|", worn.Select(p => p.Key + "="
                        + string.Join(",", p.Value.sharedMaterials
                            .Select(m => m ? m.GetInstanceID().ToString() : "-").ToArray())).ToArray());
                    if (!seen.Add(key)) continue;
                    rows.Add(new KeyValuePair<string[], Material[][]>(
                        worn.Select(p => p.Key).ToArray(),
                        worn.Select(p => p.Value.sharedMaterials).ToArray()));
                    rowMeshes.Add(worn.Select(p => p.Value.sharedMesh).ToArray());
                    rowBones.Add(worn.Select(p => p.Value.bones.Length).ToArray());
                    // Reports name the NPC by its root's parent, or by the root itself when there
                    // is no parent.
                    fromNpc.Add(root.parent ? root.parent.name : root.name);
                }
            }

            var go = Object.Instantiate(source.gameObject, TraderHulls.holder.transform, false);
            go.name = "helmsman template";
            var wardrobe = go.transform.Find("Modular_Characters");
            if (wardrobe)
            {
                // Children are copied to a list first, since destroying them changes the child
                // list being walked. Only "Modular_Characters" and "Root" survive.
                foreach (var child in go.transform.Cast<Transform>().ToList())
                {
                    if (child.name != "Modular_Characters" && child.name != "Root")
                        Object.DestroyImmediate(child.gameObject);
                }
            }
            // Strip behaviour; the clothes only need the renderers. Components
            // HullStrip.Required names stay.
            foreach (var c in (from x in go.GetComponentsInChildren<Component>(true)
                               where x && !(x is Transform) && !(x is Renderer)
                                     && !(x is MeshFilter) && !HullStrip.Required(x)
                               select x).ToArray())
            {
                // A component that throws on destroy is skipped, so the rest are still stripped.
                try { Object.DestroyImmediate(c); } catch { }
            }
            if (wardrobe && rows.Count > 0)
            {
                // Parts no NPC wears are removed from the template, unless
                // other renderers hang below them or no outfit can be worn.
                var stock = new HashSet<string>(
                    rows.SelectMany(o => o.Key));
                var mine = new Dictionary<string, SkinnedMeshRenderer>();
                int named = 0;
                foreach (var r in Clothes(go.transform))
                {
                    var p = PathUnder(r.transform, go.transform);
                    // Paths can repeat. Only the first renderer at a path is kept in mine, and the
                    // rest are counted as named.
                    if (mine.ContainsKey(p)) { named++; continue; }
                    mine[p] = r;
                }
                var anyKept = rows.Any(o => o.Key.All(mine.ContainsKey));
                foreach (var p in mine)
                {
                    // A part nobody wears is kept when another skinned renderer sits below it.
                    if (anyKept && !stock.Contains(p.Key) && p.Value
                        && p.Value.GetComponentsInChildren<SkinnedMeshRenderer>(true).All(r => r == p.Value))
                    {
                        Object.DestroyImmediate(p.Value.gameObject);
                    }
                }
                // The parts worn by some NPC that the template has too.
                helmParts = stock
                    .Where(mine.ContainsKey)
                    .OrderBy(p => p, System.StringComparer.Ordinal).ToArray();
                // Rows with a part the helmsman lacks are dropped. Where a row's
                // mesh differs from his, it is kept only if the bone count matches.
                var index = new Dictionary<string, int>();
                for (int i = 0; i < helmParts.Length; i++) index[helmParts[i]] = i;
                int unlike = 0, broken = 0, other = 0;
                for (int o = 0; o < rows.Count; o++)
                {
                    var oparts = rows[o].Key;
                    // One part missing from helmParts drops the whole row.
                    if (oparts.Any(p => !index.ContainsKey(p))) { broken++; continue; }
                    var omeshes = new Mesh[oparts.Length];
                    for (int s = 0; s < oparts.Length; s++)
                    {
                        // A part whose mesh differs from the helmsman's is used as the NPC's own
                        // mesh only when its bone count equals his. That mesh is then skinned to
                        // his bones. Otherwise omeshes[s] stays null and the helmsman's mesh is
                        // worn in its place.
                        if (rowMeshes[o][s] != mine[oparts[s]].sharedMesh)
                        {
                            unlike++;
                            if (rowBones[o][s] == mine[oparts[s]].bones.Length)
                                omeshes[s] = rowMeshes[o][s];
                            else other++;
                        }
                    }
                    var materials = rows[o].Value;
                    outfits.Add(new Outfit
                    {
                        Parts = oparts.Select(p => index[p]).ToArray(),
                        Materials = materials,
                        Meshes = omeshes,
                        From = fromNpc[o],
                        Kind = Rules.OutfitKind(materials.Select(m => (m.Length == 0 || !m[0]) ? null : m[0].name)),
                    });
                }
                // His own meshes are saved here, before any bake or DressWhole swaps sharedMesh on
                // these renderers. BakeOutfit falls back to them for slots with no mesh of the
                // row's own.
                helmMeshes = helmParts.Select(p => mine[p].sharedMesh).ToArray();
                // Each kept part waits inactive, under active parents, until an
                // outfit switches it on.
                if (outfits.Count > 0)
                foreach (var part in helmParts)
                {
                    var r = mine[part];
                    // Parents are switched on here so that activating the part alone makes it
                    // show.
                    for (var a = r.transform.parent; a && a != go.transform; a = a.parent)
                    {
                        if (!a.gameObject.activeSelf) a.gameObject.SetActive(true);
                    }
                    r.gameObject.SetActive(false);
                    r.enabled = true;
                }
                outfitReport = outfits.Count + " outfits from " + npcs + " NPCs ("
                    + string.Join(", ", Enumerable.Range(-1, 7)
                        .Select(k => (k < 0 ? "unknown" : Rules.OutfitNames[k]) + " "
                            + outfits.Count(x => x.Kind == k)).ToArray())
                    + "), " + helmParts.Length + " of " + mine.Count + " parts kept"
                    + (broken > 0 ? ", " + broken + " outfits with parts the helmsman lacks dropped" : "")
                    + ", meshes unlike the helmsman's " + unlike + " (worn as the NPC's own but "
                    + other + " of another rig)"
                    + (named > 0 ? ", " + named + " parts named alike" : "");
            }
            else
            {
                // He keeps his own clothes: inactive children of active parents go.
                foreach (var t in go.GetComponentsInChildren<Transform>(true)
                    .Where(x => x != go.transform && !x.gameObject.activeSelf
                                && TraderHulls.ActiveUnder(x.parent, go.transform)).ToList())
                {
                    if (t) Object.DestroyImmediate(t.gameObject);
                }
                outfitReport = "no outfits read (his own clothes)";
            }

            // Skinned bounds are recomputed even when off screen.
            foreach (var r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                r.updateWhenOffscreen = true;
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            // Without outfits the stripped copy itself is the template. No rig is made, and
            // helmRig is left as it was.
            if (outfits.Count == 0) return go;

            // The rig itself stays active under a root of its own, away from
            // the ships.
            var proto = go.transform.Find(helmParts[0]).GetComponent<Renderer>();
            var rig = new GameObject("EconomyOverhaul helmsman rig");
            // The rig is kept across scene loads and does not hang under the holder.
            Object.DontDestroyOnLoad(rig);
            go.transform.SetParent(rig.transform, false);
            go.SetActive(true);
            helmRig = go;

            // And the object every ship shows its baked outfit with.
            var box = new GameObject("helmsman template") { layer = proto.gameObject.layer };
            box.transform.SetParent(TraderHulls.holder.transform, false);
            box.AddComponent<MeshFilter>();
            var renderer = box.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = proto.shadowCastingMode;
            renderer.receiveShadows = proto.receiveShadows;
            renderer.lightProbeUsage = proto.lightProbeUsage;
            renderer.reflectionProbeUsage = proto.reflectionProbeUsage;
            return box;
        }

        // Puts outfit n's baked mesh and materials on a ship's helmsman.
        // Bakes the outfit on first sight.
        internal static void Dress(TraderCopy c, int outfit)
        {
            // An outfit out of range, or a ship without HelmLook, leaves the ship and its Outfit
            // number unchanged.
            if (!c.HelmLook || outfit < 0 || outfit >= outfits.Count) return;
            var row = outfits[outfit];
            // Mesh stays null until the first ship wears the outfit.
            if (!row.Mesh) BakeOutfit(row, outfit);
            c.HelmLook.sharedMesh = row.Mesh;
            c.HelmRenderer.sharedMaterials = row.MeshMaterials;
            c.Outfit = outfit;
        }

        // Puts all of an outfit's parts, with its own materials, onto a
        // modular character. False where there is nothing to dress.
        internal static bool DressWhole(Transform modelRoot, int outfit)
        {
            if (!modelRoot || outfit < 0 || outfit >= outfits.Count
                || helmParts.Length == 0) return false;
            var row = outfits[outfit];
            // Every wardrobe part is switched off first, so only this outfit's parts show.
            // modelRoot must use the same paths as the template.
            foreach (var r in Clothes(modelRoot))
                r.gameObject.SetActive(false);
            for (int o = 0; o < row.Parts.Length; o++)
            {
                var partTransform = modelRoot.Find(helmParts[row.Parts[o]]);
                var mine = partTransform ? partTransform.GetComponent<SkinnedMeshRenderer>() : null;
                if (!mine) continue;
                // A mesh swapped in here stays on that model's renderer.
                if (row.Meshes != null && o < row.Meshes.Length && row.Meshes[o])
                    mine.sharedMesh = row.Meshes[o];
                mine.sharedMaterials = row.Materials[o];
                partTransform.gameObject.SetActive(true);
            }
            return true;
        }

        private static void BakeOutfit(Outfit o, int index)
        {
            var clock = Stopwatch.StartNew();
            // Bakes each worn part in the helmsman's rig and combines them,
            // in his model space, into one mesh.
            var rig = helmRig.transform;
            // Scale is left out of this matrix and the one below, so vertices end up in his rig's
            // position and rotation at unit scale.
            var worldToModel = Matrix4x4.TRS(rig.position, rig.rotation, Vector3.one).inverse;
            // One submesh per distinct material.
            var groups = new Dictionary<Material, List<CombineInstance>>();
            var order = new List<Material>();
            var baked = new List<Mesh>();
            for (int slot = 0; slot < o.Parts.Length; slot++)
            {
                var partTransform = rig.Find(helmParts[o.Parts[slot]]);
                var part = partTransform ? partTransform.GetComponent<SkinnedMeshRenderer>() : null;
                if (!part) continue;
                // The row's own mesh where it has one, else the helmsman's.
                part.sharedMesh = o.Meshes != null && o.Meshes[slot] ? o.Meshes[slot] : helmMeshes[o.Parts[slot]];
                // The part is active only for its own bake. It then goes back to waiting inactive,
                // still holding this row's mesh until the next bake sets it again.
                partTransform.gameObject.SetActive(true);
                var baked_mesh = new Mesh();
                part.BakeMesh(baked_mesh);
                partTransform.gameObject.SetActive(false);
                baked.Add(baked_mesh);
                var toHelmsmanModel = worldToModel * Matrix4x4.TRS(partTransform.position, partTransform.rotation, Vector3.one);
                var materials = o.Materials[slot];
                // Submeshes past the end of the part's material array, or with a null material,
                // are left out of the combined mesh.
                for (int sub = 0; sub < baked_mesh.subMeshCount && sub < materials.Length; sub++)
                {
                    if (!materials[sub]) continue;
                    List<CombineInstance> list;
                    // Parts sharing a material merge into one submesh. order keeps first-seen
                    // order, so MeshMaterials[i] belongs to submesh i.
                    if (!groups.TryGetValue(materials[sub], out list))
                    {
                        groups[materials[sub]] = list = new List<CombineInstance>();
                        order.Add(materials[sub]);
                    }
                    list.Add(new CombineInstance
                    {
                        mesh = baked_mesh, subMeshIndex = sub,
                        transform = toHelmsmanModel
                    });
                }
            }
            var mine = new Mesh { name = "helmsman outfit " + index };
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var tangents = new List<Vector4>();
            var uvs = new[] { new List<Vector2>(), new List<Vector2>(), new List<Vector2>(), new List<Vector2>() };
            var triangles = new List<List<int>>();
            var nVertices = new List<Vector3>();
            var nTangents = new List<Vector4>();
            var nUvs = new List<Vector2>();
            var nTriangles = new List<int>();
            foreach (var material in order)
            {
                var list = new List<int>();
                foreach (var inst in groups[material])
                {
                    // Every instance appends all n vertices of its baked mesh, even though it
                    // contributes only one submesh's triangles. A part with 3 submeshes adds its
                    // vertices 3 times, and offset points each copy's indices at its own vertices.
                    var offset = vertices.Count;
                    int n = inst.mesh.vertexCount;
                    inst.mesh.GetVertices(nVertices);
                    foreach (var v in nVertices) vertices.Add(inst.transform.MultiplyPoint3x4(v));
                    inst.mesh.GetNormals(nVertices);
                    for (int v = 0; v < n; v++)
                        normals.Add(v < nVertices.Count ? inst.transform.MultiplyVector(nVertices[v]) : Vector3.up);
                    inst.mesh.GetTangents(nTangents);
                    for (int v = 0; v < n; v++)
                    {
                        if (v < nTangents.Count)
                        {
                            var t = inst.transform.MultiplyVector(nTangents[v]);
                            // w is the tangent's handedness sign and is kept as it was.
                            tangents.Add(new Vector4(t.x, t.y, t.z, nTangents[v].w));
                        }
                        else tangents.Add(new Vector4(1f, 0f, 0f, 1f));
                    }
                    for (int u = 0; u < uvs.Length; u++)
                    {
                        inst.mesh.GetUVs(u, nUvs);
                        for (int v = 0; v < n; v++) uvs[u].Add(v < nUvs.Count ? nUvs[v] : Vector2.zero);
                    }
                    inst.mesh.GetTriangles(nTriangles, inst.subMeshIndex);
                    foreach (var t in nTriangles) list.Add(offset + t);
                }
                triangles.Add(list);
            }
            // 16-bit indices reach only 65535 vertices, so larger outfits switch to 32-bit.
            if (vertices.Count > 65000) mine.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mine.SetVertices(vertices);
            mine.SetNormals(normals);
            mine.SetTangents(tangents);
            for (int u = 0; u < uvs.Length; u++)
            {
                // A UV channel that is zero everywhere is not set on the mesh.
                if (uvs[u].Any(v => v != Vector2.zero)) mine.SetUVs(u, uvs[u]);
            }
            mine.subMeshCount = triangles.Count;
            for (int sub = 0; sub < triangles.Count; sub++)
                mine.SetTriangles(triangles[sub], sub, true);
            // The per-part bakes are copied into mine by now and are no longer needed.
            foreach (var bake in baked) Object.DestroyImmediate(bake);
            o.Mesh = mine;
            o.MeshMaterials = order.ToArray();
            // This holds the longest single bake so far.
            BakeMsMax = System.Math.Max(BakeMsMax, clock.Elapsed.TotalMilliseconds);
            Plugin.Log?.LogInfo("Visible traders: outfit " + index + " (from " + o.From + ") made one mesh in "
                + clock.Elapsed.TotalMilliseconds.ToString("F2") + " ms: " + o.Parts.Length + " parts, "
                + mine.vertexCount + " vertices, " + order.Count + " materials.");
        }

        // A copy of an item: its own meshes only. Everything game-side that
        // hung off the prefab's components is removed.
        internal static GameObject Visual(GameObject prefab)
        {
            var visual = Object.Instantiate(prefab, TraderHulls.holder.transform, false);
            // A component another one depends on cannot be destroyed before
            // it, so repeat until a pass removes nothing, at most six times.
            for (int pass = 0; pass < 6; pass++)
            {
                int removed = 0;
                foreach (var c in visual.GetComponentsInChildren<Component>(true))
                {
                    if (!c || c is Transform || c is MeshFilter || c is Renderer
                        || c is Light || c is ParticleSystem || c is LODGroup
                        || HullStrip.Required(c)) continue;
                    try
                    {
                        Object.DestroyImmediate(c);
                        // Only a component that really went counts, so a pass where every destroy
                        // failed ends the loop.
                        if (!c) removed++;
                    }
                    catch { }
                }
                if (removed == 0) break;
            }
            visual.transform.localPosition = Vector3.zero;
            return visual;
        }

        // The item's body as it sits under the holder, read from its meshes'
        // own bounds without moving it.
        internal static Bounds ItemBounds(GameObject g)
        {
            // World space is mapped back into the item's own frame, and its local rotation and
            // scale are then applied, leaving out its position. A unit-cube mesh on an item with
            // localScale 2 measures 2 across, centred on the pivot.
            var fromGlobal = Matrix4x4.TRS(Vector3.zero, g.transform.localRotation, g.transform.localScale)
                             * g.transform.worldToLocalMatrix;
            var box = new Bounds();
            bool any = false;
            // Only enabled, active meshes under the item count.
            foreach (var mf in g.GetComponentsInChildren<MeshFilter>(true))
            {
                var r = mf.GetComponent<Renderer>();
                if (!mf.sharedMesh || !r || !r.enabled
                    || !TraderHulls.ActiveUnder(mf.transform, g.transform)) continue;
                var b = mf.sharedMesh.bounds;
                var toUs = fromGlobal * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign of x, y and z. i = 5 is the (+, -, +)
                    // corner.
                    var p = toUs.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    if (!any) { box = new Bounds(p, Vector3.zero); any = true; } else box.Encapsulate(p);
                }
            }
            // With no mesh counted, this is a zero-size box at the origin.
            return box;
        }

        // A box's corners turned, bounds over them
        internal static Bounds Turned(Bounds b, Quaternion r)
        {
            var box = new Bounds();
            bool any = false;
            for (int i = 0; i < 8; i++)
            {
                // Corners turn about the origin, not the box centre. The result bounds them
                // axis-aligned, so it is never smaller than b.
                var p = r * (b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                if (!any) { box = new Bounds(p, Vector3.zero); any = true; } else box.Encapsulate(p);
            }
            return box;
        }
    }
}
