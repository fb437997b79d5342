namespace EconomyOverhaul
{
    /// <summary>
    /// Which reputation account a trader kind answers to (fleet.csv, kind column "account"): its
    /// home region's, its home port's region's, or the place it is at (no fixed account). The
    /// order is TraderKind's option order, since it casts the option's index.
    /// </summary>
    internal enum KindAccount
    {
        Home,
        HomePort,
        Place
    }
}
