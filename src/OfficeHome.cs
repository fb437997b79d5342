namespace EconomyOverhaul
{
    /// <summary>Where an office fleet kind's ships are at home, in the order office_fleet.csv names them.</summary>
    internal enum OfficeHome { Region, Capital, None }
}
