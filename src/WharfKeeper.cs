using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    // A wharf's keeper: the port man's model cloned without its speech and
    // talk parts, standing at the keeper's spot, with a guard that dresses
    // him in the house's outfit and look.
    internal static class WharfKeeper
    {
        // The keeper at its spot; without a model to copy he is left empty.
        internal static GameObject MakeKeeper(OfficeWharves.Wharf w, WharfPose pose, PortDude dude)
        {
            GameObject keeper = new GameObject("trade office wharf keeper");
            GameObject hold = null;
            try
            {
                OfficeSpots.Place(keeper.transform, w.Built.transform, pose.Position, pose.Turn, Vector3.one);
                // Lowered 0.9 below the keeper's spot.
                keeper.transform.position -= Vector3.up * 0.9f;
                Transform model = dude ? dude.GetComponentsInChildren<NPCAnimations>(true)
                    .Select(a => a.transform).FirstOrDefault() : null;
                if (!model)
                {
                    // An empty keeper with no children. MakeYard's log reports it as not drawn.
                    return keeper;
                }
                // Cloned under an inactive hold, so its scripts don't wake
                // before its speech and talk parts are gone.
                hold = new GameObject("trade office hold");
                hold.SetActive(false);
                GameObject core = UnityEngine.Object.Instantiate(model.gameObject, hold.transform);
                core.name = model.name;
                // Taken as an array first, since children are destroyed during the loop. Only
                // direct children are checked.
                foreach (Transform child in core.transform.Cast<Transform>().ToArray())
                {
                    if (child.name.IndexOf("speech", StringComparison.OrdinalIgnoreCase) >= 0
                        || child.GetComponents<MonoBehaviour>().Any(m => m && m.GetType().Name == "NPCHitTalker"))
                    {
                        // DestroyImmediate, so the parts are gone before the clone is activated
                        // below.
                        UnityEngine.Object.DestroyImmediate(child.gameObject);
                    }
                }
                core.transform.SetParent(keeper.transform, false);
                // The clone takes the same pose relative to the keeper that the model had relative
                // to the port man.
                core.transform.localPosition = dude.transform.InverseTransformPoint(model.position);
                core.transform.localRotation = Quaternion.Inverse(dude.transform.rotation) * model.rotation;
                Vector3 size = model.lossyScale;
                Vector3 parentScale = keeper.transform.lossyScale;
                // Divided by the keeper's world scale, so the clone keeps the model's world size.
                // For example, 1.2 under a parent at 2 becomes 0.6.
                core.transform.localScale = new Vector3(size.x / parentScale.x, size.y / parentScale.y, size.z / parentScale.z);
                ClerkGuard guard = keeper.AddComponent<ClerkGuard>();
                guard.model = core.transform;
                guard.kept = new HashSet<Transform>(core.GetComponentsInChildren<Transform>(true));
                guard.outfit = KeeperOutfit(w.House);
                guard.look = KeeperLook(w.House);
                // Destroyed only after the clone has moved under the keeper.
                UnityEngine.Object.Destroy(hold);
                core.SetActive(true);
                return keeper;
            }
            catch
            {
                if (hold)
                {
                    UnityEngine.Object.Destroy(hold);
                }
                UnityEngine.Object.Destroy(keeper);
                throw;
            }
        }

        // The keeper's outfit, picked for the house's region; an outfit the
        // office state already gives the house's clerk is left out.
        private static int KeeperOutfit(int house)
        {
            IList<TraderOutfits.Outfit> all = VisibleTraderEntry.TraderOutfits.Outfits;
            if (all.Count == 0)
            {
                return -1;
            }
            HashSet<int> mine = new HashSet<int>();
            OfficeState note = World.State?.office;
            int slot = Office.Slot(house);
            if (note?.clerkOutfit != null && slot >= 0 && slot < note.clerkOutfit.Length
                && note.clerkOutfit[slot] > 0)
            {
                // Stored one-based with 0 for none, so subtracting 1 gives the outfit index.
                mine.Add(note.clerkOutfit[slot] - 1);
            }
            return Rules.PickOutfit(Office.Region(house),
                all.Select(o => o.Kind).ToList(), mine,
                new System.Random(house).NextDouble() * 0.999999);
        }

        // The keeper's look kept in the office state for this house, if any.
        internal static string KeeperLook(int house)
        {
            string[] look = World.State?.office?.keeperLook;
            int slot = Office.Slot(house);
            return look != null && slot >= 0 && slot < look.Length ? look[slot] : null;
        }

        // A wharf's keeper made anew, the old one destroyed.
        internal static void RemakeKeeper(int house)
        {
            if (!OfficeWharves.wharves.TryGetValue(house, out OfficeWharves.Wharf w)
                || !w.Keeper || !w.Built || !w.Documents
                || !WharfSpots.TryGet(house, WharfPart.Keeper, out WharfPose pose))
            {
                return;
            }
            Port port = Office.PortOf(house);
            GameObject made = MakeKeeper(w, pose, port ? port.GetDude() : null);
            GameObject old = w.Keeper;
            // The new keeper is made before the old one goes, so if MakeKeeper throws, the old
            // keeper stays.
            w.Keeper = made;
            UnityEngine.Object.Destroy(old);
        }

        // The keeper of a house's wharf, if any.
        internal static GameObject Keeper(int house)
        {
            return OfficeWharves.wharves.TryGetValue(house, out OfficeWharves.Wharf w)
                && w.Keeper ? w.Keeper : null;
        }

        // A keeper's outfit (-1 if none / unknown).
        internal static int Outfit(int house)
        {
            GameObject k = Keeper(house);
            ClerkGuard guard = k ? k.GetComponent<ClerkGuard>() : null;
            return guard ? guard.outfit : -1;
        }
    }
}
