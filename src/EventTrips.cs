namespace EconomyOverhaul
{
    /// <summary>
    /// Which demand events may send a trader kind on a trip the other route rules would refuse
    /// (fleet.csv, kind column "events"): none, any, or only events in its home region to a home
    /// port. The order is TraderKind's option order, since it casts the option's index.
    /// </summary>
    internal enum EventTrips
    {
        None,
        Any,
        Home
    }
}
