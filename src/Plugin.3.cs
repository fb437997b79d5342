/*
 * Harmony hooks that hand item activation, pointer, hammer floor-check, pickup, physics-step,
 * fixed-update and removal events to WoodPallets. Each hook does nothing unless WoodPallets
 * reports Registered, or Carrying for the carry-step and rider hooks.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    [HarmonyPatch(typeof(ShipItemCrate), "OnAltActivate", new[] { typeof(GoPointer) })]
    static class PalletCrateSnapPatch
    {
        // Returning false skips the crate's own alt-activate. That happens only when pallets are
        // registered and Snap reports that it handled the press.
        static bool Prefix(ShipItemCrate __instance, GoPointer activatingPointer) =>
            !WoodPallets.Registered || !WoodPallets.Snap(__instance, activatingPointer);
    }

    static class PalletItemSnapPatch
    {
        internal static void Postfix(GoPointerButton __instance, GoPointer activatingPointer)
        {
            // Crates are excluded here because PalletCrateSnapPatch snaps them before their
            // original code runs.
            if (WoodPallets.Registered && __instance is ShipItem item && item is not ShipItemCrate)
                WoodPallets.Snap(item, activatingPointer);
        }
    }

    static class PalletPointerPatch
    {
        internal static void Postfix(GoPointer __instance)
        {
            if (WoodPallets.Registered) WoodPallets.Ghost(__instance);
        }
    }

    [HarmonyPatch(typeof(ShipItemHammer), "RaycastHitsFloor")]
    static class PalletNailPatch
    {
        static void Postfix(ShipItem item, ref bool __result)
        {
            if (!WoodPallets.Registered || !item) return;
            // A floor hit is refused for an unsnapped item that stands on a pallet. A snapped item
            // always counts as on the floor.
            if (__result)
            {
                if (!WoodPallets.Snapped(item) && WoodPallets.StandsOnPallet(item))
                    __result = false;
                return;
            }

            if (WoodPallets.Snapped(item))
            {
                __result = true;
                return;
            }

            // A loose pallet counts as on the floor when the first thing below it is the floor or
            // anything that is not an item.
            if (!WoodPallets.IsPallet(item) || !item.itemRigidbodyC) return;
            var point = item.itemRigidbodyC.transform;
            // The ray starts 0.1 m above the rigidbody transform and runs 4 m straight down
            // against all layers. If nothing is hit, the result stays false.
            if (!Physics.Raycast(point.position + point.up * 0.1f, Vector3.down, out var hit,
                    4f, -1)) return;
            bool floorOrShelf = hit.collider.gameObject.layer == 8
                || !hit.collider.GetComponent<ShipItem>();
            __result = floorOrShelf;
        }
    }

    static class PalletPickupPatch
    {
        internal static void Prefix(ShipItem __instance)
        {
            if (WoodPallets.Registered) WoodPallets.PickedUp(__instance);
        }
    }

    static class PalletCarryStepPatch
    {
        internal static void Postfix(ItemRigidbody __instance)
        {
            if (WoodPallets.Carrying) WoodPallets.AfterStep(__instance);
        }
    }

    [HarmonyPatch(typeof(ShipItem), "ExtraFixedUpdate")]
    static class PalletRiderBoardPatch
    {
        /// <summary>
        /// While a carry is in progress, an item that is riding skips its own ExtraFixedUpdate.
        /// </summary>
        static bool Prefix(ShipItem __instance) =>
            !WoodPallets.Carrying || !WoodPallets.Riding(__instance);
    }

    static class PalletRemovePatch
    {
        internal static void Prefix(ShipItem __instance, bool __runOriginal)
        {
            // A destruction that an earlier prefix cancelled leaves the pallet as it is.
            if (__runOriginal && WoodPallets.Registered) WoodPallets.Removed(__instance);
        }
    }
}
