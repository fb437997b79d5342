namespace EconomyOverhaul
{
    /// <summary>
    /// MissionListUI.EnablePortMissionUI (Hooks): the log opens on a port's mission office, so
    /// the mod's ledger pages laid over the log close first.
    /// </summary>
    internal static class LedgerOfficePatch
    {
        internal static void Postfix(MissionListUI __instance) => LedgerUI.OfficeOpened(__instance);
    }
}
