/*
 * Prepares a copied ship GameObject as a trimmed hull. It reports meshes that reach past the
 * hull's footprint, strips unwanted components over repeated passes, removes inactive gear and
 * oversized or far-off meshes, and cuts the solid colliders down to a ranked few. Component
 * removal checks RequireComponent dependencies through a per-type cache and a reused sibling list,
 * so a needed component outlives whatever depends on it. Objects under Sail components are spared
 * by the mesh report, gear removal and collider ranking.
 */
using BepInEx;
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;

namespace EconomyOverhaul {
    internal static partial class HullStrip {
        // Lists the mesh pieces whose bounds reach more than three metres past the hull's size. Meshes under the ship's own
        // Sail components are not checked.
        internal static string Outside(GameObject copy, int hull) {
            // Size.y is compared with local x and size.x with local z, so a size of (20, 6) flags
            // a corner when |z| > 13 or |x| > 6.
            Vector2 size = HullData.Size(hull);
            Transform[] sailRoots = copy.GetComponentsInChildren<Sail>(true).Select(s => s.transform).ToArray();
            List<string> outside = new List<string>();
            foreach (MeshFilter mf in copy.GetComponentsInChildren<MeshFilter>(true)) {
                if (!mf.sharedMesh || sailRoots.Any(s => mf.transform.IsChildOf(s))) {
                    continue;
                }
                Bounds b = mf.sharedMesh.bounds;
                // The three low bits of c pick the sign on each axis, giving all eight corners; c
                // = 5 (binary 101) yields (+, -, +).
                for (int c = 0; c < 8; c++) {
                    // The corner goes from mesh space to world, then into the copy's local space,
                    // so the test uses the copy's own axes whatever its placement.
                    Vector3 p = copy.transform.InverseTransformPoint(mf.transform.TransformPoint(
                        b.center + Vector3.Scale(b.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1))));
                    if (Mathf.Abs(p.x) > size.y / 2 + 3f || Mathf.Abs(p.z) > size.x / 2 + 3f) {
                        outside.Add(mf.name);
                        // Each mesh is named at most once, however many corners lie outside.
                        break;
                    }
                }
            }
            // The count covers every offending mesh but only the first eight names are listed, so
            // ten gives "10 (" followed by eight names.
            return outside.Count == 0 ? "none" : outside.Count + " (" + string.Join(", ", outside.Take(8).ToArray()) + ")";
        }

        // Removes every component that is neither wanted nor required by a sibling. Repeated, because stripping an outer
        // component can expose one hidden beneath it.
        internal static int Strip(GameObject root) {
            int total = 0;
            // At most six passes; the loop stops early once a pass destroys nothing.
            for (int pass = 0; pass < 6; pass++) {
                int removed = 0;
                foreach (Component c in root.GetComponentsInChildren<Component>(true)) {
                    // A Required component stays for now, and a later pass can remove it once its
                    // dependent sibling has gone.
                    if (!c || c is Transform || Wanted(c, root) || Required(c)) {
                        continue;
                    }
                    try {
                        UnityEngine.Object.DestroyImmediate(c);
                        // Only components that are actually gone are counted, and a thrown
                        // exception is swallowed so the rest of the pass continues.
                        if (!c) {
                            removed++;
                        }
                    } catch {
                    }
                }
                total += removed;
                if (removed == 0) {
                    break;
                }
            }
            return total;
        }

        /// <summary>
        /// Gathers up to three types from each RequireComponent attribute, inherited ones included,
        /// and stores the result so reflection runs once per type.
        /// </summary>
        private static System.Type[] Requires(System.Type t) {
            System.Type[] r;
            if (requires.TryGetValue(t, out r)) {
                return r;
            }
            List<System.Type> required = new List<System.Type>();
            foreach (RequireComponent rc in t.GetCustomAttributes(typeof(RequireComponent), true)) {
                if (rc.m_Type0 != null) {
                    required.Add(rc.m_Type0);
                }
                if (rc.m_Type1 != null) {
                    required.Add(rc.m_Type1);
                }
                if (rc.m_Type2 != null) {
                    required.Add(rc.m_Type2);
                }
            }
            return requires[t] = required.ToArray();
        }

        // True when some OTHER component on the same GameObject declared it needs one of ours.
        internal static bool Required(Component c) {
            System.Type t = c.GetType();
            // Refills the shared siblings list instead of allocating a new one on every call.
            c.GetComponents<Component>(siblings);
            foreach (Component o in siblings) {
                if (!o || o == c) {
                    continue;
                }
                foreach (System.Type need in Requires(o.GetType())) {
                    // IsAssignableFrom lets a requirement on a base type, such as Collider, be met
                    // by a derived type like BoxCollider.
                    if (need.IsAssignableFrom(t)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Solid colliders are kept and triggers dropped; rigidbodies survive only on the root or a
        /// Sail object, hinge joints only beside a Sail, other joints never; otherwise a name in
        /// TraderHulls.Keep or a Crest type starting with "Register" is kept.
        /// </summary>
        private static bool Wanted(Component c, GameObject root) {
            string n = c.GetType().Name;
            Collider kept = c as Collider;
            if (kept != null) {
                return !kept.isTrigger;
            }
            if (c is Rigidbody) {
                return c.gameObject == root || c.GetComponent<Sail>();
            }
            if (c is HingeJoint) {
                return c.GetComponent<Sail>() != null;
            }
            if (c is Joint) {
                return false;
            }
            if (TraderHulls.Keep.Contains(n)) {
                return true;
            }
            return c.GetType().Assembly.GetName().Name == "Crest" && n.StartsWith("Register");
        }

        // Drops inactive children under an active ancestry that are not part of a sail, then any mesh that is larger than
        // 200 units or sits farther than 200 units from the root.
        internal static int DropParts(GameObject root) {
            Transform[] sailRoots = root.GetComponentsInChildren<Sail>(true).Select(s => s.transform).ToArray();
            // Collects objects that are inactive themselves, excluding the root and sail subtrees,
            // with the parent test left to TraderHulls.ActiveUnder; the list is built before any
            // destruction.
            List<Transform> gear = root.GetComponentsInChildren<Transform>(true).Where(t => t != root.transform && !t.gameObject.activeSelf &&
                TraderHulls.ActiveUnder(t.parent, root.transform) && !sailRoots.Any(s => t.IsChildOf(s))).ToList();
            foreach (Transform g in gear) {
                // Skips entries already destroyed along with an ancestor earlier in the list.
                if (g) {
                    UnityEngine.Object.DestroyImmediate(g.gameObject);
                }
            }
            int removed = gear.Count;
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true)) {
                if (!mf || !mf.sharedMesh) {
                    continue;
                }
                Bounds b = mf.sharedMesh.bounds;
                Vector3 s = mf.transform.lossyScale;
                // Absolute scale keeps mirrored axes positive; bounds of 10 x 2 x 2 at scale 30
                // give a magnitude near 313, which is dropped.
                Vector3 size = Vector3.Scale(b.size, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
                // The mesh centre is measured in the root's local space, as distance from the
                // root's origin.
                if (size.magnitude <= 200f && root.transform.InverseTransformPoint(mf.transform.TransformPoint(b.center)).magnitude <= 200f) {
                    continue;
                }
                // Destroys the whole GameObject, children included, not just the filter.
                UnityEngine.Object.DestroyImmediate(mf.gameObject);
                removed++;
            }
            return removed;
        }

        // Keeps the root's solid capsule, the colliders the cloth uses and the fifteen largest colliders on the root's body;
        // every other solid collider goes.
        internal static int TrimColliders(GameObject root) {
            Rigidbody body = root.GetComponent<Rigidbody>();
            List<Collider> all = root.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToList();
            HashSet<Collider> keep = new HashSet<Collider>();
            // Only a non-trigger capsule on the root object itself counts as the hull.
            CapsuleCollider hull = root.GetComponents<CapsuleCollider>().FirstOrDefault(c => !c.isTrigger);
            if (hull) {
                keep.Add(hull);
            }
            // Colliders referenced by Cloth stay so the cloth keeps colliding; sphere entries are
            // pairs whose halves are checked separately.
            foreach (Cloth cl in root.GetComponentsInChildren<Cloth>(true)) {
                if (cl.capsuleColliders != null) {
                    foreach (CapsuleCollider cc in cl.capsuleColliders) {
                        if (cc) {
                            keep.Add(cc);
                        }
                    }
                }
                if (cl.sphereColliders != null) {
                    foreach (var p in cl.sphereColliders) {
                        if (p.first) {
                            keep.Add(p.first);
                        }
                        if (p.second) {
                            keep.Add(p.second);
                        }
                    }
                }
            }
            // Candidates lie outside sails and have the root's body as their nearest Rigidbody up
            // to the root; if the root has none, colliders with no body above them match.
            foreach (Collider c in all.Where(c => !keep.Contains(c) && !Parent<Sail>(c.transform, root.transform) &&
                Parent<Rigidbody>(c.transform, root.transform) == body).OrderByDescending(Volume).Take(15)) {
                keep.Add(c);
            }
            foreach (Collider c in all) {
                if (!keep.Contains(c)) {
                    UnityEngine.Object.DestroyImmediate(c);
                }
            }
            // Returns the size of the keep set, not the number destroyed.
            return keep.Count;
        }

        /// <summary>
        /// Searches t and then its ancestors, checks the root last, and returns null if nothing is
        /// found by then.
        /// </summary>
        private static T Parent<T>(Transform t, Transform root) where T : Component {
            for (Transform p = t; p; p = p.parent) {
                T c = p.GetComponent<T>();
                if (c) {
                    return c;
                }
                if (p == root) {
                    break;
                }
            }
            return null;
        }

        // World volume of a collider, scaled by its transform.
        internal static float Volume(Collider c) {
            Vector3 s = c.transform.lossyScale;
            float v = Mathf.Abs(s.x * s.y * s.z);
            BoxCollider b = c as BoxCollider;
            if (b != null) {
                return b.size.x * b.size.y * b.size.z * v;
            }
            CapsuleCollider cap = c as CapsuleCollider;
            if (cap != null) {
                // Treats the capsule as a cylinder, π·r²·h; radius 1 and height 4 at unit scale
                // give about 12.57.
                return Mathf.PI * cap.radius * cap.radius * cap.height * v;
            }
            SphereCollider s2 = c as SphereCollider;
            if (s2 != null) {
                // 4.2 is close to 4/3·π, about 4.19, the sphere volume factor.
                return 4.2f * s2.radius * s2.radius * s2.radius * v;
            }
            MeshCollider m = c as MeshCollider;
            if (m != null && m.sharedMesh) {
                Vector3 ms = m.sharedMesh.bounds.size;
                // A mesh collider uses the box volume of its mesh bounds.
                return ms.x * ms.y * ms.z * v;
            }
            // Any other collider type scores zero and so ranks last.
            return 0f;
        }
    }
}
