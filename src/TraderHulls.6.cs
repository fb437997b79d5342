using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    internal static partial class TraderHulls
    {
        // Bounds of a box turned, from its eight corners turned.
        private static Bounds Turned(Bounds b, Quaternion r)
        {
            // The flag lets the first corner seed the box. Starting from a default Bounds would
            // always take in the origin: a unit box at (0,0,5) would reach down to z 0 instead of
            // z 4.
            var o = new Bounds(); var first = false;
            for (var i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i 0 is (-,-,-) and i 7 is
                // (+,+,+). The centre is turned too, so the turn is about the local origin.
                var p = r * (b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                if (!first) { o = new Bounds(p, Vector3.zero); first = true; }
                else o.Encapsulate(p);
            }
            return o;
        }
        internal static bool PoolDone { get { return poolDone; } }
        // whether there is something of a kind to send
        internal static bool HasPool { get { return pool.Count > 0; } }

        // The pool, one copy a frame once the plans are done; the copies made
        // the frame before go to sleep first. False once every kind has its count.
        internal static bool BuildStep()
        {
            if (!PlansDone) return false;
            // Last frame's copies were left awake by MakeCopy. They sleep before the next one is
            // made, so each copy has exactly one frame awake.
            foreach (var c in made) Sleep(c); made.Clear();
            // Kinds without a plan come first, then by hull and ordinal key, so the build order
            // never depends on dictionary order.
            foreach (var t in templates.Values.OrderBy(x => x.Plan != null).ThenBy(x => x.Hull).ThenBy(x => x.Key, StringComparer.Ordinal).ToList())
            {
                List<TraderCopy> set;
                if (!pool.TryGetValue(t.Key, out set)) pool[t.Key] = set = new List<TraderCopy>();
                if (set.Count >= Rules.TraderPool(t.Key)) continue;
                try { var c = MakeCopy(t); set.Add(c); made.Add(c); }
                catch (Exception ex) { Plugin.Log?.LogError("Visible traders: a copy of " + t.Key + " failed: " + ex); templates.Remove(t.Key); }
                // One attempt per call, even a failed one. The failed kind's template is gone, so
                // it is never retried.
                return true;
            }
            // Reached only when every kind left has its count. Kinds whose TraderPool is zero or
            // less are never built.
            return ((poolDone = true), false).Item2;
        }

        // An independent copy of a traded hull, parked and hidden.
        private static TraderCopy MakeCopy(HullTemplate t)
        {
            var go = UnityEngine.Object.Instantiate(t.Root, Refs.shiftingWorld, false);
            go.name = t.Root.name;
            // CargoGood starts at -1 so the first SetCargo, even for good 0, is not skipped as
            // unchanged.
            var c = new TraderCopy { Template = t, Go = go, Body = go.GetComponent<Rigidbody>(), CargoGood = -1 };
            c.Renderers = go.GetComponentsInChildren<Renderer>(true);
            c.Cloths = go.GetComponentsInChildren<Cloth>(true);
            // the cloths' own world scales, for ClothClock to scale from
            c.ClothVelocity = c.Cloths.Select(x => x.worldVelocityScale).ToArray();
            c.ClothAcceleration = c.Cloths.Select(x => x.worldAccelerationScale).ToArray();
            c.Lights = go.GetComponentsInChildren<Light>(true);
            c.Flames = go.GetComponentsInChildren<ParticleSystem>(true);
            c.Reefs = go.GetComponentsInChildren<ReefEffectAnimUniversal>(true);
            // Several reefs can share one animator, so nulls are dropped and duplicates removed.
            c.ReefAnimators = c.Reefs.Select(r => r == null ? null : r.overrideAnimator ? r.overrideAnimator : r.transform.parent ? r.transform.parent.GetComponent<Animator>() : null)
                .Where(a => a != null).Distinct().ToArray();
            // Every behaviour but the sails, their connections, lights and
            // animators: off while the copy is hidden, on when it is shown.
            var toggled = new List<Behaviour>();
            foreach (var b in go.GetComponentsInChildren<Behaviour>(true))
                if (!(b is Sail) && !(b is SailConnections) && !(b is Light) && !(b is Animator)) toggled.Add(b);
            c.Toggled = toggled.ToArray();
            foreach (var b in c.Toggled)
                if (b is WindCloth w) copyWinds.Add(w);
                else if (b is ReefEffectAnimUniversal r) copyReefs.Add(r);
            c.Colliders = go.GetComponentsInChildren<Collider>(true);
            c.Ropes = go.GetComponentsInChildren<RopeEffect>(true);
            // These arrays stay index-aligned with the template's sails, with a null where a path
            // is missing. PoseSails relies on that.
            c.SailT = t.Sails.Select(s => FindIndex(go.transform, s.Path)).ToArray();
            c.Sails = c.SailT.Select(s => s ? s.GetComponent<Sail>() : null).ToArray();
            c.SailCloths = c.SailT.Select(s => s ? s.GetComponentInChildren<Cloth>(true) : null).ToArray();
            c.SailClothLooks = c.SailCloths.Select(k => k == null ? null : k.GetComponent<Renderer>()).ToArray();
            c.FlagCloths = t.Flags.Select(f => { var s = FindIndex(go.transform, f.Path); return s ? s.GetComponent<Cloth>() : null; }).ToArray();
            var helm = go.transform.Find("helmsman");
            if (helm && helmRig) { c.HelmLook = helm.GetComponent<MeshFilter>(); c.HelmRenderer = helm.GetComponent<MeshRenderer>(); }
            if (c.Body) bodies.Add(c.Body);
            // Parked before it wakes, so it never comes alive at the template's position.
            Park(c);
            // awake once while parked, then hidden; it is put to sleep later
            go.SetActive(true);
            Hide(c);
            return c;
        }

        internal static void Park(TraderCopy c)
        {
            // two kilometres under the mirror, where its own visitor never is
            var m = Refs.observerMirror ? Refs.observerMirror.transform.position : Vector3.zero;
            var spot = new Vector3(m.x, -2000f, m.z);
            c.Go.transform.SetPositionAndRotation(spot, Quaternion.identity);
            // The body is moved as well, so physics agrees with the transform this frame.
            if (c.Body) { c.Body.position = spot; c.Body.rotation = Quaternion.identity; }
        }

        internal static void Hide(TraderCopy c)
        {
            foreach (var r in c.Renderers) if (r) r.enabled = false;
            foreach (var b in c.Toggled) if (b) b.enabled = false;
            // The reef animators stop altogether.
            foreach (var a in c.ReefAnimators) if (a) a.cullingMode = AnimatorCullingMode.CullCompletely;
            // Cloths follow ClothsKeptOn; one that should come on is queued.
            foreach (var k in c.Cloths) if (k)
                    if (ClothsKeptOn && !k.enabled) QueueCloth(k); else k.enabled = ClothsKeptOn;
            if (c.Ropes.Length > 0)
                foreach (var r in c.Go.GetComponentsInChildren<ClothRope>(true)) r.gameObject.SetActive(false);
            SetLit(c, false);
            c.Shown = false;
        }

        // Each rope's timer back to zero as the copy comes in.
        private static void ShowRopes(TraderCopy c)
        {
            foreach (var r in c.Ropes) if (r) ropeDistanceTimer?.SetValue(r, 0f);
        }

        // Whether hidden copies keep their cloths running.
        internal static bool ClothsKeptOn { get; private set; }
        internal static void KeepClothsOn(bool on)
        {
            ClothsKeptOn = on;
            foreach (var c in Copies) if (c.Go && !c.Shown)
                    foreach (var k in c.Cloths) if (k) k.enabled = on;
        }

        private static void QueueCloth(Cloth cl)
        {
            if (!clothQueue.Contains(cl)) clothQueue.Add(cl);
        }

        // The reef animators of a copy stopped and started again.
        internal static void ParkSails(TraderCopy c)
        {
            foreach (var a in c.ReefAnimators) if (a) a.cullingMode = AnimatorCullingMode.CullCompletely;
        }

        internal static void UnparkSails(TraderCopy c)
        {
            foreach (var a in c.ReefAnimators) if (a) a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        internal static void EnableQueued()
        {
            while (clothQueue.Count > 0)
            {
                var cl = clothQueue[0]; clothQueue.RemoveAt(0);
                // At most one cloth per call. Destroyed or already running entries are dropped
                // without counting. Clearing the motion keeps the jump from the parking spot out
                // of the simulation.
                if (cl && !cl.enabled) { cl.enabled = true; cl.ClearTransformMotion(); return; }
            }
        }

        internal static int ClothQueued { get { return clothQueue.Count; } }

        // Cloths kept on need no steps of their own.
        private static int ClothSteps(TraderCopy c) { return ClothsKeptOn ? 0 : c.Cloths.Length; }

        // A copy's way in: a step for its behaviours, one per cloth, and one
        // for its looks.
        internal static int ShowSteps(TraderCopy c) { return 2 + ClothSteps(c); }
        // 0 for the behaviours, 1 for a cloth, 2 for the looks.
        internal static int StepKind(TraderCopy c, int step)
        {
            return step == 0 ? 0 : step <= ClothSteps(c) ? 1 : 2;
        }
        // At most one cloth step a frame.
        internal static bool MayStep(TraderCopy c, int step)
        {
            // clothFrame is shared by every copy, so only one cloth step runs per frame across all
            // of them.
            return StepKind(c, step) != 1 || clothFrame != Time.frameCount;
        }
        internal static void ShowStep(TraderCopy c, int step)
        {
            if (StepKind(c, step) == 1) clothFrame = Time.frameCount;
            if (step == 0)
            {
                if (!c.Go.activeSelf) c.Go.SetActive(true);
                // Cloths already running would otherwise carry the move from the parking spot.
                foreach (var k in c.Cloths) if (k && k.enabled) k.ClearTransformMotion();
                foreach (var b in c.Toggled) if (b) b.enabled = true;
                ShowRopes(c);
                return;
            }
            if (step <= ClothSteps(c))
            {
                var k = c.Cloths[step - 1];
                if (k && !k.enabled) { k.enabled = true; k.ClearTransformMotion(); }
                return;
            }
            var on = c.Template.RendererOn;
            for (var i = 0; i < c.Renderers.Length; i++)
                if (c.Renderers[i]) c.Renderers[i].enabled = i >= on.Length || on[i];
            // A furled sail shows only when its reef says it is furled.
            foreach (var r in c.Reefs)
                if (r && r.furledSail) r.furledSail.enabled = reefFurled != null && (bool)reefFurled.GetValue(r);
            foreach (var a in c.ReefAnimators) if (a) a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // The cargo shows with the boat.
            if (c.Cargo) foreach (var r in c.Cargo.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            // Shown is set last, so Take and Sleep treat the copy as hidden until its looks are
            // on.
            c.Shown = true;
        }

        // The copy's lights and the emission of its particle systems, on or off.
        internal static void SetLit(TraderCopy c, bool lit)
        {
            foreach (var l in c.Lights) if (l) l.enabled = lit;
            foreach (var p in c.Flames) if (p) { var m = p.emission; m.enabled = lit; }
            c.Lit = lit;
        }

        // A hidden, unclaimed copy of a kind, or null if there is none.
        internal static TraderCopy Take(string key)
        {
            List<TraderCopy> set;
            return key != null && pool.TryGetValue(key, out set) ? set.FirstOrDefault(c => c.Go && !c.Shown && c.Boat == null) : null;
        }

        // Every good's look made ahead, one per frame.
        internal static bool LooksReady { get { return nextLook > 64; } }
        internal static void LookStep()
        {
            while (nextLook <= 64 && (nextLook == 45 || nextLook == 51)) nextLook++;
            if (nextLook > 64) return;
            try { GoodLook(nextLook); }
            catch (Exception ex) { Plugin.Log?.LogWarning("Visible traders: good " + nextLook + "'s looks: " + ex.Message); goodLooks[nextLook] = null; }
            nextLook++;
        }

        // How many of a kind no boat has claimed.
        internal static int FreeCount(string key)
        {
            List<TraderCopy> set;
            // Unlike Take, this counts shown copies too, as long as no boat holds them.
            return key != null && pool.TryGetValue(key, out set) ? set.Count(c => c.Go && c.Boat == null) : 0;
        }

        // To the pool, put away and parked, with everything that belonged to a boat off it.
        internal static void Give(TraderCopy c)
        {
            if (c == null) return;
            c.Boat = null; c.Outfit = -1;
            // Only the destroy depends on Bubble. The reset always runs, even for a copy whose
            // object is gone.
            if (c.Bubble) UnityEngine.Object.Destroy(c.Bubble); c.Bubble = null; c.BubbleGone = 0f;
            if (!c.Go) return;
            Hide(c); Park(c);
            if (c.Body) c.Body.detectCollisions = true;
            SetCargo(c, 0);
            // Hide has cleared Shown and Boat is null, so Sleep's checks pass.
            Sleep(c);
        }

        // An unclaimed, hidden copy switched off, timing the longest switch.
        internal static void Sleep(TraderCopy c)
        {
            if (!c.Go || !c.Go.activeSelf || c.Shown || c.Boat != null) return;
            var w = Stopwatch.StartNew(); c.Go.SetActive(false);
            MaxSleepMs = Math.Max(MaxSleepMs, w.Elapsed.TotalMilliseconds);
        }

        // The good's look placed in the copy's cargo spot, turned to fit.
        internal static void SetCargo(TraderCopy c, int good)
        {
            if (c.CargoGood == good) return;
            if (c.Cargo) UnityEngine.Object.Destroy(c.Cargo);
            c.Cargo = null; c.CargoGood = good;
            // Good 0 or below only removes the cargo.
            if (good <= 0) return;
            var look = GoodLook(good);
            if (!look) return;
            // GoodLook fills goodShapes whenever it returns a look, so the entry exists here.
            var made = goodShapes[good]; var full = made.Value; var rot = made.Key;
            var fb = Turned(full, rot);
            // The good's mesh names, which FitOf matches on.
            var mesh = string.Join(" ", look.GetComponentsInChildren<MeshFilter>(true)
                .Where(m => m.sharedMesh).Select(m => m.sharedMesh.name).Distinct().ToArray());
            var hull = c.Template.Hull;
            var cargoSlot = HullData.Cargo(hull);
            var fit = hull == 80 ? null : HullData.FitOf(hull, mesh, fb.size.x, fb.size.z);
            // Hull 80: on the front deck if there is room, in the cabin otherwise.
            var deck = false; var across = false; double dz = 0;
            if (hull == 80) deck = Rules.FrontDeckPlace(fb.size.x, fb.size.z, out across, out dz);
            // Laid across, the good gets a quarter turn about y on top of its flat turn.
            var extra = (fit != null && fit.Across) || across ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity;
            var eb = Turned(full, extra * rot);
            var hv = UnityEngine.Object.Instantiate(look, c.Go.transform, false);
            hv.name = "deck cargo";
            hv.transform.localRotation = extra * rot * look.transform.localRotation;
            var tx = fit != null ? fit.X : cargoSlot.x; var ty = cargoSlot.y; var tz = fit != null ? fit.Z : cargoSlot.z;
            if (deck) { tx = 0f; ty = 1.93f; tz = (float)dz; }
            else if (hull == 80) tz = (float)Rules.CabinCargoZ(eb.size.z, eb.size.y);
            // The turned bottom sits 0.02 above the slot, centred on x and z. With target y 1.93
            // and eb.min.y -0.3, the local y is 2.25.
            hv.transform.localPosition = new Vector3(tx, ty + 0.02f, tz) - new Vector3(eb.center.x, eb.min.y, eb.center.z);
            hv.SetActive(true);
            // Shown only if the copy is.
            foreach (var r in hv.GetComponentsInChildren<Renderer>(true)) r.enabled = c.Shown;
            c.Cargo = hv;
        }

        // A good's look from the game's prefab, its lights removed, cached
        // with the turn that lays it flat and its bounds.
        private static GameObject GoodLook(int good)
        {
            GameObject v;
            if (goodLooks.TryGetValue(good, out v)) return v;
            ShipItem item = null;
            try { item = PrefabsDirectory.instance.GetGood(good); } catch { }
            v = item ? Visual(item.gameObject) : null;
            if (v != null)
            {
                // DestroyImmediate removes the lights before the bounds are read and before any
                // instantiation this frame.
                foreach (var l in v.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(l);
                var ib = ItemBounds(v);
                // A good stands up when it is taller than 1.6 times its longer flat side. At 0.4
                // by 1.0 by 0.5, 1.0 > 0.8, so it is laid down by 90° about x.
                var rot = ib.size.y > 1.6f * Mathf.Max(ib.size.x, ib.size.z) ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity;
                var sb = Turned(ib, rot);
                // Then its longer flat side goes along z. The bounds are stored unturned, and
                // SetCargo applies the turn.
                var full = (sb.size.x > sb.size.z ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity) * rot;
                goodShapes[good] = new KeyValuePair<Quaternion, Bounds>(full, ib);
            }
            return goodLooks[good] = v;
        }

        // The cloths' world scales for a clock of at least one, set again
        // only when the clock has moved by more than a percent.
        internal static void ClothClock(TraderCopy c, float clock)
        {
            float max = clock > 1f ? clock : 1f;
            // The new clock is compared against the one last set. Set at 10, a clock of 10.08 is
            // skipped (0.08 ≤ 0.1) and 10.2 applies.
            if (Mathf.Abs(max - c.ClothClockSet) <= 0.01f * max) return; c.ClothClockSet = max;
            for (var i = 0; i < c.Cloths.Length; i++)
            {
                var k = c.Cloths[i]; if (!k) continue;
                k.worldVelocityScale = (float)Rules.ClothWorldScale(c.ClothVelocity[i], max);
                k.worldAccelerationScale = (float)Rules.ClothWorldScale(c.ClothAcceleration[i], max);
            }
        }

        // The copy's sails set for the apparent wind angle: `side` 0 puts
        // every sail at rest, `sides` overrides it sail by sail where nonzero,
        // `blend` below one turns them part of the way, and `holdUnseen`
        // leaves alone a sail whose running cloth is out of sight. Returns
        // the largest turn in degrees.
        internal static float PoseSails(TraderCopy c, int side, float awa, float blend, int[] sides = null, bool holdUnseen = false)
        {
            var sails = c.Template.Sails;
            var turn = 0f;
            for (var i = 0; i < sails.Count && i < c.SailT.Length; i++)
            {
                var t = c.SailT[i]; if (!t) continue;
                if (holdUnseen && c.SailCloths != null && i < c.SailCloths.Length)
                {
                    var k = c.SailCloths[i]; var look = c.SailClothLooks[i];
                    // A running cloth whose renderer is on but not seen by any camera is held as
                    // it stands.
                    if (k && k.enabled && look && look.enabled && !look.isVisible) continue;
                }
                var s = sails[i];
                // The per-sail side wins only when nonzero, and side 0 rests every sail
                // regardless.
                var way = side == 0 ? 0 : sides != null && i < sides.Length && sides[i] != 0 ? sides[i] : side;
                var place = way == 0 ? s.Rest
                    : s.At(way, (float)(s.Kind == 3 ? Rules.SquareBrace(awa, c.Template.AllSquare) : Rules.TrimOut(awa, s.Closest)));
                // Measured before the move, so a partial blend still reports the full gap.
                turn = Mathf.Max(turn, Quaternion.Angle(t.localRotation, place));
                t.localRotation = blend >= 1f ? place : Quaternion.Slerp(t.localRotation, place, blend);
            }
            return turn;
        }

        // Every copy destroyed and the pool emptied, for a reload of the plugin.
        internal static void ClearPool()
        {
            foreach (var c in Copies) if (c.Go) UnityEngine.Object.Destroy(c.Go);
            pool.Clear(); made.Clear(); fleetMade.Clear();
            bodies.Clear(); copyWinds.Clear(); copyReefs.Clear();
            poolDone = false;
            FleetAbort();
        }

        // ---- the player's fleet hulls ------------------------------

        // The pool key of a squad.
        internal static string FleetKey(int id) { return FleetPrefix + id; }

        // Whether a squad's hull is being built.
        internal static bool FleetBusy { get { return fleetJob != null; } }

        // The pool key to draw a squad from: its own hull once a copy of it
        // exists, the stock hull's kind when it has none of its own, or null.
        internal static string FleetDrawKey(int id, int hull)
        {
            var key = FleetKey(id);
            if (templates.ContainsKey(key))
                return (!pool.TryGetValue(key, out var list) || list.Count <= 0) ? null : key;
            return fleetStock.ContainsKey(key) ? Rules.TraderKey(null, hull) : null;
        }

        // What a squad's hull stands on, in one word.
        internal static string FleetReport(int id)
        {
            return fleetRigs.ContainsKey(FleetKey(id)) ? "own"
                : fleetStock.ContainsKey(FleetKey(id)) ? "stock"
                : fleetJob != null && fleetJob.Key == FleetKey(id) ? "making" : "none";
        }

        // One step of keeping the fleet's hulls in line with the squads and
        // their rigs: a running job first, then at most twice a second drop
        // what has changed, copy what is built, or start what is missing.
        internal static bool FleetStep()
        {
            foreach (var c in fleetMade) Sleep(c); fleetMade.Clear();
            // A running job steps on every call, free of the half-second wait.
            if (fleetJob != null) { FleetJobStep(); return true; }
            if (Time.realtimeSinceStartup < nextFleetLook) return false;
            nextFleetLook = Time.realtimeSinceStartup + 0.5f;
            var squads = World.State?.playerFleet;
            var office = World.State?.office;
            var seen = new Dictionary<string, KeyValuePair<int, string>>();
            if (squads != null && office?.fleetHull != null && office.fleetRig != null)
                for (var i = 0; i < squads.Count && i < office.fleetHull.Length && i < office.fleetRig.Length; i++)
                    seen[FleetKey(squads[i].id)] = new KeyValuePair<int, string>(office.fleetHull[i], office.fleetRig[i] ?? "");
            foreach (var key in fleetRigs.Keys.Concat(fleetStock.Keys).Distinct().ToList())
            {
                string now = fleetRigs.TryGetValue(key, out var r) ? r : fleetStock.TryGetValue(key, out var s) ? s : null;
                if (now == null) continue;
                // Dropped when the squad is gone or its hull or rig text changed.
                if (!seen.TryGetValue(key, out var real) || real.Value != now) DropFleet(key);
            }
            foreach (var key in fleetRigs.Keys)
                if (!pool.TryGetValue(key, out var list) || list.Count == 0)
                    if (templates.TryGetValue(key, out var t))
                    {
                        // One fleet copy per step. It sleeps at the start of the next step.
                        var c = MakeCopy(t);
                        pool[key] = new List<TraderCopy> { c }; fleetMade.Add(c);
                        return true;
                    }
            foreach (var n in seen)
                if (!fleetRigs.ContainsKey(n.Key) && !fleetStock.ContainsKey(n.Key))
                {
                    StartFleet(n.Key, n.Value.Key, n.Value.Value);
                    return true;
                }
            return false;
        }

        // A squad's hull job: its rig read and checked against the game's
        // own ship of that hull, and a clone of that ship to build on.
        private static void StartFleet(string key, int hull, string rig)
        {
            var clock = Stopwatch.StartNew();
            RigPlan plan = null;
            PurchasableBoat original = null;
            string err;
            try
            {
                // Only the rig's first plan is used.
                plan = TraderRigs.Read((rig ?? "").Split('\n')).FirstOrDefault();
                original = HullData.Hulls.Contains(hull) ? Original(hull) : null;
                err = plan == null ? "no rig"
                    : original == null ? "the game's ship of hull " + hull + " not found"
                    : TraderRigs.Check(plan, original.GetComponent<BoatCustomParts>(),
                        original.GetComponent<BoatRefs>(), true);
            }
            catch (Exception ex) { err = ex.GetType().Name + ": " + ex.Message; }
            var job = new FleetJob { Key = key, Hull = hull, Rig = rig, Plan = plan, Original = original };
            // Errors, thrown ones included, end the job before any clone is made.
            if (err != null) { FleetFail(job, err); return; }
            plan.Name = key;
            try { job.Clone = FleetClone(original, job.Wheels, out job.Report); }
            catch (Exception ex) { FleetFail(job, "its clone failed: " + ex); return; }
            // The time covers reading, checking and cloning.
            job.Ms = clock.Elapsed.TotalMilliseconds;
            FleetMaxStepMs = Math.Max(FleetMaxStepMs, job.Ms);
            fleetJob = job;
        }
    }
}
