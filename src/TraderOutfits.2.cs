using BepInEx;
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;

namespace EconomyOverhaul {
    // A repeat of members that stand in TraderOutfits.cs; kept out of the build.
    internal static partial class TraderOutfits {
        internal static IList<Outfit> Outfits {
            get {
                return outfits;
            }
        }

        // Walks up to the first transform that holds a Modular_Characters child.
        private static Transform NpcRoot(Transform t) {
            for (Transform p = t; p; p = p.parent) {
                // Find looks only at direct children.
                if (p.Find("Modular_Characters")) {
                    return p;
                }
            }
            return null;
        }

        private static string PathUnder(Transform t, Transform root) {
            List<string> p = new List<string>();
            // The root's own name is left out, so a sail under a mast gives "Mast/Sail".
            for (Transform n = t; n && n != root; n = n.parent) {
                p.Insert(0, n.name);
            }
            return string.Join("/", p.ToArray());
        }

        private static IEnumerable<SkinnedMeshRenderer> Clothes(Transform root) {
            Transform p = root.Find("Modular_Characters");
            return p ? p.GetComponentsInChildren<SkinnedMeshRenderer>(true) : Enumerable.Empty<SkinnedMeshRenderer>();
        }
    }
}
