using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace EconomyOverhaul {
    // The steps that take a ship's copy down to what a trader draws: the parts it doesn't carry come off and its
    // static geometry is merged. The component, part and collider steps stand in TraderHulls.4.cs.
    internal static partial class HullStrip {
        // What the last MergeStatic did, for the template's report, and the parts it merged.
        internal static string mergeWhy = "";
        internal static List<Transform> mergedParts = new List<Transform>();
        private static readonly Dictionary<Type, Type[]> requires = new Dictionary<Type, Type[]>();
        private static readonly List<Component> siblings = new List<Component>();

        // Gives the copy its own copy of every material it draws with, so that paint put on the game's boats doesn't
        // reach it; a material shared within the copy stays shared. Returns the number of materials copied.
        internal static int OwnMaterials(GameObject copy, bool own) {
            if (!own) {
                return 0;
            }
            Dictionary<Material, Material> mine = new Dictionary<Material, Material>();
            foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true)) {
                Material[] shared = r.sharedMaterials;
                for (int i = 0; i < shared.Length; i++) {
                    if (!shared[i]) {
                        continue;
                    }
                    if (!mine.TryGetValue(shared[i], out Material m)) {
                        mine.Add(shared[i], m = new Material(shared[i]));
                    }
                    shared[i] = m;
                }
                r.sharedMaterials = shared;
            }
            return mine.Count;
        }

        // Takes the copy's counterpart of the original's purchase paper off: the object at the same place under the copy
        // as the paper under the original's root. False when there is no paper under the root.
        internal static bool DropPaper(GameObject copy, Transform root, GameObject paper) {
            if (!paper || paper.transform == root || !paper.transform.IsChildOf(root)) {
                return false;
            }
            Transform mine = TraderHulls.FindIndex(copy.transform, TraderHulls.IndexPath(paper.transform, root));
            if (!mine) {
                return false;
            }
            UnityEngine.Object.DestroyImmediate(mine.gameObject);
            return true;
        }

        // The mooring ropes a player picks up come off.
        internal static int DropMooring(GameObject copy) {
            return DropAll(copy, copy.GetComponentsInChildren<PickupableBoatMooringRope>(true));
        }

        // The ropes drawn along the cloth, as they were captured, come off.
        internal static int DropClothRopes(GameObject copy) {
            return DropAll(copy, copy.GetComponentsInChildren<ClothRope>(true));
        }

        private static int DropAll(GameObject copy, Component[] parts) {
            int dropped = 0;
            // An entry under a part destroyed earlier in the loop tests as null.
            foreach (Component c in parts) {
                if (c && c.gameObject != copy) {
                    UnityEngine.Object.DestroyImmediate(c.gameObject);
                    dropped++;
                }
            }
            return dropped;
        }

        // The drawn ropes of the reef halyards and the anchor: a trader never reefs or anchors where it is seen.
        internal static HashSet<RopeEffect> ReefAndAnchorRopes(GameObject copy) {
            HashSet<RopeEffect> ropes = new HashSet<RopeEffect>();
            foreach (RopeControllerSailReef reef in copy.GetComponentsInChildren<RopeControllerSailReef>(true)) {
                ropes.UnionWith(reef.GetComponentsInChildren<RopeEffect>(true));
            }
            foreach (RopeControllerAnchor anchor in copy.GetComponentsInChildren<RopeControllerAnchor>(true)) {
                RopeEffect rope = Fields.Get<RopeEffect>(anchor, "anchorRope");
                if (rope) {
                    ropes.Add(rope);
                }
            }
            return ropes;
        }

        // Takes off the reef and anchor ropes and every rope that isn't drawn on the copy (no enabled renderer, or under
        // an inactive part). Returns the ropes left drawn.
        internal static int TrimRopes(GameObject copy, HashSet<RopeEffect> reefAndAnchor, out int undrawn, out int reefGone) {
            undrawn = reefGone = 0;
            int drawn = 0;
            foreach (RopeEffect rope in copy.GetComponentsInChildren<RopeEffect>(true)) {
                if (!rope) {
                    continue;
                }
                Renderer r = rope.GetComponent<Renderer>();
                if (reefAndAnchor.Contains(rope)) {
                    reefGone++;
                } else if (!r || !r.enabled || !TraderHulls.ActiveUnder(rope.transform, copy.transform)) {
                    undrawn++;
                } else {
                    drawn++;
                    continue;
                }
                UnityEngine.Object.DestroyImmediate(rope.gameObject);
            }
            return drawn;
        }

        // Skinned meshes bound to bones outside the copy would be drawn where those bones are, so they come off.
        internal static int DropUnbound(GameObject copy) {
            int dropped = 0;
            foreach (SkinnedMeshRenderer s in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                if (!s || ((!s.rootBone || s.rootBone.IsChildOf(copy.transform)) && s.bones.All(b => !b || b.IsChildOf(copy.transform)))) {
                    continue;
                }
                UnityEngine.Object.DestroyImmediate(s.gameObject);
                dropped++;
            }
            return dropped;
        }

        // Merges the parts that never move (drawn, with one material, outside the sails and flags) into one mesh per
        // material under the copy; the merged parts stop drawing. Returns the parts merged.
        internal static int MergeStatic(GameObject copy, HullTemplate t) {
            mergedParts = new List<Transform>();
            Transform[] moving = t.Sails.Select(s => s.T).Concat(t.Flags.Select(f => f.T)).Where(x => x).ToArray();
            Matrix4x4 toCopy = copy.transform.worldToLocalMatrix;
            var groups = copy.GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => r.enabled && r.sharedMaterials.Length == 1 && r.sharedMaterial && TraderHulls.ActiveUnder(r.transform, copy.transform)
                    && !moving.Any(m => r.transform.IsChildOf(m)))
                .Select(r => (r, f: r.GetComponent<MeshFilter>()))
                .Where(p => p.f && p.f.sharedMesh && p.f.sharedMesh.isReadable)
                .GroupBy(p => p.r.sharedMaterial)
                .Where(g => g.Count() > 1).ToList();
            int merged = 0;
            foreach (var g in groups) {
                CombineInstance[] parts = g.Select(p => new CombineInstance { mesh = p.f.sharedMesh, transform = toCopy * p.f.transform.localToWorldMatrix }).ToArray();
                Mesh mesh = new Mesh { name = "merged " + g.Key.name };
                mesh.indexFormat = parts.Sum(p => p.mesh.vertexCount) > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                mesh.CombineMeshes(parts, true, true);
                GameObject whole = new GameObject(mesh.name);
                whole.layer = copy.layer;
                whole.transform.SetParent(copy.transform, false);
                whole.AddComponent<MeshFilter>().sharedMesh = mesh;
                whole.AddComponent<MeshRenderer>().sharedMaterial = g.Key;
                foreach (var p in g) {
                    p.r.enabled = false;
                    mergedParts.Add(p.r.transform);
                }
                merged += parts.Length;
            }
            mergeWhy = groups.Count == 0 ? "no material shared by two static parts" : groups.Count + " materials";
            return merged;
        }

        // Takes off the renderers that can never draw (no mesh or no material), then the objects that left empty.
        internal static int DropUndrawn(GameObject copy, out int removed) {
            removed = 0;
            int dropped = 0;
            foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true)) {
                MeshFilter f = r.GetComponent<MeshFilter>();
                bool noMesh = r is MeshRenderer && (!f || !f.sharedMesh);
                if (!noMesh && r.sharedMaterials.Any(m => m)) {
                    continue;
                }
                GameObject go = r.gameObject;
                UnityEngine.Object.DestroyImmediate(r);
                if (f) {
                    UnityEngine.Object.DestroyImmediate(f);
                }
                dropped++;
                if (go != copy && go.transform.childCount == 0 && go.GetComponents<Component>().Length == 1) {
                    UnityEngine.Object.DestroyImmediate(go);
                    removed++;
                }
            }
            return dropped;
        }

        // Puts the game's paint back on the trader templates and their copies after another mod painted them.
        internal static void Unpaint() {
            foreach (HullTemplate t in TraderHulls.Templates) {
                CustomShipPaintCompat.Unswap(t.Root);
            }
            foreach (TraderCopy c in TraderHulls.Copies) {
                CustomShipPaintCompat.Unswap(c.Go);
            }
        }
    }
}
