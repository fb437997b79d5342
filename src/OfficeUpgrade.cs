using System;

namespace EconomyOverhaul
{
    /// <summary>A trade office's upgrades, one bit each in the saved upgrades, in the order the office sells them.</summary>
    [Flags]
    internal enum OfficeUpgrade
    {
        None = 0,
        Office = 1,
        Treasury = 2,
        Clerk = 4,
        Cart = 8,
        Fleet = 16,
        Cooperation = 32,
        Items = 64,
        Wharf = 128,
        Crew = 256,
    }
}
