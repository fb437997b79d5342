using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Canvas packs and the rigging of tarps. With a pack in hand, R at a tie spot (a nailed item
    /// or a part of a ship) marks it; with three or more marked, E rigs the tarp between them and
    /// the pack is used up. The pack itself is an item of its own prefab slot.
    /// </summary>
    internal static class Tarps
    {
        internal const int PackIndex = 642;
        /// <summary>
        /// The pack is copied from this plain item prefab.
        /// </summary>
        private const int SourceIndex = 120;
        private const int PackValue = 40;
        private const float SameSpot = 0.1f;

        private struct Spot
        {
            internal Transform Anchor;
            internal ShipItem Item;
            internal Vector3 At;
        }

        private static GameObject template;
        private static readonly List<Spot> spots = new List<Spot>();
        private static ShipItem rigging;

        /// <summary>
        /// The pack prefab. It is registered with the prefab directory the first time it is asked
        /// for once the directory exists.
        /// </summary>
        internal static GameObject PackTemplate
        {
            get
            {
                if (!template && PrefabsDirectory.instance) Register(PrefabsDirectory.instance);
                return template;
            }
        }

        internal static bool Registered => (bool)PackTemplate;

        /// <summary>
        /// Puts the pack into its prefab slot, lengthening the directory if needed. A slot that
        /// another mod took leaves packs off.
        /// </summary>
        internal static void Register(PrefabsDirectory directory)
        {
            if (template || !directory || directory.directory == null) return;
            GameObject[] all = directory.directory;
            if (all.Length > PackIndex && all[PackIndex])
            {
                if (all[PackIndex].name.EndsWith("canvas pack", StringComparison.Ordinal)) { template = all[PackIndex]; return; }
                Plugin.Log?.LogError($"Prefab slot {PackIndex} is used by another mod; canvas packs are disabled.");
                return;
            }
            if (all.Length <= SourceIndex || !all[SourceIndex] || !all[SourceIndex].GetComponent<ShipItem>())
            {
                Plugin.Log?.LogError("Canvas pack source prefab missing; canvas packs are disabled.");
                return;
            }
            try
            {
                GameObject holder = new GameObject("EconomyOverhaul canvas pack template");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                GameObject pack = UnityEngine.Object.Instantiate(all[SourceIndex], holder.transform, false);
                pack.name = $"{PackIndex} canvas pack";
                pack.transform.localPosition = Vector3.zero;
                pack.transform.localRotation = Quaternion.identity;
                ShipItem item = pack.GetComponent<ShipItem>();
                item.name = "canvas pack";
                item.value = PackValue;
                item.amount = 0f;
                item.health = Rules.TarpFullHealth;
                item.sold = false;
                pack.GetComponent<SaveablePrefab>().prefabIndex = PackIndex;
                foreach (MeshRenderer r in pack.GetComponentsInChildren<MeshRenderer>(true))
                    if (r.sharedMaterial) r.sharedMaterial = new Material(r.sharedMaterial) { name = "canvas pack", color = TarpColours.Default };
                if (all.Length <= PackIndex) directory.directory = all = SaveLoadManager.ResizeArray(all, PackIndex + 1);
                all[PackIndex] = pack;
                template = pack;
                Plugin.Log?.LogInfo($"Registered the canvas pack ({PackIndex}).");
            }
            catch (Exception e)
            {
                template = null;
                Plugin.Log?.LogError("Canvas pack registration failed; packs are disabled. " + e);
            }
        }

        internal static bool IsPack(ShipItem item)
        {
            if (!item || !Registered) return false;
            SaveablePrefab prefab = item.GetComponent<SaveablePrefab>();
            return prefab && prefab.prefabIndex == PackIndex;
        }

        /// <summary>
        /// A sold pack with the given health, put down at a spot and saved with the game.
        /// </summary>
        internal static ShipItem SpawnPack(Vector3 at, float health)
        {
            if (!Registered) return null;
            Transform root = FloatingOriginManager.instance ? FloatingOriginManager.instance.transform : null;
            GameObject go = UnityEngine.Object.Instantiate(PackTemplate, at + Vector3.up * 0.1f, Quaternion.identity, root);
            ShipItem pack = go.GetComponent<ShipItem>();
            pack.sold = true;
            pack.health = Mathf.Clamp(health, 0f, Rules.TarpFullHealth);
            go.GetComponent<SaveablePrefab>().RegisterToSave();
            return pack;
        }

        /// <summary>
        /// The saved object a transform belongs to (a ship), or null.
        /// </summary>
        internal static SaveableObject ShipOf(Transform t)
        {
            return t ? t.GetComponentInParent<SaveableObject>() : null;
        }

        /// <summary>
        /// The ship's embark collider that leads onto its deck, the player's one first.
        /// </summary>
        internal static BoatEmbarkCollider Link(Transform ship)
        {
            if (!ship) return null;
            SaveableObject saved = ShipOf(ship);
            Transform root = saved ? saved.transform : ship.root;
            return root.GetComponentsInChildren<BoatEmbarkCollider>(true)
                .Where(c => c.walkCollider)
                .OrderBy(c => c.CompareTag("EmbarkColPlayer") ? 0 : 1)
                .FirstOrDefault();
        }

        /// <summary>
        /// Each frame: a pack let go drops its marked spots, and E with three or more spots rigs.
        /// </summary>
        internal static void Watch(GoPointer pointer)
        {
            ShipItem held = pointer ? pointer.GetHeldItem() as ShipItem : null;
            if (!IsPack(held))
            {
                if (spots.Count > 0) spots.Clear();
                rigging = null;
                return;
            }
            if (held != rigging) { spots.Clear(); rigging = held; }
            spots.RemoveAll(s => !s.Anchor);
            if (spots.Count >= 3 && Input.GetKeyDown(KeyCode.E)) Rig(held);
        }

        internal static int SpotCount => spots.Count;

        /// <summary>
        /// The pack in hand as Watch last saw it, or null.
        /// </summary>
        internal static ShipItem HeldPack => rigging;

        /// <summary>
        /// R with a pack in hand at a button: a nailed item or a part of a ship becomes a tie
        /// spot. False when the button can take no tie.
        /// </summary>
        internal static bool Tie(ShipItem pack, GoPointerButton at)
        {
            if (!IsPack(pack) || !at) return false;
            ShipItem item = at as ShipItem;
            if (item ? !item.nailed : !ShipOf(at.transform)) return false;
            if (pack != rigging) { spots.Clear(); rigging = pack; }
            Vector3 point = at.transform.position;
            if (spots.Any(s => (s.At - point).sqrMagnitude < SameSpot * SameSpot))
            {
                Notice.Show("That spot is already tied.");
                return true;
            }
            spots.Add(new Spot { Anchor = at.transform, Item = item, At = point });
            Notice.Show("Tie spot " + spots.Count + " set. " + (spots.Count >= 3 ? "E rigs the tarp." : "Tie 3 or more."));
            return true;
        }

        /// <summary>
        /// Spreads a tarp over the marked spots in the order they were tied; it takes the pack's
        /// health and the colour setting.
        /// </summary>
        private static void Rig(ShipItem pack)
        {
            SaveableObject ship = spots.Select(s => ShipOf(s.Anchor)).FirstOrDefault(s => s) ?? ShipOf(pack.currentActualBoat);
            Transform parent = ship ? ship.transform : Refs.shiftingWorld;
            var corners = new List<float>();
            foreach (Spot s in spots)
            {
                Vector3 at = s.Anchor ? s.Anchor.position : s.At;
                Vector3 local = parent ? parent.InverseTransformPoint(at) : at;
                corners.AddRange(new[] { local.x, local.y, local.z });
            }
            TarpState state = new TarpState
            {
                ship = ship ? ship.sceneIndex : -1,
                corners = corners.ToArray(),
                turns = new float[spots.Count],
                wear = Rules.TarpFullHealth - Mathf.Clamp(pack.health, 0f, Rules.TarpFullHealth)
            };
            TarpCloth.Make(state, parent, spots.Select(s => s.Item).ToArray(), TarpColours.Current);
            spots.Clear();
            rigging = null;
            pack.DestroyItem();
            Notice.Show("Tarp rigged.");
        }

        /// <summary>
        /// Unties every tarp tied to the item; each comes down as a pack beside it. Returns how
        /// many.
        /// </summary>
        internal static int UntieFrom(ShipItem item)
        {
            if (!item) return 0;
            spots.RemoveAll(s => s.Item == item);
            int n = 0;
            foreach (TarpCloth cloth in TarpCloth.All.ToArray())
            {
                if (!cloth || cloth.Tied == null || !cloth.Tied.Contains(item)) continue;
                cloth.Recover(item.transform.position);
                n++;
            }
            return n;
        }

        /// <summary>
        /// A pole was taken away (away) or set in a new place: it leaves the spots being tied, and
        /// cargo measures its cover again.
        /// </summary>
        internal static void PoleMoved(ShipItem pole, bool away)
        {
            if (away) spots.RemoveAll(s => s.Item == pole);
            CargoCondition.CoverChangedAll();
        }
    }
}
