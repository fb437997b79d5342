using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// The save side of the tarps: records of the rigged tarps, checking loaded ones, and rigging
    /// them again after a load. Four-spot tarps are saved in tarps, the rest in otherTarps.
    /// </summary>
    internal static class TarpRecords
    {
        internal static List<TarpState> Records()
        {
            return TarpCloth.All.Where(c => c).Select(c => c.ToState()).ToList();
        }

        internal static bool FourSpots(TarpState t) => t != null && t.corners != null && t.corners.Length == 12;

        internal static bool ValidRecord(TarpState t)
        {
            if (t == null || t.corners == null || t.corners.Length < 9 || t.corners.Length % 3 != 0) return false;
            if (t.corners.Any(x => float.IsNaN(x) || float.IsInfinity(x))) return false;
            if (t.turns != null && (t.turns.Length != t.corners.Length / 3 || t.turns.Any(x => float.IsNaN(x) || float.IsInfinity(x)))) return false;
            return !float.IsNaN(t.wear) && t.wear >= 0f && t.wear <= Rules.TarpFullHealth && t.ship >= -1;
        }

        /// <summary>
        /// Takes every rigged tarp down without giving packs back (a new game, a load, or
        /// uninstalling).
        /// </summary>
        internal static void Clear()
        {
            foreach (TarpCloth cloth in TarpCloth.All.ToArray()) if (cloth) Object.Destroy(cloth.gameObject);
            TarpCloth.All.Clear();
        }

        /// <summary>
        /// Rigs the saved tarps again on their ships. A tarp whose ship is gone is left out.
        /// </summary>
        internal static void Loaded()
        {
            Clear();
            IEnumerable<TarpState> saved = (World.State.tarps ?? new List<TarpState>()).Concat(World.State.otherTarps ?? new List<TarpState>());
            SaveableObject[] objects = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentObjects() : new SaveableObject[0];
            ShipItem[] nailed = Object.FindObjectsOfType<ShipItem>().Where(i => i && i.nailed).ToArray();
            int rigged = 0, lost = 0;
            foreach (TarpState t in saved)
            {
                if (!ValidRecord(t)) { lost++; continue; }
                Transform parent;
                if (t.ship < 0) parent = Refs.shiftingWorld;
                else
                {
                    SaveableObject ship = objects.FirstOrDefault(o => o && o.sceneIndex == t.ship);
                    if (!ship) { lost++; continue; }
                    parent = ship.transform;
                }
                // Each corner is tied again to a nailed item standing on it, if any.
                ShipItem[] tied = new ShipItem[t.corners.Length / 3];
                for (int i = 0; i < tied.Length; i++)
                {
                    Vector3 local = new Vector3(t.corners[i * 3], t.corners[i * 3 + 1], t.corners[i * 3 + 2]);
                    Vector3 at = parent ? parent.TransformPoint(local) : local;
                    tied[i] = nailed.FirstOrDefault(n => (n.transform.position - at).sqrMagnitude < 0.01f);
                }
                TarpCloth.Make(t, parent, tied, "");
                rigged++;
            }
            if (rigged + lost > 0) Plugin.Log?.LogInfo("Canvas: " + rigged + " tarp(s) rigged again" + (lost > 0 ? ", " + lost + " left out (ship gone or record unreadable)" : "") + ".");
        }
    }
}
