/*
 * Holds saved office data as a serializable object of public int, float and string arrays plus a
 * few scalars, with no behaviour of its own.
 */
using System;
using System.Runtime.Serialization;

namespace EconomyOverhaul
{
    /// <summary>
    /// All fields are public primitives or arrays of them. The arrays given a size here exist on a
    /// new instance, and the others stay null until something assigns them.
    /// </summary>
    [System.Serializable]
    public sealed class OfficeState
    {
        /// <summary>
        /// A new instance starts at 1, and a deserialized value replaces it.
        /// </summary>
        public int version = 1;
        public int[] owedSince;
        public int[] upgrades = new int[6];
        public int[] treasury = new int[12];
        public int[] earned = new int[12];
        public int[] wages = new int[6];
        public int[] salaryDay = new int[6];
        public float[] clerkSpot;
        public string[] clerkLook;
        public string playerLook;
        /// <summary>
        /// OptionalField lets a stream that lacks this field still load. Deserialization does not
        /// run field initializers, so an absent optional field stays null, or zero for
        /// treasuryRegions.
        /// </summary>
        [OptionalField]
        public string[] keeperLook;
        public int[] clerkOutfit = new int[6];
        public int[] crewHired;
        public int[] crewPeriod;
        public int[] coopDay;
        public int[] coopCount;
        public int[] fleetHouse;
        public int[] fleetHull;
        public int[] fleetKind;
        public int[] fleetCost;
        public int[] fleetLast;
        public int[] fleetLife;
        public int[] fleetSums;
        public int[] fleetSumDay;
        public int[] fleetJoined;
        public int[] fleetHeld;
        public int[] fleetStart;
        public int[] fleetTripDay;
        public int[] fleetTripPort;
        public int[] fleetTripCoin;
        public int[] fleetTripCoins;
        [OptionalField]
        public int[] fleetTripGood;
        [OptionalField]
        public int[] fleetTripCrates;
        [OptionalField]
        public string[] fleetPorts;
        [OptionalField]
        public string[] fleetGoods;
        [OptionalField]
        public int[] fleetBestPort, fleetBestCoin, fleetBestCoins, fleetBestValue;
        public int[] fleetLastCoin;
        public int[] fleetLastCoins;
        public string[] fleetName, fleetRig;
        [OptionalField]
        public int[] fleetKept;
        public int fleetNextId;
        public int[] recDay, recHouse, recKind, recCoin, recAmount;
        [OptionalField]
        public int[] houses;
        [OptionalField]
        public int treasuryRegions;
    }
}
