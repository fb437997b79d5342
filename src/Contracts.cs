/*
 * Declares the contract vocabulary (mission categories, modifier flags, price profiles and
 * settlement, exchange and quote results). It also hooks BoatDamage.Impact so that increases in
 * hull damage reach cargo condition tracking.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Reflection; using System.Text; using HarmonyLib; using UnityEngine;
namespace EconomyOverhaul
{
	public enum MissionCategory { None, Staple, ConsumerGoods, Industrial, Luxury }
	/// <summary>
	/// Values are powers of two so they can be combined, e.g. Bulk | Rush = 5.
	/// </summary>
	[Flags]
	public enum MissionModifier { None = 0, Bulk = 1, Pristine = 2, Rush = 4, Fragile = 8 }
	public enum PriceProfile { Staple, ConsumerGoods, Industrial, Precious, Luxury }
	public struct Settlement { public int Payout; public int Shortfall; }
	public struct FxExchange { public bool Valid; public string Error; public int Sold; public int Received; public double GrossReceived; public double Fee; public double SellRate; public double BuyRate; }
	internal struct MoneyQuote { internal int Gross, Total; internal double Fee; }
	internal enum TradeAction { Buy, Loan, Sell }
	internal enum TradeSource { Cargo, Shop, Npc }
	[HarmonyPatch(typeof(BoatDamage), "Impact")]
	internal static class FragileImpactPatch
	{
		/// <summary>
		/// Records hull damage before the impact so that the postfix can measure the change.
		/// </summary>
		static void Prefix(BoatDamage __instance, out float __state) { __state = __instance.hullDamage; }
		/// <summary>
		/// Only a positive increase is forwarded, so impacts that leave damage unchanged or lower
		/// it do not reach cargo.
		/// </summary>
		static void Postfix(BoatDamage __instance, float __state) { float loss = __instance.hullDamage - __state; if (loss > 0f) CargoCondition.HullHit(__instance, loss); }
	}
}
