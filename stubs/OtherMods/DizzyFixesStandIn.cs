// Stand-in for the Dizzy fixes mod's trade-book sale prefix, which the plug-in finds by its owner and name.
namespace Dizzy.Fixes
{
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
