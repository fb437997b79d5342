namespace EconomyOverhaul
{
    /// <summary>The kinds of treasury records, in the order of OfficeRecords.Names.</summary>
    internal enum RecordKind { Put, Take, Wages, WagesPaid, Fees, Trip, Dismissed, Removed }
}
