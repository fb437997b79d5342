using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    // A boat let go from a wharf yard may still hold a world shift's flags; when no shift is running, it is given back the game's way (RestoreMomentum).
    internal static class WharfYardReleasePatch
    {
        private static bool warned;

        /// <summary>
        /// The boat is read before the release, so the postfix can tell one was held before and
        /// none after.
        /// </summary>
        internal static void Prefix(Shipyard __instance, out GameObject __state) => __state = OfficeWharves.IsYard(__instance) ? __instance.GetCurrentBoat() : null;

        internal static void Postfix(Shipyard __instance, GameObject __state, bool __runOriginal)
        {
            // Acts only when the original ran and the yard held a boat that it no longer holds.
            if (!__runOriginal || !__state || __instance.GetCurrentBoat()) return;
            try
            {
                var fom = FloatingOriginManager.instance;
                // While a world shift is running, its flags belong to that shift, so nothing is
                // given back.
                if (FloatingOriginManager.ShiftingThisFrame || (fom && Fields.Get<bool>(fom, "shifting"))) return;
                var sr = __state.GetComponent<ShiftingRigidbody>();
                var bp = __state.GetComponent<Crest.BoatProbes>();
                // Acts only on an active boat that still shows a shift, either on its rigidbody or
                // in probes that skip velocity updates.
                if (!sr || !sr.gameObject.activeInHierarchy || (!sr.IsShifting() && !(bp && bp.dontUpdateVelocity))) return;
                sr.RestoreMomentum();
                Plugin.Log.LogInfo("Trade office: a ship let go from a wharf yard still held a world shift's flags; given back the game's way (RestoreMomentum).");
            }
            catch (System.Exception e) { if (!warned) { warned = true; Plugin.Log.LogWarning("Trade office: a wharf yard's release check failed: " + e.Message); } }
        }
    }

}
