/*
 * Prices a batch of trade units into a cash breakdown, and widens which goods a market warehouse
 * area accepts. TradeBatch sums per-unit quotes and payouts, taking cart and storage charges out
 * of the payout only when they share its currency. WarehouseReach.Valid sets a static flag around
 * the area's IsGoodValid call, and the Harmony postfix reads it while turning a rejection into
 * acceptance for full goods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul {
	internal sealed class TradeBatch {
		internal List<TradeUnit> Units = new List<TradeUnit>();
		internal TradeAction Action;
		internal IslandMarket Market;
		internal int Good, Currency, Count, Region, CartCurrency, CartUnitFee, Office;
		internal bool Absent;
		internal string Error;
		internal CargoCarrier Carrier;
		internal long SaleCartFee, StorageFee;
		/// <summary>
		/// On sales the cart fee is a preset total; otherwise it is the per-unit fee times Count,
		/// so 5 per unit for 12 units gives 60.
		/// </summary>
		internal long CartFee {
			get { return Action == TradeAction.Sell ? SaleCartFee : (long)CartUnitFee * Count; }
		}
		internal long CartCharge {
			get { return CartFee + StorageFee; }
		}
		internal bool Valid {
			// A batch that filled fewer units than Count is invalid even with no Error, so
			// Breakdown shows the fallback message.
			get { return Error == null && Units.Count == Count; }
		}
		internal long Total {
			get { return Units.Sum(u => u.Quote.Total); }
		}
		internal long Gross {
			get { return Units.Sum(u => u.Quote.Gross); }
		}
		internal long Payout {
			get { return Units.Sum(u => u.Payout); }
		}
		internal long NetPayout {
			// Cart charges come out of the payout only when they are in the payout's currency;
			// otherwise Breakdown lists them as a separate debit.
			get { return Payout - (Carrier && CartCurrency == Currency ? CartCharge : 0); }
		}
		internal string Breakdown() {
			if (!Valid)
				return Error ?? "Cargo unavailable";
			string main = PlayerGold.GetCurrencyName(Currency);
			if (Action == TradeAction.Sell) {
				string r = "Sale value: " + Gross.ToString("N0") + " " + main +
					"\nFX fee: " + (Gross - Total).ToString("N0") + "\nLoan repayment: " + (Total - Payout).ToString("N0");
				foreach (var g in Units.Where(u => u.Shortfall > 0).GroupBy(u => u.DebtCurrency))
					r += "\nAdditional debit: " + g.Sum(u => u.Shortfall).ToString("N0") + " " + PlayerGold.GetCurrencyName(g.Key);
				if (Carrier) {
					string cartName = PlayerGold.GetCurrencyName(CartCurrency);
					r += "\nCart selling (20x): " + CartFee.ToString("N0") + " " + cartName + "\nStorage: " + StorageFee.ToString("N0") + " " + cartName;
					r += "\nCart cash required upfront: " + CartCharge.ToString("N0") + " " + cartName;
				}
				r += "\nReceive: " + NetPayout.ToString("N0") + " " + main;
				if (Carrier && CartCurrency != Currency)
					r += "\nSeparate cart debit: " + CartCharge.ToString("N0") + " " + PlayerGold.GetCurrencyName(CartCurrency);
				return r;
			}
			long borrowed = Units.Sum(u => u.Principal);
			string s = "Cargo cost: " + Total.ToString("N0") + " " + main + (Action == TradeAction.Loan ? "\nBorrow: " + borrowed.ToString("N0") + " " + main : "");
			// Borrowed principal is not paid now, so the cash line is Total minus it, plus the
			// cart fee when it is in the same currency.
			long pay = Total - borrowed;
			if (Carrier) s += "\nCart loading (10x): " + CartFee.ToString("N0") + " " + PlayerGold.GetCurrencyName(CartCurrency);
			s += "\nCash required: " + (pay + (Carrier && CartCurrency == Currency ? CartFee : 0)).ToString("N0") + " " + main;
			if (Carrier && CartCurrency != Currency) s += " + " + CartFee.ToString("N0") + " " + PlayerGold.GetCurrencyName(CartCurrency);
			return s;
		}
	}
	internal static class WarehouseReach {
		internal static bool AnyPlace;
		internal static bool Valid(IslandMarketWarehouseArea area, Good good, bool anyPlace) {
			// The finally clears the flag even if the call throws, so later checks fall back to
			// the box test.
			AnyPlace = anyPlace;
			try {
				return (bool)Fields.Call(area, "IsGoodValid", good);
			} finally {
				AnyPlace = false;
			}
		}
		internal static bool Accept(IslandMarketWarehouseArea area, Good good) {
			return (bool)good && Full(good) && (AnyPlace || InBox(area, good.transform.position));
		}
		internal static bool Full(Good good) {
			var save = good.GetComponent<SaveablePrefab>();
			var item = good.GetComponent<ShipItem>();
			var directory = PrefabsDirectory.instance;
			if (!save || !item || !directory || save.prefabIndex < 0 || save.prefabIndex >= directory.directory.Length
					|| !directory.directory[save.prefabIndex])
				return false;
			var prefab = directory.directory[save.prefabIndex];
			// Each kind present is compared with its prefab's amount or health; goods of none of
			// these kinds count as full.
			if (good.GetComponent<ShipItemCrate>()) {
				var prefabCrate = prefab.GetComponent<ShipItemCrate>();
				if (prefabCrate && item.amount < prefabCrate.amount)
					return false;
			}
			if (good.GetComponent<ShipItemBottle>()) {
				var prefabBottle = prefab.GetComponent<ShipItemBottle>();
				if (prefabBottle && item.health < prefabBottle.health)
					return false;
			}
			if (good.GetComponent<ShipItemSalt>()) {
				var prefabSalt = prefab.GetComponent<ShipItemSalt>();
				if (prefabSalt && item.amount < prefabSalt.amount)
					return false;
			}
			return true;
		}
		internal static bool InBox(IslandMarketWarehouseArea area, Vector3 point) {
			var box = area ? area.GetComponent<BoxCollider>() : null;
			if (!box) return false;
			// Subtracting the collider centre and halving the size gives an inclusive test in the
			// box's local space: size 2 accepts an offset of exactly 1.
			Vector3 local = box.transform.InverseTransformPoint(point) - box.center, half = box.size * .5f;
			return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z;
		}
	}
	internal static class WarehouseReachPatch {
		internal static void Postfix(IslandMarketWarehouseArea __instance, Good good, ref bool __result) {
			// Only rejections are overridden; the game's own acceptances are never withdrawn.
			if (!__result && WarehouseReach.Accept(__instance, good))
				__result = true;
		}
	}
}
