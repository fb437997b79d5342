using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EconomyOverhaul
{
    // Picking up a sold wood pole or plank takes the things locked on it along: they are kept at
    // their places relative to the pole after every physics step and before rendering, until the
    // pole is put down or fixed again, or is removed or put away, which lets them go.
    internal static class PoleCarry
    {
        internal sealed class Thing
        {
            internal ShipItem item;
            // The lamp hook this thing is hung on, or null when it is nailed to the pole itself.
            internal ShipItem hook;
            internal Vector3 at;
            internal Quaternion turn;
            internal bool hung;
        }

        internal sealed class Load
        {
            internal ShipItem pole;
            internal readonly List<Thing> things = new List<Thing>();

            // The pole and the poles laid on straight from its tip, end to end, and what they weigh
            // between them. Both feed the sizing of the pole while it is carried.
            internal float reach;
            internal float mass;
        }

        /// <summary>
        /// Slack in metres allowed on every closeness test, whether against a girth, an end or a
        /// box face.
        /// </summary>
        internal const float Near = 0.02f;
        internal const float Straight = 0.996f; // How straight a pole laid on must point along the one it continues.
        /// <summary>
        /// For example, a 2 m pole with a 1 m pole laid straight on its tip gives a reach of 3 m.
        /// </summary>
        internal const string LengthFixed = "Length fixed: things on the pole";

        /// <summary>
        /// Keyed by the pole's rigidbody copy, because the physics step reports the copy and not
        /// the item.
        /// </summary>
        private static readonly Dictionary<ItemRigidbody, Load> loads = new Dictionary<ItemRigidbody, Load>();

        // The things being carried, by item and by their rigidbody copies.
        private static readonly Dictionary<ShipItem, Load> riding = new Dictionary<ShipItem, Load>();
        private static readonly HashSet<ItemRigidbody> ridingCopies = new HashSet<ItemRigidbody>();

        private static readonly MethodInfo exitBoat = AccessTools.Method(typeof(ShipItem), "ExitBoat");
        private static readonly MethodInfo enterBoat = AccessTools.Method(typeof(ShipItem), "EnterBoat");
        private static readonly AccessTools.FieldRef<ShipItem, Collider> boatCollider = AccessTools.FieldRefAccess<ShipItem, Collider>("currentBoatCollider");
        private static readonly MethodInfo hangLate = AccessTools.Method(typeof(HangableItem), "LateUpdate");

        /// <summary>
        /// Starts at -1, so no frame matches before the first withdrawal.
        /// </summary>
        private static int crateWithdrawnFrame = -1;
        private static bool hooked;

        internal static bool Active { get { return loads.Count > 0; } }

        // Whether an item is riding a carried wood pole.
        internal static bool Riding(ShipItem item) { return item && riding.ContainsKey(item); }
        /// <summary>
        /// Null when the pole is gone, has no copy, or carries nothing.
        /// </summary>
        internal static Load Of(ShipItem pole) { Load load; return pole && pole.itemRigidbodyC && loads.TryGetValue(pole.itemRigidbodyC, out load) ? load : null; }
        internal static bool Carries(ShipItem pole) { var load = Of(pole); return load != null && load.things.Count > 0; }

        // The pole plus everything on it, end to end. Falls back to the pole's own length when
        // nothing is carried.
        internal static float Reach(ShipItem pole) { var load = Of(pole); return load != null ? load.reach : WoodPoles.Length(pole); }
        internal static float Mass(ShipItem pole) { var load = Of(pole); return load != null ? load.mass : pole.mass; }

        // The frame the things are placed in: the pole's held look while it shows, else the pole itself.
        private static Transform Frame(ShipItem pole)
        {
            var look = WoodPoles.ShowsHeldLook(pole) ? pole.transform.Find("wood pole held look") : null;
            return look != null ? look : pole.transform;
        }

        // Whether an item is fixed in place: sold, not held, nailed or attached to a wall, and not
        // in an inventory slot, a box or a stove.
        private static bool Fixed(ShipItem item)
        {
            if (!item || !item.sold || item.held || !item.itemRigidbodyC) return false;
            if (!item.nailed && !(item.wallAttachment && item.itemRigidbodyC.attached)) return false;
            if (item.itemRigidbodyC.GetCurrentInventorySlot() || item.itemRigidbodyC.GetCurrentBox()) return false;
            return !item.itemRigidbodyC.inStove;
        }

        // A pole withdrawn from a crate is skipped for that frame only.
        internal static void WithdrawnFromCrate(ShipItem pole) { crateWithdrawn = pole; crateWithdrawnFrame = Time.frameCount; }
        private static ShipItem crateWithdrawn;

        // A pole counts as stored while it is in an inventory slot, while it is scaled away from
        // one, or in the frame it was withdrawn from a crate.
        internal static bool Stored(ShipItem pole)
        {
            // Any scale other than one means the pole is shrunk into or out of a slot, so it
            // counts as stored too.
            return pole.itemRigidbodyC.GetCurrentInventorySlot() != null || pole.transform.localScale != Vector3.one
                || (pole == crateWithdrawn && Time.frameCount == crateWithdrawnFrame);
        }

        // An item is on a wood pole when it sits within the pole's girth and length and points in
        // from one of its ends, or points toward its axis from the side. A plank is checked as a box.
        internal static bool On(ShipItem pole, ShipItem item)
        {
            if (WoodPlanks.IsPlank(pole)) return OnBox(pole, item);
            var pose = pole.transform;
            float length = WoodPoles.Length(pole), reach = WoodPoles.Diameter(pole) / 2f + Near;
            var at = pose.InverseTransformPoint(item.transform.position);
            var along = pose.InverseTransformDirection(item.transform.forward);
            if (Mathf.Abs(at.x) > reach || Mathf.Abs(at.y) > reach) return false;
            // The pole runs from z = 0 at its base to z = -length at its tip, so anything past
            // either end by more than Near is off it.
            if (at.z > Near || at.z < -length - Near) return false;
            // An item at the tip pointing back up the pole (+z) is on it from that end, and one at
            // the base pointing down (-z) is on it from the other.
            if (at.z <= -length + 0.01f && along.z > 0.9f) return true;
            if (at.z >= -0.01f && along.z < -0.9f) return true;
            var sideways = new Vector3(-at.x, -at.y, 0f);
            // A point lying on the axis itself has no side direction, so it is refused rather than
            // normalised from zero.
            return sideways.magnitude > 0.01f && Vector3.Dot(along, sideways.normalized) > 0.7f;
        }

        // A plank is a box, so an item is on it when it sits at one of the box's faces, within its
        // bounds, and points into the box through that face.
        internal static bool OnBox(ShipItem plank, ShipItem item)
        {
            var box = plank.GetComponent<BoxCollider>();
            if (!box) return false;
            var pose = plank.transform;
            var at = pose.InverseTransformPoint(item.transform.position) - box.center;
            var half = box.size / 2f;
            var along = pose.InverseTransformDirection(item.transform.forward);
            int across = -1; float nearest = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(at[i]) > half[i] + Near) return false;
                // The face nearest the item along any axis is taken as the one it sits on; an item
                // equally near two faces goes to the lower axis.
                float gap = Mathf.Abs(half[i] - Mathf.Abs(at[i]));
                if (gap < nearest) { nearest = gap; across = i; }
            }
            // Inside the box but not at any face counts as not on it.
            if (nearest > Near) return false;
            var out_ = Vector3.zero; out_[across] = at[across] >= 0f ? 1f : -1f;
            // The item must point inward through that face within about 25 degrees, since cos 25°
            // is about 0.9.
            return Vector3.Dot(along, -out_) > 0.9f;
        }

        // The hanging item a lamp hook holds, found through the joint on the hook's copy, or null
        // when nothing hangs from it.
        private static ShipItem HungOn(ShipItem hook)
        {
            if (!hook || !hook.GetComponent<ShipItemLampHook>() || !hook.itemRigidbodyC) return null;
            var joint = hook.itemRigidbodyC.GetComponent<ConfigurableJoint>();
            var copy = joint && joint.connectedBody ? joint.connectedBody.GetComponent<ItemRigidbody>() : null;
            var item = copy ? copy.GetShipItem() : null;
            var hanging = item ? item.GetComponent<HangableItem>() : null;
            // Only an item that reports it is hanging counts; one merely joined to the hook does
            // not.
            return hanging && hanging.IsHanging() ? item : null;
        }

        private static bool StillHung(Thing t)
        {
            var hanging = t.item ? t.item.GetComponent<HangableItem>() : null;
            return hanging && hanging.IsHanging() && t.hook && !t.hook.held && HungOn(t.hook) == t.item;
        }

        internal static void PickedUp(ShipItem item)
        {
            // An item already riding another pole leaves it first, so it is never in two loads.
            Leave(item);
            // Stored poles are skipped so that moving a pole into or out of an inventory or crate
            // takes nothing along.
            if ((!WoodPoles.IsPole(item) && !WoodPlanks.IsPlank(item)) || !item.sold || !item.itemRigidbodyC || Stored(item)) return;
            // Any old load of this pole is dropped without letting its things go, and the new
            // search rebuilds it.
            var pole = item; Prune(); Forget(Of(pole));

            var prefabs = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentPrefabs() : null;
            if (prefabs == null) return;
            var fixedItems = new List<ShipItem>();
            foreach (var prefab in prefabs)
            {
                var candidate = prefab ? prefab.GetComponent<ShipItem>() : null;
                // Compared by reference so the pole is skipped even while the Unity null check
                // would fail for it.
                if (ReferenceEquals(candidate, pole) || !Fixed(candidate)) continue;
                fixedItems.Add(candidate);
            }

            // Everything that resolves to this pole. A fragment can be laid directly on the
            // pole or on another fragment that does, so the search closes over the poles it
            // finds rather than testing the stick alone.
            var gripping = new List<ShipItem>();
            var loose = new List<ShipItem>();
            var queue = new Queue<ShipItem>();
            queue.Enqueue(pole);
            while (queue.Count > 0)
            {
                var carrier = queue.Dequeue();
                foreach (var candidate in fixedItems)
                {
                    // Each item is put in one list once, so a poles laid in a loop cannot make the
                    // search run forever.
                    if (gripping.Contains(candidate) || loose.Contains(candidate) || !On(carrier, candidate)) continue;
                    // Only nailed poles and planks are searched further; a nailed item of any
                    // other kind rides but holds nothing on itself.
                    if (candidate.nailed) { gripping.Add(candidate); if (WoodPoles.IsPole(candidate) || WoodPlanks.IsPlank(candidate)) queue.Enqueue(candidate); }
                    else loose.Add(candidate);
                }
            }
            // A wall-attached item that is not nailed is unattached instead of carried, so it
            // drops away from the lifted pole.
            foreach (var thing in loose) { Leave(thing); thing.itemRigidbodyC.attached = false; }

            if (gripping.Count == 0)
            {
                if (loose.Count > 0) Plugin.Log?.LogInfo("Wood pole picked up: " + loose.Count + " thing(s) on it not locked, let go.");
                return;
            }
            var load = new Load { pole = pole };
            var frame = pole.transform;
            foreach (var thing in gripping)
            {
                Leave(thing);
                // Places are stored relative to the pole itself, not its held look, at the moment
                // of pickup.
                load.things.Add(new Thing { item = thing, at = frame.InverseTransformPoint(thing.transform.position), turn = Quaternion.Inverse(frame.rotation) * thing.transform.rotation });
                riding[thing] = load; ridingCopies.Add(thing.itemRigidbodyC);
            }
            // Things hung from the hooks among them are not found by the search above, so each
            // hook's hanging thing is taken along too.
            int swinging = 0;
            foreach (var hook in gripping)
            {
                var hung = HungOn(hook);
                // A thing already riding this load is not added twice when it also hangs from one
                // of its hooks.
                if (!hung || (riding.TryGetValue(hung, out var held) && held == load)) continue;
                Leave(hung);
                load.things.Add(new Thing { item = hung, hook = hook, hung = true });
                riding[hung] = load; ridingCopies.Add(hung.itemRigidbodyC); swinging++;
            }
            Chain(load);
            // Added only after Chain, so the first physics step sees the right reach and mass.
            loads[pole.itemRigidbodyC] = load;
            Hook();
            int untied = 0;
            // Tarps tied to the carried things are untied, and every carried pole is taken out of
            // its tarp run.
            if (Tarps.Registered) foreach (var thing in gripping) { untied += Tarps.UntieFrom(thing); if (WoodPoles.IsPole(thing)) Tarps.PoleMoved(thing, true); }
            Plugin.Log?.LogInfo((WoodPlanks.IsPlank(pole) ? "Wood plank" : "Wood pole") + " picked up with " + gripping.Count + " locked thing(s) on it" + (swinging > 0 ? ", " + swinging + " hung on its hooks" : "") + (loose.Count > 0 ? ", " + loose.Count + " not locked let go" : "") + ", reach " + WoodPoles.Format(load.reach) + (untied > 0 ? "; " + untied + " canvas tarp(s) untied" : "") + ".");
        }

        // Works out how far the pole reaches and what it weighs together with the poles laid on
        // straight from its tip, one joint at a time: each must sit squarely at the tip reached so
        // far, pointing straight along it.
        private static void Chain(Load load)
        {
            var pole = load.pole;
            // A plank or a missing pole keeps its own rod length and mass, with no chaining.
            float reach = pole ? WoodPoles.RodLength(pole) : 0f;
            float mass = pole ? pole.mass : 0f;
            if (!WoodPoles.IsPole(pole)) { load.reach = reach; load.mass = mass; return; }
            var tip = new Vector3(0f, 0f, -reach);
            float girth = WoodPoles.Diameter(pole) / 2f;
            // There can be at most as many joints as things, which bounds the loop even if poles
            // point back at each other.
            for (int step = 0; step < load.things.Count; step++)
            {
                Thing next = null;
                foreach (var candidate in load.things)
                {
                    if (candidate.hung || !candidate.item || !WoodPoles.IsPole(candidate.item)) continue;
                    // The laid pole's forward axis must match the carried pole's within about 5
                    // degrees, since cos 5° is about 0.996.
                    if ((candidate.turn * Vector3.forward).z < Straight) continue;
                    if (Mathf.Abs(candidate.at.z - tip.z) > Near) continue;
                    if (new Vector2(candidate.at.x - tip.x, candidate.at.y - tip.y).magnitude > girth + Near) continue;
                    next = candidate; break;
                }
                if (next == null) break;
                // The new tip is the far end of the joined pole; for example, a 1 m pole laid at z
                // = -2 puts the tip at z = -3.
                tip = next.at + next.turn * (Vector3.back * WoodPoles.Length(next.item));
                reach = -tip.z;
                mass += next.item.mass;
                // The next joint is tested against the girth of the pole just added, not the first
                // one.
                girth = WoodPoles.Diameter(next.item) / 2f;
            }
            load.reach = reach; load.mass = mass;
        }

        // Called for an item's copy after its physics step: a carried pole puts the things on it
        // back in place.
        internal static void AfterStep(ItemRigidbody copy)
        {
            if (ridingCopies.Contains(copy))
            {
                // A riding thing's copy only triggers, so it cannot push the pole about.
                foreach (var collider in copy.GetComponentsInChildren<Collider>(true))
                    if (collider) collider.isTrigger = true;
                return;
            }
            Load load;
            if (loads.TryGetValue(copy, out load)) Follow(load);
        }

        private static void Follow(Load load)
        {
            var pole = load.pole;
            var copy = pole ? pole.itemRigidbodyC : null;
            // A pole in a slot or a stove, or boxed while neither held nor attached, drops its
            // things instead of carrying them there.
            if (!copy || copy.GetCurrentInventorySlot() || copy.inStove || (copy.GetCurrentBox() && !pole.held && !copy.attached)) { LetGo(load); return; }

            if (load.things.RemoveAll(t => {
                // A thing picked up, destroyed, or no longer hanging from its hook leaves the
                // load, and the reach is worked out again.
                bool gone = !t.item || !t.item.itemRigidbodyC || t.item.held || (t.hung && !StillHung(t));
                if (gone) Unride(t.item); return gone; }) > 0) Chain(load);
            if (load.things.Count == 0) { End(load); return; }

            var frame = Frame(pole);
            var stand = pole.currentActualBoat;
            foreach (var thing in load.things)
            {
                // Hung things are not placed here, since their hanging moves them; they only
                // follow the pole onto its ship.
                if (thing.hung) { if (thing.item.currentActualBoat != stand) Board(thing.item, pole); continue; }
                var at = frame.TransformPoint(thing.at);
                var turn = frame.rotation * thing.turn;
                thing.item.transform.SetPositionAndRotation(at, turn);
                if (thing.item.currentActualBoat != stand) Board(thing.item, pole);
                var copy2 = thing.item.itemRigidbodyC;
                // On a boat the copy lives in the walk collider's space, so the world pose is
                // moved through the boat into that space.
                if (PoleBrace.onBoat(copy2) && thing.item.currentActualBoat && thing.item.currentWalkCol)
                    copy2.transform.SetPositionAndRotation(thing.item.currentWalkCol.TransformPoint(thing.item.currentActualBoat.InverseTransformPoint(at)),
                        thing.item.currentWalkCol.rotation * (Quaternion.Inverse(thing.item.currentActualBoat.rotation) * turn));
                else copy2.transform.SetPositionAndRotation(at, turn);
            }

            // Set down fixed, the pole ends the carry after this last placement, which leaves the
            // things where they belong.
            if (!pole.held && (pole.nailed || copy.attached)) { End(load); return; }
            // While carried, a pole's collider and body are kept at the reach and mass of everything
            // on it; a plank or the braced pole is left alone.
            if (ReferenceEquals(PoleBrace.Braced, pole) || !WoodPoles.IsPole(pole)) return;
            var box = PoleBrace.boxCol(copy);
            var body = copy.GetBody();
            // The collider is grown along -z from the base, so its centre sits at half the reach;
            // for example, a reach of 3 puts the centre at z = -1.5.
            if (box != null && Mathf.Abs(box.size.z - load.reach) > 0.001f) { box.size = new Vector3(box.size.x, box.size.y, load.reach); box.center = new Vector3(box.center.x, box.center.y, -load.reach / 2f); }
            if (body != null && Mathf.Abs(body.mass - load.mass) > 0.001f) body.mass = load.mass;
        }

        // Switching a thing's ship is what boarding and leaving one do: it leaves its current ship
        // and enters the pole's. Its attached flag is kept across the switch.
        private static void Board(ShipItem item, ShipItem pole)
        {
            var copy = item.itemRigidbodyC;
            // Exiting and entering a ship can reset the attached flag, so it is saved here and put
            // back afterwards.
            bool attached = copy.attached;
            try
            {
                if (item.currentActualBoat) exitBoat.Invoke(item, null);
                var boat = pole.currentActualBoat ? boatCollider(pole) : null;
                if (boat) enterBoat.Invoke(item, new object[] { boat });
            }
            catch (Exception e) { Plugin.Log?.LogWarning("A thing on a wood pole could not change ship: " + (e.InnerException ?? e).Message); }
            copy.attached = attached;
        }

        internal static void Hook()
        {
            // Subscribes only once, however many poles are picked up.
            if (hooked) return;
            Application.onBeforeRender += Render;
            hooked = true;
        }

        private static void Render()
        {
            // Runs before rendering so the held look's pose from this frame, not the last physics
            // step, is drawn.
            PoleBrace.Draw();
            foreach (var load in loads.Values)
            {
                if (!load.pole || !load.pole.held) continue;
                var frame = Frame(load.pole);
                foreach (var thing in load.things)
                    if (thing.item && !thing.hung) thing.item.transform.SetPositionAndRotation(frame.TransformPoint(thing.at), frame.rotation * thing.turn);
                // Hung things have their hanging worked out again, so they follow the pole's
                // place this frame.
                foreach (var thing in load.things)
                {
                    var hanging = thing.hung && thing.item ? thing.item.GetComponent<HangableItem>() : null;
                    // Errors from the hanging update are swallowed so a single thing cannot stop
                    // the frame's rendering.
                    if (hanging) { try { hangLate.Invoke(hanging, null); } catch (Exception) { } }
                }
            }
        }

        private static void Unride(ShipItem item)
        {
            // A reference check is used because a destroyed item still needs its key taken out.
            if (ReferenceEquals(item, null)) return;
            riding.Remove(item);
            if (item && item.itemRigidbodyC)
            {
                ridingCopies.Remove(item.itemRigidbodyC);
                // A thing's colliders are solid again once it no longer rides.
                foreach (var collider in item.itemRigidbodyC.GetComponentsInChildren<Collider>(true))
                    if (collider && collider.isTrigger) collider.isTrigger = false;
                return;
            }
            // With the item destroyed its copy can't be read, so every dead copy is cleared
            // instead.
            ridingCopies.RemoveWhere(c => !c);
        }

        private static void Prune()
        {
            // Loads whose copy or pole has been destroyed are dropped without touching their
            // things.
            foreach (var load in loads.Where(x => !x.Key || !x.Value.pole).Select(x => x.Value).ToList()) { Remove(load); load.things.Clear(); }
            foreach (var key in riding.Keys.Where(k => !k).ToList()) riding.Remove(key);
            ridingCopies.RemoveWhere(c => !c);
        }

        // A thing picked up or removed leaves the pole it was riding, and the pole's reach is
        // worked out again.
        private static void Leave(ShipItem item)
        {
            Load load;
            if (!item || !riding.TryGetValue(item, out load)) return;
            // Once its last thing leaves, the pole stops carrying and gets its own size back.
            Unride(item); load.things.RemoveAll(t => ReferenceEquals(t.item, item)); Chain(load); if (load.things.Count == 0) End(load);
        }

        private static void Remove(Load load)
        {
            if (load.pole && load.pole.itemRigidbodyC) loads.Remove(load.pole.itemRigidbodyC);
            // Clears any further keys that still point at this load, such as one left under a copy
            // that was replaced.
            foreach (var key in loads.Where(x => x.Value == load).Select(x => x.Key).ToList()) loads.Remove(key);
            foreach (var thing in load.things) Unride(thing.item);
        }

        // Drops a pole's load without touching the things on it.
        private static void Forget(Load load)
        {
            if (load == null) return;
            Remove(load); load.things.Clear();
        }

        // Stops carrying: a plank gets its look back, a pole its own length, and the poles planted
        // on it are measured again for their tarps.
        private static void End(Load load)
        {
            // Collected before the things are cleared, so the planted poles can still be measured
            // for their tarps afterwards.
            var planted = load.things.Where(t => !t.hung && t.item && t.item.nailed && WoodPoles.IsPole(t.item)).Select(t => t.item).ToList();
            Remove(load); load.things.Clear();
            OwnSize(load);
            if (Tarps.Registered) foreach (var item in planted) Tarps.PoleMoved(item, false);
        }

        // A plank gets its look back, and a pole its own length unless it is braced.
        private static void OwnSize(Load load)
        {
            if (WoodPlanks.IsPlank(load.pole)) WoodPlanks.ApplyLook(load.pole);
            else if (load.pole && !ReferenceEquals(PoleBrace.Braced, load.pole)) WoodPoles.SetLength(load.pole, WoodPoles.Length(load.pole));
        }

        private static void LetGo(Load load)
        {
            Remove(load);
            int let = 0;
            foreach (var thing in load.things)
            {
                if (thing.hung || !thing.item || !thing.item.itemRigidbodyC) continue;
                // Things unnailed here fall freely; hung things are left alone to keep hanging
                // from their hooks.
                thing.item.nailed = false; thing.item.itemRigidbodyC.attached = false; let++;
            }
            load.things.Clear();
            OwnSize(load);
            if (let > 0) Plugin.Log?.LogInfo("A wood pole was removed or put away: " + let + " thing(s) on it let go.");
        }

        // A removed pole lets go of what it carries, and a removed thing leaves the pole it rides.
        internal static void Removed(ShipItem item)
        {
            var load = Of(item);
            // The pole's load is let go before the item leaves any pole it rides, so a pole that
            // both carries and rides is handled both ways.
            if (load != null) LetGo(load);
            Leave(item);
        }
    }
}
