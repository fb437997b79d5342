namespace EconomyOverhaul
{
    /// <summary>
    /// Which ports a fleet.csv row's traders sail between (column 32, "scope"): the managed ports
    /// of their home region, every managed port, or only their home port and the hub. The order
    /// is the order Content.ReadFleet lists the options in, since it casts the option's index.
    /// </summary>
    internal enum NetworkScope
    {
        Home,
        All,
        Hub
    }
}
