/*
 * Builds trigger boxes over a trade office's wharf and stores them, with a drop origin for each,
 * on the wharf record. MakeAreas fits one box around the collider corners of each group of deck
 * pieces and adds one for every square spot. Delivers, Place, Goods and AtPort all read those same
 * arrays, so nothing is placed or found until MakeAreas has run. OnDeck overlap-tests every box,
 * resolves each hit to a Good, and drops held, stowed and duplicate goods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    // wharf cargo: trigger areas over the trade office's wharf, where traded goods are
    // set down and where the goods lying on the deck are looked up.
    internal static class WharfGoods
    {
        // one BoxCollider per group of deck pieces, plus one for every square spot of
        // the wharf.
        internal static void MakeAreas(OfficeWharves.Wharf w, Transform root, List<List<GameObject>> groups)
        {
            // areas and origins grow in step, so origin i is the drop point for area i.
            var areas = new List<BoxCollider>();
            var origins = new List<Vector3>();
            foreach (var group in groups)
            {
                var pieces = group.Where(p => p && p.GetComponent<Collider>()).ToList();
                if (pieces.Count == 0) continue;
                Vector3 first = pieces[0].transform.position;
                // The box is aligned with the line from the first piece to the last, flattened so
                // it stays level.
                Vector3 axis = pieces[pieces.Count - 1].transform.position - first;
                axis.y = 0f;
                if (axis.sqrMagnitude < 0.01f) axis = pieces[0].transform.forward;    // one piece, or they're not strung out
                axis.y = 0f;
                // If the piece's forward is vertical, flattening leaves nothing, and LookRotation
                // needs a nonzero direction, so world forward is used.
                if (axis.sqrMagnitude < 0.01f) axis = Vector3.forward;
                Quaternion turn = Quaternion.LookRotation(axis.normalized, Vector3.up);
                Quaternion inverse = Quaternion.Inverse(turn);
                // min starts at +MaxValue and max at -MaxValue, so the first corner sets both.
                Vector3 min = Vector3.one * float.MaxValue, max = -min;
                float top = 0f;
                foreach (GameObject piece in pieces)
                {
                    top += piece.transform.position.y;
                    var collider = piece.GetComponent<Collider>();
                    // A collider that is neither a box nor a mesh collider with a mesh counts as a
                    // zero-size bounds at the piece's pivot.
                    Bounds local = collider is BoxCollider box ? new Bounds(box.center, box.size) : collider is MeshCollider mesh && mesh.sharedMesh ? mesh.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                    for (int i = 0; i < 8; i++)   // every corner of each collider, in the wharf's frame
                    {
                        // The three low bits of i pick each axis's sign: i = 5 (binary 101) gives
                        // (+1, -1, +1). Each corner is made relative to first and turned back into
                        // the box's frame, so min and max describe an oriented box.
                        Vector3 corner = inverse * (piece.transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))) - first);
                        min = Vector3.Min(min, corner);
                        max = Vector3.Max(max, corner);
                    }
                }
                // top is the mean pivot height of the pieces, not the top of their colliders.
                top /= pieces.Count;
                Vector3 center = first + turn * new Vector3((min.x + max.x) / 2f, 0f, (min.z + max.z) / 2f);
                // The area runs from 0.6 below top to 3 above it: top 2 gives 1.4 to 5, a height
                // of 3.6 centred at 3.2.
                float lowest = top - 0.6f;
                float highest = top + 3f;
                var area = new GameObject("trade office wharf cargo area") { layer = 2 };   // Ignore Raycast
                area.transform.SetParent(root, false);
                Vector3 lossy = root.lossyScale;
                // Cancels the root's scale so the size set below counts in world units.
                area.transform.localScale = new Vector3(1f / lossy.x, 1f / lossy.y, 1f / lossy.z);
                area.transform.SetPositionAndRotation(new Vector3(center.x, (lowest + highest) / 2f, center.z), turn);
                var areaBox = area.AddComponent<BoxCollider>();
                areaBox.isTrigger = true;
                areaBox.size = new Vector3(max.x - min.x, highest - lowest, max.z - min.z);
                areas.Add(areaBox);
                // Goods are dropped 0.3 above the mean deck height.
                origins.Add(new Vector3(center.x, top + 0.3f, center.z));
            }
            // Throws only when no deck group yielded a box, before any square spot is added.
            if (areas.Count == 0) throw new InvalidOperationException("no deck piece with a collider for the cargo area");
            foreach (var pose in WharfSpots.Of(w.House, WharfPart.Square))
            {
                var spot = pose;
                // Spot poses are island-local, so they are moved into world space through the
                // island transform.
                Vector3 at = w.Island.TransformPoint(spot.Position);
                Quaternion facing = w.Island.rotation * spot.Turn;
                float lowest = at.y - 0.6f, highest = at.y + 3f;
                var area = new GameObject("trade office wharf cargo area") { layer = 2 };
                area.transform.SetParent(root, false);
                Vector3 lossy = root.lossyScale;
                area.transform.localScale = new Vector3(1f / lossy.x, 1f / lossy.y, 1f / lossy.z);
                area.transform.SetPositionAndRotation(new Vector3(at.x, (lowest + highest) / 2f, at.z), facing);
                var box = area.AddComponent<BoxCollider>();
                box.isTrigger = true;
                // Only the spot's x and z scale set the footprint; the height is the same fixed
                // 3.6 span.
                box.size = new Vector3(spot.Scale.x, highest - lowest, spot.Scale.z);
                areas.Add(box);
                origins.Add(at + Vector3.up * 0.3f);
            }
            w.Areas = areas.ToArray();
            w.Origins = origins.ToArray();
        }

        // a wharf delivers only when its cargo areas are there and the office's wharf
        // upgrade is working.
        internal static bool Delivers(int house)
        {
            if (!OfficeWharves.wharves.TryGetValue(house, out var w) || !Decked(w)) return false;   // a wharf with no area to land the catch on isn't one
            return Office.Working(house, OfficeUpgrade.Wharf);
        }

        // is this wharf's bed there? every cargo area has to exist.
        static bool Decked(OfficeWharves.Wharf w) => w.Areas != null && w.Areas.Length > 0 && w.Areas.All(a => a);

        // sets the goods down in the wharf's cargo areas.
        internal static bool Place(int house, IslandMarket market, List<Good> goods, out int found)
        {
            found = 0;
            // Only a null Areas array is checked here, not Decked, and found stays 0 on this early
            // return.
            if (!OfficeWharves.wharves.TryGetValue(house, out var w) || w.Areas == null) return false;
            return MarketEntry.CargoPlacement.PlaceOnWharf(market, goods, w.Areas, w.Origins, out found);
        }

        // what's on the deck right now -- the same boxes Place() uses. never a held one,
        // and never one in stowage.
        internal static IEnumerable<Good> Goods(int house)
        {
            if (!OfficeWharves.wharves.TryGetValue(house, out var w) || !Decked(w)) return Enumerable.Empty<Good>();
            return OnDeck(w);
        }
        internal static IEnumerable<Good> AtPort(IslandMarket market)
        {
            var port = market ? market.GetPort() : null;
            if (port)
                foreach (var w in OfficeWharves.wharves.Values)
                    if (Decked(w) && Office.PortOf(w.House) == port) return OnDeck(w);
            return Enumerable.Empty<Good>();
        }

        /// <summary>
        /// A lazy iterator, so the overlap queries run afresh each time the result is enumerated.
        /// </summary>
        static IEnumerable<Good> OnDeck(OfficeWharves.Wharf w)
        {
            // A good with several colliders, or lying in two overlapping areas, is hit more than
            // once.
            var seen = new HashSet<Good>();
            foreach (var area in w.Areas)
            {
                if (!area) continue;
                Transform t = area.transform;
                foreach (Collider hit in Physics.OverlapBox(t.TransformPoint(area.center), area.size * 0.5f, t.rotation, ~0, QueryTriggerInteraction.Collide))
                {
                    Good g = hit.GetComponentInParent<Good>();
                    if (!g)
                    {
                        // A collider not under the Good itself is traced through its ItemRigidbody
                        // to the owning ship item.
                        ItemRigidbody body = hit.GetComponentInParent<ItemRigidbody>();
                        ShipItem owner = body ? body.GetShipItem() : null;
                        g = owner ? owner.GetComponent<Good>() : null;
                    }
                    ShipItem item = g ? g.GetComponent<ShipItem>() : null;
                    // seen.Add comes last, so goods skipped for being held or stowed (slot 100 or
                    // above) are never recorded.
                    if (!item || item.held || item.GetCurrentInventorySlot() >= 100 || !seen.Add(g)) continue;
                    yield return g;
                }
            }
        }
    }
}
