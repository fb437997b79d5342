using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// The ships and houses the game sells (its PurchasableBoats), by their save number: which the
    /// player owns, their names and regions, the berths ships are sold at, and bringing a ship
    /// back to its berth and its home cleats.
    /// </summary>
    internal static class Pledges
    {
        private struct Place { internal Vector3 local; internal Quaternion turn; }

        /// <summary>A ship counts as in her berth within this many metres of it.</summary>
        private const float BerthReach = 6f;

        private static SaveableObject[] from;
        private static PurchasableBoat[] all = new PurchasableBoat[0];
        /// <summary>Where each ship stood while on sale, in the shifting world's space.</summary>
        private static readonly Dictionary<int, Place> berths = new Dictionary<int, Place>();
        /// <summary>Ships brought home whose cleats were not yet there to tie to.</summary>
        private static readonly List<PurchasableBoat> waiting = new List<PurchasableBoat>();

        /// <summary>
        /// Every ship and house of the loaded game. The array is built again only when the game's
        /// save objects change, so callers may key caches on it.
        /// </summary>
        internal static PurchasableBoat[] All()
        {
            var live = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentObjects() : null;
            if (!ReferenceEquals(live, from) || all.Any(b => !b))
            {
                from = live;
                all = live == null ? new PurchasableBoat[0]
                    : live.Where(o => o).Select(o => o.GetComponent<PurchasableBoat>()).Where(b => b).ToArray();
            }
            return all;
        }

        /// <summary>The ship or house with this save number, or null.</summary>
        internal static PurchasableBoat Find(int index)
        {
            var live = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentObjects() : null;
            if (live == null || index < 0 || index >= live.Length || !live[index]) return null;
            var b = live[index].GetComponent<PurchasableBoat>();
            return b ? b : null;
        }

        /// <summary>The save number, or -1 for an object the game does not save.</summary>
        internal static int Index(PurchasableBoat b)
        {
            var saved = b ? b.GetComponent<SaveableObject>() : null;
            return saved ? saved.sceneIndex : -1;
        }

        internal static bool Owned(PurchasableBoat b) => b && b.isPurchased();

        internal static bool IsShip(PurchasableBoat b) => b && !b.isHouse;

        internal static IEnumerable<PurchasableBoat> OwnShips() => All().Where(b => IsShip(b) && Owned(b));

        /// <summary>A house's region from houses.csv; else, as for ships, the region of the nearest yard.</summary>
        internal static int HouseRegion(int index)
        {
            var row = Content.House(index);
            return row != null ? row.Region : Bottomry.Region(Find(index));
        }

        /// <summary>A house's name from houses.csv, a ship's from hulls.csv, else the object's own.</summary>
        internal static string Name(int index)
        {
            var house = Content.House(index);
            if (house != null) return house.Name;
            var b = Find(index);
            var hull = Content.HullList.FirstOrDefault(h => h.Index == index || (b && h.Object.Length > 0 && h.Object == b.name));
            if (hull != null) return hull.Name;
            return b ? b.name : "lot " + index;
        }

        /// <summary>The island nearest the part, or null when the game has none.</summary>
        internal static Transform Island(Component part)
        {
            if (!part || Refs.islands == null) return null;
            Vector3 at = part.transform.position;
            return Refs.islands.Where(i => i).OrderBy(i => (i.position - at).sqrMagnitude).FirstOrDefault();
        }

        /// <summary>Shows the lot's purchase sign again.</summary>
        internal static void ShowSale(PurchasableBoat b)
        {
            var sign = Fields.Get<GameObject>(b, "purchaseUI");
            if (sign) sign.SetActive(true);
        }

        /// <summary>The lot is no longer the player's: the game saves it unowned, and it is on sale again.</summary>
        internal static void Unown(PurchasableBoat b)
        {
            var saved = b.GetComponent<SaveableObject>();
            if (saved) saved.extraSetting = false;
            ShowSale(b);
        }

        /// <summary>Takes down the berth of every ship on sale not yet known; the game puts those in their berths.</summary>
        internal static void RecordBerths()
        {
            if (!Refs.shiftingWorld) return;
            foreach (var b in All())
            {
                int index = Index(b);
                if (!IsShip(b) || Owned(b) || index < 0 || berths.ContainsKey(index) || Rentals.Is(b)) continue;
                berths[index] = new Place
                {
                    local = Refs.shiftingWorld.InverseTransformPoint(b.transform.position),
                    turn = b.transform.rotation
                };
            }
        }

        /// <summary>The ship's berth in the world now; false when it was never seen there.</summary>
        internal static bool Berth(PurchasableBoat b, out Vector3 berth, out Quaternion rotation)
        {
            berth = Vector3.zero;
            rotation = Quaternion.identity;
            if (!b || !Refs.shiftingWorld || !berths.TryGetValue(Index(b), out var place)) return false;
            berth = Refs.shiftingWorld.TransformPoint(place.local);
            rotation = place.turn;
            return true;
        }

        /// <summary>Another ship lies in the berth.</summary>
        internal static bool BerthTaken(PurchasableBoat b, Vector3 berth)
        {
            return All().Any(o => IsShip(o) && o != b && (o.transform.position - berth).magnitude < BerthReach);
        }

        /// <summary>The ship goes home once her berth is free (SendHomeLater).</summary>
        internal static void HomeLater(PurchasableBoat b)
        {
            int index = Index(b);
            if (World.Ready && index > 0 && !World.State.homeLater.Contains(index)) World.State.homeLater.Add(index);
        }

        /// <summary>Sends home each ship that waited for her berth, once it is free.</summary>
        internal static void SendHomeLater()
        {
            if (!World.Ready || World.State.homeLater.Count == 0 || ForcedMove.Busy) return;
            foreach (int index in World.State.homeLater.ToArray())
            {
                var b = Find(index);
                if (!b || Owned(b)) { World.State.homeLater.Remove(index); continue; }
                if (!Berth(b, out var berth, out _) || BerthTaken(b, berth)) continue;
                World.State.homeLater.Remove(index);
                ForcedMove.Home(b);
            }
        }

        /// <summary>The ship's home cleats, front and back, that are there to tie to.</summary>
        internal static GPButtonDockMooring[] HomeCleats(PurchasableBoat b)
        {
            var ropes = b ? b.GetComponent<BoatMooringRopes>() : null;
            if (!ropes || !ropes.mooringFront || !ropes.mooringBack) return new GPButtonDockMooring[0];
            return new[] { ropes.mooringFront.GetComponent<GPButtonDockMooring>(), ropes.mooringBack.GetComponent<GPButtonDockMooring>() }
                .Where(c => c).ToArray();
        }

        /// <summary>
        /// Ties the ship to her home cleats, each with the nearest rope still loose. Cleats not yet
        /// in the scene are tried again by TieWaiting.
        /// </summary>
        internal static void TieHome(PurchasableBoat b)
        {
            var ropes = b ? b.GetComponent<BoatMooringRopes>() : null;
            var cleats = HomeCleats(b);
            if (!ropes || ropes.ropes == null || cleats.Length == 0) return;
            if (cleats.Any(c => !c.gameObject.activeInHierarchy))
            {
                if (!waiting.Contains(b)) waiting.Add(b);
                return;
            }
            waiting.Remove(b);
            foreach (var cleat in cleats)
            {
                if (CleatTaken(cleat)) continue;
                var rope = ropes.ropes.Where(r => r && !r.IsMoored() && !r.held)
                    .OrderBy(r => (r.transform.position - cleat.transform.position).sqrMagnitude).FirstOrDefault();
                if (rope) rope.MoorTo(cleat);
            }
        }

        /// <summary>Ties the ships whose cleats were missing, now that they may be there.</summary>
        internal static void TieWaiting()
        {
            waiting.RemoveAll(b => !b);
            foreach (var b in waiting.ToArray()) TieHome(b);
        }

        /// <summary>The cleat the rope is moored to, or null.</summary>
        internal static Transform MooredTo(PickupableBoatMooringRope r)
        {
            if (!r || !r.IsMoored()) return null;
            var body = r.GetComponent<Rigidbody>();
            if (!body) return null;
            var cleat = Object.FindObjectsOfType<GPButtonDockMooring>()
                .FirstOrDefault(c => c.spring && c.spring.connectedBody == body);
            return cleat ? cleat.transform : null;
        }

        /// <summary>A rope is moored to the cleat.</summary>
        internal static bool CleatTaken(GPButtonDockMooring cleat) => cleat && cleat.spring && cleat.spring.connectedBody;

        /// <summary>The port whose dock the ship is moored at, or null when she is not tied at a port.</summary>
        internal static Port TiedPort(PurchasableBoat b)
        {
            var ropes = b ? b.GetComponent<BoatMooringRopes>() : null;
            if (!ropes || ropes.ropes == null || Port.ports == null) return null;
            foreach (var rope in ropes.ropes)
            {
                var cleat = MooredTo(rope);
                if (!cleat) continue;
                var port = Port.ports.Where(p => p).OrderBy(p => (p.transform.position - cleat.position).sqrMagnitude).FirstOrDefault();
                if (port && (port.transform.position - cleat.position).magnitude < 500f) return port;
            }
            return null;
        }
    }
}
