using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>The modded wood pallet: slots for regular crates, the snap and its ghost, the ropes, and carrying the load along.</summary>
    internal static class WoodPallets
    {
        /// <summary>Prefab directory index of the wood pallet.</summary>
        internal const int PalletIndex = 645;

        /// <summary>Prefab directory index of lumber, the prefab the pallet is built from.</summary>
        private const int LumberIndex = 217;

        /// <summary>Name of the rope mesh child on each pallet.</summary>
        internal const string RopesName = "EconomyOverhaul pallet ropes";

        /// <summary>The pallet prefab built by Register; null until then.</summary>
        internal static UnityEngine.GameObject Template;

        /// <summary>The lumber material, also used for the ropes.</summary>
        internal static Material Wood;

        /// <summary>A crate at most this far from a slot's pose counts as in that slot.</summary>
        internal const float SlotMatch = 0.02f;

        /// <summary>The looser slot match used when a pallet is picked up.</summary>
        internal const float PickupMatch = 0.10f;

        /// <summary>True once Register built the pallet template.</summary>
        internal static bool Registered { get { return Template; } }

        /// <summary>True for the modded pallet item.</summary>
        internal static bool IsPallet(ShipItem item)
        {
            // This checks Registered first, so index 645 is never treated as a pallet unless this
            // code put the pallet there.
            return Registered && WoodPlanks.Index(item) == PalletIndex;
        }

        /// <summary>Adds the wood pallet to the prefab directory.</summary>
        internal static void Register(PrefabsDirectory directory)
        {
            // Registration runs at most once, because Registered is true once Template is set. A
            // missing directory or directory array leaves pallets off without logging anything.
            if (Registered || !directory || directory.directory == null) return;
            var prefabs = directory.directory;
            // A non-null entry at PalletIndex means that slot is already taken, so the pallet is
            // not registered and that entry is never overwritten.
            if (prefabs.Length > PalletIndex && prefabs[PalletIndex] != null)
            {
                Plugin.Log?.LogError("Prefab slot " + PalletIndex.ToString() + " is used by another mod; wood pallets are disabled.");
                return;
            }
            if (prefabs.Length <= LumberIndex || prefabs[LumberIndex] == null)
            {
                Plugin.Log?.LogError("Lumber prefab missing; wood pallets are disabled.");
                return;
            }
            try
            {
                var host = new GameObject("EconomyOverhaul pallet template");
                host.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(host);
                var lumberMat = prefabs[LumberIndex].GetComponent<MeshRenderer>().sharedMaterial;
                var palletMat = new Material(lumberMat) { name = lumberMat.name + " (pallet)" };
                if (palletMat.HasProperty("_Color"))
                {
                    var c = lumberMat.color;
                    // Each colour channel is multiplied by 0.85 and alpha is kept; for example, a
                    // red of 0.8 becomes 0.68.
                    const float darken = 0.85f;
                    palletMat.color = new Color(c.r * darken, c.g * darken, c.b * darken, c.a);
                }
                var mesh = ObjMesh.Load("EconomyOverhaul.Data.wood_pallet.obj", "wood pallet");
                var pallet = WoodPlanks.Template(prefabs[LumberIndex], host.transform, PalletIndex.ToString() + " wood pallet",
                    mesh, palletMat, PalletIndex, "wood pallet", 750, 80f, true);
                // The pallet is not a good.
                UnityEngine.Object.DestroyImmediate(pallet.GetComponent<Good>());
                pallet.AddComponent<PalletMark>();
                // One child holds the rope mesh, shown by ShowRopes.
                var ropes = new GameObject(RopesName);
                ropes.transform.SetParent(pallet.transform, false);
                ropes.AddComponent<MeshFilter>();
                ropes.AddComponent<MeshRenderer>().sharedMaterial = lumberMat;
                ropes.SetActive(false);
                Wood = lumberMat;
                // If the directory array is too short to reach PalletIndex, it is replaced by a
                // copy grown to PalletIndex + 1 entries. The new array is written back to
                // directory.directory so that the game sees the pallet entry.
                if (prefabs.Length <= PalletIndex)
                {
                    var grown = new GameObject[PalletIndex + 1];
                    Array.Copy(prefabs, grown, prefabs.Length);
                    directory.directory = prefabs = grown;
                }
                prefabs[PalletIndex] = pallet;
                Template = pallet;
                Plugin.Log?.LogInfo("Registered wood pallet (" + PalletIndex.ToString() + ").");
            }
            catch (Exception e)
            {
                // Clearing Template keeps Registered false after any failure, so IsPallet and
                // everything built on it stays off. Objects created before the exception are left
                // as they are.
                Template = null;
                Plugin.Log?.LogError("Wood pallet registration failed; wood pallets are disabled. " + e);
            }
        }

        /// <summary>The load class of a big cargo good, from its size description.</summary>
        internal static Rules.PalletLoad LoadOf(ShipItem item)
        {
            if (!item || !item.big || IsPallet(item)) return Rules.PalletLoad.None;
            var good = item.GetComponent<Good>();
            if (!good) return Rules.PalletLoad.None;
            return Rules.LoadOf(good.sizeDescription);
        }

        /// <summary>Bounds of what the item's prefab draws, in the prefab's own frame. Cached per prefab index.</summary>
        private static readonly Dictionary<int, Bounds> drawn = new Dictionary<int, Bounds>();
        private static Bounds Drawn(ShipItem item)
        {
            int index = WoodPlanks.Index(item);
            if (drawn.TryGetValue(index, out var cached)) return cached;
            var directory = PrefabsDirectory.instance;
            // If the index has no prefab in the directory, the item's own object is measured
            // instead. That result is still cached under the same index, so later items with that
            // index reuse it.
            var prefab = directory && index >= 0 && index < directory.directory.Length && directory.directory[index] ? directory.directory[index] : item.gameObject;
            var inverse = prefab.transform.worldToLocalMatrix;
            bool found = false;
            var bounds = new Bounds();
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!filter.sharedMesh || !filter.GetComponent<MeshRenderer>()) continue;
                var local = filter.sharedMesh.bounds;
                // This maps the mesh's local space into the prefab root's frame. The bounds
                // therefore ignore where the prefab itself stands in the world.
                var matrix = inverse * filter.transform.localToWorldMatrix;
                // Bits 0, 1 and 2 of corner pick the sign on x, y and z, so the loop visits all
                // eight corners of the mesh box.
                for (int corner = 0; corner < 8; corner++)
                {
                    var world = matrix.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3(
                        (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                    // The first corner seeds the bounds. Starting from an empty Bounds would
                    // always include the origin. With no drawn mesh, the result stays a zero-size
                    // box at the origin.
                    if (!found) { bounds = new Bounds(world, Vector3.zero); found = true; }
                    else bounds.Encapsulate(world);
                }
            }
            return drawn[index] = bounds;
        }

        /// <summary>Pallet-local pose of a crate of this load in a slot: the crate turned so its axes follow the load's, and the bottom centre
        /// of its drawn bounds set on the slot.</summary>
        internal static Pose SlotPose(ShipItem item, Rules.PalletLoad load, int slot)
        {
            var bounds = Drawn(item);
            // LoadAxes returns indices 0, 1 and 2 for x, y and z. The crate's long axis is turned
            // onto forward and its short axis onto up.
            var (long_, short_) = Rules.LoadAxes(bounds.size, Rules.LoadSize(load));
            Vector3 Axis(int a) => a == 0 ? Vector3.right : a == 1 ? Vector3.up : Vector3.forward;
            var turned = Quaternion.LookRotation(Axis(long_), Axis(short_));
            var min = Vector3.positiveInfinity;
            var max = Vector3.negativeInfinity;
            for (int corner = 0; corner < 8; corner++)
            {
                var point = turned * (bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                    (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                min = Vector3.Min(min, point);
                max = Vector3.Max(max, point);
            }
            // This is the bottom centre of the turned box: mid x, lowest y, mid z. Subtracting it
            // puts that point on the slot.
            var at = new Vector3((min.x + max.x) / 2f, min.y, (min.z + max.z) / 2f);
            // The slot point is raised by 0.25 along the pallet's up. For example, drawn bounds
            // centred at (0, 0.3, 0) with extents (0.4, 0.3, 0.2) and no turn give at = (0, 0, 0),
            // so the crate origin lands at slot + (0, 0.25, 0).
            return new Pose(Rules.LoadSlots(load)[slot] + new Vector3(0f, 0.25f, 0f) - at, turned);
        }

        /// <summary>World pose of a slot once the pallet is placed.</summary>
        internal static Pose World(ShipItem pallet, Pose local)
        {
            return new Pose(pallet.transform.TransformPoint(local.position), pallet.transform.rotation * local.rotation);
        }

        /// <summary>Wood pallets in the world.</summary>
        internal static readonly HashSet<ShipItem> Live = new HashSet<ShipItem>();

        /// <summary>Regular crates sitting on this pallet, each with the slot it is in. <paramref name="any"/> also takes in crates that are
        /// neither nailed nor attached.</summary>
        internal static List<(ShipItem crate, Rules.PalletLoad load, int slot)> Loaded(ShipItem pallet, bool any = false, float within = SlotMatch)
        {
            var result = new List<(ShipItem, Rules.PalletLoad, int)>();
            if (!pallet || !pallet.itemRigidbodyC) return result;
            var prefabs = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentPrefabs() : null;
            if (prefabs == null) return result;
            var at = pallet.transform.position;
            foreach (var candidate in prefabs)
            {
                // A squared distance above 4 means more than 2 m from the pallet's origin. Such
                // objects are skipped before any slot test is made.
                if (!candidate || (candidate.transform.position - at).sqrMagnitude > 4f) continue;
                var crate = candidate.GetComponent<ShipItem>();
                if (!crate || crate == pallet || crate.held || !crate.itemRigidbodyC) continue;
                // Unless any is set, only crates that are nailed or already attached count as
                // loaded.
                if (!any && !crate.nailed && !crate.itemRigidbodyC.attached) continue;
                var load = LoadOf(crate);
                if (load == Rules.PalletLoad.None) continue;
                int slot = SlotOf(pallet, crate, load, within);
                if (slot >= 0) result.Add((crate, load, slot));
            }
            return result;
        }

        /// <summary>The slot whose pose the crate is within <paramref name="within"/> of, in the pallet's frame; -1 if none.</summary>
        internal static int SlotOf(ShipItem pallet, ShipItem crate, Rules.PalletLoad load, float within = SlotMatch)
        {
            var local = pallet.transform.InverseTransformPoint(crate.transform.position);
            var slots = Rules.LoadSlots(load);
            for (int i = 0; i < slots.Length; i++)
            {
                var placed = SlotPose(crate, load, i).position;
                // The test is a strict less-than on the crate origin's distance from the slot
                // pose, measured in pallet space. Loaded and OnPallet use SlotMatch, and pallet
                // pickup uses PickupMatch.
                if ((placed - local).magnitude < within) return i;
            }
            return -1;
        }

        /// <summary>The nearest live pallet the eyeline of a held crate hits within reach, and the first free slot for that crate's load.
        /// Null when there is none, no slot is free, or the pallet already holds another load.</summary>
        internal static ShipItem Aimed(ShipItem held, out int slot)
        {
            slot = -1;
            var pointer = held ? held.held : null;
            if (!pointer || !held.sold) return null;
            var load = LoadOf(held);
            if (load == Rules.PalletLoad.None) return null;
            var eye = new Ray(pointer.transform.position, pointer.transform.forward);
            ShipItem best = null;
            float reach = Reach;
            foreach (var candidate in Live)
            {
                if (!candidate || !candidate.sold || !candidate.nailed || candidate.held) continue;
                var collider = candidate.GetComponent<BoxCollider>();
                if (!collider) continue;
                // The aim box is the pallet collider with its top raised by a large crate's
                // height. Centre and half-size both grow by rise / 2, so the bottom stays put.
                // Looking at the space above the pallet, where a crate would stand, still counts
                // as a hit.
                var rise = Rules.LoadSize(Rules.PalletLoad.LargeCrate).y;
                var centre = collider.center + new Vector3(0f, rise / 2f, 0f);
                var half = collider.size / 2f + new Vector3(0f, rise / 2f, 0f);
                if (!Enter(candidate.transform, centre, half, eye, reach, out var at)) continue;
                best = candidate;
                // Shrinking reach to the last hit means a later pallet only wins if its entry
                // point is nearer, so best ends up as the nearest hit.
                reach = at;
            }
            if (!best) return null;
            var loaded = Loaded(best, within: SlotMatch);
            // The first loaded crate stands for the pallet's load. A crate of a different class is
            // refused even when slots are free.
            if (loaded.Count > 0 && loaded[0].load != load) return null;      // a pallet holds one load at a time
            for (int i = 0; i < Rules.LoadSlots(load).Length; i++)
                if (!loaded.Any(x => x.slot == i)) { slot = i; return best; }
            return null;
        }

        /// <summary>Distance along eye.direction at which a ray enters an axis-aligned box given in the box's local frame, or false on a miss.</summary>
        private static bool Enter(Transform t, Vector3 centre, Vector3 half, Ray eye, float reach, out float at)
        {
            var from = t.InverseTransformPoint(eye.origin) - centre;
            var dir = t.InverseTransformDirection(eye.direction);
            // Starting near at 0 ignores box faces behind the eye. An eye inside the box gives a
            // distance of 0. Starting far at reach drops boxes beyond reach.
            float near = 0f, far = reach;
            at = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                // A ray parallel to this axis never crosses the slab. It hits only if the origin
                // already lies between the slab's faces.
                if (Mathf.Abs(dir[axis]) < 1e-6f) { if (Mathf.Abs(from[axis]) > half[axis]) return false; continue; }
                float t1 = (-half[axis] - from[axis]) / dir[axis], t2 = (half[axis] - from[axis]) / dir[axis];
                // t1 must be the nearer face even when the direction along this axis is negative.
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
                near = Mathf.Max(near, t1);
                far = Mathf.Min(far, t2);
                if (near > far) return false;
            }
            at = near;
            return true;
        }

        /// <summary>Put a regular crate that is in hand into the slot it currently points at, then put it down. Returns false when it is
        /// not in hand or does not point at one, leaving everything to the vanilla drop.</summary>
        internal static bool Snap(ShipItem crate, GoPointer pointer)
        {
            if (!crate || !pointer || crate.held != pointer || !GameState.playing) return false;
            var pallet = Aimed(crate, out int slot);
            if (!pallet) return false;
            var pose = World(pallet, SlotPose(crate, LoadOf(crate), slot));
            // The crate is dropped first, and the boat change and Place come after, so the slot
            // pose is the last position written.
            crate.OnDrop();
            pointer.DropItem();
            // Only a crate whose boat differs from the pallet's is moved. A failure here is logged
            // and the crate is still placed.
            if (crate.currentActualBoat != pallet.currentActualBoat)
            {
                // The crate leaves its boat and, where the pallet is aboard, enters the pallet's.
                try
                {
                    if (crate.currentActualBoat) exitBoat.Invoke(crate, null);
                    var collider = pallet.currentActualBoat ? Fields.Get<Collider>(pallet, "currentBoatCollider") : null;
                    if (collider) enterBoat.Invoke(crate, new object[] { collider });
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning("Wood pallet: " + crate.name + " could not change boat: " + (e.InnerException ?? e).Message);
                }
            }
            // The crate is marked attached before it is placed, so Rehold and Snapped treat it as
            // held in the slot.
            if (crate.itemRigidbodyC) crate.itemRigidbodyC.attached = true;
            Place(crate, pose);
            if (UISoundPlayer.instance) UISoundPlayer.instance.PlayUISound(UISounds.ShipItemChange, 1f, 0.6f);
            Plugin.Log?.LogInfo("Wood pallet: " + crate.name + " put in slot " + slot.ToString() + " (" + LoadOf(crate).ToString() + ").");
            return true;
        }

        /// <summary>Whether the first thing under an item, within four metres, is a wood pallet.</summary>
        internal static bool StandsOnPallet(ShipItem item)
        {
            var test = item && item.itemRigidbodyC ? item.itemRigidbodyC.transform : null;
            if (!test || IsPallet(item)) return false;
            // The ray starts at the rigidbody copy and hits every layer. The first collider within
            // 4 m decides, so anything between the item and a pallet gives false.
            if (!Physics.Raycast(test.position, Vector3.down, out var hit, 4f, -1)) return false;
            var support = hit.collider.GetComponentInParent<ShipItem>();
            // If no ShipItem sits above the hit collider, the support is looked up through an
            // ItemRigidbody above it instead.
            if (!support)
            {
                var rigidbody = hit.collider.GetComponentInParent<ItemRigidbody>();
                support = rigidbody ? rigidbody.GetShipItem() : null;
            }
            return IsPallet(support);
        }

        /// <summary>Whether a regular crate is attached in a slot of a live pallet.</summary>
        internal static bool Snapped(ShipItem crate)
        {
            return crate && crate.sold && !crate.held && crate.itemRigidbodyC && crate.itemRigidbodyC.attached
                && LoadOf(crate) != Rules.PalletLoad.None && OnPallet(crate);
        }

        /// <summary>Attaches every crate that sits in a slot of this placed pallet but is not attached.</summary>
        internal static void Rehold(ShipItem pallet)
        {
            // Only a pallet that is placed (nailed and not held) takes its crates back.
            if (!pallet || !pallet.nailed || pallet.held) return;
            int taken = 0;
            // any: true also takes loose crates in the slots and attaches them.
            foreach (var found in Loaded(pallet, any: true))
            {
                var crate = found.crate;
                if (!crate.itemRigidbodyC || crate.itemRigidbodyC.attached) continue;
                crate.itemRigidbodyC.attached = true;
                taken++;
            }
            if (taken > 0) Plugin.Log?.LogInfo("Wood pallet: " + taken.ToString() + " crate(s) held in their slots again.");
        }

        /// <summary>Moves an item and its rigidbody copy to a pose and stops the body.</summary>
        internal static void Place(ShipItem item, Pose pose)
        {
            item.transform.SetPositionAndRotation(pose.position, pose.rotation);
            var body = item.itemRigidbodyC;
            if (!body) return;
            // On a boat the rigidbody copy follows the walk collider.
            if (item.currentActualBoat && item.currentWalkCol) body.ForceRigidbodyToWalkCol();
            else body.transform.SetPositionAndRotation(pose.position, pose.rotation);
            var rb = body.GetBody();
            if (!rb) return;
            rb.position = body.transform.position;        // in case it has not been synced since it last moved
            rb.rotation = body.transform.rotation;
            // A kinematic body is never given a velocity, so its velocities are left alone.
            if (!rb.isKinematic) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        }

        /// <summary>The pallet, slot and frame of the last ghost drawn.</summary>
        internal static ShipItem GhostPallet;
        /// <summary>
        /// -1 marks that no ghost has been drawn yet. GhostFrame holds the frame count of the last
        /// draw.
        /// </summary>
        internal static int GhostSlot = -1;
        internal static int GhostFrame = -1;

        /// <summary>Reach of the aim along the eyeline.</summary>
        internal const float Reach = 2.55f;

        /// <summary>Draws a ghost of the held crate in the slot Snap would put it in, with the targeter's material.</summary>
        internal static void Ghost(GoPointer pointer)
        {
            var crate = pointer ? pointer.GetHeldItem() as ShipItem : null;
            if (!crate || LoadOf(crate) == Rules.PalletLoad.None) return;
            var pallet = Aimed(crate, out int slot);
            if (!pallet) return;
            var targeter = pointer.GetTargeter();
            var material = targeter ? targeterMaterial(targeter) : null;
            if (!material) return;
            var pose = World(pallet, SlotPose(crate, LoadOf(crate), slot));
            // This takes the crate's world space onto the slot pose, so each child renderer is
            // drawn where it will sit after the snap.
            var toLocal = Matrix4x4.TRS(pose.position, pose.rotation, Vector3.one) * crate.transform.worldToLocalMatrix;
            foreach (var renderer in crate.GetComponentsInChildren<MeshRenderer>())
            {
                // Disabled or inactive renderers are skipped so the ghost shows only what the
                // crate currently draws.
                var mesh = renderer.enabled && renderer.gameObject.activeInHierarchy ? renderer.GetComponent<MeshFilter>()?.sharedMesh : null;
                if (!mesh) continue;
                var matrix = toLocal * renderer.transform.localToWorldMatrix;
                for (int i = 0; i < mesh.subMeshCount; i++)
                    Graphics.DrawMesh(mesh, matrix, material, 0, null, i);
            }
            GhostPallet = pallet;
            GhostSlot = slot;
            GhostFrame = Time.frameCount;
        }
        private static readonly AccessTools.FieldRef<GoPointerTargeter, Material> targeterMaterial = AccessTools.FieldRefAccess<GoPointerTargeter, Material>("targeterMaterial");

        private static readonly MethodInfo enterBoat = AccessTools.Method(typeof(ShipItem), "EnterBoat");
        private static readonly MethodInfo exitBoat = AccessTools.Method(typeof(ShipItem), "ExitBoat");

        /// <summary>True when a crate sits in a slot of any placed live pallet.</summary>
        internal static bool OnPallet(ShipItem crate)
        {
            var load = LoadOf(crate);
            foreach (var pallet in Live)
            {
                if (!pallet || !pallet.nailed) continue;
                if ((pallet.transform.position - crate.transform.position).sqrMagnitude >= 4f) continue;
                if (SlotOf(pallet, crate, load) >= 0) return true;
            }
            return false;
        }

        /// <summary>The load class on the pallet when Rules.Roped says the load is roped, otherwise none.</summary>
        internal static Rules.PalletLoad RopedLoad(ShipItem pallet)
        {
            var loaded = Loaded(pallet);
            if (loaded.Count == 0) return Rules.PalletLoad.None;
            var load = loaded[0].load;
            // Roped is given the slot count of the load, the number of distinct slots taken and
            // how many of the loaded crates are nailed.
            return Rules.Roped(Rules.LoadSlots(load).Length, loaded.Select(x => x.slot).Distinct().Count(), loaded.Count(x => x.crate.nailed))
                ? load : Rules.PalletLoad.None;
        }

        // Rope meshes, built once per load class and shared by every pallet.
        private static readonly Dictionary<Rules.PalletLoad, Mesh> ropeMeshes = new Dictionary<Rules.PalletLoad, Mesh>();

        /// <summary>The rope loops for a load class, built once: each segment of Rules.RopeLoops is a square tube with caps at both ends.</summary>
        internal static Mesh RopeMesh(Rules.PalletLoad load)
        {
            if (ropeMeshes.TryGetValue(load, out var cached)) return cached;
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var indices = new List<int>();
            // This is half the rope width, so each rope is a square tube 0.025 wide.
            float half = Rules.RopeHalf;
            foreach (var loop in Rules.RopeLoops(load))
            {
                for (int j = 0; j < loop.Length; j++)
                {
                    var from = loop[j];
                    // The modulo joins the last corner back to the first, closing the loop.
                    var to = loop[(j + 1) % loop.Length];
                    var along = (to - from).normalized;
                    // Each segment runs half a rope width past its corners.
                    from -= along * half;
                    to += along * half;
                    // The helper axis switches to forward for near-vertical segments. A cross
                    // product with a nearly parallel up would come out close to zero.
                    var across = Vector3.Cross(along, Mathf.Abs(along.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
                    var upright = Vector3.Cross(across, along);
                    // Side wall, one quad per side normal.
                    foreach (var side in new[] { (across, upright), (upright, -across), (-across, -upright), (-upright, across) })
                    {
                        var normal = side.Item1;
                        var tangent = side.Item2;
                        int at = vertices.Count;
                        vertices.Add(from + (normal + tangent) * half);
                        vertices.Add(from + (normal - tangent) * half);
                        vertices.Add(to + (normal - tangent) * half);
                        vertices.Add(to + (normal + tangent) * half);
                        for (int v = 0; v < 4; v++) normals.Add(normal);
                        indices.AddRange(new[] { at, at + 1, at + 2, at, at + 2, at + 3 });
                    }
                    // One cap quad at each end.
                    foreach (var end in new[] { (from, -along), (to, along) })
                    {
                        var centre = end.Item1;
                        var outward = end.Item2;
                        int at = vertices.Count;
                        foreach (var (sa, sb) in new[] { (1, 1), (1, -1), (-1, -1), (-1, 1) })
                        {
                            vertices.Add(centre + (across * sa + upright * sb) * half);
                            normals.Add(outward);
                        }
                        // The cap at the start faces backwards, so its triangle winding is
                        // reversed to keep the cap facing out.
                        if (outward == along) indices.AddRange(new[] { at, at + 1, at + 2, at, at + 2, at + 3 });
                        else indices.AddRange(new[] { at, at + 2, at + 1, at, at + 3, at + 2 });
                    }
                }
            }
            var mesh = new Mesh { name = "wood pallet ropes " + load.ToString() };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            // Every vertex gets the same UV, so the rope takes one flat colour sampled from the
            // wood material.
            mesh.SetUVs(0, Enumerable.Repeat(new Vector2(.01f, .01f), vertices.Count).ToList());
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            return ropeMeshes[load] = mesh;
        }

        /// <summary>Shows the rope loops of a load class on the pallet; None takes the ropes off.</summary>
        internal static void ShowRopes(ShipItem pallet, Rules.PalletLoad load)
        {
            var ropes = pallet ? pallet.transform.Find(RopesName) : null;
            if (!ropes) return;
            bool on = load != Rules.PalletLoad.None;
            if (on)
            {
                var filter = ropes.GetComponent<MeshFilter>();
                var mesh = RopeMesh(load);
                // The mesh is only reassigned when it changed, because ShowRopes may be called
                // often.
                if (filter.sharedMesh != mesh) filter.sharedMesh = mesh;
            }
            // SetActive is only called when the state changes.
            if (ropes.gameObject.activeSelf != on) ropes.gameObject.SetActive(on);
        }

        /// <summary>Pallets being carried, with the crates riding them.</summary>
        private static readonly Dictionary<ShipItem, List<Rider>> carried = new Dictionary<ShipItem, List<Rider>>();

        /// <summary>One crate riding a carried pallet, with its pose on the pallet and the ignored collider pairs so they can be restored.</summary>
        internal sealed class Rider
        {
            internal ShipItem crate;
            internal Vector3 at;
            internal Quaternion turn;
            internal List<Collider> ignored;
        }

        /// <summary>The rigidbody copy of each riding crate, to the pallet it rides.</summary>
        private static readonly Dictionary<ItemRigidbody, ShipItem> riderCopies = new Dictionary<ItemRigidbody, ShipItem>();

        /// <summary>Crates riding a carried pallet.</summary>
        private static readonly HashSet<ShipItem> riders = new HashSet<ShipItem>();

        private static bool hooked;

        internal static bool Carrying { get { return carried.Count > 0; } }
        internal static bool Riding(ShipItem crate) { return crate && riders.Contains(crate); }
        internal static List<Rider> Riders(ShipItem pallet) { return pallet && carried.TryGetValue(pallet, out var r) ? r : null; }

        /// <summary>Called when an item is picked up. A crate is taken off its slot; a pallet takes its nailed crates along and lets go of
        /// the ones that are not nailed.</summary>
        internal static void PickedUp(ShipItem item)
        {
            if (!IsPallet(item))
            {
                TakenOff(item);
                return;
            }
            if (!item.sold || !item.itemRigidbodyC) return;
            // Any earlier carry of this pallet is ended first, so its ignored collisions are
            // restored before new riders are recorded.
            End(item);
            var riding = new List<Rider>();
            int released = 0;
            // The looser PickupMatch keeps crates that have drifted a little from their slot.
            foreach (var found in Loaded(item, within: PickupMatch))
            {
                var crate = found.crate;
                // Crates that are not nailed lose their attachment and are left behind. Only
                // nailed crates ride.
                if (!crate.nailed)
                {
                    crate.itemRigidbodyC.attached = false;
                    released++;
                    continue;
                }
                var pose = SlotPose(crate, found.load, found.slot);
                var rider = new Rider { crate = crate, at = pose.position, turn = pose.rotation, ignored = new List<Collider>() };
                // Collisions between each crate collider and each pallet collider are switched
                // off. The pairs are stored flat, two entries per pair, in the order that Unride
                // reads them back.
                foreach (var own in crate.itemRigidbodyC.GetComponentsInChildren<Collider>(true))
                {
                    foreach (var other in item.itemRigidbodyC.GetComponentsInChildren<Collider>(true))
                    {
                        if (!own || !other) continue;
                        Physics.IgnoreCollision(own, other, true);
                        rider.ignored.Add(own);
                        rider.ignored.Add(other);
                    }
                }
                riding.Add(rider);
                riders.Add(crate);
                // This entry lets AfterStep recognise a rider's copy and return before treating
                // that copy as a pallet.
                riderCopies[crate.itemRigidbodyC] = item;
            }
            if (riding.Count > 0)
            {
                carried[item] = riding;
                // Hooking is done only once some crate rides.
                Hook();
            }
            if (riding.Count + released > 0)
                Plugin.Log?.LogInfo("Wood pallet picked up with " + riding.Count.ToString() + " nailed crate(s)"
                    + (released > 0 ? "; " + released.ToString() + " not nailed let go" : "") + ".");
        }

        /// <summary>Lets go of a regular crate attached in a slot when it is picked up.</summary>
        internal static void TakenOff(ShipItem item)
        {
            var body = item ? item.itemRigidbodyC : null;
            if (!body || !body.attached || item.wallAttachment || body.inStove || LoadOf(item) == Rules.PalletLoad.None) return;
            body.attached = false;
            Plugin.Log?.LogInfo("Wood pallet: " + item.name + " taken off its slot.");
        }

        /// <summary>After a physics step of a rigidbody copy: a riding crate's colliders are triggers while its pallet is held, and a carried
        /// pallet brings its riders along.</summary>
        internal static void AfterStep(ItemRigidbody copy)
        {
            if (riderCopies.TryGetValue(copy, out var pallet))
            {
                // A rider's colliders are triggers while its pallet is held or destroyed, and
                // solid again once it is put down.
                bool trigger = !pallet || pallet.held;
                foreach (var collider in copy.GetComponentsInChildren<Collider>(true))
                    if (collider && collider.isTrigger != trigger) collider.isTrigger = trigger;
                return;
            }
            var item = copy.GetShipItem();
            if (item && carried.ContainsKey(item)) Follow(item);
        }

        /// <summary>Moves every rider to its pose on the pallet. Riders that are gone, held or no longer nailed are dropped; the carry ends
        /// when none are left or the pallet is put down.</summary>
        private static void Follow(ShipItem pallet)
        {
            var riding = carried[pallet];
            // A rider is kept only while it exists, is not held and is still nailed. A rider that
            // is dropped here loses its attachment unless it is in hand.
            riding.RemoveAll(r =>
            {
                if (r.crate && r.crate.itemRigidbodyC && !r.crate.held && r.crate.nailed) return false;
                if (r.crate && r.crate.itemRigidbodyC && !r.crate.held) r.crate.itemRigidbodyC.attached = false;
                Unride(r);
                return true;
            });
            if (riding.Count == 0)
            {
                End(pallet);
                return;
            }
            var frame = pallet.transform;
            var boat = pallet.currentActualBoat;
            foreach (var rider in riding)
            {
                // Poses are stored in the pallet's frame, so they follow the pallet's current
                // position and turn.
                var position = frame.TransformPoint(rider.at);
                var rotation = frame.rotation * rider.turn;
                rider.crate.transform.SetPositionAndRotation(position, rotation);
                // A rider changes boat with its pallet, so its boat matches the pallet's before
                // the copy is posed.
                if (rider.crate.currentActualBoat != boat) Board(rider.crate, pallet);
                var body = rider.crate.itemRigidbodyC;
                // On a boat, the copy is posed at the same spot relative to the walk collider as
                // the crate holds relative to the boat.
                if (PoleBrace.onBoat(body) && rider.crate.currentActualBoat && rider.crate.currentWalkCol)
                    body.transform.SetPositionAndRotation(
                        rider.crate.currentWalkCol.TransformPoint(rider.crate.currentActualBoat.InverseTransformPoint(position)),
                        rider.crate.currentWalkCol.rotation * (Quaternion.Inverse(rider.crate.currentActualBoat.rotation) * rotation));
                else
                    body.transform.SetPositionAndRotation(position, rotation);
            }
            // The carry ends only after this last move, so riders are left in their slots when the
            // pallet is put down.
            if (!pallet.held && pallet.nailed) End(pallet);
        }

        /// <summary>Moves a rider from its boat to the pallet's.</summary>
        private static void Board(ShipItem crate, ShipItem pallet)
        {
            try
            {
                if (crate.currentActualBoat) exitBoat.Invoke(crate, null);
                var collider = pallet.currentActualBoat ? Fields.Get<Collider>(pallet, "currentBoatCollider") : null;
                if (collider) enterBoat.Invoke(crate, new object[] { collider });
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Wood pallet: " + crate.name + " could not change ship: " + (e.InnerException ?? e).Message);
            }
        }

        private static void Hook()
        {
            if (hooked) return;
            // The handler is added once and never removed. Render does nothing for pallets that
            // are not held.
            Application.onBeforeRender += Render;
            hooked = true;
        }

        /// <summary>Before rendering, puts the riders of every held pallet in their poses.</summary>
        private static void Render()
        {
            foreach (var entry in carried)
            {
                // Render poses only the visible crates. Rigidbody copies are moved in Follow.
                if (!entry.Key || !entry.Key.held) continue;
                var frame = entry.Key.transform;
                foreach (var rider in entry.Value)
                    if (rider.crate) rider.crate.transform.SetPositionAndRotation(frame.TransformPoint(rider.at), frame.rotation * rider.turn);
            }
        }

        /// <summary>Forgets a rider and restores its ignored collider pairs.</summary>
        private static void Unride(Rider r)
        {
            // ReferenceEquals lets a destroyed crate through, so its bookkeeping is still cleared.
            // Only a rider with no crate at all is skipped.
            if (r == null || ReferenceEquals(r.crate, null)) return;
            var crate = r.crate;
            riders.Remove(crate);
            if (crate && crate.itemRigidbodyC)
            {
                riderCopies.Remove(crate.itemRigidbodyC);
                // A rider's colliders are solid again once it no longer rides.
                foreach (var collider in crate.itemRigidbodyC.GetComponentsInChildren<Collider>(true))
                    if (collider && collider.isTrigger) collider.isTrigger = false;
            }
            else
            {
                foreach (var gone in riderCopies.Keys.Where(k => !k).ToList())
                    riderCopies.Remove(gone);
            }
            if (r.ignored != null)
            {
                // Ignored colliders are read back as pairs. A pair is skipped if either collider
                // is gone.
                for (int i = 0; i + 1 < r.ignored.Count; i += 2)
                    if (r.ignored[i] && r.ignored[i + 1]) Physics.IgnoreCollision(r.ignored[i], r.ignored[i + 1], false);
            }
            // Clearing the list makes a second Unride restore nothing.
            r.ignored = null;
        }

        /// <summary>Ends the carry of a pallet.</summary>
        private static void End(ShipItem pallet)
        {
            if (!carried.TryGetValue(pallet, out var riding)) return;
            foreach (var rider in riding) Unride(rider);
            carried.Remove(pallet);
        }

        /// <summary>Called when an item is removed. A pallet lets go of every crate on it; a riding crate leaves its ride.</summary>
        internal static void Removed(ShipItem item)
        {
            if (IsPallet(item))
            {
                if (carried.TryGetValue(item, out var list))
                {
                    foreach (var rider in list)
                    {
                        if (!rider.crate) continue;
                        // Riders of a removed pallet are unnailed and detached, so none stays
                        // fixed in mid-air.
                        rider.crate.nailed = false;
                        if (rider.crate.itemRigidbodyC) rider.crate.itemRigidbodyC.attached = false;
                    }
                }
                End(item);
                if (item.itemRigidbodyC)
                {
                    // Loose crates still in the pallet's slots are detached. Nailed ones keep
                    // their state.
                    foreach (var found in Loaded(item))
                        if (!found.crate.nailed && found.crate.itemRigidbodyC) found.crate.itemRigidbodyC.attached = false;
                }
                return;
            }
            // Only crates that are riding need cleaning up here.
            if (!riders.Contains(item)) return;
            foreach (var riding in carried.Values)
            {
                riding.RemoveAll(r =>
                {
                    if (r.crate != item) return false;
                    Unride(r);
                    return true;
                });
            }
        }
    }
}
