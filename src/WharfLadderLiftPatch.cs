using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    // After a wharf's ladder is used, a player standing in the shifting world is stepped a little further in along the ladder's inward direction, with the character controller off for the move.
    [HarmonyPatch(typeof(BoatLadder), "OnActivate", new System.Type[] { })]
    internal static class WharfLadderLiftPatch
    {
        private static void Postfix(BoatLadder __instance, bool __runOriginal)
        {
            if (!__runOriginal) return;
            var wharfLadder = __instance ? __instance.GetComponent<WharfLadder>() : null;
            // A zero inward direction means the ladder gives no lift.
            if (!wharfLadder || wharfLadder.inward == Vector3.zero) return;
            var player = GameObject.FindWithTag("PlayerController");
            if (!player || !player.transform.parent || player.transform.parent.gameObject.name != "_shifting world") return;
            var controller = player.GetComponent<CharacterController>();
            // The controller is put back exactly as it was; one that was already off stays off.
            var wasEnabled = controller && controller.enabled;
            if (controller) controller.enabled = false;
            // Example: with a unit-length inward direction, the player moves 0.45 units.
            player.transform.position += wharfLadder.inward * 0.45f;
            if (controller) controller.enabled = wasEnabled;
        }
    }
}
