/*
 * Holds the canvas tarp patch methods and saved tarp data. The hammer prefix remembers a nailed
 * item the hammer points at before the original runs. If the postfix finds it un-nailed, tarps
 * tied to it are untied and a pole is reported as moved. Another postfix hands each pointer to
 * Tarps.Watch, and a third sets a fixed hold point for big packs by writing pointer fields.
 */
using System;
using System.Runtime.Serialization;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    static class TarpUnnailPatch
    {
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("com.dizzy.sailwind.nudge")]
        internal static void Prefix(ShipItemHammer __instance, out ShipItem __state)
        {
            ShipItem item = __instance && __instance.sold && __instance.held
                ? __instance.held.GetPointedAtItem() : null;
            // Non-null only when the pointed-at item was nailed before the original ran.
            __state = item && item.nailed ? item : null;
        }

        internal static void Postfix(ShipItem __state)
        {
            if (!__state || __state.nailed || !Tarps.Registered) return;
            int n = Tarps.UntieFrom(__state);
            Plugin.Log?.LogInfo("Hammer un-nailed " + __state.name + ": " + n + " canvas tarp(s) untied from it.");
            if (WoodPoles.IsPole(__state)) Tarps.PoleMoved(__state, false);
        }
    }

    static class TarpAimPatch
    {
        internal static void Postfix(GoPointer __instance)
        {
            if (Tarps.Registered) Tarps.Watch(__instance);
        }
    }

    static class PackHoldPatch
    {
        /// <summary>
        /// Local hold offset used for position and decollision point alike.
        /// </summary>
        internal static readonly Vector3 Hold = new Vector3(0f, -0.6f, 1f);

        internal static void Postfix(GoPointer __instance, PickupableItem item)
        {
            if (!item || !item.big || !(item is ShipItem so) || !Tarps.IsPack(so)) return;
            // If the field writes fail, a warning is logged and the pack stays where it was picked
            // up.
            try
            {
                Fields.Set(__instance, "bigItemLocalPos", Hold);
                Fields.Set(__instance, "decolLocalPos", Hold);
                Fields.Set(__instance, "bigItemLocalRot", Quaternion.identity);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Canvas: the pack's hold point not set; it is held where it was picked up. " + ex.Message);
            }
        }
    }

    [Serializable]
    public sealed class TarpState
    {
        public int ship = -1;
        public float[] corners, turns;
        /// <summary>
        /// OptionalField lets saves lacking wear still deserialize.
        /// </summary>
        [OptionalField] public float wear;
    }
}
