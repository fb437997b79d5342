/*
 * Holds all mod state that goes into a save as one serializable object. Its version starts at
 * Current, 7, so a reader can tell which layout produced the data.
 */
using System;
using System.Collections.Generic;
namespace EconomyOverhaul
{
    [Serializable]
    public sealed class SaveState
    {
        internal const int Current = 7;
        public int version = Current;
        public List<MarketState> markets = new List<MarketState>();
        public List<BoatState> fleet = new List<BoatState>();
        public List<CargoState> cargo = new List<CargoState>();
        public List<MissionState> missions = new List<MissionState>();
        /// <summary>
        /// Four slots, all zero in a fresh state.
        /// </summary>
        public double[] fractionalPenalty = new double[4];
        public List<int> removedCargo = new List<int>();
        public List<BottomryLoan> bottomry = new List<BottomryLoan>();
        public List<SeizedPledge> seized = new List<SeizedPledge>();
        public List<DefaultBlock> defaults = new List<DefaultBlock>();
        public List<int> burned = new List<int>();
        public List<int> unrentable = new List<int>();
        public List<int> homeLater = new List<int>();
        public int chronosReputation;
        public List<BookSnapshot> bookSnapshots = new List<BookSnapshot>();
        public List<int> playerBook = new List<int>();
        public FxState fx;
        /// <summary>
        /// OptionalField lets the standard .NET formatters read data that lacks this field.
        /// </summary>
        [System.Runtime.Serialization.OptionalField]
        public List<TarpState> tarps = new List<TarpState>();
        [System.Runtime.Serialization.OptionalField]
        public List<TarpState> otherTarps = new List<TarpState>();
        public double trafficTime;
        public double loanPauseUntil;
        public int bottomryNextId;
        public int bottomryDay;
        public RentalState rental;
        public int bookNextId;
        public int reportDay;
        [System.Runtime.Serialization.OptionalField]
        public double savedHour;
        [System.Runtime.Serialization.OptionalField]
        public DemandState demand;
        /// <summary>
        /// Unlike the other lists, this one has no initializer, so a fresh state holds null here.
        /// </summary>
        [System.Runtime.Serialization.OptionalField]
        public List<ReportState> reportTable;
        /// <summary>
        /// Shallow copy: the new object shares every list and array with this one, so changing a
        /// list's contents shows in both.
        /// </summary>
        internal SaveState Copy() { return (SaveState)MemberwiseClone(); }
    }
}
