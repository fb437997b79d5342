/*
 * Gathers the player's ships as flat hull boxes with velocities, hides and restores the game's NPC
 * boats, and gives each trader copy a periodic reading of what lies ahead and beside it.
 * PlayerHulls is throttled by HullsEvery and rebuilds from RegisteredShips, itself refreshed every
 * two seconds, plus the boat under the player's feet; Beside and WayClear, and through WayClear
 * also OutWay, read that set. Contacts sweeps physics boxes around a trader, maps colliders to
 * ship transforms through ShipOf, and Meet then either makes the copy ignore a ship that is not
 * the player's or restores collisions with a player's ship. Several instance-id caches are cleared
 * whole once they grow past a fixed count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    // Traders sailing themselves: what they know about the player's ships, and when they step
    // aside. Also the NPC-boats toggle.
    internal static class TraderContacts
    {
        // NPC boats: those on the game's own save list and those on the shifted world. A boat
        // from another mod keeps sailing.
        internal static readonly List<GameObject> npcOff = new List<GameObject>();
        /// <summary>
        /// Rebuilt from scratch on each scan; npcOff keeps only the boats this code switched off,
        /// so only those are switched back on.
        /// </summary>
        internal static readonly List<GameObject> npcBoats = new List<GameObject>();
        /// <summary>
        /// Holds GameNpcBoat's answer per instance id, so an answer stays fixed once cached;
        /// cleared whole once it exceeds 4096 entries.
        /// </summary>
        internal static readonly Dictionary<int, bool> npcBoatOf = new Dictionary<int, bool>();
        /// <summary>
        /// Real time before which a new scan is skipped; zero lets the next scan run at once.
        /// </summary>
        private static float nextNpc;
        /// <summary>
        /// Looked up by reflection on the first scan and again on later scans while it is still
        /// null; when null the save list is skipped.
        /// </summary>
        private static System.Reflection.FieldInfo npcField;

        // The number switched off, for the counter, and whether the toggle is hiding boats.
        internal static int NpcBoatsOff
        {
            // Destroyed boats and ones made active again elsewhere are not counted.
            get { return npcOff.Count(g => g && !g.activeSelf); }
        }
        internal static bool NpcBoatsHidden { get; private set; }

        /// <summary>
        /// Takes the toggle's state and returns true only when a scan actually ran. Turning the
        /// toggle off reactivates every remembered boat and zeroes the timer, so switching it on
        /// again scans at once.
        /// </summary>
        internal static bool NpcBoats(bool off)
        {
            NpcBoatsHidden = off;
            if (!off)
            {
                foreach (GameObject g in npcOff)
                    if (g) g.SetActive(true);
                npcOff.Clear();
                nextNpc = 0f;
                return false;
            }
            // Scans run at most once every five seconds of real time; calls in between return
            // false and leave boats as they are.
            if (Clock.Real < nextNpc) return false;
            nextNpc = Clock.Real + 5f;
            if (npcField == null)
                npcField = AccessTools.Field(typeof(SaveLoadManager), "npcBoats");
            npcBoats.Clear();
            if (SaveLoadManager.instance)
            {
                // A value that is not an NPCBoatController array gives null, and then only the
                // shifted world's children are used.
                var list = npcField != null ? npcField.GetValue(SaveLoadManager.instance) as NPCBoatController[] : null;
                if (list != null)
                    foreach (var boat in list)
                        if (boat) npcBoats.Add(boat.gameObject);
            }
            var world = Refs.shiftingWorld;
            if (world)
                for (int i = 0; i < world.childCount; i++)
                {
                    Transform t = world.GetChild(i);
                    // Only direct children of the shifted world are looked at; inactive ones are
                    // skipped.
                    if (!t.gameObject.activeSelf) continue;
                    if (t.GetComponent<NPCFishingBoat>() || t.GetComponent<NPCBoatController>())
                        npcBoats.Add(t.gameObject);
                }
            // A boat can come from both sources; the Contains check keeps npcOff free of
            // duplicates. Boats carrying the other mod's component stay active.
            foreach (var g in npcBoats)
            {
                if (!g || !g.activeSelf || OtherModsBoat(g.transform)) continue;
                g.SetActive(false);
                if (!npcOff.Contains(g)) npcOff.Add(g);
            }
            return true;
        }

        /// <summary>
        /// The component is looked up by type name, so no reference to the other mod is needed;
        /// where no such component exists the result is false.
        /// </summary>
        internal static bool OtherModsBoat(Transform boat)
        {
            return boat && boat.GetComponent("BetterNPCFishingBoat");
        }

        /// <summary>
        /// Answered from npcBoatOf once seen, so the components are checked only on the first call
        /// for each instance id.
        /// </summary>
        internal static bool GameNpcBoat(Transform boat)
        {
            int id = boat.GetInstanceID();
            if (npcBoatOf.TryGetValue(id, out bool known)) return known;
            // The whole cache is dropped instead of evicting entries, so it stays bounded; past
            // 4096 entries the next call starts empty.
            if (npcBoatOf.Count > 4096) npcBoatOf.Clear();
            return npcBoatOf[id] = (boat.GetComponent<NPCBoatController>()
                || boat.GetComponent<NPCFishingBoat>()) && !OtherModsBoat(boat);
        }

        private static readonly List<HullBox> playerHulls = new List<HullBox>();
        private static readonly List<UnityEngine.Vector2> playerVelocities = new List<UnityEngine.Vector2>();
        private static readonly List<Transform> playerShips = new List<Transform>();
        /// <summary>
        /// Starts at -1 so the first PlayerHulls call gathers.
        /// </summary>
        internal static float nextHulls = -1f;
        internal static readonly Dictionary<int, Component> hullPartOf = new Dictionary<int, Component>();
        private static readonly Dictionary<int, Rigidbody> bodyOfShip = new Dictionary<int, Rigidbody>();
        internal static IList<UnityEngine.Vector2> PlayerVelocities { get { return playerVelocities; } }
        // The player's ships as hull boxes, gathered again at most this often, in seconds.
        internal static float HullsEvery = 0.5f;
        // When the set was last gathered.
        internal static float HullsAt { get; private set; }
        // The player's ship under their feet, and the last of their ships they were aboard.
        internal static HullBox Aboard { get; private set; }
        internal static HullBox LastShip { get; private set; }
        internal static UnityEngine.Vector2 LastShipVelocity { get; private set; }

        /// <summary>
        /// Between gatherings the same list instance is returned unchanged, so callers must not
        /// modify it. Aboard, LastShip and LastShipVelocity are cleared and set again only when a
        /// gathering runs.
        /// </summary>
        internal static List<HullBox> PlayerHulls()
        {
            if (Clock.Now < nextHulls) return playerHulls;
            nextHulls = Clock.Now + HullsEvery;
            HullsAt = Clock.Now;
            playerHulls.Clear();
            playerVelocities.Clear();
            playerShips.Clear();
            LastShip = null;
            Aboard = null;
            LastShipVelocity = UnityEngine.Vector2.zero;
            // Without the floating origin manager the lists stay empty, since Real needs it to
            // convert positions.
            if (!FloatingOriginManager.instance) return playerHulls;
            // Every registered ship the player owns or is on, not only the one being sailed.
            foreach (var ship in RegisteredShips())
            {
                if (ship && PlayersShip(ship.transform)) playerShips.Add(ship.transform);
            }
            // The boat under the player's feet counts even when it is not among them.
            Transform current = GameState.currentBoat;
            Transform aboard = null;
            if (current)
                for (Transform t = current; t && t != Refs.shiftingWorld && !aboard; t = t.parent)
                    if (t.GetComponent<PurchasableBoat>() || t.GetComponent<BoatRefs>()) aboard = t;
            if (aboard && !playerShips.Contains(aboard)) playerShips.Add(aboard);
            // Remembered, so the last ship sailed stays known once the player has left it.
            if (aboard) lastAboard = aboard;
            // playerHulls and playerVelocities are filled in step, so an index in one matches the
            // other; a ship with no hull part is left out of both.
            foreach (var ship in playerShips)
            {
                HullBox h = HullOf(ship);
                if (h == null) continue;
                UnityEngine.Vector2 velocity = VelocityOf(ship);
                playerHulls.Add(h);
                playerVelocities.Add(velocity);
                if (ship == aboard) Aboard = h;
                // LastShip is set only when the remembered ship is again among playerShips, that
                // is, still bought or boarded; otherwise it stays null.
                if (ship == lastAboard) { LastShip = h; LastShipVelocity = velocity; }
            }
            return playerHulls;
        }

        // The last ship the player was aboard.
        private static Transform lastAboard;

        // A boat's velocity is read from its rigidbody: its own, the one its mooring ropes hold,
        // or one of its children's.
        private static UnityEngine.Vector2 VelocityOf(Transform ship)
        {
            int id = ship.GetInstanceID();
            // A cached body that has since been destroyed compares false, so it is looked up
            // again.
            if (!bodyOfShip.TryGetValue(id, out Rigidbody body) || !body)
            {
                body = ship.GetComponent<Rigidbody>();
                if (!body)
                {
                    BoatMooringRopes m = ship.GetComponent<BoatMooringRopes>();
                    // The first mooring rope's boat rigidbody is preferred over a child's; with
                    // neither, null is cached and the velocity reads as zero.
                    body = m && m.ropes != null && m.ropes.Length > 0 && m.ropes[0]
                        ? m.ropes[0].GetBoatRigidbody()
                        : ship.GetComponentInChildren<Rigidbody>();
                }
                if (bodyOfShip.Count > 256) bodyOfShip.Clear();
                bodyOfShip[id] = body;
            }
            if (!body) return UnityEngine.Vector2.zero;
            // Only the horizontal parts are kept: world x and z become the 2D x and y.
            return new UnityEngine.Vector2(body.velocity.x, body.velocity.z);
        }

        // A ship's hull part, found once and kept by the ship's instance id.
        internal static HullBox HullOf(Transform ship)
        {
            int id = ship.GetInstanceID();
            if (!hullPartOf.TryGetValue(id, out Component found) || !found)
            {
                // Inactive children are searched too, so a hull part on a hidden object is still
                // found; otherwise the first capsule tagged Boat is used.
                found = ship.GetComponentInChildren<HullPlayerCollider>(true);
                if (!found)
                    foreach (CapsuleCollider capsule in ship.GetComponentsInChildren<CapsuleCollider>(true))
                        if (capsule.CompareTag("Boat")) { found = capsule; break; }
                if (hullPartOf.Count > 256) hullPartOf.Clear();
                hullPartOf[id] = found;
            }
            switch (found)
            {
                case HullPlayerCollider _:
                    // The mesh bounds are in the collider's local space; Box carries them into
                    // real coordinates.
                    Mesh mesh = found.GetComponent<MeshCollider>() ? found.GetComponent<MeshCollider>().sharedMesh : null;
                    if (!mesh) return null;
                    return Box(found.transform, mesh.bounds);
                case CapsuleCollider capsule:
                    // For example radius 1 and height 6 along direction 2 (z) give size (2, 2, 6);
                    // a height shorter than the diameter is raised to it.
                    Vector3 size = Vector3.one * capsule.radius * 2f;
                    size[capsule.direction] = Mathf.Max(capsule.height, capsule.radius * 2f);
                    return Box(capsule.transform, new Bounds(capsule.center, size));
            }
            return null;
        }

        private static HullBox Box(Transform t, Bounds local)
        {
            // The three local half-axes are carried into world space with rotation and scale, then
            // flattened onto the ground plane.
            UnityEngine.Vector2 centre = Real(t.TransformPoint(local.center));
            Vector3 e = local.extents;
            Vector3[] axes =
            {
                t.TransformVector(new Vector3(e.x, 0f, 0f)),
                t.TransformVector(new Vector3(0f, e.y, 0f)),
                t.TransformVector(new Vector3(0f, 0f, e.z)),
            };
            UnityEngine.Vector2 length = new UnityEngine.Vector2(axes[0].x, axes[0].z);
            // The longest flattened half-axis gives the heading; if every axis is near vertical
            // the heading falls back to up.
            foreach (Vector3 axis in axes)
            {
                UnityEngine.Vector2 h = new UnityEngine.Vector2(axis.x, axis.z);
                if (h.sqrMagnitude > length.sqrMagnitude) length = h;
            }
            length = length.sqrMagnitude > 1e-6f ? length.normalized : UnityEngine.Vector2.up;
            UnityEngine.Vector2 beam = TraderPlaces.Across(length);
            float over = 0f, across = 0f;
            // Each half-length sums every axis's projection, which bounds the flattened box;
            // half-axes (3,0), (0,0) and (0,1) with heading along x give over 3 and across 1.
            foreach (Vector3 axis in axes)
            {
                UnityEngine.Vector2 h = new UnityEngine.Vector2(axis.x, axis.z);
                over += Mathf.Abs(UnityEngine.Vector2.Dot(h, length));
                across += Mathf.Abs(UnityEngine.Vector2.Dot(h, beam));
            }
            return new HullBox(centre.x, centre.y, length.x, length.y, over, across);
        }

        // From the shifted world to real coordinates, on the ground plane.
        private static UnityEngine.Vector2 Real(Vector3 shifted)
        {
            Vector3 real = FloatingOriginManager.instance.ShiftingPosToRealPos(shifted - VisibleTraders.WorldLag());
            return new UnityEngine.Vector2(real.x, real.z);
        }

        // How far a point lies from a trader's hull box.
        internal static double HullDistance(VisibleTraders.Visual v, UnityEngine.Vector2 p)
        {
            return Rules.BoxDistance(BoxOf(v), p.x, p.y);
        }

        // A trader's own hull box, from its position, heading and size.
        private static HullBox BoxOf(VisibleTraders.Visual v)
        {
            // Size holds the full length and beam, so both are halved to match the half-lengths
            // that Box produces.
            return new HullBox(v.Pos.x, v.Pos.y,
                VisibleTraders.DirOf(v.Yaw).x, VisibleTraders.DirOf(v.Yaw).y, v.Size.x / 2f, v.Size.y / 2f);
        }

        // Whether a leg is clear of the player's hulls.
        internal static bool WayClear(VisibleTraders.Visual v, LanePath leg, bool placeAtEnd)
        {
            if (leg == null) return false;
            // A null leg counts as not clear. The look starts at distance 0 along the leg and
            // tests against the player hulls, gathered now or cached.
            return !TraderWays.Look(leg, 0f, placeAtEnd, PlayerHulls(),
                v.Size.x, v.Size.y, 0f, TraderRep.PassMargin(v), TraderRep.Spare(v)).Blocked;
        }

        // The way one can take out the harbour: the shorter of the clear ways, other than the one skipped.
        internal static int OutWay(VisibleTraders.Visual v, int skip)
        {
            // A port with no harbour gives way 0.
            TraderHarbour h = LaneMap.HarbourOf(v.Port);
            if (h == null) return 0;
            double[] lengths = new double[2];
            for (int w = 1; w <= 2; w++)
            {
                // Ways are numbered 1 and 2, taken from the berth's out legs or else the harbour's
                // anchor legs; a skipped or blocked way gets NaN so Rules.ShorterWay can leave it
                // out.
                LanePath leg = v.Berth != null ? v.Berth.Out(w) : h.AnchorOut(w);
                lengths[w - 1] = w != skip && WayClear(v, leg, false) ? leg.Length : double.NaN;
            }
            return Rules.ShorterWay(lengths);
        }

        // One reading of what is ahead and beside, every quarter of a second.
        internal static void Contacts(VisibleTraders.Visual v, bool ahead)
        {
            // The next reading is due a quarter second later; met is cleared so each ship is met
            // at most once per reading.
            v.NextContact = Clock.Now + 0.25f;
            met.Clear();
            TraderRep.Read(v);
            Beside(v);
            TraderRep.Look(v);
            // Far from the player only the avoidance offset relaxes.
            UnityEngine.Vector2 player = VisibleTraders.PlayerReal();
            // Beyond 1000 units from the player no physics query runs; the offset eases toward
            // zero by one unit per reading once AvoidTill has passed.
            if ((v.Pos - player).magnitude > 1000f)
            {
                if (ahead && Clock.Now > v.AvoidTill) v.Avoid = Mathf.MoveTowards(v.Avoid, 0f, 1f);
                return;
            }
            UnityEngine.Vector2 dir = VisibleTraders.DirOf(v.Yaw);
            Quaternion rot = Quaternion.Euler(0f, v.Yaw, 0f);
            if (ahead)
            {
                // The ahead box reaches at least 20 units, or eight seconds of travel at the
                // current speed; it starts at the bow and is three units wider than the beam on
                // each side.
                float reach = Mathf.Max(20f, v.Speed * 8f);
                int found = Physics.OverlapBoxNonAlloc(
                    VisibleTraders.Shift(v.Pos + dir * (v.Size.x * 0.5f + reach * 0.5f), 2f),
                    new Vector3(v.Size.y / 2f + 3f, 8f, reach / 2f), VisibleTraders.found, rot, ~0, QueryTriggerInteraction.Ignore);
                float lateral = 0f;
                bool blocked = false;
                Vector3 wb = VisibleTraders.Shift(v.Pos, 0f);
                Vector3 wd = new Vector3(TraderPlaces.Across(dir).x, 0f, TraderPlaces.Across(dir).y);
                for (int i = 0; i < found; i++)
                {
                    Collider hit = VisibleTraders.found[i];
                    if (!hit) continue;
                    Rigidbody body = hit.attachedRigidbody;
                    // The copy's own body is skipped; other trader copies count as obstacles but
                    // are never met.
                    if (body && body == v.Copy.Body) continue;
                    bool ours = body && TraderHulls.IsCopy(body);
                    Transform ship = ours ? null : ShipOf(hit);
                    if (!ours && !ship) continue;
                    if (ship && met.Add(ship.GetInstanceID())) Meet(v, ship);
                    // Player ships are met but do not make the trader swerve.
                    if (ship && PlayersShip(ship)) continue;
                    // The signed sideways offset of the hit's centre; the one nearest the trader's
                    // line is kept.
                    float l = Vector3.Dot(hit.bounds.center - wb, wd);
                    if (!blocked || Mathf.Abs(l) < Mathf.Abs(lateral)) lateral = l;
                    blocked = true;
                }
                if (blocked)
                {
                    // An obstacle within one unit of the line is passed on the positive side,
                    // otherwise the trader steers away from it, by twice the beam but at least 12,
                    // for six seconds. With lateral 4 and beam 5, Avoid becomes -12.
                    float side = Mathf.Abs(lateral) < 1f ? 1f : -Mathf.Sign(lateral);
                    v.Avoid = side * Mathf.Max(v.Size.y * 2f, 12f);
                    v.AvoidTill = Clock.Now + 6f;
                }
                else if (Clock.Now > v.AvoidTill) v.Avoid = Mathf.MoveTowards(v.Avoid, 0f, 1f);
            }
            // The beside box covers the hull plus three units all round; hits there only lead to
            // meetings and skip every trader copy.
            int beside = Physics.OverlapBoxNonAlloc(VisibleTraders.Shift(v.Pos, 2f),
                new Vector3(v.Size.y / 2f + 3f, 8f, v.Size.x / 2f + 3f), VisibleTraders.found, rot, ~0,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < beside; i++)
            {
                Collider hit = VisibleTraders.found[i];
                if (!hit) continue;
                Rigidbody body = hit.attachedRigidbody;
                if (body && (body == v.Copy.Body || TraderHulls.IsCopy(body))) continue;
                Transform ship = ShipOf(hit);
                if (ship && met.Add(ship.GetInstanceID())) Meet(v, ship);
            }
        }

        // The player's hulls that overlap this trader's box, with how far apart they are
        // along and across.
        private static void Beside(VisibleTraders.Visual v)
        {
            // Reset before any early return, so a NaN gap or no hulls leaves no stale entries; a
            // reading is meant to hold for half a second.
            v.BesideCount = 0;
            v.BesideTill = Clock.Now + 0.5f;
            double gap = TraderRep.BesideGap(v);
            if (double.IsNaN(gap)) return;
            var hulls = PlayerHulls();
            if (hulls.Count == 0) return;
            HullBox box = BoxOf(v);
            foreach (var h in hulls)
                if (v.BesideCount < v.Beside.Length && Rules.BoxesOverlap(box, h, gap))
                {
                    Rules.BoxApart(box, h, out double along, out double across);
                    v.Beside[v.BesideCount++] = new UnityEngine.Vector2((float)along, (float)across);
                }
        }

        // The ships met in one reading, so each is handled once.
        private static readonly HashSet<int> met = new HashSet<int>();
        // The ship a collider belongs to, kept by its rigidbody.
        private static readonly Dictionary<int, Transform> shipOfBody = new Dictionary<int, Transform>();
        private static readonly List<Collider> theirColliders = new List<Collider>();

        // A ship the player has bought or is aboard.
        internal static bool PlayersShip(Transform ship)
        {
            PurchasableBoat pb = ship.GetComponent<PurchasableBoat>();
            if (pb && pb.isPurchased()) return true;
            Transform current = GameState.currentBoat;
            return current && (current == ship || current.IsChildOf(ship) || ship.IsChildOf(current));
        }

        private static Transform ShipOf(Collider c)
        {
            Rigidbody body = c.attachedRigidbody;
            if (!body) return null;
            int id = body.GetInstanceID();
            // A stored true null means no ship was found and is returned as is; a stored transform
            // since destroyed fails both tests and is looked up again.
            if (shipOfBody.TryGetValue(id, out Transform noted) && (noted || ReferenceEquals(noted, null))) return noted;
            Transform found = null;
            // Walks up from the body and stops at the shifted world; a collider tagged Boat with
            // no boat component above falls back to its body's transform.
            for (Transform t = body.transform; t && t != Refs.shiftingWorld && !found; t = t.parent)
                if (t.GetComponent<PurchasableBoat>() || t.GetComponent<BoatRefs>() || t.GetComponent<NPCBoatController>())
                    found = t;
            if (!found && c.CompareTag("Boat")) found = body.transform;
            if (shipOfBody.Count > 4096) shipOfBody.Clear();
            shipOfBody[id] = found;
            return found;
        }

        // Another ship met: one not the player's is ignored by the copy's colliders; a player's
        // ship that was ignored before collides with the copy again.
        private static void Meet(VisibleTraders.Visual v, Transform ship)
        {
            if (!PlayersShip(ship))
            {
                IgnoreWith(v.Copy, ship);
                return;
            }
            // Collisions are restored only if this copy had ignored the ship, so meeting a
            // player's ship again costs nothing more.
            if (v.Copy.Ignored.Remove(ship.GetInstanceID()))
            {
                theirColliders.Clear();
                ship.GetComponentsInChildren(false, theirColliders);
                foreach (Collider mine in v.Copy.Colliders)
                {
                    if (!mine || !mine.enabled || !mine.gameObject.activeInHierarchy) continue;
                    foreach (Collider other in theirColliders)
                    {
                        // Disabled colliders and triggers are left out.
                        if (!other || !other.enabled || other.isTrigger) continue;
                        Physics.IgnoreCollision(mine, other, false);
                    }
                }
            }
        }

        private static void IgnoreWith(TraderCopy copy, Transform ship)
        {
            // The time is kept under the ship's id; Meet removes that entry once the ship turns
            // out to be the player's.
            copy.Ignored[ship.GetInstanceID()] = Clock.Now;
            theirColliders.Clear();
            ship.GetComponentsInChildren(false, theirColliders);
            foreach (Collider mine in copy.Colliders)
            {
                if (!mine || !mine.enabled || !mine.gameObject.activeInHierarchy) continue;
                foreach (Collider other in theirColliders)
                {
                    if (!other || !other.enabled || other.isTrigger) continue;
                    // Only colliders enabled and active right now are paired; ones enabled later
                    // collide until the next meeting.
                    Physics.IgnoreCollision(mine, other, true);
                }
            }
        }

        // Every boat on the game's own save list, houses left out, taken again every two seconds.
        private static readonly List<PurchasableBoat> saleShips = new List<PurchasableBoat>();
        internal static float nextRegistered;

        internal static List<PurchasableBoat> RegisteredShips()
        {
            // With no save manager or object list the cache empties and the next call rebuilds at
            // once.
            SaveableObject[] objects = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentObjects() : null;
            if (objects == null) { saleShips.Clear(); nextRegistered = 0f; return saleShips; }
            // The list is rebuilt at most every two seconds of real time, skipping houses and
            // destroyed objects.
            if (Clock.Real >= nextRegistered)
            {
                nextRegistered = Clock.Real + 2f;
                saleShips.Clear();
                foreach (SaveableObject o in objects)
                {
                    PurchasableBoat pb = o ? o.GetComponent<PurchasableBoat>() : null;
                    if (pb && !pb.isHouse) saleShips.Add(pb);
                }
            }
            return saleShips;
        }

        // Boats not the player's near a trader are ignored by its colliders; checked every two seconds.
        internal static void SaleShips(VisibleTraders.Visual v)
        {
            v.NextShips = Clock.Now + 2f;
            // Without a save object list nothing is done, yet the next check still waits two
            // seconds.
            if (!SaveLoadManager.instance || SaveLoadManager.instance.GetCurrentObjects() == null) return;
            Vector3 c = VisibleTraders.Shift(v.Pos, 0f);
            foreach (PurchasableBoat b in RegisteredShips())
            {
                if (!b || !b.gameObject.activeInHierarchy || PlayersShip(b.transform)) continue;
                Vector3 d = b.transform.position - c; d.y = 0f;
                // 90000 is 300 squared: boats within 300 units horizontally of the trader are
                // ignored by its colliders.
                if (d.sqrMagnitude < 90000f) IgnoreWith(v.Copy, b.transform);
            }
        }
    }
}
