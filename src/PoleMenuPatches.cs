using HarmonyLib;

namespace EconomyOverhaul
{
    // Harmony patches that tie wood poles and planks into pointing, look text, pickup, the
    // inventory, crate withdrawal, removal and nailing.

    // Runs the unblocked drop for poles and planks before the pointer's own late update.
    internal static class RodUnblockedDropPatch
    {
        internal static void Prefix(GoPointer __instance)
        {
            if (WoodPoles.Registered || WoodPlanks.Registered) WoodPoles.UnblockedDrop(__instance);
        }
    }

    // Shows a pole's size as its description. A plank's is shown only while it has no look text
    // and its shape is not a plain one.
    [HarmonyPatch(typeof(ShipItem), "UpdateLookText")]
    internal static class PoleLookTextPatch
    {
        private static void Postfix(ShipItem __instance)
        {
            if (WoodPoles.IsPole(__instance))
            {
                __instance.description = WoodPoles.SizeText(__instance);
            }
            else if (WoodPlanks.IsPlank(__instance) && __instance.lookText == "" && !Rules.PlankPlain(WoodPlanks.Shape(__instance)))
            {
                __instance.description = WoodPlanks.SizeText(__instance);
            }
        }
    }

    // Picking up a pole takes along the things locked on it and resets its lean. A sold pole
    // marked in the inventory comes out braced, and a notice is shown for it.
    internal static class PolePickupPatch
    {
        internal static void Prefix(ShipItem __instance)
        {
            if (WoodPoles.Registered) PoleCarry.PickedUp(__instance);
        }

        internal static void Postfix(ShipItem __instance)
        {
            // A plank is reset only in its end mode and never goes through the inventory brace or
            // the notice below.
            if (WoodPlanks.IsPlank(__instance)) { if (WoodPlanks.EndMode(__instance)) WoodPoles.ResetLean(__instance); return; }
            if (!WoodPoles.IsPole(__instance)) return;
            WoodPoles.ResetLean(__instance);
            // The marked amount is read and cleared inside TakenOut, so this must run before
            // anything else reads or resets the pole's amount.
            if (__instance.sold) InventoryBrace.TakenOut(__instance);
            if (__instance.sold) Notice.Show(WoodPoles.PickupNotice(__instance));
        }
    }

    // Runs after the deft hands pickup; a sold rod the pointer picks up is handed to its hold.
    internal static class PoleDeftPickupPatch
    {
        /// <summary>
        /// Ordered after the deft hands patch so the hold it sets up for a sold rod is not
        /// overwritten by that mod's own postfix.
        /// </summary>
        [HarmonyAfter("com.melterio.defthands")]
        internal static void Postfix(PickupableItem item)
        {
            ShipItem rod = item as ShipItem;
            if (rod != null && WoodPoles.IsRod(rod) && rod.sold) DeftHands.Hold(rod);
        }
    }

    // A braced pole put into the inventory is marked through its amount, and comes out braced
    // again when it is taken out.
    internal static class InventoryBrace
    {
        /// <summary>
        /// An amount at or above this value means the pole was braced when it went into the
        /// inventory.
        /// </summary>
        internal const float Mark = 1f;

        internal static void PutAway(ShipItem item)
        {
            // Only the pole that is braced at this moment is marked, so at most one pole carries
            // the mark.
            if (item && ReferenceEquals(PoleBrace.Braced, item)) item.amount = Mark;
        }

        internal static void TakenOut(ShipItem pole)
        {
            if (!WoodPoles.IsPole(pole) || pole.amount < Mark) return;
            // The mark is cleared before bracing, so a second pickup of the same pole does not
            // brace it again.
            pole.amount = 0f;
            PoleBrace.Brace(pole);
            PoleBrace.Laid();
            // Bracing can refuse the pole, so the log line is written only when it actually became
            // the braced one.
            if (ReferenceEquals(PoleBrace.Braced, pole)) Plugin.Log?.LogInfo("Wood pole taken out of the inventory braced.");
        }
    }

    // Marks a braced pole as it goes into an inventory slot.
    [HarmonyPatch(typeof(GPButtonInventorySlot), "InsertItem")]
    internal static class PoleInventoryBracePatch
    {
        private static void Prefix(ShipItem item)
        {
            // Runs as a prefix because marking has to happen while the pole still counts as
            // braced, before the slot takes it.
            if (WoodPoles.Registered) InventoryBrace.PutAway(item);
        }
    }

    // Notes a pole withdrawn from a crate, so a pickup of it in that frame counts as stored.
    [HarmonyPatch(typeof(CrateInventory), "WithdrawItem")]
    internal static class PoleCrateWithdrawPatch
    {
        private static void Prefix(ShipItem item)
        {
            // Recorded before the withdrawal so that the pickup which follows in the same frame
            // sees the pole as stored and takes nothing along.
            if (WoodPoles.IsPole(item)) PoleCarry.WithdrawnFromCrate(item);
        }
    }

    // A destroyed item lets go of whatever it carries and leaves any pole it rides. A nailed pole
    // that is destroyed is also untied from its tarps and let out of their run.
    internal static class PoleRemovePatch
    {
        internal static void Prefix(ShipItem __instance, bool __runOriginal)
        {
            // A destruction that an earlier prefix cancelled leaves the pole as it is.
            if (!__runOriginal) return;
            // Skipped when nothing is carried, which keeps every destroy call cheap.
            if (PoleCarry.Active) PoleCarry.Removed(__instance);
            if (WoodPoles.IsPole(__instance) && Tarps.Registered && __instance.nailed)
            {
                Tarps.UntieFrom(__instance);
                // The pole is untied first, then measured out of the run; the true flag marks it
                // as leaving.
                Tarps.PoleMoved(__instance, true);
            }
        }
    }

    // A pole nailed in place is measured again for its tarps.
    [HarmonyPatch(typeof(ShipItemHammer), "NailItem")]
    internal static class PoleNailPatch
    {
        private static void Postfix(ShipItem item)
        {
            // The item is checked again after nailing, since the nail can fail and leave it loose.
            if (item && item.nailed && WoodPoles.IsPole(item)) Tarps.PoleMoved(item, false);
        }
    }
}
