using System;
using System.Runtime.Serialization;

namespace EconomyOverhaul
    {
    [Serializable]
    public sealed class MissionState
        {
        public int slot, origin, destination, prefab, dueDay, totalPrice;
        public bool world, awarded;
        public int creditedDeliveries;
        /// <summary>
        /// Marked optional so saves written before category and modifiers existed still load, with
        /// both left at zero.
        /// </summary>
        [OptionalField]
        public int category;
        [OptionalField]
        public int modifiers;
        /// <summary>The good count offered to the player when it differs from the mission's own; 0 otherwise.</summary>
        [OptionalField]
        public int offered;
        }
    }
