/*
 * Turns the booth's chosen currencies and requested amount into a quoted exchange, then carries it
 * out. For attaches one FxBooth to a CurrencyExchangeUI on first use. Open runs at each visit: it
 * advances the exchange to today, notes the port and whether the fee is waived, and seeds the
 * currency tiles. Change and Refresh rebuild the quote from the tiles and the smoothed rates, and
 * Text shows it. Confirm rebuilds the quote once more before moving coins, so it pays what the
 * current tiles and rates give.
 */
using System;
using UnityEngine;

namespace EconomyOverhaul;

/// <summary>
/// The exchange booth's own logic, one per CurrencyExchangeUI: the player gives the wallet's
/// currency for the booth port's (gold where they are the same), or what the booth's currency
/// tiles choose instead, at the smoothed rates less the booth's fee. A box with an office treasury charges no fee. requested is the amount asked for,
/// to give or, after a buy-side change, to receive.
/// </summary>
internal sealed class FxBooth : MonoBehaviour
{
    private CurrencyExchangeUI ui;
    internal int requested;
    private bool requestBuy;
    private int sold, bought, port = -1;
    private bool feeFree;
    private FxExchange exchange;

    internal static FxBooth For(CurrencyExchangeUI ui)
    {
        FxBooth booth = ui.GetComponent<FxBooth>();
        if (!booth)
        {
            // The UI reference is set only when the component is created; later calls return the
            // existing booth unchanged.
            booth = ui.gameObject.AddComponent<FxBooth>();
            booth.ui = ui;
        }
        return booth;
    }

    internal void Open()
    {
        if (!World.Ready) return;
        Fx.AdvanceDay(GameState.day);
        port = FxBoothLocationPatch.Location ?? -1;
        feeFree = OfficeBox.HouseOf(OfficeBox.Opening) != 0;
        IslandMarket market = port >= 0 ? World.Market(port) : null;
        sold = GameState.currentCurrency;
        bought = market ? Fx.Currency(market) : FxRules.GoldCurrency;
        // When the wallet already holds the booth's currency the pair would be the same. In that
        // case a gold wallet targets region 0's currency and any other wallet targets gold.
        if (bought == sold) bought = sold == FxRules.GoldCurrency ? Rules.RegionCurrency(0) : FxRules.GoldCurrency;
        // The booth's currency tiles start on these and then choose.
        ui.sellCurrency = sold;
        ui.buyCurrency = bought;
        requested = 0;
        requestBuy = false;
        Refresh();
    }

    internal void Change(int change, bool buy)
    {
        // Switching between a give amount and a receive amount starts again from zero, since the
        // two are counted in different currencies.
        if (buy != requestBuy) requested = 0;
        requestBuy = buy;
        // The sum is done in long and then clamped. For example, requested 5 with change -10 gives
        // 0, and no step can wrap past int.MaxValue.
        requested = (int)Math.Max(0, Math.Min(int.MaxValue, (long)requested + change));
        Refresh();
    }

    internal void Refresh()
    {
        if (!World.Ready) return;
        sold = ui.sellCurrency;
        bought = ui.buyCurrency;
        FxState s = Fx.State;
        exchange = Rules.FlatExchange(s.smooth, s.rates, sold, bought, requested, requestBuy);
        if (exchange.Valid && !feeFree)
        {
            Port at = port >= 0 && Port.ports != null && port < Port.ports.Length ? Port.ports[port] : null;
            int account = at ? Reputations.Account(at) : 0;
            double share = FxRules.BoothFee(sold, bought, Reputations.Level(account), account == Reputations.Chronos);
            exchange.Fee = exchange.GrossReceived * share;
            // The fee comes off the gross amount received and the remainder rounds down. The 1e-9
            // keeps a result like 9.9999999999, left by floating error, from dropping to 9.
            exchange.Received = (int)Math.Floor(exchange.GrossReceived - exchange.Fee + 1e-9);
            if (exchange.Received < 1) { exchange.Valid = false; exchange.Error = "Amount too small"; }
        }
        Text();
    }

    internal void Text()
    {
        if (!ui) return;
        if (World.Ready) FxRateTable.For(ui).Refresh(Fx.State);
        Transform info = ui.transform.Find("text price info");
        TextMesh text = info ? info.GetComponent<TextMesh>() : null;
        if (!text) return;
        text.text = exchange.Valid
            ? "Give " + exchange.Sold.ToString("N0") + " " + PlayerGold.GetCurrencyName(sold)
                + "\nReceive " + exchange.Received.ToString("N0") + " " + PlayerGold.GetCurrencyName(bought)
                + "\nFee " + Math.Round(exchange.GrossReceived - exchange.Received).ToString("N0")
            : exchange.Error ?? "Choose an amount";
    }

    internal void Confirm()
    {
        Refresh();
        if (!exchange.Valid) { Notice.Show(exchange.Error ?? "Choose an amount"); return; }
        // Both checks run before either wallet changes, so a refused exchange leaves both balances
        // as they were.
        if (PlayerGold.currency[sold] < exchange.Sold) { Notice.Show("Not enough money"); return; }
        if ((long)PlayerGold.currency[bought] + exchange.Received > int.MaxValue) { Notice.Show("Wallet limit exceeded"); return; }
        PlayerGold.currency[sold] -= exchange.Sold;
        PlayerGold.currency[bought] += exchange.Received;
        if (MoneyNotification.instance) MoneyNotification.instance.PlayNotif(exchange.Received, bought);
        if (UISoundPlayer.instance) UISoundPlayer.instance.PlayGoldSound();
        requested = 0;
        Refresh();
    }
}
