namespace EconomyOverhaul
{
    /// <summary>
    /// R (the alternative use) with a canvas pack in hand ties the pointed spot, or mends the
    /// tarp whose knot it points at; R on a knot with no pack cycles the tarp's colour. Either way
    /// the game's own alternative use is skipped.
    /// </summary>
    internal static class TarpTiePatch
    {
        internal static bool Prefix(GoPointerButton __instance, GoPointer activatingPointer)
        {
            if (!Tarps.Registered || !__instance || !activatingPointer) return true;
            ShipItem held = activatingPointer.GetHeldItem() as ShipItem;
            bool pack = Tarps.IsPack(held);
            if (__instance is TarpKnot knot && knot.Cloth)
            {
                if (pack) knot.Cloth.Repair(held);
                else knot.Cloth.CycleColour();
                return false;
            }
            return !(pack && Tarps.Tie(held, __instance));
        }
    }
}
