using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul {

    // Moving the body while the world behind it serves boats: the nearest
    // dinghy when the watch brings the player in, the hull when ships are
    // delivered. Every teleport runs under a blackscreen, so geometry that
    // streams in lazily is never seen unloaded.
    internal static class ForcedMove {
        internal static bool Busy;
        internal static bool Moving;
        internal const string BlackScreen = "\n\n\nThey've come\nto take your debt";
        private static readonly List<Trip> trips = new List<Trip>();
        private static bool movePlayer;
        private static readonly MethodInfo disembark =
            AccessTools.Method(typeof(PlayerEmbarkerNew), "PlayerDisembark");

        private sealed class Trip {
            internal PurchasableBoat ship;
            internal bool sunk;
            internal bool restore;
            internal List<ShipItem> ghosts;
        }

        internal static bool Aboard(PurchasableBoat b) {
            return b && GameState.currentBoat
                && GameState.currentBoat.IsChildOf(b.transform);
        }

        // Out of an unowned lot: a lapsed house steps out the way you came,
        // a boat goes back to its berth unless it is tied at a port.
        internal static void Release(PurchasableBoat b) {
            if (b.isHouse) {
                if (GameState.currentHouse
                    && GameState.currentHouse.transform.IsChildOf(b.transform)) {
                    Plugin.Instance.StartCoroutine(OutOfHouse(b));
                }
                b.GetComponent<SaveableObject>().extraSetting = false;
                Pledges.ShowSale(b);
                return;
            }
            bool aboard = Aboard(b);
            Pledges.Unown(b);
            // Tied at ownable docks the ship just labels itself for sale
            // where the game put it: no teleport, no restow.
            bool priced = Pledges.TiedPort(b) != null;
            Queue(aboard, priced ? null : b, false, false, null);
        }

        // Queues a move of the player, of a ship, or both, and starts the
        // run if none is going.
        internal static void Queue(bool player, PurchasableBoat ship,
            bool sunk = false, bool restore = false, List<ShipItem> ghosts = null) {
            if (!player && !ship) {
                return;
            }
            // Or-ed in, so a later request without the player never cancels an earlier one that
            // asked for it.
            movePlayer |= player;
            // A ship already queued keeps its first trip's flags; a second request for the same
            // ship adds nothing.
            if (ship && trips.All(t => t.ship != ship)) {
                trips.Add(new Trip {
                    ship = ship, sunk = sunk, restore = restore, ghosts = ghosts
                });
            }
            if (!Busy) {
                Busy = true;
                Plugin.Instance.StartCoroutine(Run());
            }
        }

        private static IEnumerator Run() {
            bool faded = false;
            try {
                // Waiting a frame lets a caller queue further moves in the same frame, so they
                // share one fade instead of each getting its own.
                yield return null;
                Moving = true;
                while (movePlayer || trips.Count > 0) {
                    bool player = movePlayer;
                    // The queue is snapshotted and cleared before any yield, so moves queued
                    // during this pass start a new pass of the loop rather than being lost or run
                    // twice.
                    var ships = trips.ToArray();
                    movePlayer = false;
                    trips.Clear();
                    // Open panels and sleep are closed first, so nothing the game shows stays on
                    // top of or reacts to the teleport.
                    if (CurrencyExchangeUI.instance
                        && CurrencyExchangeUI.instance.uiActive) {
                        CurrencyExchangeUI.instance.CloseUI();
                    }
                    RentalPanel.Close();
                    if (GameState.sleeping && Sleep.instance) {
                        Sleep.instance.WakeUp();
                    }
                    faded = true;
                    SetText(BlackScreen);
                    yield return Blackout.FadeTo(1f, 0.3f);
                    if (player) {
                        yield return ToNearestShip();
                    }
                    foreach (var trip in ships) {
                        if (trip.ship) {
                            yield return ToBerth(trip);
                        }
                    }
                    yield return Blackout.FadeTo(0f, 0.3f);
                    faded = false;
                    SetText("");
                }
            } finally {
                Busy = false;
                Moving = false;
                movePlayer = false;
                trips.Clear();
                SetText("");
                if (faded && Plugin.Instance) {
                    // A plugin teardown kills this mid-screen; do not leave
                    // the game black behind it.
                    Plugin.Instance.StartCoroutine(Blackout.FadeTo(0f, 0.3f));
                }
            }
        }

        private static void SetText(string text) {
            if (Sleep.instance && Sleep.instance.recoveryText) {
                Sleep.instance.recoveryText.text = text;
            }
        }

        // To the nearest owned ship, or else to the nearest recovery port.
        internal static IEnumerator ToNearestShip() {
            var view = Refs.observerMirror
                ? Refs.observerMirror.transform : null;
            var body = Refs.charController
                ? Refs.charController.transform : null;
            if (!view || !body) {
                yield break;
            }
            PurchasableBoat ship = Pledges.OwnShips()
                .Where(s => !GameState.currentBoat
                    || !GameState.currentBoat.IsChildOf(s.transform))
                .OrderBy(s => (s.transform.position - view.position).sqrMagnitude)
                .FirstOrDefault();
            Transform port = ship ? null : NearestRecoveryPort(view.position);
            if (!ship && !port) {
                yield break;
            }
            bool recovering = GameState.recovering;
            // Recovering is raised for the whole move and put back to its earlier value in the
            // finally, even if the coroutine is stopped.
            GameState.recovering = true;
            try {
                if (GameState.currentBoat) {
                    var controller = Object.FindObjectOfType<PlayerEmbarkerNew>();
                    if (controller && disembark != null) {
                        disembark.Invoke(controller, null);
                    }
                }
                // The body is first parked 200 m above the landing so the player is not inside or
                // under geometry while the area loads.
                PutBody(Landing(ship, port) + Vector3.up * 200f);
                for (int i = 0; i < 3; i++) {
                    yield return new WaitForFixedUpdate();
                }
                yield return new WaitForSecondsRealtime(0.5f);
                float waited = 0f;
                // Scene loading is waited on for at most 30 s of real time; past that the drop
                // goes ahead anyway.
                while (GameState.loadingScenes > 0 && waited < 30f) {
                    yield return null;
                    waited += Time.unscaledDeltaTime;
                }
                // Up to 60 frames for the ship to switch itself on before forcing it.
                for (int i = 0; i < 60 && ship
                    && !ship.gameObject.activeInHierarchy; i++) {
                    yield return null;
                }
                if (ship && !ship.gameObject.activeInHierarchy) {
                    // A ship still switched off is switched on through its
                    // horizon's parent before standing on it.
                    var horizon = ship.GetComponentInChildren<BoatHorizon>(true);
                    if (horizon) {
                        horizon.transform.parent.gameObject.SetActive(true);
                    }
                    yield return new WaitForFixedUpdate();
                }
                // Let the deck's colliders come in before going down.
                for (int i = 0; i < 10 && ship
                    && !DeckDrop(ship).HasValue; i++) {
                    yield return new WaitForFixedUpdate();
                }
                PutBody(Landing(ship, port));
                if (!ship) {
                    body.rotation = port.rotation;
                }
                yield return new WaitForSeconds(0.5f);
                if (ship && GameState.playing) {
                    // Give the game a moment to claim the boat; if it does
                    // not, drop again and board by hand, and as a last
                    // resort drop above the hull's origin.
                    float claim = 0f;
                    // Up to about one second of game time for the game to register the player as
                    // aboard.
                    while (claim < 1f && !Aboard(ship)) {
                        yield return null;
                        claim += Time.deltaTime;
                    }
                    if (!Aboard(ship)) {
                        PutBody(DropPoint(ship));
                        yield return null;
                        Board(ship);
                        yield return new WaitForSeconds(0.5f);
                    }
                    if (!Aboard(ship)) {
                        PutBody(ship.transform.position + Vector3.up * 10f);
                        yield return new WaitForSeconds(1f);
                    }
                }
            } finally {
                GameState.recovering = recovering;
            }
        }

        // The drop point on the ship, or the port's own position.
        private static Vector3 Landing(PurchasableBoat ship, Transform port) {
            return ship ? DropPoint(ship) : port.position;
        }

        // Board as if walking on: the embarker sees the sea trigger, then
        // the deck.
        private static void Board(PurchasableBoat ship) {
            var embarker = Object.FindObjectOfType<PlayerEmbarkerNew>();
            var link = Link(ship);
            var fromSea = link && link.GetComponent<Collider>()
                ? link.GetComponent<Collider>() : null;
            var aboard = link
                ? link.walkCollider.GetComponentsInChildren<Collider>()
                    .FirstOrDefault(c => !c.isTrigger
                        && c.transform != link.walkCollider.transform)
                : null;
            if (!embarker || !fromSea || !aboard) {
                return;
            }
            embarker.ObserverTriggerEnter(fromSea);
            embarker.OnTriggerEnter(aboard);
        }

        private static void PutBody(Vector3 position) {
            var cc = Refs.charController;
            // The character controller is switched off while the position is set, then put back to
            // its previous enabled state.
            bool enabled = cc.enabled;
            cc.enabled = false;
            cc.transform.position = position;
            cc.enabled = enabled;
        }

        // A level spot on the deck, a little above it. Ships with no such
        // spot fall back to above their own origin.
        internal static Vector3 DropPoint(PurchasableBoat ship) {
            return DeckDrop(ship) ?? ship.transform.position + Vector3.up * 10f;
        }

        // The level, unbroken deck nearest the middle of the hull: ray
        // down through the walk collider in local level space and accept
        // only a spot whose neighbours hit the same collider within half
        // a metre of its height. Landing on the seabed is what a naive
        // drop at the hull's origin does to dock sections whose meshes do
        // not span their colliders.
        private static Vector3? DeckDrop(PurchasableBoat ship) {
            var link = Link(ship);
            var walk = link ? link.walkCollider : null;
            var level = link ? link.transform.parent : null;
            if (walk && level) {
                // Spots are tried outward from the centre, at 0, 1.5, 3, 4.5 and 6 m along the
                // local axes; the first level spot wins.
                float[] radii = {0f, 1.5f, 3f, 4.5f, 6f};
                for (int i = 0; i < radii.Length; i++) {
                    var offsets = radii[i] == 0f
                        ? new[] {Vector2.zero}
                        : new[] {
                            new Vector2(radii[i], 0f),
                            new Vector2(-radii[i], 0f),
                            new Vector2(0f, radii[i]),
                            new Vector2(0f, -radii[i])
                        };
                    for (int j = 0; j < offsets.Length; j++) {
                        var at = offsets[j];
                        var top = Surface(walk, at.x, at.y);
                        if (!top.HasValue) {
                            continue;
                        }
                        float deck = walk.InverseTransformPoint(top.Value.point).y;
                        // Four neighbours 0.4 m away must hit the same collider within 0.5 m of
                        // the spot's local height; a spot at 2.0 with one neighbour at 2.6 is
                        // rejected.
                        bool flat = new[] {
                            new Vector2(0.4f, 0f), new Vector2(-0.4f, 0f),
                            new Vector2(0f, 0.4f), new Vector2(0f, -0.4f)
                        }.All(o => {
                            var hit = Surface(walk, at.x + o.x, at.y + o.y);
                            return hit.HasValue
                                && hit.Value.collider == top.Value.collider
                                && Mathf.Abs(walk.InverseTransformPoint(
                                    hit.Value.point).y - deck) <= 0.5f;
                        });
                        if (flat) {
                            // The spot is taken into the parent's space and raised 1.5 m, so the
                            // body drops onto the deck.
                            return level.TransformPoint(
                                walk.InverseTransformPoint(top.Value.point))
                                + Vector3.up * 1.5f;
                        }
                    }
                }
            }
            return null;
        }

        // The boat's embark collider that has a walk collider, the
        // player's one first.
        private static BoatEmbarkCollider Link(PurchasableBoat ship) {
            return ship.GetComponentsInChildren<BoatEmbarkCollider>(true)
                .Where(c => c.walkCollider)
                .OrderBy(c => c.CompareTag("EmbarkColPlayer") ? 0 : 1)
                .FirstOrDefault();
        }

        private static RaycastHit? Surface(Transform walk, float x, float z) {
            // The ray starts 15 m above the local point and runs 40 m down, reaching 25 m below
            // it; triggers and colliders outside the walk hierarchy are ignored.
            var hits = Physics.RaycastAll(
                walk.TransformPoint(new Vector3(x, 15f, z)), -walk.up, 40f,
                ~0, QueryTriggerInteraction.Ignore)
                .Where(h => h.collider.transform.IsChildOf(walk))
                .OrderBy(h => h.distance).ToArray();
            return hits.Length > 0 ? (RaycastHit?)hits[0] : null;
        }

        internal static void Home(PurchasableBoat b) {
            if (b && Plugin.Instance) {
                Plugin.Instance.StartCoroutine(ToBerth(new Trip {ship = b}));
            }
        }

        // Recovery's list of ports, and the port nearest a point.
        private static Transform NearestRecoveryPort(Vector3 from) {
            var ports = Fields.Find(typeof(Recovery), "ports").GetValue(null)
                as List<RecoveryPort>;
            return ports == null ? null : ports.Where(p => p)
                .OrderBy(p => (p.transform.position - from).sqrMagnitude)
                .Select(p => p.transform).FirstOrDefault();
        }

        // Out of a lapsed house, to the recovery point nearest it.
        private static IEnumerator OutOfHouse(PurchasableBoat house) {
            Transform spot = NearestRecoveryPort(house.transform.position);
            if (!spot) {
                yield break;
            }
            yield return Blackout.FadeTo(1f, 0.3f);
            Refs.observerMirror.transform.position = spot.position;
            Refs.observerMirror.transform.rotation = spot.rotation;
            PutBody(spot.position);
            Refs.charController.transform.rotation = spot.rotation;
            yield return new WaitForFixedUpdate();
            yield return Blackout.FadeTo(0f, 0.3f);
        }

        private static IEnumerator ToBerth(Trip trip) {
            var b = trip.ship;
            if (trip.ghosts != null) {
                // Copies of the boat's items left on the store's shelf go.
                foreach (var ghost in trip.ghosts) {
                    var saved = ghost
                        ? ghost.GetComponent<SaveablePrefab>() : null;
                    // Only copies whose parent id is -3 are destroyed; other copies are left in
                    // place.
                    if (saved && saved.GetParentObject() == -3) {
                        ghost.DestroyItem();
                    }
                }
            }
            var moorings = b.GetComponent<BoatMooringRopes>();
            var damage = b.GetComponent<BoatDamage>();
            if (trip.restore && damage) {
                // A restored lot comes back sound.
                damage.hullDamage = 0f;
            }
            Vector3 berth;
            Quaternion rotation;
            bool known = Pledges.Berth(b, out berth, out rotation);
            // A ship afloat stays put with no berth known, or when restored
            // at its home cleats already; a taken berth is tried again
            // later. A sunk ship always goes back.
            bool staysPut = !trip.sunk && (!known
                || (trip.restore && Rentals.AtHomeCleats(b)));
            // A taken berth is deferred through HomeLater and counts as handled, so this pass does
            // not move the ship.
            if (!staysPut && known && !trip.sunk && Pledges.BerthTaken(b, berth)) {
                Pledges.HomeLater(b);
                staysPut = true;
            }
            if (!staysPut) {
                bool recovering = GameState.recovering;
                GameState.recovering = true;
                try {
                    // Untie whatever the repossessor left behind and
                    // present a calm hull.
                    if (moorings) {
                        moorings.UnmoorAllRopes();
                        if (moorings.GetAnchorController()) {
                            moorings.GetAnchorController().ResetAnchor();
                        }
                    }
                    if (damage) {
                        damage.waterLevel = 0f;
                        damage.enabled = true;
                    }
                    // Pairs of physics steps between steps let ropes, anchor and damage settle
                    // before the next change.
                    yield return new WaitForFixedUpdate();
                    yield return new WaitForFixedUpdate();
                    // The berth is read again after the physics steps, so the position comes from
                    // its current value.
                    if (known && Pledges.Berth(b, out berth, out rotation)) {
                        b.transform.position = berth;
                    }
                    if (trip.sunk && damage) {
                        // Put it back at the attitude it sank in.
                        var sinkTurn = damage.GetSinkRotation();
                        // A quaternion with squared length at or below 0.5, such as an all-zero
                        // one, is not applied as a rotation.
                        if ((sinkTurn.x * sinkTurn.x + sinkTurn.y * sinkTurn.y
                            + sinkTurn.z * sinkTurn.z + sinkTurn.w * sinkTurn.w) > 0.5f) {
                            b.transform.rotation = sinkTurn;
                        }
                        var stores = b.GetComponent<BoatLocalItems>();
                        if (stores) {
                            stores.SetItemsLoaded(false);
                        }
                    }
                    yield return new WaitForFixedUpdate();
                    yield return new WaitForFixedUpdate();
                    if (known) {
                        b.transform.rotation = rotation;
                    }
                    Pledges.TieHome(b);
                    yield return new WaitForFixedUpdate();
                    yield return new WaitForFixedUpdate();
                } finally {
                    GameState.recovering = recovering;
                }
            }
            // Restore runs even when the ship was not moved.
            if (trip.restore) {
                Rentals.Restore(b);
            }
        }
    }
}
