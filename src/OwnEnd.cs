namespace EconomyOverhaul
{
    /// <summary>
    /// How a trader kind's trips use its group's own ports (fleet.csv, kind column "ownend"): no
    /// rule, one end of every trip an own port, or own and other ports in turn. The order is
    /// TraderKind's option order, since it casts the option's index.
    /// </summary>
    internal enum OwnEnd
    {
        None,
        Either,
        Alternate
    }
}
