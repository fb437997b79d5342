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

/// <summary>
/// Dangerous Waters lets a boarding party take a ship's cargo. Financed cargo taken that way counts
/// as lost, as with a sinking. No other rule is changed.
/// </summary>
internal static class DangerousWatersCompatibility
{
    internal const string Guid = "com.roy.dangerouswaters";

    internal static void Install(Harmony harmony)
    {
        var plunder = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("DangerousWaters.Plunder", false)).FirstOrDefault(t => t != null);
        if (plunder == null) return;
        var take = AccessTools.Method(plunder, "TakeCargo", new[] { typeof(int) });
        if (take == null)
        {
            Plugin.Log?.LogWarning("Dangerous Waters plunder compatibility unavailable: Plunder.TakeCargo changed.");
            return;
        }

        harmony.Patch(take,
            new HarmonyMethod(typeof(DangerousWatersCompatibility), nameof(Begin)),
            null, null,
            new HarmonyMethod(typeof(DangerousWatersCompatibility), nameof(End)));
        Plugin.Log?.LogInfo("Dangerous Waters: financed cargo a boarding party takes counts as lost with a sinking.");
    }

    /// <summary>
    /// Marks the span of TakeCargo, so loans on cargo that leaves the ship in that span count as
    /// lost.
    /// </summary>
    private static void Begin() => Loans.BeginPlunder();

    /// <summary>
    /// As a finalizer it ends the plunder even when TakeCargo throws, and returns the exception so
    /// it is thrown on as before.
    /// </summary>
    private static Exception End(Exception __exception)
    {
        Loans.EndPlunder();
        return __exception;
    }
}
