namespace EconomyOverhaul
{
    /// <summary>
    /// Where a trader kind's book is kept (fleet.csv, kind column "bookhome"). The first three
    /// follow TraderKind's option order, since it casts the option's index; Rank is set apart,
    /// from a "rank/N" cell, and so comes last.
    /// </summary>
    internal enum BookHome
    {
        Home,
        HomePort,
        None,
        Rank
    }
}
