using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EconomyOverhaul
{
    // Where each trader belongs: which berth is free, which anchor point is free, and whether a
    // ship's headway lets it in.
    internal static partial class TraderPlaces
    {
        /// <summary>
        /// Turns a place given in the anchorage's own frame into world coordinates: y runs against
        /// the wind and x across it, both measured from the anchorage centre.
        /// </summary>
        static UnityEngine.Vector2 AnchorWorld(TraderHarbour h, UnityEngine.Vector2 at)
        {
            // Negated so that a positive y lies upwind of the anchorage.
            var windT = -VisibleTraders.WindBlows();
            return h.Anchorage + Across(windT) * at.x + windT * at.y;
        }

        // Is a player's ship holding that spot, where its hull still is.
        internal static bool PlaceHeld(VisibleTraders.Visual v, TraderHarbour h, UnityEngine.Vector2 at)
        {
            var spot = AnchorWorld(h, at);
            foreach (var hull in TraderContacts.PlayerHulls())
                if (Rules.SlotHeld(spot.x, spot.y, hull, v.Size.x)) return true;
            return false;
        }

        /// A free anchor place in this harbour, clear of the boats already lying there and of the
        /// players' hulls. When there is none and sharing is allowed, a place another trader already
        /// lies at is shared instead.
        internal static bool FindPlace(VisibleTraders.Visual v, TraderHarbour h, out UnityEngine.Vector2 at, out bool shares,
                                       bool share = true)
        {
            at = UnityEngine.Vector2.zero;
            shares = false;
            var places = VisibleTraders.anchorPlaces.TryGetValue(h.Port, out var list)
                ? list.Where(o => o != v && !o.Shares).ToList() : new List<VisibleTraders.Visual>();
            // Each entry is centre x, centre y, half length and half beam. Sharing boats are left
            // out because they lie on a place that is already counted.
            var occupied = places.Select(o => new double[] { o.AnchorAt.x, o.AnchorAt.y, o.Size.x / 2, o.Size.y / 2 }).ToList();
            if (Rules.AnchorPlace(h.AnchorRadius, occupied, v.Size.x, v.Size.y,
                                  (x, y) => PlaceHeld(v, h, new UnityEngine.Vector2((float)x, (float)y)), out var px, out var py))
            { at = new UnityEngine.Vector2((float)px, (float)py); return true; }
            if (!share) return false;

            // Full: share a place another trader lies at, but not one a player's hull is holding.
            var free = places.Where(o => !PlaceHeld(v, h, o.AnchorAt)).ToList();
            if (free.Count == 0) return false;
            // Adding the count before the second modulo keeps the index non-negative for negative
            // ids. For example, id -7 with 3 places gives -1, then 2, then 2. While the list is
            // unchanged, a boat always picks the same shared place.
            at = free[((v.Boat.id % free.Count) + free.Count) % free.Count].AnchorAt;
            shares = true;
            return true;
        }

        static void HoldPlace(VisibleTraders.Visual v, int port, UnityEngine.Vector2 at, bool shares)
        {
            if (!VisibleTraders.anchorPlaces.TryGetValue(port, out var list)) VisibleTraders.anchorPlaces[port] = list = new List<VisibleTraders.Visual>();
            // The lowest slot number not yet used in this port. With slots 0, 1 and 3 taken, the
            // boat gets 2.
            var n = 0; while (list.Any(o => o.Slot == n)) n++;
            list.Add(v); v.Slot = n; v.AnchorAt = at; v.Shares = shares;
        }

        /// Takes another place in the same harbour, giving up the current one first.
        internal static bool MovePlace(VisibleTraders.Visual v, TraderHarbour h)
        {
            // If no new place is found, the boat is left holding neither a berth nor an anchor
            // place.
            FreePlace(v);
            if (!FindPlace(v, h, out var at, out var shares, true)) return false;
            HoldPlace(v, h.Port, at, shares);
            return true;
        }

        // ------------------------------------------------------------------- keeping a distance
        internal static void Ways(VisibleTraders.Visual v)
        {
            // Checked four times a second.
            v.NextWays = Clock.Now + 0.25f;
            // Backing down has its own check.
            if (v.Back) return;

            // Give way at the port first.
            if (TraderRep.PortGiveWay(v)) return;

            var look = TraderWays.Look(v.Leg, v.U, v.Phase == VisibleTraders.Phase.LegIn, TraderContacts.PlayerHulls(),
                                        v.Size.x, v.Size.y, v.Offset, TraderRep.PassMargin(v), TraderRep.Spare(v));
            // The way is clear, so stop and hold are dropped. A sideways offset from the look is
            // kept for the next 2 seconds.
            if (!look.Blocked) { v.StopGap = -1; v.HoldAt = -1; if (!float.IsNaN(look.Aside)) { v.Aside = look.Aside; v.AsideTill = Clock.Now + 2; } return; }

            // Distance from the bow (U plus half the length) to the obstacle, never below 0.
            v.StopGap = Mathf.Max(0, look.At - (v.U + v.Size.x / 2));

            // Still far from the obstacle and not holding yet: keep going.
            if (v.StopGap > 9 && v.HoldAt < 0) return;
            // Alternatives are searched at most once a second.
            if (Clock.Now < v.NextAlt) return;
            v.NextAlt = Clock.Now + 1f;

            // Another way may be free.
            if (Alternative(v)) { GoBack(v, 0); return; }

            // One way only, an oncoming ship waiting ahead of the crossing with nothing to pass on:
            // stand back far enough for it to slip past, instead of daring it to stop and back down.
            if (look.SingleFile && v.U + v.Size.x / 2 > look.StretchStart)
                { GoBack(v, Mathf.Max(0, look.StretchStart - v.Size.x / 2 - 2)); return; }

            v.HoldAt = v.U; // everything is blocked still, so the boat makes headway no further than this
        }

        /// <summary>
        /// True when another way or place is worth taking. The caller then backs the boat off all
        /// the way.
        /// </summary>
        static bool Alternative(VisibleTraders.Visual v)
        {
            var h = LaneMap.HarbourOf(v.Port);
            if (h == null) return false;
            if (v.Phase == VisibleTraders.Phase.LegIn && v.Way == 3)
                return true; // on the anchored way already: back off and take another anchor place
            if (v.Phase == VisibleTraders.Phase.LegOut)
                // Leaving: another way out is only worth it from a berth or anchor place still held.
                return (v.Berth != null || v.Slot >= 0) && TraderContacts.OutWay(v, v.Way) > 0;
            // Coming in: another free way into a berth once the port is loaded, otherwise the
            // other way into the anchorage.
            if (PortLoaded(v.Port) && FreeBerthWay(v, h, out _, v.Berth, v.Way) >= 0) return true;
            if (h.AnchorLeg == null) return false;
            if (v.Berth == null)
                return TraderContacts.WayClear(v, h.AnchorIn(v.Way == 2 ? 1 : 2), true);
            // This only probes for an anchor place; nothing is held here.
            return FindPlace(v, h, out _, out _, true)
                && (TraderContacts.WayClear(v, h.AnchorIn(1), true) || TraderContacts.WayClear(v, h.AnchorIn(2), true));
        }

        internal static void GoBack(VisibleTraders.Visual v, float to)
        {
            // A back-off never targets a point ahead of where the boat already is.
            v.Back = true; v.BackTo = Mathf.Min(to, v.U); v.HoldAt = -1; v.StopGap = -1; v.Aside = float.NaN;
            // Astern only when not already under sternway and the leg allows backing astern here.
            v.Astern = !v.Sternway && TraderWays.BackAstern(v.Leg, v.U);
        }

        internal static void EndBack(VisibleTraders.Visual v)
        {
            v.Back = false; v.StopGap = -1;
            // Backed off only partway: hold there.
            if (v.BackTo > 0.01f) { v.HoldAt = v.U; return; }
            // Backed off because the anchored way was too full: take another anchor place.
            if (v.Phase == VisibleTraders.Phase.LegIn && v.Way == 3)
            { BackToAnchorage(v); return; }
            if (v.Phase == VisibleTraders.Phase.LegIn)
            {
                // No way in: give up the place and wait, looking again soon.
                FreePlace(v); v.Phase = VisibleTraders.Phase.Wait; v.NextCheck = 0; v.Leg = null;
                return;
            }
            // The way out is blocked: lie where it was and look again shortly.
            if (v.Berth != null || v.Slot >= 0)
            { v.Phase = v.Berth != null ? VisibleTraders.Phase.Moored : VisibleTraders.Phase.Anchored; v.NextLeave = 0; v.NextCheck = Clock.Now + 2; }
            else v.HoldAt = v.U;
        }

        /// The anchored way in proved too full: back out and take another place in the anchorage,
        /// or, with nothing free, stay here in the way.
        static void BackToAnchorage(VisibleTraders.Visual v)
        {
            var h = LaneMap.HarbourOf(v.Port);
            // Kept because TakePlace frees the berth and its holder entry first. On failure both
            // are restored below.
            var berth = v.Berth;
            // Anchorage only and without a way check, so the way stays 1.
            if (h != null && h.AnchorLeg != null && TakePlace(v, h, false, false))
            {
                v.Phase = VisibleTraders.Phase.Anchored; v.Leg = null;
                v.NextLeave = 0; v.NextCheck = Clock.Now + 2;
            }
            else
            {
                // Nothing free: keep the berth and hold here.
                if (berth != null)
                {
                    v.Berth = berth;
                    VisibleTraders.berthHolders[berth.Port * 1000 + berth.Number] = v.Boat.id; // the berth keeps its holder while it waits to start in again
                }
                v.HoldAt = v.U;
            }
        }
    }
}
