using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;

namespace EconomyOverhaul
{
    /// <summary>Dizzy Sailwind Fixes registers a second prefix on <c>EconomyUI.SellGood</c> at the same
    /// normal priority as the mod's trade-book sale handler. Harmony's order for two owners at
    /// one priority is not stable, so one of them can find an expired sale reservation before
    /// the other. Keep scatter selling available, but leave the complete sale to the mod's
    /// handler: veto Dizzy's overlapping sale prefix before either sale side effect. Its
    /// separate mail-order fixes remain untouched.</summary>
    internal static class TradeSaleCompatibility
    {
        internal const string DizzyGuid = "com.dizzy.sailwind.fixes";
        private static readonly MethodInfo Sale = AccessTools.Method(
            typeof(EconomyUI), nameof(EconomyUI.SellGood))!;
        private static Patch? suspended;

        internal static void Install(Harmony harmony)
        {
            // Already suspended, so nothing is removed twice.
            if (suspended != null) return;
            try
            {
                var patches = Harmony.GetPatchInfo(Sale);
                // Matched by owner, declaring type and method name, so any other Dizzy patch is
                // left alone.
                var dizzy = patches?.Prefixes.FirstOrDefault(p => p.owner == DizzyGuid &&
                    p.PatchMethod.DeclaringType?.FullName == "Dizzy.Fixes.EconomyUiSellGoodPatch" &&
                    p.PatchMethod.Name == "Prefix");
                if (dizzy == null)
                {
                    if (patches?.Prefixes.Any(p => p.owner == DizzyGuid) == true)
                        Plugin.Log.LogWarning("Dizzy compatibility: Dizzy Sailwind Fixes patches the trade-book sale, but not by the prefix this mod knows (Dizzy.Fixes.EconomyUiSellGoodPatch.Prefix): both sale handlers may run.");
                    return;
                }
                // Kept so Restore can put it back with its own priority and ordering.
                suspended = dizzy;
                harmony.Unpatch(Sale, dizzy.PatchMethod);
                Plugin.Log.LogInfo("Dizzy compatibility: EconomyOverhaul handles trade-book sales; only Dizzy's overlapping sale prefix is suspended.");
            }
            catch (Exception exception)
            {
                // On failure both sale handlers stay in place.
                Plugin.Log.LogWarning($"Dizzy compatibility could not be checked ({exception.GetType().Name}: {exception.Message}); both sale handlers may run.");
            }
        }

        internal static void Restore()
        {
            var patch = suspended;
            if (patch == null) return;
            var patches = Harmony.GetPatchInfo(Sale);
            // Re-added under Dizzy's owner id, and only if missing, so a prefix Dizzy applied
            // again is not doubled.
            if (patches?.Prefixes.Any(p => p.owner == patch.owner && p.PatchMethod == patch.PatchMethod) != true)
                new Harmony(patch.owner).Patch(Sale,
                    prefix: new HarmonyMethod(patch.PatchMethod) { priority = patch.priority, before = patch.before, after = patch.after });
            // Cleared either way, so Install can suspend it again.
            suspended = null;
        }
    }
}
