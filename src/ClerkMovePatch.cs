/*
 * Sends the game's key-down, key-held and key-up queries to ClerkPlacer.Lets before the originals
 * run. Each prefix returns what Lets returns, so a false skips the game's own check and the result
 * Lets wrote through the ref is used instead.
 */
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    [HarmonyPatch(typeof(GameInput), nameof(GameInput.GetKeyDown))]
    internal static class ClerkMoveKeyDownPatch
    {
        private static bool Prefix(InputName inputName, ref bool __result)
        {
            return ClerkPlacer.Lets(inputName, ref __result);
        }
    }

    [HarmonyPatch(typeof(GameInput), nameof(GameInput.GetKey))]
    internal static class ClerkMoveKeyPatch
    {
        private static bool Prefix(InputName inputName, ref bool __result)
        {
            return ClerkPlacer.Lets(inputName, ref __result);
        }
    }

    [HarmonyPatch(typeof(GameInput), nameof(GameInput.GetKeyUp))]
    internal static class ClerkMoveKeyUpPatch
    {
        private static bool Prefix(InputName inputName, ref bool __result)
        {
            return ClerkPlacer.Lets(inputName, ref __result);
        }
    }
}
