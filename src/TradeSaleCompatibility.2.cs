/*
 * Takes another mod's overlapping sale prefix off EconomyUI.SellGood while this mod handles
 * trade-book sales, and can put it back. Install finds the prefix by its owner id, declaring type
 * and method name, unpatches it and keeps its Patch record. Restore re-applies that record under
 * the original owner.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EconomyOverhaul;

internal static class TradeSaleCompatibility
{
    internal const string DizzyGuid = "com.dizzy.sailwind.fixes";

    private static readonly MethodInfo Sale = AccessTools.Method(typeof(EconomyUI), nameof(EconomyUI.SellGood));
    private static Patch suspended;

    internal static void Install(Harmony harmony)
    {
        // While a prefix is already held, a second Install does nothing, so the first record is
        // not overwritten.
        if (suspended != null) return;

        var patch = Harmony.GetPatchInfo(Sale)?.Prefixes.FirstOrDefault(p =>
            p.owner == DizzyGuid && p.PatchMethod.DeclaringType?.FullName == "Dizzy.Fixes.EconomyUiSellGoodPatch" && p.PatchMethod.Name == "Prefix");
        if (patch == null) return;

        suspended = patch;
        harmony.Unpatch(Sale, patch.PatchMethod);
        Plugin.Log.LogInfo("Dizzy compatibility: EconomyOverhaul handles trade-book sales; only Dizzy's overlapping sale prefix is suspended.");
    }

    internal static void Restore()
    {
        var patch = suspended;
        if (patch == null) return;

        var info = Harmony.GetPatchInfo(Sale);
        // The prefix is re-applied only if it is not already on SellGood, with its original
        // priority and before/after ordering, so it does not run twice.
        if (info == null || !info.Prefixes.Any(p => p.owner == patch.owner && p.PatchMethod == patch.PatchMethod))
            new Harmony(patch.owner).Patch(Sale, new HarmonyMethod(patch.PatchMethod) { priority = patch.priority, before = patch.before, after = patch.after });
        suspended = null;
    }
}
