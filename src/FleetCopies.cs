/*
 * Turns each ship of the player's fleet into a drawable hull template that carries that ship's own
 * rig, and falls back to the hull's stock rig when that cannot be done. FleetStep is polled
 * repeatedly. On most calls it either advances the single job in progress by one step, or, every
 * half second of real time, compares the fleet and office lists with what has been built. It drops
 * entries whose ship left or whose rig text changed, and starts at most one new job. A job clones
 * the game's purchasable ship of that hull and strips it in FleetClone; over later calls it parks
 * the clone, puts the rig on, turns it into a template and makes one pooled copy. The fleetRigs
 * and fleetStock maps, TraderHulls' templates and pool, and fleetMade are shared state that every
 * path here keeps in step.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace EconomyOverhaul
{
    internal static class FleetCopies
    {
        /// <summary>
        /// One key names a ship's template, its pool entry and its rig map entries; FleetKey(7)
        /// gives "fleet-7".
        /// </summary>
        internal const string FleetPrefix = "fleet-";

        /// <summary>
        /// Rig text, per key, of ships whose own template was built; it is compared with the
        /// office's current rig text to detect a change.
        /// </summary>
        private static readonly Dictionary<string, string> fleetRigs = new Dictionary<string, string>();

        /// <summary>
        /// Rig text, per key, of ships whose build failed; they are drawn on the stock rig until
        /// their rig changes or they leave, which drops the entry and allows a new attempt.
        /// </summary>
        private static readonly Dictionary<string, string> fleetStock = new Dictionary<string, string>();

        internal static string FleetKey(int id) => FleetPrefix + id;

        /// <summary>
        /// Copies made during the previous FleetStep call; each is put to sleep at the start of the
        /// next call, and then the list is emptied.
        /// </summary>
        internal static readonly List<TraderCopy> fleetMade = new List<TraderCopy>();

        /// <summary>
        /// The one build in progress, or null; FleetBusy reports whether it is set.
        /// </summary>
        private static FleetJob fleetJob;

        /// <summary>
        /// Clock.Real time before which FleetStep skips the fleet scan.
        /// </summary>
        private static float nextFleetLook;

        /// <summary>
        /// MonoBehaviour type names that FleetClone keeps; FleetKept adds some name prefixes, and
        /// HullStrip.Required can keep others.
        /// </summary>
        private static readonly string[] FleetKeepNames =
        {
            "SaveableBoatCustomization", "BoatRefs", "BoatCustomParts", "BoatPartOption", "Mast",
            "GPButtonRopeWinch", "PurchasableBoat", "RopeEffect",
            "WindCloth", "WindClothSimple",
            "HullPlayerCollider", "CleanableObject", "HullDamageTexture",
            "Sail", "SailConnections", "ShipyardSailColChecker",
            "JibAngleMaster", "SquareAngleMaster", "SquareTopsailAngleMirror", "BoatDamage",
            "BoatCustomColors",
        };

        /// <summary>
        /// These three arrays are BoatCustomColors field names read by reflection: base materials
        /// copied from the original, tint materials duplicated per clone, and renderer arrays
        /// pruned of destroyed entries.
        /// </summary>
        private static readonly string[] PaintBase = { "initialTrimMat", "initialMainHullMat", "initialUpperHullMat", "initialRoofMat", "initialMastMat", "initialMainHullExtraMat" };

        private static readonly string[] PaintTint = { "paintedTrimMat", "paintedMainHullMat", "paintedUpperHullMat", "paintedRoofMat", "paintedMastMat", "paintedMainHullExtraMat" };

        private static readonly string[] PaintParts = { "trims", "mainHulls", "upperHulls", "roofs", "masts", "mainHullsExtra" };

        internal static bool FleetBusy => fleetJob != null;

        /// <summary>
        /// Gives the pool key for drawing a fleet ship: its own key once a template exists and the
        /// pool holds a copy. It gives null while that copy is missing, the hull's stock trader key
        /// for a failed ship, and null for a ship not handled yet.
        /// </summary>
        internal static string FleetDrawKey(int id, int hull)
        {
            string key = FleetKey(id);
            if (TraderHulls.templates.ContainsKey(key))
            {
                return TraderHulls.pool.TryGetValue(key, out var copies) && copies.Count > 0 ? key : null;
            }
            return fleetStock.ContainsKey(key) ? Rules.TraderKey(null, hull) : null;
        }

        internal static string FleetReport(int id)
        {
            string key = FleetKey(id);
            // Status word for diagnostics, checked in this order: own template, stock fallback,
            // being built now, or none.
            return fleetRigs.ContainsKey(key) ? "own" : fleetStock.ContainsKey(key) ? "stock" : fleetJob != null && fleetJob.Key == key ? "making" : "none";
        }
        /// <summary>
        /// State of one build carried across FleetJobStep calls: Step runs from 0 to 3, Wait counts
        /// down the pause before step 2, Paint holds material copies the job must destroy, Wheels
        /// collects steering wheel transforms for the template, and Ms sums the time spent.
        /// </summary>
        private sealed class FleetJob
        {
            internal string Key, Rig, Report;
            internal int Hull, Step, Wait;
            internal RigPlan Plan;
            internal GameObject Clone;
            internal PurchasableBoat Original;
            internal readonly List<Transform> Wheels = new List<Transform>();
            internal readonly List<Material> Paint = new List<Material>();
            internal double Ms;
        }

        /// <summary>
        /// One serialized reference from inside a clone to an object outside it. Owner and Field
        /// locate it, and Comp is the MonoBehaviour it was found under. Index is -1 for a plain
        /// field, otherwise the element position in an array or list.
        /// </summary>
        private sealed class OutRef
        {
            internal Component Comp;
            internal object Owner;
            internal FieldInfo Field;
            internal UnityEngine.Object Target;
            internal int Index = -1;
        }

        /// <summary>
        /// Largest time, in milliseconds, that any single build step took across all jobs.
        /// </summary>
        internal static double FleetMaxStepMs;

        /// <summary>
        /// Returns true when this call did one unit of work (a job step, a missing copy made, or a
        /// job started) and false when it did nothing.
        /// </summary>
        internal static bool FleetStep()
        {
            // Last call's copies are slept before anything else, so each stays as made for exactly
            // one call.
            foreach (TraderCopy c in fleetMade) TraderPool.Sleep(c);
            fleetMade.Clear();
            // A running job blocks all scanning until it finishes or fails.
            if (fleetJob != null) { FleetJobStep(); return true; }
            if (Clock.Real < nextFleetLook) return false;
            nextFleetLook = Clock.Real + 0.5f;
            var fleet = World.State?.playerFleet;
            var office = World.State?.office;
            // Maps each live fleet key to its office hull and rig text. The index stops at the
            // shortest of the three lists, so a ship without office entries counts as gone. A null
            // rig is stored as the empty string, the same value FleetFail stores.
            var taken = new Dictionary<string, KeyValuePair<int, string>>();
            if (fleet != null && office?.fleetHull != null && office.fleetRig != null)
                for (int i = 0; i < fleet.Count && i < office.fleetHull.Length && i < office.fleetRig.Length; i++)
                    taken[FleetKey(fleet[i].id)] = new KeyValuePair<int, string>(office.fleetHull[i], office.fleetRig[i] ?? "");
            // A key whose ship is no longer listed, or whose rig text differs from the one it was
            // built with, is dropped. ToList snapshots the keys because DropFleet edits both maps.
            // DropFleet does nothing while a copy is in use, so the drop is retried on the next
            // scan.
            foreach (string key in fleetRigs.Keys.Concat(fleetStock.Keys).Distinct().ToList())
            {
                string rig = fleetRigs.TryGetValue(key, out string own) ? own : fleetStock.TryGetValue(key, out string stock) ? stock : null;
                if (rig == null) continue;
                if (!taken.TryGetValue(key, out var got) || got.Value != rig) DropFleet(key);
            }
            // An own template whose pool copy is missing gets one new copy, and the call returns
            // after the first such key.
            foreach (string key in fleetRigs.Keys)
            {
                if (TraderHulls.pool.TryGetValue(key, out var copies) && copies.Count != 0) continue;
                if (!TraderHulls.templates.TryGetValue(key, out var one)) continue;
                var copy = TraderPool.MakeCopy(one);
                TraderHulls.pool[key] = new List<TraderCopy> { copy };
                fleetMade.Add(copy);
                return true;
            }
            // Otherwise, the first live ship with no entry in either map starts a build; only one
            // build starts per call.
            foreach (var live in taken)
            {
                if (fleetRigs.ContainsKey(live.Key) || fleetStock.ContainsKey(live.Key)) continue;
                StartFleet(live.Key, live.Value.Key, live.Value.Value);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parses and checks the rig, clones the original ship and installs the job. Any problem
        /// found before the clone exists records the ship as stock-drawn through FleetFail instead.
        /// </summary>
        private static void StartFleet(string key, int hull, string rig)
        {
            var watch = Stopwatch.StartNew();
            RigPlan plan = null;
            PurchasableBoat original = null;
            string bad;
            try
            {
                // Only the first plan in the rig text is used, and a null rig reads as empty.
                // Missing colors become five -1 entries.
                plan = TraderRigs.Read((rig ?? "").Split('\n')).FirstOrDefault();
                if (plan != null && plan.Colors == null) plan.Colors = new[] { -1, -1, -1, -1, -1 };
                // The original is looked up only for hull numbers listed in HullData.Hulls.
                original = HullData.Hulls.Contains(hull) ? TraderHulls.Original(hull) : null;
                // bad stays null only when TraderRigs.Check reports nothing; an exception thrown
                // while reading or checking becomes the reason text.
                bad = plan == null ? "no rig"
                    : original == null ? "the game's ship of hull " + hull + " not found"
                    : TraderRigs.Check(plan, original.GetComponent<BoatCustomParts>(), original.GetComponent<BoatRefs>(), fleet: true);
            }
            catch (Exception e) { bad = e.GetType().Name + ": " + e.Message; }
            var job = new FleetJob { Key = key, Hull = hull, Rig = rig, Plan = plan, Original = original };
            if (bad != null) { FleetFail(job, bad); return; }
            plan.Name = key;
            try { job.Clone = FleetClone(original, job.Wheels, job.Paint, out job.Report); }
            catch (Exception e) { FleetFail(job, "its clone failed: " + e); return; }
            // The time spent parsing and cloning counts as the job's first step.
            job.Ms = watch.Elapsed.TotalMilliseconds;
            FleetMaxStepMs = Math.Max(FleetMaxStepMs, job.Ms);
            fleetJob = job;
        }

        /// <summary>
        /// Advances the current job by one step per call, so its cost is spread over several calls.
        /// Any exception fails the job, and the finally block adds this call's time to the job
        /// total and to the largest-step record.
        /// </summary>
        private static void FleetJobStep()
        {
            var job = fleetJob;
            var watch = Stopwatch.StartNew();
            try
            {
                // Steps 0 to 2 need the clone; if it was destroyed in between, the job fails.
                if (job.Step < 3 && job.Clone == null) { FleetFail(job, "its clone is gone"); return; }
                switch (job.Step)
                {
                    case 0:
                        // Step 0 parks the clone 2000 units down, at the observer mirror's x and z
                        // (or the origin if there is none). It is then reparented to
                        // Refs.shiftingWorld while keeping that world position.
                        var perch = Refs.observerMirror ? Refs.observerMirror.transform.position : Vector3.zero;
                        job.Clone.transform.position = new Vector3(perch.x, -2000f, perch.z);
                        job.Clone.transform.SetParent(Refs.shiftingWorld, true);
                        FleetCompat.Forget(job.Clone);
                        job.Step = 1;
                        break;
                    case 1:
                        // Step 1 snapshots GameState.modData and restores it in the finally block,
                        // so whatever PutOn writes there is undone even when PutOn throws.
                        var ownerMap = GameState.modData != null ? new Dictionary<string, string>(GameState.modData) : null;
                        FleetPaintBase(job.Clone.GetComponent<BoatCustomColors>(), job.Original ? job.Original.GetComponent<BoatCustomColors>() : null);
                        try { TraderRigs.PutOn(job.Clone.GetComponent<SaveableBoatCustomization>(), job.Plan, job.Plan.Options, job.Original ? job.Original.GetComponent<BoatRefs>() : null); }
                        finally { if (ownerMap != null && GameState.modData != null) { GameState.modData.Clear(); foreach (var pair in ownerMap) GameState.modData[pair.Key] = pair.Value; } }
                        // Sail settings from FleetCompat are added to the report only when
                        // something was applied or left out.
                        string appliedSails = FleetCompat.PutSails(job.Clone.GetComponent<BoatRefs>(), job.Plan, out string sailsUnapplied);
                        if (appliedSails != null || sailsUnapplied != null) job.Report += "; Shipyard Expansion's sail settings put on: " + (appliedSails ?? "none") + (sailsUnapplied != null ? "; not put: " + sailsUnapplied : "");
                        // Bodies are held again after PutOn, which covers every body present now,
                        // not only those FleetClone saw.
                        foreach (var rb in job.Clone.GetComponentsInChildren<Rigidbody>(true)) FleetHold(rb);
                        job.Step = 2;
                        // With Wait at 2, the next call only lowers it to 1 and stops. The call
                        // after that reaches 0 and builds the template, which leaves one idle call
                        // between putting the rig on and reading it.
                        job.Wait = 2;
                        break;
                    case 2:
                        if (--job.Wait > 0) break;
                        var parts = job.Clone.GetComponent<BoatCustomParts>();
                        // Active part options are read before MakeTemplate; a clone without
                        // BoatCustomParts gives an empty array.
                        int[] options = parts ? parts.availableParts.Select(x => x.activeOption).ToArray() : new int[0];
                        var made = TraderHulls.MakeTemplate(job.Clone.GetComponent<PurchasableBoat>(), job.Hull, job.Key, job.Key, job.Wheels);
                        if (made == null) { FleetFail(job, "no template made"); return; }
                        // A template with fewer sails than the plan is destroyed, and the ship
                        // falls back to stock; for example, 2 of 3 sails fails.
                        if (made.Sails.Count < job.Plan.Sails.Count) { DestroyTemplate(made); FleetFail(job, made.Sails.Count + " of its " + job.Plan.Sails.Count + " sails on"); return; }
                        made.Fleet = true;
                        made.Options = options;
                        // Registering the template and the rig, and removing any stock entry,
                        // makes FleetReport answer "own".
                        TraderHulls.templates[job.Key] = made;
                        fleetRigs[job.Key] = job.Rig;
                        fleetStock.Remove(job.Key);
                        // The clone and the job's paint copies are destroyed once the template is
                        // registered.
                        UnityEngine.Object.Destroy(job.Clone);
                        job.Clone = null;
                        DropPaint(job);
                        Plugin.Log?.LogInfo($"Visible traders: fleet ship {job.Key} (hull {job.Hull}) template {made.Report}; its clone: {job.Report}; its part options {string.Join(",", options.Select(o => o.ToString()))}.");
                        job.Step = 3;
                        break;
                    // Step 3 makes the single pool copy, leaves it in fleetMade to be slept on the
                    // next call, and ends the job. A missing template throws here, and the catch
                    // turns that into a stock fallback.
                    default:
                        var copy = TraderPool.MakeCopy(TraderHulls.templates[job.Key]);
                        TraderHulls.pool[job.Key] = new List<TraderCopy> { copy };
                        fleetMade.Add(copy);
                        fleetJob = null;
                        Plugin.Log?.LogInfo($"Visible traders: fleet ship {job.Key} drawn as rigged from now ({job.Ms + watch.Elapsed.TotalMilliseconds:F1} ms in its steps, the largest step {Math.Max(FleetMaxStepMs, watch.Elapsed.TotalMilliseconds):F1} ms).");
                        break;
                }
            }
            catch (Exception e) { FleetFail(job, e.ToString()); }
            finally { double step = watch.Elapsed.TotalMilliseconds; job.Ms += step; FleetMaxStepMs = Math.Max(FleetMaxStepMs, step); }
        }
        /// <summary>
        /// Destroys the clone and the paint copies, and records the rig text in fleetStock. From
        /// then on FleetDrawKey hands out the stock key, and no rebuild starts until the rig or the
        /// fleet changes. The current job is cleared only if it is this job, since StartFleet
        /// passes jobs that were never installed.
        /// </summary>
        private static void FleetFail(FleetJob job, string why)
        {
            if (job.Clone) UnityEngine.Object.Destroy(job.Clone);
            job.Clone = null;
            DropPaint(job);
            fleetStock[job.Key] = job.Rig ?? "";
            if (fleetJob == job) fleetJob = null;
            Plugin.Log?.LogWarning($"Visible traders: fleet ship {job.Key}'s own template not made ({why}): it is drawn on its hull's stock rig.");
        }
        /// <summary>
        /// Cancels the current job without recording the ship anywhere, so a later scan starts its
        /// build again from the beginning.
        /// </summary>
        internal static void FleetAbort()
        {
            if (fleetJob == null) return;
            if (fleetJob.Clone) UnityEngine.Object.Destroy(fleetJob.Clone);
            DropPaint(fleetJob);
            fleetJob = null;
        }

        /// <summary>
        /// Removes everything built for a key, but does nothing while any pooled copy has a Boat
        /// assigned. Otherwise each copy's body, wind cloth and reef entries are unregistered from
        /// TraderHulls before its GameObject is destroyed. Then the pool, the templates and both
        /// rig maps lose the key.
        /// </summary>
        private static void DropFleet(string key)
        {
            TraderHulls.pool.TryGetValue(key, out var copies);
            if (copies != null && copies.Any(c => c.Boat != null)) return;
            if (copies != null)
                foreach (var c in copies)
                {
                    if (c.Body) TraderHulls.bodies.Remove(c.Body);
                    foreach (var m in c.Toggled) if (m is WindCloth wc) TraderHulls.copyWinds.Remove(wc); else if (m is ReefEffectAnimUniversal re) TraderHulls.copyReefs.Remove(re);
                    if (c.Go) UnityEngine.Object.Destroy(c.Go);
                    fleetMade.Remove(c);
                }
            TraderHulls.pool.Remove(key);
            if (TraderHulls.templates.TryGetValue(key, out var template))
            {
                DestroyTemplate(template);
                TraderHulls.templates.Remove(key);
            }
            fleetRigs.Remove(key);
            fleetStock.Remove(key);
            Plugin.Log?.LogInfo($"Visible traders: fleet ship {key}'s template and copy dropped (it left the fleet or this game).");
        }

        /// <summary>
        /// Destroying the root does not free meshes or materials, which are separate Unity objects.
        /// So the meshes named "merged " and the materials ending in " (trader)" are destroyed
        /// first. The HashSet keeps a material shared by several renderers from being destroyed
        /// twice.
        /// </summary>
        private static void DestroyTemplate(HullTemplate t)
        {
            if (!t.Root) return;
            foreach (var mf in t.Root.GetComponentsInChildren<MeshFilter>(true)) if (mf.sharedMesh && mf.sharedMesh.name.StartsWith("merged ", StringComparison.Ordinal)) UnityEngine.Object.Destroy(mf.sharedMesh);
            var mats = new HashSet<Material>();
            foreach (var r in t.Root.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m && m.name.EndsWith(" (trader)", StringComparison.Ordinal)) mats.Add(m);
            foreach (var m in mats) UnityEngine.Object.Destroy(m);
            UnityEngine.Object.Destroy(t.Root);
        }

        /// <summary>
        /// Makes a body inert: kinematic, with no collisions and no interpolation. Its collision
        /// detection is set to Discrete before isKinematic is set.
        /// </summary>
        private static void FleetHold(Rigidbody rb)
        {
            if (rb.collisionDetectionMode != CollisionDetectionMode.Discrete) rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
            rb.isKinematic = true;
            rb.detectCollisions = false;
            rb.interpolation = RigidbodyInterpolation.None;
        }

        /// <summary>
        /// A type survives stripping if its name is in the kept list, starts with RopeController or
        /// ReefEffect, or is a Register type from the Crest assembly.
        /// </summary>
        private static bool FleetKept(Type t) => FleetKeepNames.Contains(t.Name) || t.Name.StartsWith("RopeController", StringComparison.Ordinal) || t.Name.StartsWith("ReefEffect", StringComparison.Ordinal)
            || (t.Assembly.GetName().Name == "Crest" && t.Name.StartsWith("Register", StringComparison.Ordinal));

        /// <summary>
        /// Only these script types stay enabled on a finished clone; every other MonoBehaviour is
        /// kept but disabled.
        /// </summary>
        private static readonly string[] FleetLiveNames = { "SaveableBoatCustomization", "BoatRefs", "BoatCustomParts", "BoatPartOption", "Mast", "PurchasableBoat" };

        /// <summary>
        /// Live fleet clones; entries whose GameObject was destroyed are pruned on each
        /// MarkFleetClone.
        /// </summary>
        internal static readonly HashSet<GameObject> FleetClones = new HashSet<GameObject>();

        /// <summary>
        /// Matches only a component on the clone's root GameObject, not one on its children.
        /// </summary>
        internal static bool IsFleetClone(Component c) => c && FleetClones.Contains(c.gameObject);

        internal static void MarkFleetClone(GameObject c) { FleetCompat.Ensure(); FleetClones.RemoveWhere(g => !g); FleetClones.Add(c); }

        /// <summary>
        /// Copies each base material the original has onto the clone through reflection. A missing
        /// component on either side does nothing, and a null material leaves the clone's value
        /// unchanged.
        /// </summary>
        private static void FleetPaintBase(BoatCustomColors clone, BoatCustomColors original)
        {
            if (!clone || !original) return;
            foreach (var name in PaintBase)
            {
                var mat = Fields.Get<Material>(original, name);
                if (mat) Fields.Set(clone, name, mat);
            }
        }

        /// <summary>
        /// Destroys the material copies this job made in FleetClone and empties the list, so a
        /// second call finds nothing to destroy.
        /// </summary>
        private static void DropPaint(FleetJob job)
        {
            foreach (var m in job.Paint) if (m) UnityEngine.Object.Destroy(m);
            job.Paint.Clear();
        }

        /// <summary>
        /// Instantiates the original under TraderHulls.holder and strips it to a frozen shell.
        /// Signs, rental UI, mooring, cloth ropes, items, sails with their attached parts, sail
        /// rope controllers and most scripts are removed. References out of the clone are cut, and
        /// what remains is disabled. Steering wheels go to wheels, owned paint materials to paint,
        /// and counts to report.
        /// </summary>
        private static GameObject FleetClone(PurchasableBoat original, List<Transform> wheels, List<Material> paint, out string report)
        {
            var clone = UnityEngine.Object.Instantiate(original.gameObject, TraderHulls.holder.transform, true);
            clone.name = original.gameObject.name + " (fleet clone)";
            MarkFleetClone(clone);
            clone.SetActive(true);
            Transform root = clone.transform;
            var notes = new List<string>();
            var purchaseUI = AccessTools.Field(typeof(PurchasableBoat), "purchaseUI")?.GetValue(original) as GameObject;
            notes.Add("signs " + (HullStrip.DropPaper(clone, original.transform, purchaseUI) ? "off" : "none"));
            int scrolls = 0;
            // DestroyImmediate is used rather than Destroy, because Destroy waits until the end of
            // the frame and the later searches in this method would still find the objects. Only
            // scrolls inside the clone are removed.
            foreach (var sign in clone.GetComponentsInChildren<RentalSign>(true))
                if (sign.scroll && sign.scroll.transform.IsChildOf(root)) { UnityEngine.Object.DestroyImmediate(sign.scroll); scrolls++; }
            foreach (var ui in clone.GetComponentsInChildren<Transform>(true).Where(x => x.name == "boat rental UI").ToList())
                if (ui && ui != root) { UnityEngine.Object.DestroyImmediate(ui.gameObject); scrolls++; }
            notes.Add("rental scrolls " + scrolls);
            notes.Add("mooring parts " + HullStrip.DropMooring(clone) + ", cloth ropes " + HullStrip.DropClothRopes(clone));
            int items = 0;
            // The list is built first so removals do not disturb the search. The item check skips
            // children that already went with a removed parent.
            foreach (var item in clone.GetComponentsInChildren<Transform>(true).Select(x => x.gameObject).Where(g => g.GetComponent<ShipItem>() || g.GetComponent<SaveablePrefab>()).ToList())
                if (item && item != clone) { UnityEngine.Object.DestroyImmediate(item); items++; }
            int sails = 0, sailRopes = 0;
            foreach (var sail in clone.GetComponentsInChildren<Sail>(true).ToList())
            {
                if (!sail) continue;
                var connections = sail.GetComponent<SailConnections>();
                // A sail's connected parts go first, but only those inside the clone and never the
                // root. The sail is checked again because destroying a part can take the sail with
                // it.
                if (connections)
                    foreach (Component part in new Component[] { connections.colChecker, connections.reefController, connections.angleControllerMid, connections.angleControllerLeft, connections.angleControllerRight, connections.midRopeAttachment, connections.mastReefAttachment, connections.mastReefAttExtension })
                        if (part && part.transform.IsChildOf(root) && part.transform != root) UnityEngine.Object.DestroyImmediate(part.gameObject);
                if (sail) { UnityEngine.Object.DestroyImmediate(sail.gameObject); sails++; }
            }
            // Only the four sail-angle and reef controller kinds are removed, each with its
            // GameObject.
            foreach (var rope in clone.GetComponentsInChildren<RopeController>(true).ToList())
                if (rope && (rope is RopeControllerSailAngle || rope is RopeControllerSailAngleJib || rope is RopeControllerSailAngleSquare || rope is RopeControllerSailReef) && rope.gameObject != clone)
                { UnityEngine.Object.DestroyImmediate(rope.gameObject); sailRopes++; }
            notes.Add("items " + items + ", sails " + sails + ", sail rope controllers left " + sailRopes);
            foreach (var wheel in clone.GetComponentsInChildren<GPButtonSteeringWheel>(true)) wheels.Add(wheel.transform);
            int scripts = 0;
            // Stripping repeats because one removal can let another succeed; it stops after a pass
            // removes nothing, or after six passes.
            for (int pass = 0; pass < 6; pass++)
            {
                int removed = 0;
                foreach (var mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb && !FleetKept(mb.GetType()) && !HullStrip.Required(mb)) { UnityEngine.Object.DestroyImmediate(mb); removed++; }
                scripts += removed;
                if (removed == 0) break;
            }
            int dummies = 0, nulled = 0;
            // A walkColObject or childOptions GameObject on a BoatPartOption gets an empty dummy
            // under the root with the target's active state, so that field still holds an object.
            // Every other outward reference becomes null.
            foreach (var outRef in PointingOut(clone))
            {
                object replacement = null;
                if (outRef.Comp is BoatPartOption && (outRef.Field.Name == "walkColObject" || outRef.Field.Name == "childOptions") && outRef.Target is GameObject target)
                {
                    var dummy = new GameObject("walk dummy " + outRef.Comp.name);
                    dummy.transform.SetParent(root, false);
                    dummy.SetActive(target.activeSelf);
                    replacement = dummy;
                    dummies++;
                }
                else nulled++;
                // Index -1 sets the field itself; otherwise the array or list element is replaced
                // in place through IList.
                if (outRef.Index < 0) outRef.Field.SetValue(outRef.Owner, replacement);
                else ((System.Collections.IList)outRef.Field.GetValue(outRef.Owner))[outRef.Index] = replacement;
            }
            int joints = 0;
            // Joints tied to bodies outside the clone are removed; joints with no connected body
            // stay.
            foreach (var joint in clone.GetComponentsInChildren<Joint>(true))
                if (joint.connectedBody && !joint.connectedBody.transform.IsChildOf(root)) { UnityEngine.Object.DestroyImmediate(joint); joints++; }
            // Capsule colliders are filtered to those inside the clone, which also drops destroyed
            // entries; arrays already fully inside are left as they are.
            foreach (var cloth in clone.GetComponentsInChildren<Cloth>(true))
                if (cloth.capsuleColliders != null && cloth.capsuleColliders.Any(k => k && !k.transform.IsChildOf(root)))
                    cloth.capsuleColliders = cloth.capsuleColliders.Where(k => k && k.transform.IsChildOf(root)).ToArray();
            notes.Add("scripts removed " + scripts + ", deck dummies " + dummies + ", references out nulled " + nulled + ", joints out " + joints + " (unbound meshes: the template's DropUnbound)");
            // Every mast is left with no sails and no start sail data.
            foreach (var mast in clone.GetComponentsInChildren<Mast>(true))
            {
                mast.sails = new List<GameObject>();
                mast.startSailPrefab = null;
                mast.startSailPrefabs = new GameObject[0];
                mast.startSailsHeightOffsets = new float[0];
            }
            var colors = clone.GetComponent<BoatCustomColors>();
            // Each tint material is replaced by a private copy recorded in paint, so tinting the
            // clone does not change the material it shares with the original. DropPaint later
            // destroys these copies.
            if (colors)
                foreach (var name in PaintTint)
                {
                    var mat = Fields.Get<Material>(colors, name);
                    if (mat) { var own = new Material(mat); paint.Add(own); Fields.Set(colors, name, own); }
                }
            // Renderer arrays lose the entries destroyed by the stripping above.
            if (colors)
                foreach (var name in PaintParts)
                {
                    var renderers = Fields.Get<MeshRenderer[]>(colors, name);
                    if (renderers != null && renderers.Any(r => !r)) Fields.Set(colors, name, renderers.Where(r => r).ToArray());
                }
            notes.Add("paint materials " + paint.Count);
            var refs = clone.GetComponent<BoatRefs>();
            var originalRefs = original.GetComponent<BoatRefs>();
            // masts becomes an all-null array as long as the original's, or an empty one when the
            // original has none.
            if (refs) refs.masts = new Mast[originalRefs && originalRefs.masts != null ? originalRefs.masts.Length : 0];
            foreach (var mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb && mb.enabled && !FleetLiveNames.Contains(mb.GetType().Name)) mb.enabled = false;
            // Lights and audio sources are switched off; AudioSource is matched by type name.
            foreach (var behaviour in clone.GetComponentsInChildren<Behaviour>(true))
                if (behaviour && (behaviour is Light || behaviour.GetType().Name == "AudioSource")) behaviour.enabled = false;
            foreach (var rb in clone.GetComponentsInChildren<Rigidbody>(true)) FleetHold(rb);
            report = string.Join("; ", notes.ToArray()) + ", wheels " + wheels.Count;
            return clone;
        }

        /// <summary>
        /// True when o is a GameObject or Component in a valid scene and not under root. Prefab
        /// assets and non-scene objects such as materials give false, so references to them are
        /// kept.
        /// </summary>
        private static bool OutOf(UnityEngine.Object o, Transform root)
        {
            var t = (o as GameObject)?.transform ?? (o as Component)?.transform;
            return t && t.gameObject.scene.IsValid() && !t.IsChildOf(root);
        }

        /// <summary>
        /// Per-type cache of the fields found by SerializedFields.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> serializedFields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Collects instance fields on the type and its bases, stopping at the Unity base classes.
        /// It takes fields that are public or marked SerializeField, not NonSerialized, and not
        /// delegates.
        /// </summary>
        private static FieldInfo[] SerializedFields(Type type)
        {
            if (serializedFields.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var found = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(UnityEngine.Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        found.Add(f);
            }
            return serializedFields[type] = found.ToArray();
        }
        /// <summary>
        /// Gathers the outward references of every MonoBehaviour under root, each searched as its
        /// own owner.
        /// </summary>
        private static List<FleetCopies.OutRef> PointingOut(GameObject root)
        {
            var found = new List<FleetCopies.OutRef>();
            foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb) PointingOut(mb, mb, root.transform, found, 0);
            return found;
        }
        /// <summary>
        /// A Unity object field is recorded when it points out of root. Arrays and List&lt;T&gt;
        /// are walked element by element with their index. Nested serializable class values are
        /// searched with the same comp, down to three levels below the component. Fields whose read
        /// throws are skipped, and structs are not entered.
        /// </summary>
        private static void PointingOut(object owner, Component comp, Transform root, List<FleetCopies.OutRef> found, int depth)
        {
            foreach (var field in SerializedFields(owner.GetType()))
            {
                object value;
                try { value = field.GetValue(owner); } catch { continue; }
                if (value == null) continue;
                var type = field.FieldType;
                if (typeof(UnityEngine.Object).IsAssignableFrom(type))
                {
                    if (value is UnityEngine.Object o && o && OutOf(o, root)) found.Add(new FleetCopies.OutRef { Comp = comp, Owner = owner, Field = field, Target = o });
                }
                else
                {
                    // elem is the element type for an array or List<T> field, and null for any
                    // other type.
                    var elem = type.IsArray ? type.GetElementType() : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
                    if (elem != null)
                    {
                        if (value is System.Collections.IList list)
                            for (int i = 0; i < list.Count; i++)
                            {
                                var el = list[i];
                                if (el == null) continue;
                                if (typeof(UnityEngine.Object).IsAssignableFrom(elem))
                                {
                                    if (el is UnityEngine.Object eo && eo && OutOf(eo, root)) found.Add(new FleetCopies.OutRef { Comp = comp, Owner = owner, Field = field, Index = i, Target = eo });
                                }
                                else if (depth < 3 && elem.IsClass && elem != typeof(string) && elem.IsSerializable) PointingOut(el, comp, root, found, depth + 1);
                            }
                    }
                    else if (depth < 3 && type.IsClass && type != typeof(string) && type.IsSerializable) PointingOut(value, comp, root, found, depth + 1);
                }
            }
        }
    }
}
