/*
 * Ties game saving, loading and new games to World state. NewGamePatch and BeginLoadPatch have no
 * target attribute, so PatchAll does not apply them.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace EconomyOverhaul
{
    static class NewGamePatch
    {
        [HarmonyPriority(Priority.First)]
        internal static void Prefix() { World.NewGame(); }
    }

    static class BeginLoadPatch
    {
        /// <summary>
        /// World state and this plugin's save entry are cleared, so nothing carries over from the
        /// previous session. Loading stays true until the Postfix runs.
        /// </summary>
        internal static void Prefix() { World.Reset(); World.Loading = true; GameState.modData.Remove(Plugin.Guid); }
        internal static void Postfix() { World.Loading = false; }
    }

    [HarmonyPatch(typeof(SaveLoadManager), "SaveModData")]
    static class SavePatch
    {
        static void Prefix(SaveLoadManager __instance) { World.SaveForGame(__instance); }
    }

    [HarmonyPatch(typeof(SaveLoadManager), "LoadModData")]
    static class LoadPatch
    {
        static void Postfix() { World.Load(); }
    }

    // Every save path (fast travel, quit prompts, menu save buttons) must wait out pending work.
    [HarmonyPatch(typeof(SaveLoadManager), "SaveGame")]
    static class ProtectSavePatch
    {
        /// <summary>
        /// If this returns false, Harmony skips the game's SaveGame.
        /// </summary>
        static bool Prefix(bool compressed) { return Startup.RequestSave(compressed); }
    }
}
