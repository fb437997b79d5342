namespace EconomyOverhaul
{
    /// <summary>
    /// What unlocks a trader kind's book (fleet.csv, kind column "unlock"): the home region's
    /// reputation, any one region's, or more regions at tier than the home number. The order is
    /// TraderKind's option order, since it casts the option's index.
    /// </summary>
    internal enum BookUnlock
    {
        Home,
        Any,
        Regions
    }
}
