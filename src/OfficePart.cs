namespace EconomyOverhaul
{
    /// <summary>The parts of a trade office that office_spots.csv places, by name.</summary>
    internal enum OfficePart { Book, Cart, CartDude, Chest, Clerk, Drop, Paper, Sign, Table }
}
