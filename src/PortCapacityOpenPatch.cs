namespace EconomyOverhaul;

/// <summary>
/// Opening a port's mission screen shows that port's capacity.
/// </summary>
internal static class PortCapacityOpenPatch
{
    internal static void Postfix(MissionListUI __instance, PortDude dude)
    {
        PortCapacityUI.Show(__instance, dude);
    }
}
