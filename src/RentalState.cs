using System;

namespace EconomyOverhaul
{
    /// <summary>
    /// Saved state of the boat the player has rented; there is at most one. Days are game days
    /// and amounts are coins of the rental's currency.
    /// </summary>
    [Serializable]
    public sealed class RentalState
    {
        public int ship;
        public int region;
        public int currency;
        public int charges;
        public int deposit;
        public int daily;
        public int startDay;
        public int lastDay;
    }
}
