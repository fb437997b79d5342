namespace EconomyOverhaul
{
    /// <summary>
    /// A braced pole is not dropped: the drop becomes a push with it. Any other pole or plank
    /// dropped the frame it was aimed at a nailed pole or plank boards the aimed ship where its
    /// ghost stood.
    /// </summary>
    internal static class PoleBraceDropPatch
    {
        /// <summary>The rod in hand when the drop began, for the postfix.</summary>
        private static ShipItem dropping;

        internal static bool Prefix(GoPointer __instance, out bool brace)
        {
            ShipItem held = __instance ? __instance.GetHeldItem() as ShipItem : null;
            brace = held && ReferenceEquals(held, PoleBrace.Braced);
            dropping = brace || !(WoodPoles.IsPole(held) || WoodPlanks.IsPlank(held)) ? null : held;
            return !brace;
        }

        internal static void Postfix(bool brace)
        {
            ShipItem rod = dropping;
            dropping = null;
            if (brace) { PoleBrace.Push(); return; }
            // A drop another prefix cancelled leaves the rod in hand, and nothing is placed.
            if (rod && !rod.held) WoodPoles.OnPoleDrop(rod);
        }
    }
}
