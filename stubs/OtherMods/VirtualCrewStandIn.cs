// Stand-in for the Virtual Crew mod, which the plug-in finds through its plug-in in the loader's registry and its classes
// by name: its manager with the crew (the office's crew recruitment, Office.2.cs OfficeCrew), its crewman and his role;
// the supercargo's sale of cargo at a port, the steward's water source and the crew's cargo records, with its pay patch,
// which its plug-in applies to the trade book: a trade-book trade is pending while the book trades, and the crew count
// it once done (the plug-in's VirtualCrewCompatibility).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace SailwindVirtualCrew
{
    [BepInPlugin("com.zorkinian.virtualcrew", "Virtual Crew", "1.0.0")]
    public class VirtualCrewPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony(Info.Metadata.GUID);
            harmony.Patch(AccessTools.Method(typeof(EconomyUI), nameof(EconomyUI.SellGood)), new HarmonyMethod(typeof(CrewPayPatch), nameof(CrewPayPatch.Sale)), new HarmonyMethod(typeof(CrewPayPatch), nameof(CrewPayPatch.Count)));
            harmony.Patch(AccessTools.Method(typeof(EconomyUI), nameof(EconomyUI.BuyGood)), new HarmonyMethod(typeof(CrewPayPatch), nameof(CrewPayPatch.Purchase)), new HarmonyMethod(typeof(CrewPayPatch), nameof(CrewPayPatch.Count)));
        }
    }

    public enum ShipRole { Deckhand, Navigator, Pilot, ChiefOfficer, Chef, Quartermaster, Supercargo, Lookout, Steward }

    public class Crewman
    {
        public string Name;
        public ShipRole Role;
        public int AdvStrength;

        public Crewman(string name, ShipRole role, System.Random random)
        {
            Name = name;
            Role = role;
            AdvStrength = random.Next(1, 10);
        }
    }

    /// <summary>A crate the crew counted as bought or sold, at its price in the coin.</summary>
    public class CargoRecord
    {
        public ShipItem Item;
        public int Price, Currency;
        public bool Sold;
    }

    public class VirtualCrewManager
    {
        public static string[] CrewNamePool = { "Anna", "Bo", "Cid" };
        public static VirtualCrewManager Instance { get; } = new VirtualCrewManager();
        public List<Crewman> Crew { get; } = new List<Crewman>();
        public int FirstOfficerCount => Crew.FindAll(c => c.Role == ShipRole.ChiefOfficer).Count;
        /// <summary>The cargo the crew counted, for their pay.</summary>
        public List<CargoRecord> CargoRecords { get; } = new List<CargoRecord>();

        /// <summary>The steward takes water from a barrel or bottle that holds some.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsStewardWaterSource(ShipItemBottle bottle)
        {
            return bottle && bottle.amount > 0f;
        }

        public void RecordCargoSale(ShipItem item, int price, int currency)
        {
            CargoRecords.Add(new CargoRecord { Item = item, Price = price, Currency = currency, Sold = true });
        }

        public void RecordCargoPurchase(ShipItem item, int price, int currency)
        {
            CargoRecords.Add(new CargoRecord { Item = item, Price = price, Currency = currency });
        }
    }

    /// <summary>The crew pay patch's trade-book sale or purchase under way, until it is counted.</summary>
    public static class CrewPayPatchState
    {
        public static CargoRecord PendingEconomySale;
        public static CargoRecord PendingEconomyPurchase;
    }

    /// <summary>The crew pay patch: the book's trade, at the book's price in the player's coin, pending while it trades.</summary>
    public static class CrewPayPatch
    {
        public static void Sale(IslandMarket ___currentIsland, int ___currentSelectedGood, Currency ___currentPlayerCurrency)
        {
            CrewPayPatchState.PendingEconomySale = new CargoRecord { Price = ___currentIsland.GetSelfPriceReport()?.sellPrices[___currentSelectedGood] ?? 0, Currency = (int)___currentPlayerCurrency, Sold = true };
        }

        public static void Purchase(IslandMarket ___currentIsland, int ___currentSelectedGood, Currency ___currentPlayerCurrency)
        {
            CrewPayPatchState.PendingEconomyPurchase = new CargoRecord { Price = ___currentIsland.GetGoodPrice(___currentSelectedGood), Currency = (int)___currentPlayerCurrency };
        }

        /// <summary>The trade done, the crew count it for their pay.</summary>
        public static void Count()
        {
            foreach (var record in new[] { CrewPayPatchState.PendingEconomySale, CrewPayPatchState.PendingEconomyPurchase })
                if (record != null) VirtualCrewManager.Instance.CargoRecords.Add(record);
            CrewPayPatchState.PendingEconomySale = CrewPayPatchState.PendingEconomyPurchase = null;
        }
    }

    /// <summary>The supercargo's trade: he sells the crew's cargo at a port.</summary>
    public static class SupercargoTradeService
    {
        /// <summary>Sells the crate at the port's market for the crew's price, paid into the wallet of the coin; whether it sold.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TrySellCargoAtPort(ShipItem item, IslandMarket market, int currency)
        {
            var saved = item && item.GetComponent<Good>() ? item.GetComponent<SaveablePrefab>() : null;
            if (!saved || !market) return false;
            int good = PrefabsDirectory.ItemToGoodIndex(saved.prefabIndex);
            int price = GetSellPrice(market, good, currency);
            if (price <= 0) return false;
            PlayerGold.currency[currency] += price;
            market.SellGood(good);
            item.DestroyItem();
            return true;
        }

        /// <summary>What the market pays for one more of the good, in the coin.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetSellPrice(IslandMarket market, int good, int currency)
        {
            return CurrencyMarket.instance.GetSellPriceInCurrency((PortRegion)currency, market.GetGoodPriceAtSupply(good, market.currentSupply[good] + 1f), true);
        }
    }
}
