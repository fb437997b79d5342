/*
 * Finds the Scrambled Seas coroutine that moves the player to the start position and hooks it only
 * if its shape matches: it must return an IEnumerator and take a StartMenu first. A postfix then
 * swaps the returned enumerator for the one Startup.StartOnTime builds around it. Any mismatch
 * logs a warning and leaves the game untouched.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Linq;

namespace EconomyOverhaul;

/// <summary>
/// Scrambled Seas runs its own new-game start routine. That routine is wrapped so it runs on time
/// and play begins once the economy is prepared.
/// </summary>
internal static class ScrambledSeasCompatibility
{
    internal const string Guid = "com.nandbrew.scrambledseas";

    internal static void Install(Harmony harmony)
    {
        // Every loaded assembly is searched because the mod is found only by name; the '+' is
        // reflection's separator for a nested type.
        var patch = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("ScrambledSeas.Patches+StartNewGamePatch", false)).FirstOrDefault(t => t != null);
        if (patch == null)
        {
            // The warning appears only when the mod is actually loaded; without it, Install
            // returns silently.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid)) Plugin.Log?.LogWarning("Scrambled Seas start compatibility unavailable: its start routine changed.");
            return;
        }

        var walk = AccessTools.Method(patch, "MovePlayerToStartPos");
        if (walk == null || walk.ReturnType != typeof(IEnumerator))
        {
            Plugin.Log?.LogWarning("Scrambled Seas start compatibility unavailable: its start routine changed.");
            return;
        }
        if (walk.GetParameters().FirstOrDefault()?.ParameterType != typeof(StartMenu))
        {
            Plugin.Log?.LogWarning("Scrambled Seas start compatibility unavailable: its start routine changed.");
            return;
        }

        // Only a postfix is attached, so the original routine still runs and builds its enumerator
        // before Gate sees it.
        harmony.Patch(walk, null, new HarmonyMethod(typeof(ScrambledSeasCompatibility), nameof(Gate)));
        Plugin.Log?.LogInfo("Scrambled Seas: its new-game start runs on time; play begins once the economy is prepared.");
    }

    /// <summary>
    /// __args[0] is the StartMenu whose type Install checked; the as-cast yields null instead of
    /// throwing if it is anything else.
    /// </summary>
    private static void Gate(ref IEnumerator __result, object[] __args) => __result = Startup.StartOnTime(__result, __args.Length > 0 ? __args[0] as StartMenu : null);
}
