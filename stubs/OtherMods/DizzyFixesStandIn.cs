// Stand-in for the Dizzy fixes mod, which the plug-in finds by the owner and name of its trade-book sale prefix: its
// plug-in applies that prefix to the game's EconomyUI.SellGood under its GUID.
using BepInEx;
using HarmonyLib;

namespace Dizzy.Fixes
{
    [BepInPlugin("com.dizzy.sailwind.fixes", "Dizzy Fixes", "1.0.0")]
    public class DizzyFixesPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony(Info.Metadata.GUID).Patch(AccessTools.Method(typeof(EconomyUI), nameof(EconomyUI.SellGood)), new HarmonyMethod(typeof(EconomyUiSellGoodPatch), nameof(EconomyUiSellGoodPatch.Prefix)));
        }
    }

    public static class EconomyUiSellGoodPatch
    {
        /// <summary>How often the prefix ran.</summary>
        public static int Calls;

        public static void Prefix()
        {
            Calls++;
        }
    }
}
