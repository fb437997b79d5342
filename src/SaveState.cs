/*
 * Serializable record of everything the mod keeps between sessions, stamped with a format version
 * and copyable through Copy.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace EconomyOverhaul
{
  // The mod's whole memory.
  [Serializable]
  public sealed class SaveState
  {
    /// <summary>
    /// Shallow: the copy shares every list, the array and each reference-typed member with the
    /// original, so changing them through either changes both.
    /// </summary>
    internal SaveState Copy() => (SaveState)MemberwiseClone();
    /// <summary>
    /// Format number that new states get through the version field's initializer.
    /// </summary>
    internal const int Current = 7;
    public int version = Current;
    public int chronosReputation;
    public FxState fx;
    public double trafficTime;
    public List<MarketState> markets = new List<MarketState>();
    public List<BoatState> fleet = new List<BoatState>();
    public List<CargoState> cargo = new List<CargoState>();
    public List<MissionState> missions = new List<MissionState>();
    public double[] fractionalPenalty = new double[4];
    public List<int> removedCargo = new List<int>();
    public double loanPauseUntil;
    public List<BottomryLoan> bottomry = new List<BottomryLoan>();
    public int bottomryNextId, bottomryDay;
    public RentalState rental;
    public List<SeizedPledge> seized = new List<SeizedPledge>();
    public List<DefaultBlock> defaults = new List<DefaultBlock>();
    public List<int> burned = new List<int>();
    public int bookNextId, reportDay;
    public List<int> unrentable = new List<int>();
    public List<int> homeLater = new List<int>();
    public List<BookSnapshot> bookSnapshots = new List<BookSnapshot>();
    public List<int> playerBook = new List<int>();
    /// <summary>
    /// OptionalField lets data written without these fields still deserialize instead of failing.
    /// </summary>
    [OptionalField] public double savedHour;
    [OptionalField] public DemandState demand;
    [OptionalField] public List<ReportState> reportTable;
    [OptionalField] public bool tutorialRespondentia;
    [OptionalField] public bool tutorialBottomry;
    [OptionalField] public OfficeState office;
    [OptionalField] public List<BoatState> playerFleet;
    [OptionalField] public List<TarpState> tarps = new List<TarpState>();
    [OptionalField] public List<TarpState> otherTarps = new List<TarpState>();
    [OptionalField] public List<ReceiptState> receipts = new List<ReceiptState>();
  }
}
