/*
 * Registers a wood pole prefab and a four-pole bundle prefab in the game's prefab directory and
 * builds their eight-sided tube meshes on demand. It also drives how a held pole or rounded plank
 * is posed, tilted, leaned, resized and placed. A pole's length and diameter step are encoded in
 * its health value, so SetShape rewrites health first and then swaps the mesh, colliders and mass
 * to match. Per-frame hooks share static state: Scroll and LeanScroll set the tilt and lean of the
 * one pole recorded in leanPole, SeeHeld records the roll the game applies itself, and AimAtPole,
 * LeanOnWall and OnPoleDrop turn these into a wall placement that only counts within the frame it
 * was made.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Wood poles: rods whose length and diameter are kept in the health field, sold as a bundle of
    /// four. While held they are shown from the hand point first; scroll tilts them, scroll with
    /// the lean key leans them, Q/E change the length and O/L the diameter. Aimed at a nailed pole
    /// or plank they attach to it, and a pole aimed onto a ship is put aboard that ship when dropped.
    /// </summary>
    internal static class WoodPoles
    {
        /// <summary>
        /// Diameter in metres at zero diameter steps; Diameter multiplies it by
        /// Rules.PoleDiameterScale, and Mesh halves that product to get the radius.
        /// </summary>
        internal const float Thickness = 0.08f;
        /// <summary>
        /// Facets per tube in both meshes; each ring is written with Sides + 1 vertex columns so
        /// the seam column can carry its own UV.
        /// </summary>
        private const int Sides = 8;
        /// <summary>
        /// U0 and UWidth bound the strip of the wood texture that the facets sample across the
        /// tube, V0 is where the grain starts, and UvPerMetre is how far V moves per metre of
        /// grain.
        /// </summary>
        private const float UvPerMetre = 0.0925f;
        private const float U0 = 0.7645f;
        private const float UWidth = 0.012f;
        private const float V0 = 0.26f;

        /// <summary>
        /// Null until Register succeeds and reset to null if registration throws; Registered,
        /// IsPole and everything that tests them read this field.
        /// </summary>
        internal static GameObject Template;
        internal static GameObject BundleTemplate;

        /// <summary>
        /// Also serves as the minimum hit distance for the aim box test and the untilted wall
        /// raycast, so surfaces closer than 0.1 m to the ray origin are ignored.
        /// </summary>
        internal const float BundleBand = 0.1f;

        /// <summary>
        /// Uses Unity's object truthiness, so a template that has been destroyed counts as
        /// unregistered.
        /// </summary>
        internal static bool Registered { get { return (bool)Template; } }

        // ---- size -------------------------------------------------------------------------------

        internal static bool IsPole(ShipItem item)
        {
            // Matches on prefab index through WoodPlanks.Index, but stays false before
            // registration even if an item carries index 643.
            return Registered && WoodPlanks.Index(item) == PoleIndex;
        }

        internal static bool IsBundle(ShipItem item)
        {
            return (bool)BundleTemplate && WoodPlanks.Index(item) == BundleIndex;
        }

        /// <summary>
        /// Decodes the length from health; SetShape writes health back with Rules.PoleCode, so
        /// these two stay in step.
        /// </summary>
        internal static float Length(ShipItem pole) { return Rules.PoleLengthOf(pole.health); }
        internal static int DiameterSteps(ShipItem pole) { return Rules.PoleDiameterSteps(pole.health); }

        /// <summary>The pole's real thickness, scaled by its diameter steps.</summary>
        internal static float Diameter(ShipItem pole)
        {
            // The result is in metres; SizeText multiplies it by 100 to show centimetres.
            return Thickness * Rules.PoleDiameterScale(DiameterSteps(pole));
        }

        internal static string SizeText(ShipItem pole)
        {
            // Example: a 2 m pole at zero steps reads "2.0 m"; with steps above zero it gains " x"
            // and the diameter in cm with one decimal. Invariant culture keeps a decimal point
            // whatever the user's locale.
            return Format(Length(pole))
                + (DiameterSteps(pole) > 0 ? " x " + (Diameter(pole) * 100f).ToString("F1", CultureInfo.InvariantCulture) + " cm" : "");
        }

        /// <summary>A pole or a plank with rounded ends: the ones held point first.</summary>
        internal static bool IsRod(ShipItem item)
        {
            return IsPole(item) || WoodPlanks.EndMode(item);
        }

        internal static float RodLength(ShipItem item)
        {
            // Poles take their length from the health code, planks from WoodPlanks.Length.
            return IsPole(item) ? Length(item) : WoodPlanks.Length(item);
        }

        internal static bool ShowsHeldLook(ShipItem item)
        {
            return (bool)item && (bool)item.held && IsRod(item);
        }

        internal static string Format(float metres)
        {
            // Rounds through Rules.PoleLength before printing, so the text shows the same stepped
            // length that SetShape stores.
            return Rules.PoleLength(metres).ToString("F1", CultureInfo.InvariantCulture) + " m";
        }

        // ---- registration -----------------------------------------------------------------------

        /// <summary>The pole keeps prefab slot 643, its bundle 644.</summary>
        internal const int PoleIndex = 643;
        internal const int BundleIndex = 644;

        /// <summary>
        /// Returns at once when already registered, so repeated calls do nothing. It refuses to run
        /// when slot 643 is taken, and it needs slots 217 and 120 to be filled.
        /// </summary>
        internal static void Register(PrefabsDirectory directory)
        {
            if (Registered || !directory || directory.directory == null) { return; }

            GameObject[] arr = directory.directory;
            // A slot that already holds a prefab belongs to something else, and overwriting it
            // would replace that item.
            if (arr.Length > PoleIndex && arr[PoleIndex])
            {
                Plugin.Log?.LogError("Prefab slot 643 is used by another mod; wood poles are disabled.");
                return;
            }
            // Only the length against 217 is checked because index 120 is lower, so once 217 is in
            // range, 120 is too.
            if (arr.Length <= 217 || !arr[217] || !arr[120])
            {
                Plugin.Log?.LogError("Lumber or painting prefab missing; wood poles are disabled.");
                return;
            }

            try
            {
                // The holder is inactive and kept across scene loads, so templates parented to it
                // persist and are inactive in the hierarchy.
                GameObject holder = new GameObject("EconomyOverhaul pole template");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);

                // The wood material comes from slot 217's renderer, and slot 120's prefab is the
                // base passed to WoodPlanks.Template.
                Material wood = arr[217].GetComponent<MeshRenderer>().sharedMaterial;
                GameObject pole = WoodPlanks.Template(arr[120], holder.transform,
                    "643 wood pole", Mesh(2f, 0), wood, PoleIndex, "wood pole", 60, Rules.PoleMass(2d), false);
                ShipItem p = pole.GetComponent<ShipItem>();
                p.wallAttachment = true;
                // The starting shape value written straight into health, which Length and
                // DiameterSteps decode.
                p.health = 2f;
                p.amount = 0f;

                // Shown from the hand while carried, in the pole's own materials; no collider.
                MeshRenderer coats = pole.GetComponent<MeshRenderer>();
                // A second renderer child with no collider, found later by HeldLookName; SetShape,
                // LeanScroll and ResetLean keep its mesh and pose in step with the pole.
                GameObject look = new GameObject(HeldLookName);
                look.transform.SetParent(pole.transform, false);
                look.SetActive(false);
                look.AddComponent<MeshFilter>().sharedMesh = Mesh(2f, 0);
                MeshRenderer shown = look.AddComponent<MeshRenderer>();
                shown.sharedMaterials = coats.sharedMaterials;
                shown.shadowCastingMode = coats.shadowCastingMode;
                shown.receiveShadows = coats.receiveShadows;
                // Posed for the template's 2 m mesh with no lean, matching the mesh assigned just
                // above.
                HeldPose(look.transform, 2f, 0f);
                pole.AddComponent<PoleHeldLook>();

                // Grows the directory when it ends before slot 644, copying the existing entries.
                // The field is reassigned to the new array so lookups through the directory see
                // both new slots.
                if (arr.Length <= BundleIndex)
                {
                    GameObject[] grown = new GameObject[BundleIndex + 1];
                    Array.Copy(arr, grown, arr.Length);
                    arr = directory.directory = grown;
                }
                // The pole is stored before the bundle slot is checked, so poles still work when
                // only the bundle slot is taken.
                arr[PoleIndex] = pole;
                Template = pole;
                Plugin.Log?.LogInfo("Registered wood pole (643).");

                // Checked after any growth, so a freshly grown array always passes here.
                if (arr[BundleIndex])
                {
                    Plugin.Log?.LogError("Prefab slot 644 is used by another mod; wood pole bundles are disabled (no poles in shops).");
                    return;
                }
                GameObject bundle = WoodPlanks.Template(arr[120], holder.transform,
                    "644 wood pole bundle", BundleMesh(), wood, BundleIndex, "wood pole bundle", 240,
                    Rules.PoleBundleMass, true);
                ShipItem bundleItem = bundle.GetComponent<ShipItem>();
                // Unlike the pole, the bundle never attaches to walls.
                bundleItem.wallAttachment = false;
                bundleItem.amount = 0f;
                arr[BundleIndex] = bundle;
                BundleTemplate = bundle;
                Plugin.Log?.LogInfo("Registered wood pole bundle (644).");
            }
            catch (Exception e)
            {
                // Clearing Template makes Registered false, so IsPole and every hook gated on it
                // stop treating items as poles.
                Template = null;
                Plugin.Log?.LogError("Wood pole registration failed; wood poles are disabled. " + e);
            }
        }

        // ---- geometry (shared by the pole and its bundle) ----------------------------------------

        private static readonly Dictionary<int, Mesh> meshes = new Dictionary<int, Mesh>();
        /// <summary>
        /// Built on first use by BundleMesh and reused afterwards.
        /// </summary>
        private static Mesh bundleMesh;

        /// <summary>One pole's mesh: an eight-sided tube of the given length and diameter step,
        /// closed at both ends, cached per length and step.</summary>
        internal static Mesh Mesh(float metres, int steps = 0)
        {
            // Key example: 2.0 m at step 3 gives 20 + 3000 = 3020. Keys stay distinct while the
            // length is under 100 m, that is, under 1000 tenths.
            int tenths = Rules.PoleTenths(metres);
            steps = Mathf.Clamp(steps, 0, 45);
            int key = tenths + 1000 * steps;
            Mesh mesh;
            // A cached mesh that Unity has destroyed fails the truthiness test and is rebuilt.
            if (meshes.TryGetValue(key, out mesh) && mesh) { return mesh; }

            // The length is rebuilt from tenths, so every mesh snaps to 0.1 m.
            float length = tenths / 10f;
            float radius = Thickness * Rules.PoleDiameterScale(steps) / 2f;

            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // One slice every 3.4 m along the length.
            var positions = new List<float> { 0f };
            // Example: an 8 m pole gets slices at 0, 3.4, 6.8 and 8. A pole of exactly 3.4 m gets
            // only 0 and 3.4, because the 1e-3 margin stops a duplicate slice at the end.
            for (double z = 3.4; z < length - 1e-3; z += 3.4) { positions.Add((float)z); }
            positions.Add(length);

            for (int facet = 0; facet <= Sides; facet++)  // one extra column of verts closes the seam
            {
                float angle = facet * 2 * Mathf.PI / Sides;
                Vector3 normal = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                Vector3 offset = normal * radius;
                // A triangle wave over the facets: facets 0 and 8 get U0 and facet 4 gets U0 +
                // UWidth, so the seam columns share a U and the texture mirrors about the far
                // side.
                float u = U0 + UWidth * (1f - Mathf.Abs(2f * facet / Sides - 1f));
                foreach (float z in positions)
                {
                    // The tube runs from z = 0 back to z = -length, so the pole's origin sits at
                    // one end, which HeldLocal relies on.
                    verts.Add(offset + Vector3.back * z);
                    normals.Add(normal);
                    uvs.Add(new Vector2(u, V0 + (float)Rules.PoleGrain(z) * UvPerMetre));
                }
            }
            // Vertices per facet column; the vertex for a facet and slice is at facet * ringVerts
            // + slice.
            int ringVerts = positions.Count;
            for (int facet = 0; facet < Sides; facet++)
            {
                for (int slice = 0; slice < ringVerts - 1; slice++)
                {
                    int v = facet * ringVerts + slice;
                    int w = v + ringVerts;
                    // Two triangles join slice and slice + 1 of this column with the next column
                    // (w), which exists for the last facet only because of the seam column.
                    tris.AddRange(new[] { v, v + 1, w, w, v + 1, w + 1 });
                }
            }

            // Ends: a flat cap at each end of the tube.
            foreach (var pointAt in new[] { Tuple.Create(0f, Vector3.forward), Tuple.Create(-length, Vector3.back) })
            {
                float tip = pointAt.Item1;
                Vector3 outward = pointAt.Item2;
                int tipVert = verts.Count;
                verts.Add(new Vector3(0f, 0f, tip));
                normals.Add(outward);
                uvs.Add(new Vector2(0.7705f, V0 + radius * UvPerMetre));
                for (int facet = 0; facet < Sides; facet++)
                {
                    float angle = facet * 2 * Mathf.PI / Sides;
                    verts.Add(new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, tip));
                    normals.Add(outward);
                    uvs.Add(new Vector2(U0 + (Mathf.Cos(angle) + 1f) / 2f * UWidth,
                                        V0 + (Mathf.Sin(angle) + 1f) * radius * UvPerMetre));
                }
                for (int facet = 0; facet < Sides; facet++)
                {
                    int a = tipVert + 1 + facet, b = tipVert + 1 + (facet + 1) % Sides;
                    if (tip == 0f) { tris.AddRange(new[] { tipVert, a, b }); }
                    else { tris.AddRange(new[] { tipVert, b, a }); }
                }
            }

            // The name carries the formatted length and, for nonzero steps, the diameter scale.
            mesh = new Mesh { name = "wood pole " + Format(length) + (steps > 0 ? " x" + Rules.PoleDiameterScale(steps).ToString("F1", CultureInfo.InvariantCulture) : "") };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            // SetShape sizes the box colliders from these bounds, so they must be recalculated
            // before the mesh is cached.
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            meshes[key] = mesh;
            return mesh;
        }

        // ---- the bundle: four two-metre sticks with a band near each end -------------------------

        internal static readonly HashSet<ShipItem> Live = new HashSet<ShipItem>();

        internal static Mesh BundleMesh()
        {
            if (bundleMesh) { return bundleMesh; }
            // side is both the stick radius and each stick's offset from the centre, so
            // neighbouring sticks 0.08 m apart just touch.
            const float side = 0.04f, long_ = 2f, band = 0.1f;
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();

            // One eight-sided tube section; wood tubes get capped ends, bands do not.
            void Tube(Vector2 at, float radius, float z0, float z1, bool wood)
            {
                int baseIndex = verts.Count;
                // Bands take one fixed UV point for every vertex, so they show a single spot of
                // the texture instead of grain.
                Vector2 bud = new Vector2(0.01f, 0.01f);
                for (int ring = 0; ring <= Sides; ring++)
                {
                    float angle = ring * 2 * Mathf.PI / Sides;
                    float u = U0 + UWidth * (1f - Mathf.Abs(2f * ring / Sides - 1f));
                    Vector3 normal = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                    // Vertices alternate between the z0 and z1 ends, so ring r uses indices 2r and
                    // 2r + 1.
                    verts.Add((Vector3)at + normal * radius + Vector3.forward * z0);
                    normals.Add(normal);
                    uvs.Add(wood ? new Vector2(u, V0) : bud);
                    verts.Add((Vector3)at + normal * radius + Vector3.forward * z1);
                    normals.Add(normal);
                    // For a wood stick from 0 to -2 the V span is 2 × 0.0925 = 0.185, the same
                    // grain rate as a 2 m pole.
                    uvs.Add(wood ? new Vector2(u, V0 + (z0 - z1) * UvPerMetre) : bud);
                }
                for (int quad = 0; quad < Sides; quad++)
                {
                    int i = baseIndex + 2 * quad;
                    // Each quad joins ring quad's two vertices with the next ring's two.
                    tris.AddRange(new[] { i, i + 1, i + 2, i + 2, i + 1, i + 3 });
                }
                if (!wood) { return; }
                foreach (var pointAt in new[] { Tuple.Create(z0, Vector3.forward), Tuple.Create(z1, Vector3.back) })
                {
                    float tip = pointAt.Item1;
                    Vector3 outward = pointAt.Item2;
                    int tipVert = verts.Count;
                    verts.Add((Vector3)at + Vector3.forward * tip);
                    normals.Add(outward);
                    // The cap UVs use side rather than radius; the two are equal for the sticks,
                    // the only tubes that get caps.
                    uvs.Add(new Vector2(0.7705f, V0 + side * UvPerMetre));
                    for (int ring = 0; ring < Sides; ring++)
                    {
                        float angle = ring * 2 * Mathf.PI / Sides;
                        verts.Add((Vector3)at + new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, tip));
                        normals.Add(outward);
                        uvs.Add(new Vector2(U0 + (Mathf.Cos(angle) + 1f) / 2f * UWidth,
                                            V0 + (Mathf.Sin(angle) + 1f) * side * UvPerMetre));
                    }
                    for (int facet = 0; facet < Sides; facet++)
                    {
                        int a = tipVert + 1 + facet, b = tipVert + 1 + (facet + 1) % Sides;
                        // The cap at z0 winds one way and the cap at z1 the other, matching the
                        // pole caps' outward faces.
                        if (outward == Vector3.forward) { tris.AddRange(new[] { tipVert, a, b }); }
                        else { tris.AddRange(new[] { tipVert, b, a }); }
                    }
                }
            }

            // The four sticks sit at the corners of a 0.08 m square and run from 0 to -2 m.
            foreach (Vector2 at in new[] { new Vector2(-side, -side), new Vector2(side, -side), new Vector2(side, side), new Vector2(-side, side) })
            {
                Tube(at, side, 0f, -long_, true);
            }
            // Bands sit 0.4 m in from each end, 5 cm long (±0.025). A radius of 0.1 clears the
            // sticks, whose outer reach is 0.04√2 + 0.04 ≈ 0.097 m.
            foreach (float at in new[] { -0.4f, -long_ + 0.4f })   // the bands
            {
                Tube(Vector2.zero, band, at + 0.025f, at - 0.025f, false);
            }

            Mesh mesh = new Mesh { name = "wood pole bundle" };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            bundleMesh = mesh;
            return mesh;
        }

        /// <summary>Where the bundle's four sticks stand, in world space, with the bundle's rotation.</summary>
        internal static List<Pose> BundleLayout(ShipItem bundle)
        {
            // Uses the same corner offsets as BundleMesh at z = 0, so each pose lands on the end
            // of one stick.
            const float side = 0.04f;
            var poses = new List<Pose>();
            foreach (Vector2 at in new[] { new Vector2(-side, -side), new Vector2(side, -side),
                                           new Vector2(side, side), new Vector2(-side, side) })
            {
                // Every pose takes the bundle's rotation unchanged; only the positions differ.
                poses.Add(new Pose(bundle.transform.TransformPoint(new Vector3(at.x, at.y, 0f)),
                                   bundle.transform.rotation));
            }
            return poses;
        }

        /// <summary>Swap the mesh, colliders and mass along with the health value.</summary>
        internal static void SetLength(ShipItem pole, float metres)
        {
            // Keeps the current diameter step and changes only the length.
            if ((bool)pole) { SetShape(pole, metres, DiameterSteps(pole)); }
        }

        /// <summary>
        /// Order matters: health is written first so later reads of Length and DiameterSteps see
        /// the new shape, and the colliders are sized from the new mesh's bounds.
        /// </summary>
        internal static void SetShape(ShipItem pole, float metres, int steps)
        {
            if (!pole) { return; }
            float length = Rules.PoleLength(metres);
            // Clamped to the same 0..45 range that Mesh uses, so the health code and the cache key
            // agree.
            steps = Mathf.Clamp(steps, 0, 45);
            pole.health = Rules.PoleCode(length, steps);
            Mesh mesh = Mesh(length, steps);

            MeshFilter mf = pole.GetComponent<MeshFilter>();
            if ((bool)mf) { mf.sharedMesh = mesh; }

            // the hand-look twin wears the new mesh too
            Transform look = pole.transform.Find(HeldLookName);
            if ((bool)look)
            {
                look.GetComponent<MeshFilter>().sharedMesh = mesh;
                // Re-posed with the current lean, which is zero unless this pole owns the lean
                // state.
                HeldPose(look, length, Lean(pole));
            }

            BoxCollider col = pole.GetComponent<BoxCollider>();
            if ((bool)col)
            {
                col.size = mesh.bounds.size;
                col.center = mesh.bounds.center;
            }
            ItemRigidbody body = pole.itemRigidbodyC;
            // ItemRigidbody keeps its own box collider in a private field, read through
            // Fields.Get; it is resized like the item's own.
            BoxCollider rbCol = (bool)body ? Fields.Get<BoxCollider>(body, "boxCol") : null;
            if ((bool)rbCol)
            {
                rbCol.size = mesh.bounds.size;
                rbCol.center = mesh.bounds.center;
            }
            pole.mass = Rules.PoleMass((double)length, steps);
            // UpdateMass is called only when the body exists and has a physics body, which picks
            // up the new pole.mass.
            if ((bool)body && body.GetBody()) { body.UpdateMass(); }
        }

        internal static void ApplyLength(ShipItem pole)
        {
            // Reapplies mesh, colliders and mass from the stored health code, passing it back
            // through SetShape's rounding and clamping.
            SetShape(pole, Length(pole), DiameterSteps(pole));
        }

        // ---- in the hand: held point first -------------------------------------------------------

        internal const string HeldLookName = "wood pole held look";

        /// <summary>
        /// Lean limit in degrees. NoTiltLimit marks "unlimited": when a limit reaches it, angles
        /// wrap with DeltaAngle instead of being clamped.
        /// </summary>
        internal const float MaxLean = 90f;
        internal const float DegreesPerInput = 1.2f;
        internal const float NoTiltLimit = 180f;
        private static ShipItem leanPole;     // the pole the current lean belongs to
        private static float lean;
        private static char changed;          // 't' tilt, 'l' lean: what the angle text names
        /// <summary>
        /// The frame of the last lean change; Keys compares it with qDownFrame to tell a longer-key
        /// tap from a key used during leaning.
        /// </summary>
        private static int leanFrame = -1;
        internal static bool KeepScroll;      // the wheel was used for leaning this frame
        /// <summary>
        /// When set, TestLeanKey replaces the lean key and TestWheel supplies a wheel value that is
        /// used once.
        /// </summary>
        internal static Func<bool> TestLeanKey;
        internal static float TestWheel;

        private static ShipItem rolledPole;
        private static float otherRoll;
        /// <summary>
        /// Starts far in the past so SeenLean ignores otherRoll until SeeHeld has run.
        /// </summary>
        private static int rolledFrame = -10;

        /// <summary>The carried tip's direction: up and slightly forward, fifteen degrees off vertical.</summary>
        private static readonly Vector3 HeldAxis = new Vector3(0f, Mathf.Cos(15f * Mathf.Deg2Rad), Mathf.Sin(15f * Mathf.Deg2Rad));

        /// <summary>Scroll while carrying a rod tilts it (the item's heldRotationOffset), within the
        /// tilt limit.</summary>
        internal static bool Scroll(PickupableItem item, float input)
        {
            ShipItem pole = item as ShipItem;
            // Returns true, leaving the scroll to the game, for anything that is not a bought,
            // held rod; returns false once the tilt has taken it.
            if (!IsRod(pole) || !pole.sold || !pole.held) { return true; }
            Own(pole);
            changed = 't';
            float limit = TiltLimit(pole), next = Tilt(pole) + input * DegreesPerInput;
            // Example with a 90° limit: a tilt of 85 plus input 5 gives 91, clamped to 90. With
            // the unlimited value, 185 wraps to -175.
            pole.heldRotationOffset = limit >= NoTiltLimit ? Mathf.DeltaAngle(0f, next) : Mathf.Clamp(next, -limit, limit);
            return false;
        }

        /// <summary>Scroll while carrying a rod with the lean key down leans it sideways.</summary>
        internal static void LeanScroll(GoPointer pointer)
        {
            // Reset on every call so KeepScroll is true only in frames where the wheel leaned the
            // rod.
            KeepScroll = false;
            float input = TestWheel; TestWheel = 0f;
            ShipItem held = pointer ? pointer.GetHeldItem() as ShipItem : null;
            if (!IsRod(held) || !held.sold || !(TestLeanKey?.Invoke() ?? GameInput.GetKey(InputName.CameraZoom))) { return; }
            // The scroll axis is scaled by 25; an axis of 0.1 gives 2.5 units, or 3° of lean.
            float wheel = input != 0f ? input : GameInput.GetScrollAxis() * 25f;
            if (wheel == 0f) { return; }
            KeepScroll = true;                         // lean owns the wheel; the zoom leaves it be
            // A wall-braced pole does not lean.
            if (PoleBrace.Braced == held) { return; }
            Own(held);
            changed = 'l'; leanFrame = Time.frameCount;
            // Clamped to ±MaxLean, or wrapped into -180..180 when LeanLimit is unlimited.
            lean = LeanLimit >= NoTiltLimit ? Mathf.DeltaAngle(0f, lean + wheel * DegreesPerInput) : Mathf.Clamp(lean + wheel * DegreesPerInput, -MaxLean, MaxLean);
            Transform look = held.transform.Find(HeldLookName);
            if ((bool)look) { HeldPose(look, RodLength(held), lean); }
        }

        /// <summary>Records how far the carried rod is rolled about its own axis beyond its tilt,
        /// as the game shows it this frame.</summary>
        internal static void SeeHeld(GoPointer pointer)
        {
            ShipItem held = pointer ? pointer.GetHeldItem() as ShipItem : null;
            if (!IsRod(held) || !held.sold || PoleBrace.Braced == held) { return; }
            // The held item's rotation relative to the pointer after removing the tilt; whatever
            // remains about the forward axis is the game's own roll.
            Quaternion relative = Quaternion.Inverse(pointer.transform.rotation * Quaternion.Euler(held.heldRotationOffset, 0f, 0f)) * held.transform.rotation;
            // When forward is more than 1° off, the remainder is not a pure roll and is recorded
            // as zero.
            float roll = Vector3.Angle(relative * Vector3.forward, Vector3.forward) > 1f
                ? 0f : Vector3.SignedAngle(Vector3.up, relative * Vector3.up, Vector3.forward);
            rolledPole = held;
            // Rolls under 0.05° are treated as none.
            otherRoll = Mathf.Abs(roll) < 0.05f ? 0f : roll;
            rolledFrame = Time.frameCount;
        }

        internal static float LeanLimit
        {
            get { return DeftHands.Installed ? NoTiltLimit : MaxLean; }
        }

        private static void Own(ShipItem pole)
        {
            // Switching to another pole resets lean and the angle text, so a lean never carries
            // over between poles.
            if (pole == leanPole) { return; }
            leanPole = pole; lean = 0f; changed = '\0';
        }

        internal static float Lean(ShipItem pole)
        {
            return (bool)pole && pole == leanPole ? lean : 0f;
        }

        /// <summary>The lean as seen, less any roll the game itself applied in the last two frames.</summary>
        internal static float SeenLean(ShipItem pole)
        {
            // Example: lean 30 with a 10° roll recorded this frame or within the two before gives
            // 20; an older roll is ignored.
            float seen = Lean(pole) - ((bool)pole && pole == rolledPole && Time.frameCount - rolledFrame <= 2 ? otherRoll : 0f);
            return LeanLimit >= NoTiltLimit ? Mathf.DeltaAngle(0f, seen) : Mathf.Clamp(seen, -MaxLean, MaxLean);
        }

        internal static string AngleText(ShipItem pole, bool degreeSign)
        {
            // Empty unless this pole is the lean owner and was last tilted or leant by the wheel.
            if (!pole || pole != leanPole || changed == '\0') { return ""; }
            int degrees = Mathf.RoundToInt(changed == 't' ? Tilt(pole) : lean);
            // Example: a tilt of 12.4 shows ", tilt +12°"; zero shows no sign and negatives keep
            // their minus.
            return ", " + (changed == 't' ? "tilt " : "lean ") + (degrees > 0 ? "+" : "") + degrees.ToString()
                + (degreeSign ? "°" : " deg");
        }

        /// <summary>How far the rod may tilt: 80 degrees while braced, otherwise ninety, or all the
        /// way round with Deft Hands installed.</summary>
        internal static float TiltLimit(ShipItem pole)
        {
            return (bool)pole && pole == PoleBrace.Braced ? 80f
                 : DeftHands.Installed ? NoTiltLimit : MaxLean;
        }

        internal static float Tilt(ShipItem pole)
        {
            // Wraps the stored offset into -180..180 before clamping; 350 becomes -10.
            return (bool)pole ? Mathf.Clamp(Mathf.DeltaAngle(0f, pole.heldRotationOffset), -TiltLimit(pole), TiltLimit(pole)) : 0f;
        }

        internal static void ResetLean(ShipItem pole)
        {
            if (!pole) { return; }
            // The lean state is cleared only when this pole owns it, but the tilt is always
            // zeroed.
            if (pole == leanPole) { lean = 0f; changed = '\0'; }
            pole.heldRotationOffset = 0f;
            Transform look = pole.transform.Find(HeldLookName);
            if ((bool)look) { HeldPose(look, RodLength(pole), 0f); }
        }

        // Lean turns about the hand's forward axis.
        internal static void HeldLocal(float length, float lean, out Vector3 at, out Quaternion turn)
        {
            // leant rolls about the hand's forward axis. turn points the mesh's back axis, along
            // which the pole extends, onto HeldAxis.
            Quaternion leant = Quaternion.AngleAxis(-lean, Vector3.forward);
            turn = leant * Quaternion.FromToRotation(Vector3.back, HeldAxis);
            // The origin sits 0.3 m right and a third of the length down the axis, so for a 2 m
            // pole about 0.67 m lies below that point and 1.33 m above.
            at = Vector3.right * 0.3f + leant * (-HeldAxis * (length / 3f));
        }

        internal static void HeldPose(Transform look, float length, float lean = 0f)
        {
            Vector3 at; Quaternion turn;
            HeldLocal(length, lean, out at, out turn);
            look.localRotation = turn;
            look.localPosition = at;
            look.localScale = Vector3.one;
        }

        /// <summary>The straight placement rotation turned by the tilt and lean, about axes laid on
        /// the surface with the given normal.</summary>
        internal static Quaternion Tipped(Vector3 normal, Quaternion straight, float tilt, float lean, Vector3 right)
        {
            // Angles under 0.01° return the placement unchanged.
            if (Mathf.Abs(tilt) < 0.01f && Mathf.Abs(lean) < 0.01f) { return straight; }
            Vector3 across;
            // On floors and ceilings (|normal.y| > 0.8) the tilt axis is the hand's right laid
            // into the surface; on walls it is horizontal in the wall, flipped to agree with
            // right.
            if (Mathf.Abs(normal.y) > 0.8f)
            {
                across = Vector3.ProjectOnPlane(right, normal);
            }
            else
            {
                across = Vector3.Cross(Vector3.up, normal);
                if (Vector3.Dot(across, right) < 0f) { across = -across; }
            }
            // right parallel to the normal leaves no axis in the surface, so the straight rotation
            // is kept.
            if (across.sqrMagnitude < 1e-6f) { return straight; }
            // The frame's x axis works out to across and its y axis to normal, so tilt turns about
            // across and lean about the in-surface direction across it, both applied in world
            // space before straight.
            Quaternion frame = Quaternion.LookRotation(Vector3.Cross(across.normalized, normal), normal);
            return frame * Quaternion.Euler(tilt, 0f, 0f) * Quaternion.AngleAxis(-lean, Vector3.forward)
                * Quaternion.Inverse(frame) * straight;
        }

        /// <summary>How far a turned rod must be lifted off a surface so it rests on it.</summary>
        internal static float RestLift(ShipItem rod, Quaternion turn, Vector3 normal)
        {
            if (!IsRod(rod)) { return 0f; }
            // The rod's right and up axes measured along the normal, passed to Rules.RestLift with
            // the rod's half extents.
            float right = Vector3.Dot(turn * Vector3.right, normal);
            float up = Vector3.Dot(turn * Vector3.up, normal);
            return IsPole(rod)
                ? Rules.RestLift(right, up, Diameter(rod) / 2f, Diameter(rod) / 2f, true)
                : Rules.RestLift(right, up, WoodPlanks.Width(rod) / 2f, 0.0225f, false);
        }

        /// <summary>
        /// Reflection handles to private game members; FieldRefAccess lets the code below read and
        /// write fields such as attachPos in place.
        /// </summary>
        private static readonly MethodInfo setUpTargeter = AccessTools.Method(typeof(ShipItem), "SetUpTargeter");
        private static readonly AccessTools.FieldRef<GoPointerTargeter, bool> targeterActive = AccessTools.FieldRefAccess<GoPointerTargeter, bool>("targeterActive");
        private static readonly AccessTools.FieldRef<ShipItem, bool> inRangeOfWall = AccessTools.FieldRefAccess<ShipItem, bool>("inRangeOfWall");
        private static readonly AccessTools.FieldRef<ShipItem, Vector3> attachPos = AccessTools.FieldRefAccess<ShipItem, Vector3>("attachPos");
        private static readonly AccessTools.FieldRef<ShipItem, Quaternion> attachRot = AccessTools.FieldRefAccess<ShipItem, Quaternion>("attachRot");
        private static readonly MethodInfo enterBoat = AccessTools.Method(typeof(ShipItem), "EnterBoat");
        private static readonly AccessTools.FieldRef<PickupableItemCollisionChecker, ShipItem> checkerItem = AccessTools.FieldRefAccess<PickupableItemCollisionChecker, ShipItem>("item");

        /// <summary>Tilts and leans the game's wall placement of a held rod, and redraws its ghost.</summary>
        internal static void LeanOnWall(ShipItem held)
        {
            float lean = SeenLean(held), tilt = Tilt(held);
            // Without tilt or lean the game's own placement is left as it is.
            if (Mathf.Abs(lean) < 0.01f && Mathf.Abs(tilt) < 0.01f) { return; }
            if (!IsRod(held) || !held.held || !held.itemRigidbodyC
                // This frame's own aim already placed the pole and drew its ghost.
                || AimedPole && aimedBy == held && aimedFrame == Time.frameCount) { return; }
            Transform copy = held.itemRigidbodyC.transform;
            // Rotation from the item to its rigidbody copy, used to bring the hand's right axis
            // into the copy's frame.
            Quaternion toCopy = copy.rotation * Quaternion.Inverse(held.transform.rotation);
            // With a tilt, the game's cast runs along the tilted forward, so Untilted recasts
            // along the untilted one; when that finds nothing, the placement has already been
            // cleared.
            if (Mathf.Abs(tilt) >= 0.01f && !Untilted(held, copy, toCopy)) { return; }
            if (!inRangeOfWall(held)) { return; }
            Quaternion rotation = attachRot(held);
            // The attach rotation looks into the surface, so its back vector is the surface
            // normal.
            Vector3 normal = rotation * Vector3.back;
            attachRot(held) = Tipped(normal, rotation, tilt, lean, toCopy * held.held.transform.right);
            // The lift is computed from the already tipped rotation, so the turned rod rests on
            // the surface.
            attachPos(held) += normal * RestLift(held, attachRot(held), normal);
            // The targeter was set up before this ran; set it up again.
            try { setUpTargeter.Invoke(held, new object[] { attachPos(held), attachRot(held), held.GetComponent<MeshFilter>().sharedMesh }); }
            catch (Exception e) { Plugin.Log?.LogWarning("The tilted pole's ghost could not be drawn: " + (e.InnerException ?? e).Message); }
        }

        /// <summary>Casts along the rod's untilted direction for a wall; sets the wall placement
        /// from the hit, or clears it and the targeter when nothing is in reach.</summary>
        private static bool Untilted(ShipItem held, Transform copy, Quaternion toCopy)
        {
            float angle = Mathf.DeltaAngle(0f, held.heldRotationOffset);
            Vector3 right = held.held.transform.right;
            // Turns the copy's forward back by the tilt about the hand's right in the copy's
            // frame, recovering the aim the rod would have untilted.
            Vector3 neutral = Quaternion.AngleAxis(-angle, toCopy * right) * copy.forward;
            RaycastHit hit;
            // Reach is 1.3 m, and hits closer than BundleBand are ignored.
            if (Physics.Raycast(new Ray(copy.position, neutral), out hit, 1.3f) && hit.distance >= BundleBand)
            {
                attachPos(held) = hit.point;
                // On floors the up direction is the item's up with the tilt removed; on walls it
                // is world up.
                attachRot(held) = Quaternion.LookRotation(-hit.normal, hit.normal.y > 0.8f
                    ? Quaternion.AngleAxis(-angle, right) * held.transform.up : Vector3.up);
                inRangeOfWall(held) = true;
                return true;
            }
            inRangeOfWall(held) = false;
            GoPointerTargeter targeter = held.held.GetTargeter();
            // Turning the targeter off keeps a stale ghost from showing when no wall is in reach.
            if ((bool)targeter) { targeterActive(targeter) = false; }
            return false;
        }

        // ---- aiming at nailed poles and planks ---------------------------------------------------

        internal const float AttachReach = 2.55f;
        internal static ShipItem AimedPole;
        internal static Pose AimedAt;
        private static ShipItem aimedBy;
        private static int aimedFrame;
        // The ship under the aimed pole, and the placement in that ship's own space.
        private static Transform aimedShip;
        private static Pose aimedLocal;

        private static IEnumerable<ShipItem> Targets()
        {
            foreach (ShipItem rod in Live) { yield return rod; }
            foreach (ShipItem plank in WoodPlanks.Live) { yield return plank; }
        }

        /// <summary>Aims a held item at the nearest nailed pole or plank along the eye ray, unless
        /// something else blocks the way, and places its ghost there.</summary>
        internal static void AimAtPole(ShipItem held, Ray eye)
        {
            // Cleared on every call, so an aim never outlives a frame without a hit; aimedBy is
            // cleared only when it was this item.
            AimedPole = null;
            if (aimedBy == held) { aimedBy = null; }
            if (!held.held) { return; }
            ShipItem hit = null;
            float reach = AttachReach;
            Vector3 normal = default;
            foreach (ShipItem rod in Targets())
            {
                // Skips destroyed items, the held item itself, items not bought or not nailed, and
                // items riding on another pole.
                if (!rod || rod == held || !rod.sold || !rod.nailed || PoleCarry.Riding(rod)) { continue; }
                BoxCollider col = rod.GetComponent<BoxCollider>();
                if (!col) { continue; }
                Transform t = rod.transform;
                // Slab test in the box's local space: the ray origin is taken relative to the
                // collider centre.
                Vector3 p = t.InverseTransformPoint(eye.origin) - col.center;
                Vector3 d = t.InverseTransformDirection(eye.direction);
                Vector3 ext = col.size / 2f;
                // The interval starts at [0, reach], and reach shrinks to each nearer hit, so a
                // later box only wins if it is closer.
                float entry = 0f, exit = reach; int axis = -1; float sign = 0f;
                bool miss = false;
                for (int a = 0; a < 3 && !miss; a++)
                {
                    // A ray parallel to a slab misses when its origin lies outside that slab.
                    if (Mathf.Abs(d[a]) < 1e-6f) { miss = Mathf.Abs(p[a]) > ext[a]; continue; }
                    float t1 = (-ext[a] - p[a]) / d[a], t2 = (ext[a] - p[a]) / d[a];
                    if (t1 > t2) { float swap = t1; t1 = t2; t2 = swap; }
                    // The largest near distance names the entry face, whose outward normal opposes
                    // the ray: a ray moving +x enters through the -x face.
                    if (t1 > entry) { entry = t1; axis = a; sign = d[a] > 0f ? -1f : 1f; }
                    exit = Mathf.Min(exit, t2);
                    miss = entry > exit;
                }
                // axis stays -1 when the origin is inside the box, which excludes it; entries
                // nearer than BundleBand are ignored too.
                if (!miss && axis >= 0 && entry >= BundleBand && entry < reach)
                {
                    Vector3 outPoint = new Vector3();
                    // The entry face's outward normal in local space, turned to world space and
                    // normalised.
                    outPoint[axis] = sign;
                    hit = rod; reach = entry; normal = t.TransformDirection(outPoint).normalized;
                }
            }
            if (!hit) { return; }

            // Anything in the way that is not an item or rigidbody blocks the aim.
            foreach (RaycastHit blocker in Physics.RaycastAll(eye, reach - .05f, -1, QueryTriggerInteraction.Ignore))
            {
                Collider other = blocker.collider;
                if (blocker.distance < BundleBand || other.transform.IsChildOf(held.transform)) { continue; }
                if (held.itemRigidbodyC && other.transform.IsChildOf(held.itemRigidbodyC.transform)) { continue; }
                // Hits on the held item or its rigidbody copy are skipped; any other collider with
                // no ItemRigidbody or ShipItem above it cancels the aim, leaving AimedPole null.
                if (!other.GetComponentInParent<ItemRigidbody>() && !other.GetComponentInParent<ShipItem>()) { return; }
            }

            Vector3 at = eye.GetPoint(reach);
            // Same up rule as Untilted: the item's up on level surfaces, world up on steep ones.
            Quaternion rotation = Mathf.Abs(normal.y) > 0.8f
                ? Quaternion.LookRotation(-normal, held.transform.up)
                : Quaternion.LookRotation(-normal, Vector3.up);
            if (IsRod(held))
            {
                rotation = Tipped(normal, rotation, Tilt(held), SeenLean(held), held.held.transform.right);
                at += normal * RestLift(held, rotation, normal);
            }
            // Writes the game's private placement fields so the game's own drop puts the item
            // here.
            inRangeOfWall(held) = true;
            attachPos(held) = at;
            attachRot(held) = rotation;
            AimedPole = hit;
            AimedAt = new Pose(at, rotation);
            held.held.GetTargeter().DisplayTargeter(at, rotation, held.GetComponent<MeshFilter>().sharedMesh);
            aimedBy = held; aimedFrame = Time.frameCount;
            // The hit target's boat, if any, and the placement in that boat's space for
            // OnPoleDrop.
            aimedShip = hit.currentActualBoat;
            if (aimedShip)
            {
                aimedLocal = new Pose(aimedShip.InverseTransformPoint(at), Quaternion.Inverse(aimedShip.rotation) * rotation);
            }
        }

        /// <summary>A pole dropped the frame it was aimed boards the aimed ship and is placed where
        /// its ghost stood on that ship.</summary>
        internal static void OnPoleDrop(ShipItem pole)
        {
            // Acts only when the dropped pole was aimed in this same frame, at a target on a ship.
            if (pole != aimedBy || aimedFrame != Time.frameCount || !aimedShip || !pole.itemRigidbodyC) { return; }
            Transform ship = aimedShip;
            // Cleared first so a second call in the same frame does nothing.
            aimedBy = null;
            if (pole.currentActualBoat != ship)
            {
                // The ship's walk collider from Tarps.Link is handed to the game's EnterBoat so
                // the pole goes aboard.
                Collider walk = Tarps.Link(ship)?.GetComponent<Collider>();
                if ((bool)walk)
                {
                    try { enterBoat.Invoke(pole, new object[] { walk }); }
                    catch (Exception e) { Plugin.Log?.LogWarning("A wood pole could not board her: " + (e.InnerException ?? e).Message); }
                }
            }
            // If boarding did not happen, the game's own placement stands.
            if (pole.currentActualBoat != ship) { return; }
            // Rebuilds the world pose from the ship-space pose stored at aim time.
            pole.transform.SetPositionAndRotation(ship.TransformPoint(aimedLocal.position), ship.rotation * aimedLocal.rotation);
            pole.itemRigidbodyC.ForceRigidbodyToWalkCol();
            pole.itemRigidbodyC.attached = true;
        }

        /// <summary>A held, bought pole or plank that is not braced and is in range of a wall.</summary>
        internal static bool AttachesAnyway(ShipItem item)
        {
            return (bool)item && (bool)item.held && item.sold && (IsPole(item) || WoodPlanks.IsPlank(item))
                   && PoleBrace.Braced != item && inRangeOfWall(item);
        }

        /// <summary>Such an item shows no red outline even while its collision checker is blocked.</summary>
        internal static void UnblockedLook(PickupableItemCollisionChecker checker)
        {
            // Acts only while the checker actually reports collisions.
            if (checker.collisions <= 0) { return; }
            ShipItem item = checkerItem(checker);
            // The cast reaches enableRedOutline, which is declared on GoPointerButton.
            if (AttachesAnyway(item)) { ((GoPointerButton)item).enableRedOutline = false; }
        }

        /// <summary>Such an item may be dropped even while its collision checker is blocked.</summary>
        internal static void UnblockedDrop(GoPointer pointer)
        {
            ShipItem held = pointer ? pointer.GetHeldItem() as ShipItem : null;
            if (AttachesAnyway(held) && (bool)held.colChecker) { held.colChecker.allowObstructedDropping = true; }
        }

        // ---- keys: length and diameter (or width), each read from its setting; Q/E and O/L by default

        internal const KeyCode WiderKey = KeyCode.O;
        internal const KeyCode NarrowerKey = KeyCode.L;
        internal const string SizeFixed = "Diameter fixed: things on the pole";
        /// <summary>
        /// Hold time before a key starts repeating; after that one step follows every 0.08 s.
        /// </summary>
        internal const float TapSeconds = 0.4f;

        private static KeyCode repeating;
        private static float repeatAt;
        /// <summary>
        /// State for the longer key, whose steps can wait until release; qDownFrame is compared
        /// with leanFrame.
        /// </summary>
        private static bool qHeld, qBraced, qRepeated;
        private static int qDownFrame;
        private static float qRepeatAt;
        internal static Func<bool> TestQKey;
        private static bool testQWas;
        private static KeyCode widthRepeating;
        private static float widthRepeatAt;
        internal static Func<KeyCode, bool> TestWidthKey;

        /// <summary>A size key as set, or its default before the settings are bound.</summary>
        private static KeyboardShortcut Key(ConfigEntry<KeyboardShortcut> setting, KeyCode fallback)
        {
            // Before the settings are bound the entry is null, so the default key stands in.
            return setting != null ? setting.Value : new KeyboardShortcut(fallback);
        }

        /// <summary>Two size keys as set, named as the hints show them: "Q/E".</summary>
        internal static string KeyPair(ConfigEntry<KeyboardShortcut> more, KeyCode moreDefault, ConfigEntry<KeyboardShortcut> less, KeyCode lessDefault)
        {
            // Relies on KeyboardShortcut's text form; with the default pole keys it reads "Q/E".
            return Key(more, moreDefault) + "/" + Key(less, lessDefault);
        }

        internal static string PickupNotice(ShipItem pole)
        {
            // Items carrying things show that the size is fixed instead of the key hints.
            return "Wood pole " + SizeText(pole) + (PoleCarry.Carries(pole) ? " (things on it: size fixed)"
                : " (" + KeyPair(Settings.PoleLongerKey, KeyCode.Q, Settings.PoleShorterKey, KeyCode.E) + ": length, "
                + KeyPair(Settings.PoleThickerKey, WiderKey, Settings.PoleThinnerKey, NarrowerKey) + ": diameter)");
        }

        /// <summary>The shorter key (E) shortens the held rod, the longer key (Q) lengthens it (a tap,
        /// or held to repeat); the longer key used for leaning does not count as a tap.</summary>
        internal static void Keys(GoPointer pointer)
        {
            // Brace and plank mode keys run first for any held item, before the rod checks.
            ShipItem held = pointer ? pointer.GetHeldItem() as ShipItem : null;
            PoleBrace.Keys(pointer, held);
            WoodPlanks.ModeKey(pointer, held);
            // When no bought, unnailed rod is held during play, all repeat state is dropped so
            // nothing repeats into the next rod.
            if (!GameState.playing || !IsRod(held) || !held.sold || held.nailed)
            {
                repeating = KeyCode.None;
                qHeld = false;
                widthRepeating = KeyCode.None;
                return;
            }
            WidthKeys(held);
            bool plank = WoodPlanks.IsPlank(held);
            KeyboardShortcut longer = Key(plank ? Settings.PlankLongerKey : Settings.PoleLongerKey, KeyCode.Q);
            KeyboardShortcut shorter = Key(plank ? Settings.PlankShorterKey : Settings.PoleShorterKey, KeyCode.E);
            int step = 0;
            float now = Time.unscaledTime;
            // The shorter key steps at once on press, then after 0.4 s of holding repeats every
            // 0.08 s: a 1 s hold gives the press step plus steps at 0.4, 0.48 … about 0.96 s.
            if (shorter.IsDown())
            {
                step = -1;
                repeating = shorter.MainKey;
                repeatAt = now + TapSeconds;
            }
            else if (repeating == shorter.MainKey && shorter.IsPressed() && now >= repeatAt)
            {
                step = -1;
                repeatAt = now + 0.08f;
            }
            // Releasing the shorter key ends the repeat, so a later press starts with the tap delay again.
            if (repeating == shorter.MainKey && !shorter.IsPressed()) { repeating = KeyCode.None; }

            bool qDown, qPressed;
            if (TestQKey != null)
            {
                qDown = TestQKey();
                // The test path builds a press edge from the previous frame's state.
                qPressed = qDown && !testQWas;
                testQWas = qDown;
            }
            else
            {
                qDown = longer.IsPressed();
                qPressed = longer.IsDown();
                testQWas = false;
            }
            if (qPressed)
            {
                qHeld = true;
                qDownFrame = Time.frameCount;
                qBraced = PoleBrace.Braced == held;
                qRepeated = false;
                qRepeatAt = now + TapSeconds;
                // A braced pole steps on the press itself; otherwise the step waits for release or
                // repeat, since the key may be used for leaning.
                if (qBraced) { step = 1; }
            }
            else if (qHeld && qDown && now >= qRepeatAt)
            {
                // Repeats only when braced, or when no lean has happened since the key went down.
                if (qBraced || leanFrame < qDownFrame)
                {
                    step = 1;
                    qRepeated = true;
                    qRepeatAt = now + 0.08f;
                }
            }
            if (qHeld && !qDown)
            {
                // Release counts as one tap when not braced, no repeat fired and no lean followed
                // the press.
                if (!qBraced && !qRepeated && leanFrame < qDownFrame) { step = 1; }
                qHeld = false;
            }
            if (step == 0) { return; }
            // Things resting on the rod block any size change.
            if (PoleCarry.Carries(held))
            {
                Notice.Show("Length fixed: things on the pole");
                return;
            }
            if (WoodPlanks.IsPlank(held))
            {
                Rules.PlankShape shape = WoodPlanks.Shape(held);
                // Planks step in their own units through Rules.PlankLengthStepped, and the shape
                // is written back only when it changed.
                int stepped = Rules.PlankLengthStepped(shape.length, step);
                if (stepped != shape.length)
                {
                    shape.length = stepped;
                    WoodPlanks.SetShape(held, shape);
                }
                float plankLength = Rules.PlankLength(stepped);
                // A notice appears at the plank limits of 4 m and 0.5 m.
                if (plankLength >= 4f || plankLength <= 0.5f)
                {
                    Notice.Show("Wood plank " + Format(plankLength) + (plankLength >= 4f ? " (longest)" : " (shortest)"));
                }
                return;
            }
            float length = Length(held);
            // Poles step by 0.1 m through Rules.PoleLength; 2.0 with one step gives 2.1.
            float next = Rules.PoleLength(length + step * 0.1f);
            if (next != length) { SetLength(held, next); }
            // At 8 m or 0.2 m the notice shows the limit, even when the step changed nothing.
            if (next >= 8f || next <= 0.2f)
            {
                Notice.Show("Wood pole " + Format(next) + (next >= 8f ? " (longest)" : " (shortest)"));
            }
        }

        private static void WidthKeys(ShipItem rod)
        {
            if (IsPole(rod)) { DiameterKeys(rod); return; }
            if (WoodPlanks.IsPlank(rod)) { PlankWidthKeys(rod); }
        }

        private static void DiameterKeys(ShipItem pole)
        {
            int step = WidthStep(Key(Settings.PoleThickerKey, WiderKey), Key(Settings.PoleThinnerKey, NarrowerKey));
            if (step == 0) { return; }
            if (PoleCarry.Carries(pole))
            {
                Notice.Show(SizeFixed);
                return;
            }
            int steps = DiameterSteps(pole);
            // Steps are clamped to 0..45; a step past a limit leaves the shape unchanged but still
            // shows the notice.
            int next = Mathf.Clamp(steps + step, 0, 45);
            if (next != steps) { SetShape(pole, Length(pole), next); }
            if (next >= 45 || next <= 0)
            {
                // The diameter is read after SetShape, so it shows the new value.
                Notice.Show("Wood pole " + (Diameter(pole) * 100f).ToString("F1", CultureInfo.InvariantCulture) + " cm across"
                    + (next >= 45 ? " (thickest)" : " (thinnest)"));
            }
        }

        /// <summary>+1 for the wider key, -1 for the narrower one, on a press or while held to repeat.</summary>
        private static int WidthStep(KeyboardShortcut wider, KeyboardShortcut narrower)
        {
            int step = 0;
            float now = Time.unscaledTime;
            if (TestWidthKey != null)
            {
                // In the test path the wider key wins when both report down.
                step = TestWidthKey(wider.MainKey) ? 1 : TestWidthKey(narrower.MainKey) ? -1 : 0;
            }
            else
            {
                // Both keys are checked each call; the narrower one comes second, so if both are
                // pressed its value overwrites. widthRepeating is shared, so pressing one key
                // takes the repeat from the other.
                foreach (var binding in new[] { Tuple.Create(wider, 1), Tuple.Create(narrower, -1) })
                {
                    KeyboardShortcut key = binding.Item1;
                    int value = binding.Item2;
                    if (key.IsDown())
                    {
                        step = value;
                        widthRepeating = key.MainKey;
                        widthRepeatAt = now + TapSeconds;
                    }
                    else if (widthRepeating == key.MainKey && key.IsPressed() && now >= widthRepeatAt)
                    {
                        step = value;
                        widthRepeatAt = now + 0.08f;
                    }
                    if (widthRepeating == key.MainKey && !key.IsPressed()) { widthRepeating = KeyCode.None; }
                }
            }
            return step;
        }

        private static void PlankWidthKeys(ShipItem plank)
        {
            int step = WidthStep(Key(Settings.PlankWiderKey, WiderKey), Key(Settings.PlankNarrowerKey, NarrowerKey));
            if (step == 0) { return; }
            if (PoleCarry.Carries(plank))
            {
                Notice.Show("Length fixed: things on the pole");
                return;
            }
            Rules.PlankShape shape = WoodPlanks.Shape(plank);
            // Plank width steps are clamped to -2..12.
            int width = Mathf.Clamp(shape.width + step, -2, 12);
            if (width != shape.width)
            {
                shape.width = width;
                WoodPlanks.SetShape(plank, shape);
            }
            if (width >= 12 || width <= -2)
            {
                // The width shown is read after SetShape, in metres with two decimals.
                Notice.Show("Wood plank " + WoodPlanks.Width(plank).ToString("F2", CultureInfo.InvariantCulture) + " m wide"
                    + (width >= 12 ? " (widest)" : " (narrowest)"));
            }
        }
    }
}
