/*
 * Builds a fleet ship's own rigged template from a clone of its boat, one step per call so the
 * work is spread over frames, and frees that template once no live boat uses it. FleetJobStep
 * moves the job in fleetJob forward: it parks the clone under the observer, puts the rig plan on,
 * holds the clone's bodies, waits, merges the clone with MakeTemplate, then makes the copy that is
 * drawn from then on. Any failure goes through FleetFail, which destroys the clone and marks the
 * ship in fleetStock as drawn on its stock rig. FleetClone strips a boat's clone of paper, ropes,
 * items, sails and scripts, and nulls the references out of it that PointingOut finds by walking
 * serialized fields. The shared dictionaries templates, pool, fleetRigs and fleetStock are all
 * keyed by the job's Key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EconomyOverhaul
{
    internal static partial class TraderHulls
    {
        // a fleet ship built in steps, one per frame: the clone, its plan put on, then the merge
        private class FleetJob
        {
            /// <summary>
            /// the key under which the result is stored in templates, pool and fleetRigs, and under
            /// which failure is stored in fleetStock.
            /// </summary>
            internal string Key;
            internal int Hull;
            /// <summary>
            /// goes into fleetRigs when the template is made; on failure it goes into fleetStock,
            /// with "" when it is null.
            /// </summary>
            internal string Rig;
            internal RigPlan Plan;
            /// <summary>
            /// may be gone; its BoatRefs is passed to PutOn only while it still exists.
            /// </summary>
            internal PurchasableBoat Original;
            /// <summary>
            /// set to null at the merge or on failure; steps 0 to 2 need it and fail the job
            /// without it.
            /// </summary>
            internal GameObject Clone;
            internal List<Transform> Wheels;
            /// <summary>
            /// the clone's text report; step 1 adds the sail settings to it and step 2 logs it.
            /// </summary>
            internal string Report;
            /// <summary>
            /// 0 parks, 1 puts the plan on, 2 merges, and 3 or more makes the copy.
            /// </summary>
            internal int Step;
            /// <summary>
            /// the calls left in step 2 before the merge; with 2 the first call only counts down to
            /// 1 and the second merges.
            /// </summary>
            internal int Wait;
            /// <summary>
            /// the total time of all steps, added in FleetJobStep's finally.
            /// </summary>
            internal double Ms;
        }

        /// <summary>
        /// runs one step of fleetJob per call and expects fleetJob to be set; this call's time
        /// always goes into job.Ms and FleetMaxStepMs through the finally, even after a failure.
        /// </summary>
        private static void FleetJobStep()
        {
            var job = fleetJob;
            var watch = Stopwatch.StartNew();
            try
            {
                // the clone can be destroyed between calls, and Unity's null check catches that;
                // from step 3 on the clone is null on purpose.
                if (job.Step < 3 && job.Clone == null)
                {
                    FleetFail(job, "its clone is gone");
                    return;
                }
                switch (job.Step)
                {
                    case 0:
                        // without an observer the clone goes below the world origin instead.
                        var o = Refs.observerMirror ? Refs.observerMirror.transform.position : Vector3.zero;
                        // the clone keeps the observer's x and z but is put 2000 units down, out
                        // of sight while it is built.
                        job.Clone.transform.position = new Vector3(o.x, -2000f, o.z);
                        // worldPositionStays is true, so the clone keeps the position just set
                        // when it moves under the shifting world.
                        job.Clone.transform.SetParent(Refs.shiftingWorld, true);
                        FleetCompat.Forget(job.Clone);
                        job.Step = 1;
                        break;
                    case 1:
                        // the mod data is written down before PutOn and given back after it
                        var modData = GameState.modData != null
                            ? new Dictionary<string, string>(GameState.modData)
                            : null;
                        // the restore runs even if PutOn throws; since it clears and rewrites, a
                        // key PutOn added is removed and a value it changed comes back, so before
                        // {a} and after {a, b} ends as {a}.
                        try
                        {
                            // the clone's customization gets the plan and its options.
                            TraderRigs.PutOn(job.Clone.GetComponent<SaveableBoatCustomization>(), job.Plan,
                                job.Plan.Options, job.Original ? job.Original.GetComponent<BoatRefs>() : null);
                        }
                        finally
                        {
                            if (modData != null && GameState.modData != null)
                            {
                                GameState.modData.Clear();
                                foreach (var kv in modData)
                                    GameState.modData[kv.Key] = kv.Value;
                            }
                        }
                        // a fleet trader fits Shipyard Expansion's sail deliveries too
                        var sails = FleetCompat.PutSails(job.Clone.GetComponent<BoatRefs>(), job.Plan,
                            out var missed);
                        // the report grows only when something was put or missed; with only misses
                        // it reads "none; not put: ...".
                        if (sails != null || missed != null)
                            job.Report += "; Shipyard Expansion's sail settings put on: " + (sails ?? "none")
                                + (missed != null ? "; not put: " + missed : "");
                        // every body in the clone, inactive ones included, is kinematic and
                        // without collisions during the wait.
                        foreach (var rb in job.Clone.GetComponentsInChildren<Rigidbody>(true))
                            FleetHold(rb);
                        job.Step = 2;
                        // the merge waits for a later frame instead of running in this one.
                        job.Wait = 2;
                        break;
                    case 2:
                        if (--job.Wait > 0) break;
                        var clonePart = job.Clone.GetComponent<BoatCustomParts>();
                        // the clone's active part options are read before the merge, in
                        // availableParts order; an empty array when it has no BoatCustomParts.
                        var opts = clonePart
                            ? clonePart.availableParts.Select(x => x.activeOption).ToArray()
                            : new int[0];
                        var made = MakeTemplate(job.Clone.GetComponent<PurchasableBoat>(), job.Hull,
                            job.Key, job.Key, job.Wheels);
                        // a null template fails the job with the clone destroyed.
                        if (made == null) { FleetFail(job, "no template made"); return; }
                        // its own rig's sail count
                        if (made.Sails.Count < job.Plan.Sails.Count)
                        {
                            // with fewer merged sails than the plan has, e.g. 2 of 3, the template
                            // is destroyed before FleetFail so nothing of it stays; equal or more
                            // sails pass.
                            DestroyTemplate(made);
                            FleetFail(job, made.Sails.Count + " of its " + job.Plan.Sails.Count + " sails on");
                            return;
                        }
                        made.Fleet = true;
                        made.Options = opts;
                        // the template replaces any earlier one under this key.
                        templates[job.Key] = made;
                        fleetRigs[job.Key] = job.Rig;
                        // removing the stock mark means the ship is no longer drawn on its hull's
                        // stock rig.
                        fleetStock.Remove(job.Key);
                        // the template is kept and the clone is destroyed, so later steps must not
                        // touch job.Clone.
                        UnityEngine.Object.Destroy(job.Clone);
                        job.Clone = null;
                        Plugin.Log?.LogInfo("Visible traders: fleet ship " + job.Key + " (hull " + job.Hull
                            + ") template " + made.Report + "; its clone: " + job.Report
                            + "; its part options " + string.Join(",", opts.Select(opt => opt.ToString()).ToArray()));
                        // the copy is made on the next call, in another frame than the merge.
                        job.Step = 3;
                        break;
                    default:
                        // the template's copy, the hull's rigged form from now on
                        var copy = MakeCopy(templates[job.Key]);
                        // the pool entry is replaced by a list holding only this copy.
                        pool[job.Key] = new List<TraderCopy> { copy };
                        fleetMade.Add(copy);
                        // clearing fleetJob ends the job; no further step runs for it.
                        fleetJob = null;
                        Plugin.Log?.LogInfo("Visible traders: fleet ship " + job.Key + " drawn as rigged"
                            + " from now (" + (job.Ms + watch.Elapsed.TotalMilliseconds).ToString("F1")
                            + " ms in its steps, the largest step "
                            + Math.Max(FleetMaxStepMs, watch.Elapsed.TotalMilliseconds).ToString("F1")
                            + " ms).");
                        break;
                }
            }
            catch (Exception ex)
            {
                // any exception in a step fails the job, and the finally still counts this call's
                // time.
                FleetFail(job, ex.ToString());
            }
            finally
            {
                var ms = watch.Elapsed.TotalMilliseconds;
                job.Ms += ms;
                FleetMaxStepMs = Math.Max(FleetMaxStepMs, ms);
            }
        }

        /// <summary>
        /// ends a job as failed: its clone destroyed, its rig ("" for none) marked in fleetStock,
        /// fleetJob cleared only if it still points at this job, and a warning logged.
        /// </summary>
        private static void FleetFail(FleetJob job, string why)
        {
            if (job.Clone) UnityEngine.Object.Destroy(job.Clone);
            job.Clone = null;
            fleetStock[job.Key] = job.Rig ?? "";
            if (fleetJob == job) fleetJob = null;
            Plugin.Log?.LogWarning("Visible traders: fleet ship " + job.Key + "'s own template not made ("
                + why + "): it is drawn on its hull's stock rig.");
        }

        // the running job ends here, its clone destroyed
        internal static void FleetAbort()
        {
            // unlike FleetFail, nothing is marked in fleetStock and nothing is logged.
            if (fleetJob == null) return;
            if (fleetJob.Clone) UnityEngine.Object.Destroy(fleetJob.Clone);
            fleetJob = null;
        }

        // a fleet ship with no live boat: its own template, copy and marks go
        private static void DropFleet(string key)
        {
            // copies stays null when the key has no pool entry.
            pool.TryGetValue(key, out var copies);
            // while any copy still has a live boat nothing is dropped.
            if (copies != null && copies.Any(c => c.Boat != null)) return;
            if (copies != null)
                foreach (var copy in copies)
                {
                    // the copy's body and its toggled cloths and reefs leave the shared sets
                    // before its object is destroyed.
                    if (copy.Body) bodies.Remove(copy.Body);
                    foreach (var c in copy.Toggled)
                    {
                        if (c is WindCloth w) copyWinds.Remove(w);
                        else if (c is ReefEffectAnimUniversal r) copyReefs.Remove(r);
                    }
                    if (copy.Go) UnityEngine.Object.Destroy(copy.Go);
                    fleetMade.Remove(copy);
                }
            // the pool entry, template, rig and stock mark go even when there were no copies.
            pool.Remove(key);
            if (templates.TryGetValue(key, out var t))
            {
                DestroyTemplate(t);
                templates.Remove(key);
            }
            fleetRigs.Remove(key);
            fleetStock.Remove(key);
            Plugin.Log?.LogInfo("Visible traders: fleet ship " + key + "'s template and copy dropped"
                + " (it left the fleet or this game).");
        }

        // a template's own merged meshes and trader materials, then its root
        private static void DestroyTemplate(HullTemplate t)
        {
            // without a root there is nothing to destroy; callers still remove the template from
            // their dictionaries.
            if (!t.Root) return;
            // only meshes named with the "merged " prefix are destroyed, so shared meshes on other
            // parts are left alone.
            foreach (var f in t.Root.GetComponentsInChildren<MeshFilter>(true))
                if (f.sharedMesh && f.sharedMesh.name.StartsWith("merged ", StringComparison.Ordinal))
                    UnityEngine.Object.Destroy(f.sharedMesh);
            // a set, so a material on several renderers is destroyed once.
            var mats = new HashSet<Material>();
            foreach (var r in t.Root.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m && m.name.EndsWith(" (trader)", StringComparison.Ordinal)) mats.Add(m);
            foreach (var m in mats) UnityEngine.Object.Destroy(m);
            UnityEngine.Object.Destroy(t.Root);
        }

        // a clone's body held still: kinematic, without collisions or interpolation
        private static void FleetHold(Rigidbody rb)
        {
            // a kinematic body does not support continuous collision modes, so Discrete is set
            // before isKinematic.
            if (rb.collisionDetectionMode != CollisionDetectionMode.Discrete)
                rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
            rb.isKinematic = true;
            rb.detectCollisions = false;
            rb.interpolation = RigidbodyInterpolation.None;
        }

        /// <summary>
        /// a type is kept when its name is in FleetKeepNames, starts with RopeController or
        /// ReefEffect, or comes from the Crest assembly and starts with Register.
        /// </summary>
        private static bool FleetKept(Type t) =>
            FleetKeepNames.Contains(t.Name) || t.Name.StartsWith("RopeController", StringComparison.Ordinal)
            || t.Name.StartsWith("ReefEffect", StringComparison.Ordinal)
            || (t.Assembly.GetName().Name == "Crest" && t.Name.StartsWith("Register", StringComparison.Ordinal));

        /// <summary>
        /// false for a null or destroyed component.
        /// </summary>
        internal static bool IsFleetClone(Component c) => c && FleetClones.Contains(c.gameObject);

        internal static void MarkFleetClone(GameObject c)
        {
            FleetCompat.Ensure();
            // destroyed clones are pruned before each add, so the set does not grow with dead
            // entries.
            FleetClones.RemoveWhere(g => !g);
            FleetClones.Add(c);
        }

        // a fleet ship's own clone: paper, ropes, items, sails and scripts off, references out of it
        // nulled, its bodies held
        private static GameObject FleetClone(PurchasableBoat original, List<Transform> wheels, out string report)
        {
            // instantiated under holder with its world position kept.
            var clone = UnityEngine.Object.Instantiate(original.gameObject, holder.transform, true);
            clone.name = original.gameObject.name + " (fleet clone)";
            // marked before SetActive, so the mark is already set when the clone's scripts wake.
            MarkFleetClone(clone);
            clone.SetActive(true);
            var root = clone.transform;
            var steps = new List<string>();

            // the paper off: the purchase UI and the rental scrolls
            var drift = AccessTools.Field(typeof(PurchasableBoat), "purchaseUI")?.GetValue(original) as GameObject;
            // the purchase UI read from the original is handed to DropPaper.
            steps.Add("signs " + (DropPaper(clone, original.transform, drift) ? "off" : "none"));
            int leftScrolls = 0;
            // a scroll is destroyed only when it lies inside the clone; the count covers these
            // scrolls and the rental UI objects.
            foreach (var rental in clone.GetComponentsInChildren<RentalSign>(true))
                if (rental.scroll && rental.scroll.transform.IsChildOf(root))
                {
                    UnityEngine.Object.DestroyImmediate(rental.scroll);
                    leftScrolls++;
                }
            // listed first so that destroying does not change the set being walked; the root
            // itself is never destroyed.
            foreach (var t in clone.GetComponentsInChildren<Transform>(true)
                         .Where(x => x.name == "boat rental UI").ToList())
                if (t && t != root)
                {
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
                    leftScrolls++;
                }
            steps.Add("rental scrolls " + leftScrolls);

            // the ropes off: mooring parts and cloth ropes
            steps.Add("mooring parts " + DropMooring(clone) + ", cloth ropes " + DropClothRopes(clone));

            // items, sails with their connections, and the sails' rope controllers off
            int leftItems = 0;
            // every object with a ShipItem or SaveablePrefab except the root; the go check skips
            // entries already destroyed with a parent.
            foreach (var go in clone.GetComponentsInChildren<Transform>(true).Select(x => x.gameObject)
                         .Where(g => g.GetComponent<ShipItem>() || g.GetComponent<SaveablePrefab>())
                         .ToList())
                if (go && go != clone)
                {
                    UnityEngine.Object.DestroyImmediate(go);
                    leftItems++;
                }
            int leftSails = 0, ropesLeft = 0;
            // a sail's connected parts are destroyed only inside the clone and never the root.
            foreach (var sail in clone.GetComponentsInChildren<Sail>(true).ToList())
                if (sail)
                {
                    var con = sail.GetComponent<SailConnections>();
                    if (con)
                        foreach (var c in new Component[] { con.colChecker, con.reefController,
                            con.angleControllerMid, con.angleControllerLeft, con.angleControllerRight,
                            con.midRopeAttachment, con.mastReefAttachment, con.mastReefAttExtension })
                            if (c && c.transform.IsChildOf(root) && c.transform != root)
                                UnityEngine.Object.DestroyImmediate(c.gameObject);
                    // checked again because destroying a connection object can take the sail down
                    // with it.
                    if (sail)
                    {
                        UnityEngine.Object.DestroyImmediate(sail.gameObject);
                        leftSails++;
                    }
                }
            foreach (var rope in clone.GetComponentsInChildren<RopeController>(true).ToList())
                if (rope)
                {
                    // only sail angle and reef controllers go; other rope controllers stay, and
                    // ropesLeft counts the ones removed.
                    if (rope is RopeControllerSailAngle || rope is RopeControllerSailAngleJib
                        || rope is RopeControllerSailAngleSquare || rope is RopeControllerSailReef)
                    {
                        if (rope.gameObject != clone)
                        {
                            UnityEngine.Object.DestroyImmediate(rope.gameObject);
                            ropesLeft++;
                        }
                    }
                }
            steps.Add("items " + leftItems + ", sails " + leftSails + ", sail rope controllers left "
                + ropesLeft);
            // wheels go into the caller's list and are counted in the report.
            foreach (var wheel in clone.GetComponentsInChildren<GPButtonSteeringWheel>(true))
                wheels.Add(wheel.transform);

            // every behaviour neither kept nor required goes, in passes until none is left
            int removed = 0;
            // behaviours that must stay even when FleetKept says no, by name, by assembly or by
            // Economy's launch patch check.
            bool Required(MonoBehaviour m)
            {
                var t = m.GetType();
                var name = t.Name;
                var asm = t.Assembly.GetName().Name;
                return name == "LiveBoat" || name == "DockInteractor"
                    || name == "SaveableHinge" || name == "HuntingEssentialsRebind"
                    || (name.StartsWith("BoatLadder", StringComparison.Ordinal)
                        && name != "BoatLadderChange")
                    || asm == "doubloons" || asm == "SaveableDocks"
                    || Economy.IsLaunchNronPatch(t);
            }
            // Unity will not destroy a behaviour another one requires while that one remains, so
            // passes repeat until one removes nothing, at most six.
            for (int pass = 0; pass < 6; pass++)
            {
                int found = 0;
                foreach (var m in clone.GetComponentsInChildren<MonoBehaviour>(true))
                    if (m && !FleetKept(m.GetType()) && !Required(m))
                    {
                        UnityEngine.Object.DestroyImmediate(m);
                        found++;
                    }
                removed += found;
                if (found == 0) break;
            }

            // every reference out of the clone: a part option's walk collider or child option gets a
            // dummy in the same active state, every other one is nulled
            int leftDummies = 0, nulled = 0;
            // every reference out of the clone is found before any is changed.
            foreach (var o in PointingOut(clone))
            {
                UnityEngine.Object made = null;
                // the dummy copies the target's activeSelf, so the option still has an object in
                // the same state to switch.
                if (o.Comp is BoatPartOption
                    && (o.Field.Name == "walkColObject" || o.Field.Name == "childOptions")
                    && o.Target is GameObject pw)
                {
                    var dummy = new GameObject("walk dummy " + o.Comp.name);
                    dummy.transform.SetParent(root, false);
                    dummy.SetActive(pw.activeSelf);
                    made = dummy;
                    leftDummies++;
                }
                else nulled++;
                // Index -1 means the field itself; otherwise the element at that index in its
                // array or list is set.
                if (o.Index < 0) o.Field.SetValue(o.Owner, made);
                else ((System.Collections.IList)o.Field.GetValue(o.Owner))[o.Index] = made;
            }
            // joints to bodies outside the clone off; cloth capsule colliders of this boat only
            int jointsOff = 0;
            // only joints to bodies outside the clone go; joints inside it stay.
            foreach (var joint in clone.GetComponentsInChildren<UnityEngine.Joint>(true))
                if (joint.connectedBody && !joint.connectedBody.transform.IsChildOf(root))
                {
                    UnityEngine.Object.DestroyImmediate(joint);
                    jointsOff++;
                }
            // a cloth keeps only capsule colliders inside the clone; null entries are dropped too.
            foreach (var cloth in clone.GetComponentsInChildren<Cloth>(true))
                if (cloth.capsuleColliders != null && cloth.capsuleColliders.Any(
                        k => k && !k.transform.IsChildOf(root)))
                    cloth.capsuleColliders =
                        cloth.capsuleColliders.Where(k => k && k.transform.IsChildOf(root)).ToArray();
            steps.Add("scripts removed " + removed + ", deck dummies " + leftDummies + ", references out nulled "
                + nulled + ", joints out " + jointsOff
                + " (unbound meshes: the template's DropUnbound)");
            // masts: no sails and no start sail prefabs
            foreach (var mast in clone.GetComponentsInChildren<Mast>(true))
            {
                // masts are left without sails or start sail prefabs.
                mast.sails = new List<GameObject>();
                mast.startSailPrefab = null;
                mast.startSailPrefabs = new GameObject[0];
                mast.startSailsHeightOffsets = new float[0];
            }
            var refs = clone.GetComponent<BoatRefs>();
            var liveRefs = original.GetComponent<BoatRefs>();
            // the clone's masts become an all-null array as long as the original's, or empty when
            // the original has none.
            if (refs) refs.masts = new Mast[liveRefs && liveRefs.masts != null ? liveRefs.masts.Length : 0];
            // every script but the live ones turned off
            foreach (var m in clone.GetComponentsInChildren<MonoBehaviour>(true))
                if (m && m.enabled && !FleetLiveNames.Contains(m.GetType().Name)) m.enabled = false;
            // lights and sound off
            foreach (var c in clone.GetComponentsInChildren<Behaviour>(true))
                if (c && (c is Light || c.GetType().Name == "AudioSource")) c.enabled = false;
            // all bodies are held at the end, after every removal.
            foreach (var rb in clone.GetComponentsInChildren<Rigidbody>(true)) FleetHold(rb);
            // the steps joined by "; ", then the wheel count.
            report = String.Join("; ", steps.ToArray()) + ", wheels " + wheels.Count;
            return clone;
        }

        /// <summary>
        /// one reference out of the clone; Owner can be a nested serializable record under Comp,
        /// and Index -1 means the field itself.
        /// </summary>
        private class OutRef
        {
            internal Component Comp;
            internal object Owner;
            internal FieldInfo Field;
            internal int Index = -1;
            internal UnityEngine.Object Target;
        }

        // the declared serialized fields of a type and its bases up to (not past) Unity's
        // component classes
        private static FieldInfo[] SerializedFields(Type type)
        {
            // the field list is cached per type.
            if (serializedFields.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            // the walk stops before Unity's base classes, and DeclaredOnly takes each level's own
            // fields once, private ones of bases included.
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour)
                    && t != typeof(Component) && t != typeof(UnityEngine.Object) && t != typeof(object);
                 t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public
                                                                    | BindingFlags.NonPublic
                                                                    | BindingFlags.DeclaredOnly))
                {
                    // only fields Unity would serialize are kept: public or marked SerializeField,
                    // not NonSerialized, and no delegates.
                    if (f.IsNotSerialized) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    list.Add(f);
                }
            return serializedFields[type] = list.ToArray();
        }

        /// <summary>
        /// walks every behaviour in root, inactive ones included, starting at depth 0.
        /// </summary>
        private static List<OutRef> PointingOut(GameObject root)
        {
            var found = new List<OutRef>();
            foreach (var m in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (m) PointingOut(m, m, root.transform, found, 0);
            return found;
        }

        /// <summary>
        /// true only for a scene object not under root; project assets, or objects that are neither
        /// a GameObject nor a Component, give false.
        /// </summary>
        private static bool OutOf(UnityEngine.Object o, Transform root)
        {
            var t = o is GameObject g ? g.transform : (o as Component)?.transform;
            // assets outside any scene are project objects, never the clone's
            return t && t.gameObject.scene.IsValid() && !t.IsChildOf(root);
        }

        /// <summary>
        /// walks owner's serialized fields, following serializable records and their lists to depth
        /// 3, and adds each reference out of root to found.
        /// </summary>
        private static void PointingOut(object owner, Component comp, Transform root,
            List<OutRef> found, int depth)
        {
            foreach (var f in SerializedFields(owner.GetType()))
            {
                object v;
                // a field that throws on read is skipped.
                try { v = f.GetValue(owner); } catch { continue; }
                if (v == null) continue;
                var ft = f.FieldType;
                if (typeof(UnityEngine.Object).IsAssignableFrom(ft))
                {
                    if (v is UnityEngine.Object o && o && OutOf(o, root))
                        found.Add(new OutRef { Comp = comp, Owner = owner, Field = f, Target = o });
                    continue;
                }
                // arrays and List<T> give their element type; any other type gives null.
                var elem = ft.IsArray ? ft.GetElementType()
                    : ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)
                        ? ft.GetGenericArguments()[0] : null;
                if (elem != null)
                {
                    // a list field's Unity objects are checked one by one, and other serializable
                    // class elements are walked one level deeper.
                    if (v is System.Collections.IList list)
                    {
                        for (int i = 0; i < list.Count; i++)
                        {
                            var e = list[i];
                            if (e == null) continue;
                            if (typeof(UnityEngine.Object).IsAssignableFrom(elem))
                            {
                                if (e is UnityEngine.Object o && o && OutOf(o, root))
                                    found.Add(new OutRef { Comp = comp, Owner = owner, Field = f, Index = i, Target = o });
                            }
                            else if (depth < 3 && elem.IsClass && elem != typeof(string) && elem.IsSerializable)
                                PointingOut(e, comp, root, found, depth + 1);
                        }
                    }
                    continue;
                }
                // serializable records are walked for the objects they hold
                if (depth < 3 && ft.IsClass && ft != typeof(string) && ft.IsSerializable)
                    PointingOut(v, comp, root, found, depth + 1);
            }
        }
    }
}
