namespace EconomyOverhaul
{
    /// <summary>After the pointer's late update: the brace, plank mode and sizing keys for the held rod.</summary>
    internal static class PoleKeysPatch
    {
        internal static void Postfix(GoPointer __instance)
        {
            if (WoodPoles.Registered || WoodPlanks.Registered) WoodPoles.Keys(__instance);
        }
    }
}
