namespace EconomyOverhaul
{
    /// <summary>The parts of an office wharf that wharf_spots.csv places, by name.</summary>
    internal enum WharfPart { Cleat, Cross, Documents, Edit, Keeper, Ladder, Lamp, LampPost, LampRope, Lantern, Low, Platform, Ramp, Release, Square, Stair, Stem, Table, Walk, Yard }
}
