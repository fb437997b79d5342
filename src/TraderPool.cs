using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul {
    /// <summary>
    /// One traders build: pooled copies of each hull template, their show/hide steps, parking,
    /// deck cargo and sail poses, and BuildStep, the budgeted main-thread step.
    /// </summary>
    internal static class TraderPool {
        private static bool poolDone;
        private static readonly List<TraderCopy> made = new List<TraderCopy>();

        /// Slowest Sleep, in ms; load-log diagnostics only.
        internal static double MaxSleepMs;

        internal static bool PoolDone => poolDone;
        internal static bool HasPool => TraderHulls.pool.Count > 0;

        /// Build one pooled copy per call; copies per template come from Rules.TraderPool.
        internal static bool BuildStep() {
            if (!TraderHulls.PlansDone) return false;
            // Last call's copies go inactive now.
            foreach (TraderCopy c in made) Sleep(c);
            made.Clear();
            // Templates without a plan first, then by hull and key.
            foreach (HullTemplate t in TraderHulls.templates.Values.OrderBy(x => x.Plan != null).ThenBy(x => x.Hull).ThenBy(x => x.Key, StringComparer.Ordinal).ToList()) {
                if (!TraderHulls.pool.TryGetValue(t.Key, out List<TraderCopy> list))
                    TraderHulls.pool[t.Key] = list = new List<TraderCopy>();
                if (list.Count < Rules.TraderPool(t.Key)) {
                    try {
                        TraderCopy copy = MakeCopy(t);
                        list.Add(copy);
                        made.Add(copy);
                    } catch (Exception e) {
                        Plugin.Log?.LogError("Visible traders: a copy of " + t.Key + " failed: " + e);
                        // A template whose copy throws is dropped from templates, so it is not
                        // retried. The call still returns true, so one attempt uses up the call's
                        // budget.
                        TraderHulls.templates.Remove(t.Key);
                    }
                    return true;
                }
            }
            // Reached only when every remaining template holds its Rules.TraderPool count of
            // copies.
            poolDone = true;
            return false;
        }

        /// One copy of a template under the shifting world, parked below the sea and hidden.
        internal static TraderCopy MakeCopy(HullTemplate t) {
            GameObject go = UnityEngine.Object.Instantiate(t.Root, Refs.shiftingWorld, false);
            // Keeps the template's name rather than the name Unity gives a clone.
            go.name = t.Root.name;
            var c = new TraderCopy { Template = t, Go = go, Body = go.GetComponent<Rigidbody>(), CargoGood = -1 };
            c.Renderers = go.GetComponentsInChildren<Renderer>(true);
            c.Cloths = go.GetComponentsInChildren<Cloth>(true);
            c.Ropes = go.GetComponentsInChildren<RopeEffect>(true);
            // The cloth scales as built, the base for ClothClock.
            c.ClothVelocity = c.Cloths.Select(x => x.worldVelocityScale).ToArray();
            // Index-aligned with Cloths; ClothClock scales from these values, not from the current
            // ones.
            c.ClothAcceleration = c.Cloths.Select(x => x.worldAccelerationScale).ToArray();
            c.Lights = go.GetComponentsInChildren<Light>(true);
            c.Flames = go.GetComponentsInChildren<ParticleSystem>(true);
            c.Reefs = go.GetComponentsInChildren<ReefEffectAnimUniversal>(true);
            // Every reef's animator: its override, else the animator on its parent.
            c.ReefAnimators = c.Reefs.Select(r => !r ? null : (!r.overrideAnimator ? (!r.transform.parent ? null : r.transform.parent.GetComponent<Animator>()) : r.overrideAnimator))
                .Where(a => a).Distinct().ToArray();
            var toggled = new List<Behaviour>();
            foreach (Component m in go.GetComponentsInChildren<Component>(true)) {
                var b = m as Behaviour;
                // Lights and animators are left out because SetLit and the culling mode drive
                // them. Sails and sail connections are never switched by Hide or ShowStep.
                if (b != null && !(b is Sail) && !(b is SailConnections) && !(b is Light) && !(b is Animator)) toggled.Add(b);
            }
            c.Toggled = toggled.ToArray();
            // The copy's wind cloths and reefs among the toggled behaviours.
            foreach (Behaviour b in c.Toggled) {
                var wind = b as WindCloth;
                if (wind != null) TraderHulls.copyWinds.Add(wind);
                else if (b is ReefEffectAnimUniversal reef) TraderHulls.copyReefs.Add(reef);
            }
            c.Colliders = go.GetComponentsInChildren<Collider>(true);
            // Index-aligned with t.Sails. An entry is null when the path is not found, and
            // PoseSails skips it.
            c.SailT = t.Sails.Select(s => TraderHulls.FindIndex(go.transform, s.Path)).ToArray();
            c.Sails = c.SailT.Select(s => !s ? null : s.GetComponent<Sail>()).ToArray();
            // Each sail's cloth, beside its transform.
            c.SailCloths = c.SailT.Select(s => !s ? null : s.GetComponentInChildren<Cloth>(true)).ToArray();
            // The renderer beside each sail cloth; null with no cloth.
            c.SailClothLooks = c.SailCloths.Select(k => !k ? null : k.GetComponent<Renderer>()).ToArray();
            // The flags' cloths.
            c.FlagCloths = t.Flags.Select(f => { var tr = TraderHulls.FindIndex(go.transform, f.Path); return !tr ? null : tr.GetComponent<Cloth>(); }).ToArray();
            Transform helmsman = go.transform.Find("helmsman");
            if (helmsman && TraderOutfits.helmRig) {
                c.HelmLook = helmsman.GetComponent<MeshFilter>();
                c.HelmRenderer = helmsman.GetComponent<MeshRenderer>();
            }
            if (c.Body) TraderHulls.bodies.Add(c.Body);
            // Parked before activation so the copy's first active frame is below the sea. Hide
            // then runs on the active object.
            Park(c);
            go.SetActive(true);
            Hide(c);
            return c;
        }

        /// Below the sea under the observer mirror's position.
        internal static void Park(TraderCopy c) {
            Vector3 o = Refs.observerMirror ? Refs.observerMirror.transform.position : Vector3.zero;
            // Example: observer at (120, 5, -40) parks the copy at (120, -2000, -40), or at (0,
            // -2000, 0) with no observer mirror.
            Vector3 pos = new Vector3(o.x, -2000f, o.z);
            c.Go.transform.SetPositionAndRotation(pos, Quaternion.identity);
            if (c.Body) {
                c.Body.position = pos;
                c.Body.rotation = Quaternion.identity;
            }
        }

        /// Renderers, behaviours, ropes and lights off; reef animators culled.
        internal static void Hide(TraderCopy c) {
            foreach (Renderer r in c.Renderers) if (r) r.enabled = false;
            foreach (Behaviour b in c.Toggled) if (b) b.enabled = false;
            foreach (Animator a in c.ReefAnimators) if (a) a.cullingMode = AnimatorCullingMode.CullCompletely;
            // With cloths kept on, a cloth that is off is queued to wake later; otherwise each cloth follows the switch.
            foreach (Cloth k in c.Cloths) if (k) { if (ClothsKeptOn && !k.enabled) QueueCloth(k); else k.enabled = ClothsKeptOn; }
            if (c.Ropes.Length > 0) foreach (ClothRope r in c.Go.GetComponentsInChildren<ClothRope>(true)) r.gameObject.SetActive(false);
            SetLit(c, false);
            c.Shown = false;
        }

        /// On show, each rope's distance check timer is reset.
        private static readonly FieldInfo ropeDistanceTimer = AccessTools.Field(typeof(RopeEffect), "distanceCheckTimer");
        /// <summary>
        /// The ?. leaves ropes untouched when the field is not found.
        /// </summary>
        private static void ShowRopes(TraderCopy c) { foreach (RopeEffect r in c.Ropes) if (r) ropeDistanceTimer?.SetValue(r, 0f); }

        /// Whether unshown copies keep their cloths simulating.
        internal static bool ClothsKeptOn { get; private set; }
        private static readonly List<Cloth> clothQueue = new List<Cloth>();
        private static int clothFrame = -1;

        /// Sets the switch and applies it to every unshown copy's cloths.
        internal static void KeepClothsOn(bool on) {
            ClothsKeptOn = on;
            foreach (TraderCopy c in TraderHulls.Copies) {
                if (!c.Go || c.Shown) continue;
                foreach (Cloth k in c.Cloths) if (k) k.enabled = on;
            }
        }
        private static void QueueCloth(Cloth cl) {
            if (!clothQueue.Contains(cl)) clothQueue.Add(cl);
        }

        internal static void ParkSails(TraderCopy c) {
            foreach (Animator a in c.ReefAnimators) if (a) a.cullingMode = AnimatorCullingMode.CullCompletely;
        }

        internal static void UnparkSails(TraderCopy c) {
            foreach (Animator a in c.ReefAnimators) if (a) a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        /// Wakes the first queued cloth that is still off, at most one a call.
        internal static void EnableQueued() {
            // Destroyed or already enabled entries are discarded without using up the call.
            while (clothQueue.Count > 0) {
                Cloth k = clothQueue[0];
                clothQueue.RemoveAt(0);
                if (k && !k.enabled) {
                    k.enabled = true;
                    // Clears the motion the cloth would otherwise read from the jump out of the
                    // parked spot.
                    k.ClearTransformMotion();
                    return;
                }
            }
        }

        internal static int ClothQueued => clothQueue.Count;

        /// <summary>Show, split per cloth:
        /// step 0 restores the non-cloth state,
        /// step i&gt;0 enables one cloth,
        /// then the renderer step.</summary>
        internal static int ShowSteps(TraderCopy c) => 2 + ClothSteps(c);
        private static int ClothSteps(TraderCopy c) => ClothsKeptOn ? 0 : c.Cloths.Length;
        internal static int StepKind(TraderCopy c, int step) => step == 0 ? 0 : step <= ClothSteps(c) ? 1 : 2;

        /// At most one cloth step a frame.
        internal static bool MayStep(TraderCopy c, int step)
            => StepKind(c, step) != 1 || clothFrame != Time.frameCount;

        internal static void ShowStep(TraderCopy c, int step) {
            if (StepKind(c, step) == 1) clothFrame = Time.frameCount;
            if (step == 0) {
                if (!c.Go.activeSelf) c.Go.SetActive(true);
                // Cloths that stayed enabled while parked drop the parking jump before they show.
                foreach (Cloth k in c.Cloths) if (k && k.enabled) k.ClearTransformMotion();
                foreach (Behaviour b in c.Toggled) if (b) b.enabled = true;
                ShowRopes(c);
                return;
            }
            if (step <= ClothSteps(c)) {
                Cloth k = c.Cloths[step - 1];
                if (k && !k.enabled) { k.enabled = true; k.ClearTransformMotion(); }
                return;
            }
            bool[] keep = c.Template.RendererOn;
            for (int i = 0; i < c.Renderers.Length; i++)
                if (c.Renderers[i]) c.Renderers[i].enabled = i >= keep.Length || keep[i];
            // The furled-sail renderer follows the reef's furled state.
            foreach (ReefEffectAnimUniversal r in c.Reefs)
                if (r && r.furledSail) r.furledSail.enabled = TraderHulls.reefFurled != null && (bool)TraderHulls.reefFurled.GetValue(r);
            foreach (Animator a in c.ReefAnimators) if (a) a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // The cargo renderers paint again.
            if (c.Cargo) { foreach (Renderer r in c.Cargo.GetComponentsInChildren<Renderer>(true)) r.enabled = true; }
            c.Shown = true;
        }

        /// Lights and flame emission on or off.
        internal static void SetLit(TraderCopy c, bool lit) {
            foreach (Light l in c.Lights) if (l) l.enabled = lit;
            foreach (ParticleSystem p in c.Flames) if (p) {
                var m = p.emission;
                // The emission module is a handle onto the particle system, so setting it on this
                // local changes the system.
                m.enabled = lit;
            }
            c.Lit = lit;
        }

        /// A free pooled copy of a template: not shown and not in any crew.
        internal static TraderCopy Take(string key) {
            if (key == null || !TraderHulls.pool.TryGetValue(key, out List<TraderCopy> list)) return null;
            // Null when every copy is shown, crewed or destroyed.
            return list.FirstOrDefault(c => c.Go && !c.Shown && c.Boat == null);
        }

        /// <summary>Each goods look once, one a call.</summary>
        internal static bool LooksReady => nextLook >= Content.GoodCount;

        /// <summary>
        /// Starts at 1 because a good of 0 or below means no cargo in SetCargo.
        /// </summary>
        private static int nextLook = 1;
        internal static void LookStep() {
            while (nextLook < Content.GoodCount && Rules.GamePriced(nextLook)) nextLook++;
            if (nextLook >= Content.GoodCount) return;
            try { GoodLook(nextLook); }
            catch (Exception e) { Plugin.Log?.LogWarning("Visible traders: good " + nextLook + "'s looks: " + e.Message); TraderHulls.goodLooks[nextLook] = null; }
            nextLook++;
        }

        /// Copies of a template not in any crew.
        internal static int FreeCount(string key) => key == null || !TraderHulls.pool.TryGetValue(key, out List<TraderCopy> l) ? 0 : l.Count(c => c.Go && c.Boat == null);

        /// Back to the pool: no crew, no cargo, hidden and parked.
        internal static void Give(TraderCopy c) {
            if (c == null) return;
            c.Boat = null;
            c.Outfit = -1;
            // Crew state is reset even when the copy's object is gone.
            if (c.Bubble) UnityEngine.Object.Destroy(c.Bubble);
            c.Bubble = null;
            c.BubbleGone = 0f;
            if (!c.Go) return;
            Hide(c);
            Park(c);
            if (c.Body) c.Body.detectCollisions = true;
            SetCargo(c, 0);
            // Sleep last: it needs Boat null and Shown false, and both are set above.
            Sleep(c);
        }

        /// Deactivates a hidden copy not in any crew, timing the deactivation.
        internal static void Sleep(TraderCopy c) {
            if (!c.Go || !c.Go.activeSelf || c.Shown || c.Boat != null) return;
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            c.Go.SetActive(false);
            MaxSleepMs = Math.Max(MaxSleepMs, watch.Elapsed.TotalMilliseconds);
        }

        /// The copy's deck cargo, placed for the hull's cargo spot.
        internal static void SetCargo(TraderCopy c, int good) {
            // CargoGood starts at -1, so a first SetCargo(c, 0) still runs.
            if (c.CargoGood == good) return;
            if (c.Cargo) UnityEngine.Object.Destroy(c.Cargo);
            c.Cargo = null;
            c.CargoGood = good;
            if (good <= 0 || !HullData.HasCargo(c.Template.Hull)) return;
            GameObject look = GoodLook(good);
            // goodShapes[good] is written only when a look exists, so the lookup below runs only
            // after this check.
            if (!look) return;
            KeyValuePair<Quaternion, Bounds> shape = TraderHulls.goodShapes[good];
            Bounds lb = shape.Value;
            Quaternion goodTurn = shape.Key;
            Bounds fit = TraderOutfits.Turned(lb, goodTurn); // dimensions under the good's own rotation
            // Distinct mesh names joined by spaces form the key HullData.FitOf matches.
            string key = string.Join(" ", look.GetComponentsInChildren<MeshFilter>(true).Where(m => m.sharedMesh).Select(m => m.sharedMesh.name).Distinct().ToArray());
            int hull = c.Template.Hull;
            Vector3 cargo = HullData.Cargo(hull);
            bool below = HullData.Cabin(hull);
            HullData.Fit fitAbaft = below ? null : HullData.FitOf(hull, key, fit.size.x, fit.size.z);
            bool onFront = false, abreast = false;
            double frontZ = 0;
            if (below) onFront = Rules.FrontDeckPlace(fit.size.x, fit.size.z, out abreast, out frontZ);
            // A quarter turn about y when the abaft fit is across or the front deck place is
            // abreast.
            Quaternion lay = fitAbaft != null && fitAbaft.Across || abreast ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity;
            Bounds placed = TraderOutfits.Turned(lb, lay * goodTurn);
            GameObject deckCargo = UnityEngine.Object.Instantiate(look, c.Go.transform, false);
            deckCargo.name = "deck cargo";
            deckCargo.transform.localRotation = lay * goodTurn * look.transform.localRotation;
            // The model's own bottom stands on the cargo spot.
            float px = fitAbaft != null ? fitAbaft.X : cargo.x;
            float py = cargo.y;
            float pz = fitAbaft != null ? fitAbaft.Z : cargo.z;
            if (onFront) { px = 0f; py = 1.93f; pz = (float)frontZ; }
            else if (below) pz = (float)Rules.CabinCargoZ(placed.size.z, placed.size.y);
            // Places the bottom centre of the turned bounds on the spot, 0.02 up. Example: spot
            // (0, 1.5, -3) and bounds center (0.1, 0.4, 0.2), min.y 0 give (-0.1, 1.52, -3.2).
            deckCargo.transform.localPosition = new Vector3(px, py + 0.02f, pz) - new Vector3(placed.center.x, placed.min.y, placed.center.z);
            deckCargo.SetActive(true);
            // On a hidden copy the cargo stays unpainted until the renderer step of ShowStep.
            foreach (Renderer r in deckCargo.GetComponentsInChildren<Renderer>(true)) r.enabled = c.Shown;
            c.Cargo = deckCargo;
        }

        private static GameObject GoodLook(int good) {
            if (!TraderHulls.goodLooks.TryGetValue(good, out GameObject v)) {
                ShipItem item = null;
                try { item = PrefabsDirectory.instance.GetGood(good); } catch { }
                v = item ? TraderOutfits.Visual(item.gameObject) : null;
                if (v) {
                    // Destroyed at once so the look and its copies carry no lights.
                    foreach (Light l in v.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(l);
                    Bounds b = TraderOutfits.ItemBounds(v);
                    // Tall items are laid down; geometry comes off the renderers.
                    Quaternion upright = b.size.y > 1.6f * Mathf.Max(b.size.x, b.size.z) ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity;
                    Bounds up = TraderOutfits.Turned(b, upright);
                    Quaternion dir = up.size.x > up.size.z ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity; // the long side along z
                    // Stores the combined turn with the bounds as measured before it.
                    TraderHulls.goodShapes[good] = new KeyValuePair<Quaternion, Bounds>(dir * upright, b);
                }
                TraderHulls.goodLooks[good] = v;
            }
            return v;
        }

        /// <summary>Scales each cloth's world velocity and acceleration for the given clock (at least 1), re-applied only
        /// when the clock changes by more than 1%.</summary>
        internal static void ClothClock(TraderCopy c, float clock) {
            float want = clock > 1f ? clock : 1f;
            // Example: set at 10, a call with 10.05 differs by 0.05, no more than 0.1005, and
            // changes nothing.
            if (Mathf.Abs(want - c.ClothClockSet) <= 0.01f * want) return;
            c.ClothClockSet = want;
            for (int i = 0; i < c.Cloths.Length; i++) {
                Cloth k = c.Cloths[i];
                if (!k) continue;
                k.worldVelocityScale = (float)Rules.ClothWorldScale(c.ClothVelocity[i], want);
                k.worldAccelerationScale = (float)Rules.ClothWorldScale(c.ClothAcceleration[i], want);
            }
        }

        /// <summary>Turns each sail toward its pose for the wind: side 0 is at rest, <paramref name="sides"/> may override the
        /// side per sail, and <paramref name="blend"/> below 1 moves part of the way. When <paramref name="holdUnseen"/>, a sail
        /// whose enabled cloth renderer is enabled but not visible is left as it is. Returns the largest remaining angle.</summary>
        internal static float PoseSails(TraderCopy c, int side, float awa, float blend, int[] sides = null, bool holdUnseen = false) {
            List<SailRig> rigs = c.Template.Sails;
            float angle = 0f;
            for (int i = 0; i < rigs.Count && i < c.SailT.Length; i++) {
                Transform t = c.SailT[i];
                if (!t) continue;
                if (holdUnseen && c.SailCloths != null && i < c.SailCloths.Length) {
                    Cloth k = c.SailCloths[i];
                    Renderer look = c.SailClothLooks[i];
                    if (k && k.enabled && look && look.enabled && !look.isVisible) continue; // unseen: held as is
                }
                SailRig w = rigs[i];
                // The per-sail override applies only when side is nonzero and its entry is
                // nonzero. Side 0 always sends every sail to rest.
                int used = side == 0 ? 0 : (sides != null && i < sides.Length && sides[i] != 0 ? sides[i] : side);
                // Kind 3 sails are braced by Rules.SquareBrace; the others are trimmed by
                // Rules.TrimOut from their closest angle.
                Quaternion target = used == 0 ? w.Rest : w.At(used, (float)(w.Kind == 3 ? Rules.SquareBrace(awa, c.Template.AllSquare) : Rules.TrimOut(awa, w.Closest)));
                // Measured before the move, so with a partial blend the result is the gap this
                // call started from.
                angle = Mathf.Max(angle, Quaternion.Angle(t.localRotation, target));
                t.localRotation = blend >= 1f ? target : Quaternion.Slerp(t.localRotation, target, blend);
            }
            return angle;
        }

        internal static void ClearPool() {
            // Destroy is deferred to the end of the frame; the lists are cleared now.
            foreach (TraderCopy c in TraderHulls.Copies) if (c.Go) UnityEngine.Object.Destroy(c.Go);
            TraderHulls.pool.Clear();
            made.Clear(); FleetCopies.fleetMade.Clear();
            TraderHulls.bodies.Clear();
            TraderHulls.copyWinds.Clear();
            TraderHulls.copyReefs.Clear();
            // Lets BuildStep build the pool again from empty.
            poolDone = false;
            FleetCopies.FleetAbort();
        }
    }
}
