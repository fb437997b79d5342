// Stand-in for the extra Harmony call that the mod loader's Harmony build (HarmonyX) has: Harmony.UnpatchSelf.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch this Harmony instance made (its own id only).</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
