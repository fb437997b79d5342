using System;

namespace EconomyOverhaul
{
    /// <summary>
    /// Saved record of one cargo item the economy follows, keyed by the item's save id: its
    /// condition, its exchange pressure, what was paid for it and, while financed, its loan.
    /// Ports are stored one above the Port.ports index, so 0 means no port.
    /// </summary>
    [Serializable]
    public sealed class CargoState
    {
        public int id;
        public int good;
        /// <summary>Condition in percent, 0 to 100.</summary>
        public float health = 100;
        public float impact;
        public double fxPressure;
        public int fxCurrency;
        /// <summary>The stain marks drawn on the item, 4000 entries or none.</summary>
        public byte[] stainHistory;
        /// <summary>Scene index of the object the item was last aboard.</summary>
        public int parent;
        public bool fragile;
        public bool loan;
        public bool goldLoan;
        public int region;
        public int principal;
        public int interest;
        public double rate;
        public double reservation;
        public int financedPort;
        public int officePort;
        public int paid;
        public int paidCurrency;
        public int paidPort;
    }
}
