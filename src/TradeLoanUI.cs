/*
 * Adds the mod's Loan, Bankruptcy and loan-information controls to the trade book, and keeps them
 * current while the book is open. Attach adds this component once and builds the controls under
 * one root in the book frame. After that, LateUpdate hides or shows the root with the book and
 * drives the bankruptcy prompt. Every 0.15 s it refreshes the page when the quote inputs change
 * and rewrites the credit, bankruptcy and shortfall texts. InvalidateQuote forces the next
 * throttled tick to refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    // The book's mod controls, all parented into its frame so the book carries, opens and hides them: a Loan button beside Buy, a Bankruptcy prompt, and the loan or cost information.
    public sealed class TradeLoanUI : MonoBehaviour
    {
        private EconomyUI ui;
        private GameObject root;
        private LoanAction loan;
        private BankruptcyPrompt bankrupt;
        private TextMesh loanText, info, warning, warningLabel;
        private TextMesh walletLabel, walletAfter, bankLabel, consequence;
        /// <summary>
        /// Counts down in unscaled seconds to the next throttled update; zero means update on the
        /// next open, ready frame.
        /// </summary>
        private float timer;
        private bool quoteInitialized;
        /// <summary>
        /// The inputs of the last page refresh; a change in any of them, or in lastWaterEnabled,
        /// triggers another refresh.
        /// </summary>
        private int lastPort = -1, lastGood = -1, lastCargoId, lastCurrency = -1, lastGross;
        private bool lastWaterEnabled;

        internal static void Attach(EconomyUI ui)
        {
            if (ui.GetComponent<TradeLoanUI>()) return;
            // If Build throws partway, the component stays attached with root possibly unset. Tick
            // then returns early, and Check reports what is missing.
            try { ui.gameObject.AddComponent<TradeLoanUI>().Build(ui); }
            catch (Exception ex) { BookLog.Error("building the mod's controls (Loan, Bankruptcy, cart box, bulk labels); the book works without them", ex); }
        }

        // Reports, once per change, which of the mod's controls are missing when the book opens.
        private static string lastMissing;
        /// <summary>
        /// On the first call lastMissing is null, so even a complete set of controls logs the info
        /// line once.
        /// </summary>
        internal static void Check(EconomyUI ui)
        {
            var managed = ui ? ui.GetComponent<TradeLoanUI>() : null;
            var bulk = ui ? ui.GetComponent<BulkTradeUI>() : null;
            var missing = new List<string>();
            if (!managed) missing.Add("loan controls (TradeLoanUI)");
            else
            {
                if (!managed.root) missing.Add("loan controls root");
                if (!managed.loan) missing.Add("Loan button");
                if (!managed.ui) missing.Add("loan controls' book link");
            }
            if (!bulk) missing.Add("bulk and cart controls (BulkTradeUI)");
            else missing.AddRange(bulk.Missing());
            var summary = string.Join(", ", missing.ToArray());
            if (summary == lastMissing) return;
            lastMissing = summary;
            if (missing.Count > 0) Plugin.Log?.LogWarning("Trade book opened without the mod's " + summary + " (removed or never built; see any earlier 'Trade book' error).");
            else Plugin.Log?.LogInfo("Trade book controls present again.");
        }

        /// <summary>
        /// Clearing both fields makes the next open, ready tick skip the throttle and call
        /// RefreshPage.
        /// </summary>
        internal void InvalidateQuote()
        {
            quoteInitialized = false;
            timer = 0f;
        }

        private void Build(EconomyUI target)
        {
            ui = target;
            foreach (var label in ui.GetComponentsInChildren<TextMesh>(true)) label.color = BookUI.Ink;
            // The Buy and Sell buttons and the price font are read from EconomyUI's private fields
            // by name.
            var buy = Fields.Get<EconomyUIButton>(ui, "buyButton").GetComponent<MeshRenderer>();
            var frame = buy.transform.parent.parent.parent;  // the button quad -> its container -> EconomyUI -> StoreUI book frame
            root = new GameObject("Respondentia trade controls");
            root.layer = buy.gameObject.layer;
            root.transform.SetParent(frame, false);
            // Move Buy so that its face sits 7mm from Sell's, leaving room for the Loan button beside it.
            var buyBounds = BookUI.InFrameBounds(buy, frame);
            var sellBounds = BookUI.InFrameBounds(Fields.Get<EconomyUIButton>(ui, "sellButton").GetComponent<MeshRenderer>(), frame);
            // Buy's new centre leaves its far face 7mm before Sell's near face. With Sell's min z
            // at 0.100 and a Buy depth of 0.030, the centre goes to 0.100 - 0.007 - 0.015 = 0.078.
            float buyFace = sellBounds.min.z - 0.007f - buyBounds.size.z * 0.5f;
            // The shift is worked out in frame space and turned into a world vector, so it holds
            // under any frame rotation or scale.
            buy.transform.position += frame.TransformVector(Vector3.forward * (buyFace - buyBounds.center.z));
            buyBounds = BookUI.InFrameBounds(buy, frame);
            // Bounds are measured again after the move. Loan's depth position is Buy's negated
            // centre plus one Buy depth and the same 7mm gap, given in the same negated form as
            // the x position -buyBounds.center.x.
            float loanGap = -buyBounds.center.z + buyBounds.size.z + 0.007f;
            var font = Fields.Get<TextMesh>(ui, "textBuyPrice").font;
            // Loan matches Buy's own size; Bankruptcy is its damaging counterpart.
            loan = BookUI.Button(root.transform, buy, font, "Loan", -buyBounds.center.x, loanGap, buyBounds.size.x, buyBounds.size.z,
                () => BulkTrade.Execute(ui, TradeAction.Loan, BulkTrade.Quantity(loan)), new Color(0.38f, 0.8f, 1f), out loanText, true);
            info = BookUI.Text(root.transform, font, "", 0.449f, 0.080f, 0.013f, 0.240f, anchor: TextAnchor.LowerRight); info.lineSpacing = 1.05f;
            warningLabel = BookUI.Text(root.transform, font, "", 0.205f, 0.043f, 0.012f, 0.200f, anchor: TextAnchor.UpperLeft, color: Color.red);
            warning = BookUI.Text(root.transform, font, "", 0.205f, 0.027f, 0.012f, 0.200f, anchor: TextAnchor.UpperLeft, color: Color.black);
            walletLabel = BookUI.Text(root.transform, font, "", 0.205f, 0.008f, 0.012f, 0.200f, anchor: TextAnchor.UpperLeft, color: Color.red);
            walletAfter = BookUI.Text(root.transform, font, "", 0.205f, -0.008f, 0.012f, 0.200f, anchor: TextAnchor.UpperLeft, color: Color.black);
            // The prompt's region callback returns 0 when the book has no current island.
            bankrupt = new BankruptcyPrompt(root.transform, buy, font, "Bankruptcy", -0.111f, -0.032f, 0.285f, 0.031f,
                () => { var m = Fields.Get<IslandMarket>(ui, "currentIsland"); return m ? Reputations.Account(m) : 0; }, null, out bankLabel);
            consequence = BookUI.Text(root.transform, font, "", -0.111f, -0.052f, 0.012f, 0.300f, anchor: TextAnchor.UpperCenter, color: BookUI.Warning);
            // Compress the goods list towards its fixed edge, with shallower boxes, so it clears the info strip.
            foreach (var item in Fields.Get<EconomyUIButton[]>(ui, "goodsListButtons"))
            {
                var p = frame.InverseTransformPoint(item.transform.position); float d = -p.z;
                // Depth is scaled towards 0.431 by 0.88: a row at depth 0.600 moves to 0.431 +
                // 0.169 * 0.88 ≈ 0.580, while a row at 0.431 stays put.
                p.z = -(0.431f + (d - 0.431f) * 0.88f);
                item.transform.position = frame.TransformPoint(p);
                var s = item.transform.localScale; s.y *= 0.88f; item.transform.localScale = s;
            }
            BulkTradeUI.Attach(ui, loan, loanText);  // after the goods compression, so its controls take the new geometry
            // Hidden until the book is active; Tick shows it.
            root.SetActive(false);
        }

        private void LateUpdate()
        {
            // Exceptions are logged each frame instead of escaping, so a failure here leaves the
            // book itself working.
            try { Tick(); }
            catch (Exception ex) { BookLog.Error("updating the loan controls", ex); }
        }

        private void Tick()
        {
            // root is unset when Build failed before creating it, or destroyed when the object was
            // removed.
            if (!root) return;
            root.SetActive(ui.uiActive);
            // The prompt is stopped while the book is closed and only ticked while it is open.
            if (!ui.uiActive) bankrupt.Stop();
            else bankrupt.Tick();
            // Nothing more to update while the book is closed or the game is not ready.
            if (!ui.uiActive || !World.Ready || !CurrencyMarket.instance || PlayerGold.currency == null) return;
            // Unscaled time keeps the throttle running when the game's time scale is 0.
            timer -= Time.unscaledDeltaTime; if (timer > 0f) return;
            timer = 0.15f;
            var market = Fields.Get<IslandMarket>(ui, "currentIsland");
            if (!market) return;
            int good = ui.currentSelectedGood;
            var cargo = Loans.Next(market, good);
            // 0 stands for no next loan cargo for this good.
            int cargoId = cargo ? cargo.GetComponent<SaveablePrefab>().instanceId : 0;
            int currency = (int)Fields.Get<Currency>(ui, "currentPlayerCurrency");
            int gross = Loans.SaleProceedsQuote(ui, market, good);
            bool waterEnabled = Settings.WaterEnabled;
            // RefreshPage runs only when the port, good, cargo, currency, quoted sale proceeds or
            // water setting changes, not on every throttled tick.
            if(!quoteInitialized || lastPort != market.GetPortIndex() || lastGood != good
                || lastCargoId != cargoId || lastCurrency != currency || lastGross != gross
                || lastWaterEnabled != waterEnabled)
            {
                quoteInitialized = true; lastPort = market.GetPortIndex(); lastGood = good;
                lastCargoId = cargoId; lastCurrency = currency; lastGross = gross;
                lastWaterEnabled = waterEnabled;
                ui.RefreshPage();
            }
            int region = Reputations.Account(market);
            var batch = BulkTrade.Quote(ui, TradeAction.Loan, BulkTrade.Quantity(loan));
            bool valid = batch.Valid; string invalid = batch.Error;
            int local = Fx.Currency(market);
            // The rate is shown as a whole percentage, e.g. 0.08 becomes "8%". An invalid batch
            // shows its error in place of the rate.
            info.text = "Respondentia loan\nCredit: " + BookUI.Credit(Loans.Available(region), local) + " / " + BookUI.Credit(Loans.Limit(region), local) + " " + PlayerGold.GetCurrencyName(local) + "\n"
                + (valid ? "Interest rate: " + (Rules.Interest(Reputations.Level(region)) * 100).ToString("0") + "%" : invalid);
            bankLabel.text = "Bankruptcy (" + BookUI.RegionName(region) + ")";
            var rental = Rentals.Current;
            // The rental is at risk when any bottomry loan on the rented ship belongs to this
            // region.
            bool rentalAtRisk = rental != null && Bottomry.On(rental.ship).Any(l => l.region == region);
            // A refusal message from Loans takes priority. Otherwise the text switches to a
            // question while the prompt is asking.
            consequence.text = Loans.BankruptcyRefusal(region) ?? (bankrupt.Asking
                ? "Declare bankruptcy in " + BookUI.RegionName(region) + "?\n" + PlayerGold.GetCurrencyName(region) + " and reputation to 0, its loans cancelled"
                : PlayerGold.GetCurrencyName(region) + " and " + BookUI.RegionName(region) + " reputation to 0\nIts loans cancelled: financed cargo and pledges taken")
                + (rentalAtRisk ? "\nThe rented " + Rentals.Name(rental.ship) + " goes back" : "");
            // The shortfall texts are cleared before the early returns below, so a stale warning
            // does not stay once a sale no longer leaves a shortfall.
            warningLabel.text = warning.text = walletLabel.text = walletAfter.text = "";
            // The shortfall a sale leaves on the debts it repays, per debt currency, and the wallet after paying it.
            if (!cargo || !Fx.TryBookQuote(ui, market.GetPortIndex(), good, false, out var saleQuote)) return;
            var sale = BulkTrade.Quote(ui, TradeAction.Sell, BulkTrade.Quantity(Fields.Get<EconomyUIButton>(ui, "sellButton")));
            if (!sale.Valid) return;
            // Shortfalls are summed per debt currency as long values. Each currency appears once,
            // joined with " + ".
            var shortfalls = sale.Units.Where(u => u.Shortfall > 0).GroupBy(u => u.DebtCurrency)
                .Select(g => new KeyValuePair<int, long>(g.Key, g.Sum(u => u.Shortfall))).ToArray();
            if (shortfalls.Length == 0) return;
            warningLabel.text = "Loan Shortfall";
            warning.text = string.Join(" + ", shortfalls
                .Select(v => BookUI.Money((int)Math.Min(int.MaxValue, v.Value), PlayerGold.GetCurrencyName(v.Key))).ToArray());
            walletLabel.text = "Wallet After";
            walletAfter.text = string.Join(" + ", shortfalls
                .Select(v => v.Value <= int.MaxValue && BookUI.TryWalletAfterDebit(PlayerGold.currency[v.Key], (int)v.Value, out var afterMoney)
                    ? BookUI.Money(afterMoney, PlayerGold.GetCurrencyName(v.Key))
                    : "Wallet limit exceeded").ToArray());
        }
    }
}
