// Stand-in for the game's PortRegion: the regions ports belong to; the last member is no region.
public enum PortRegion
{
    alankh,
    emerald,
    medi,
    none
}
