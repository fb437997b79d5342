using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul {

    // Helpers for 3D text objects.
    internal static class GameText {

        // A plain copy of a text object: only its transform, text mesh and
        // renderer are kept, and no children.
        internal static GameObject Bare(GameObject source, Transform parent,
            string name) {
            var copy = Object.Instantiate(source, parent);
            copy.name = name;
            // DestroyImmediate removes components in this same frame, so the copy returned is
            // already bare.
            foreach (var part in copy.GetComponents<Component>()) {
                if (!(part is Transform) && !(part is TextMesh)
                    && !(part is MeshRenderer)) {
                    Object.DestroyImmediate(part);
                }
            }
            // Children are collected into an array first, since destroying them while walking the
            // transform would change the list being walked.
            foreach (var child in copy.transform.Cast<Transform>().ToArray()) {
                Object.DestroyImmediate(child.gameObject);
            }
            return copy;
        }
    }
}
