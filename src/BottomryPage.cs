using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    internal static class BottomryPageTextPatch
    {
        internal static void Postfix(CurrencyExchangeUI __instance)
        {
            BottomryPage page = __instance.GetComponent<BottomryPage>();
            // Refreshes only an open page; a closed one is rebuilt when it opens.
            if (page && page.Open)
                page.Refresh();
        }
    }

    // The region confirmation needs the exact layout of both buttons. Keeping it out of TradeLoanUI prevents
    // bankruptcy text and lifecycle work from making the loan controls harder to review.
    internal sealed class BankruptcyPrompt
    {
        private readonly GameObject button, yes, no;
        private readonly GameObject buttonLabel, yesLabel, noLabel;
        private readonly Func<int> region;
        private float until;
        private float asked;

        internal bool Asking => yes && yes.activeSelf;

        internal BankruptcyPrompt(Transform parent, MeshRenderer native, Font font, string label,
            float x, float y, float width, float height, Func<int> region, Action after, out TextMesh text)
        {
            this.region = region;
            Color warning = new Color(1f, 0.55f, 0.22f);
            button = Owned(BookUI.Button(parent, native, font, label, x, y, width, height, Ask, warning, out text, false));
            buttonLabel = text.gameObject;
            // Splits the width into two halves with a 0.012 gap. With width 0.285, each half is
            // 0.1365 and offset is 0.07425, so Yes and No centres sit 0.1485 apart (0.1365 +
            // 0.012).
            float actionWidth = (width - 0.012f) / 2f;
            float offset = (width - actionWidth) / 2f;
            yes = Owned(BookUI.Button(parent, native, font, "Yes", x + offset, y, actionWidth, height,
                () =>
                {
                    // The second click cannot follow the first before the player sees the consequence.
                    if (Time.unscaledTime < asked + 0.5f) return;
                    Stop();
                    Loans.Bankruptcy(region());
                    after?.Invoke();
                }, warning, out TextMesh yesText, false));
            no = Owned(BookUI.Button(parent, native, font, "No", x - offset, y, actionWidth, height,
                Stop, Color.white, out TextMesh noText, false));
            yesLabel = yesText.gameObject;
            noLabel = noText.gameObject;
            // Starts in the resting state: Bankruptcy visible, Yes and No hidden.
            Stop();

            // BookUI.Button may nest the action under an extra object. Toggling that wrapper hides
            // the whole control, not just the action.
            GameObject Owned(LoanAction action) =>
                action.transform.parent != parent ? action.transform.parent.gameObject : action.gameObject;
        }

        private void Show(bool asking)
        {
            button.SetActive(!asking);
            buttonLabel.SetActive(!asking);
            yes.SetActive(asking);
            yesLabel.SetActive(asking);
            no.SetActive(asking);
            noLabel.SetActive(asking);
        }

        private void Ask()
        {
            string reason = Loans.BankruptcyRefusal(region());
            if (reason != null) { Notice.Show(reason); return; }
            Show(true);
            asked = Time.unscaledTime;
            // The confirmation lapses after 15 s of unscaled time, so pausing does not hold it
            // open.
            until = asked + 15f;
        }

        internal void Stop()
        {
            // Only calls Show when something is out of its resting state, because Stop runs every
            // frame while the page is closed. The yes check skips objects that were already
            // destroyed.
            if (yes && (!button.activeSelf || !buttonLabel.activeSelf || yes.activeSelf ||
                        yesLabel.activeSelf || no.activeSelf || noLabel.activeSelf)) Show(false);
        }

        internal void Tick()
        {
            if (Asking && Time.unscaledTime > until) Stop();
        }
    }

    internal static class TradeBookHealthPatch
    {
        internal static void Postfix(EconomyUI __instance) => TradeLoanUI.Check(__instance);
    }

    public sealed class TradeLoanUI : MonoBehaviour
    {
        private EconomyUI ui;
        private GameObject root;
        private LoanAction loan;
        private BankruptcyPrompt bankrupt;
        private TextMesh loanText, info, warning, warningLabel, walletLabel, walletAfter, bankLabel, consequence;
        private float timer;
        private bool quoteInitialized;
        private int lastPort = -1, lastGood = -1, lastCargoId, lastGross, lastCurrency = -1;
        private bool lastWaterEnabled;

        internal static void Attach(EconomyUI ui)
        {
            // Attach is idempotent per book.
            if (ui.GetComponent<TradeLoanUI>()) return;
            // If Build throws, the component stays attached but partly built. Check then reports
            // the missing pieces each time the book opens.
            try { ui.gameObject.AddComponent<TradeLoanUI>().Build(ui); }
            catch (Exception e)
            {
                BookLog.Error("building the mod's controls (Loan, Bankruptcy, cart box, bulk labels); the book works without them", e);
            }
        }

        // A whole trade panel is one unit: a component that lost a building-time dependency must not sit in a book
        // whose siblings work. Log state changes rather than every open - the log is small and meant to stay readable.
        internal static void Check(EconomyUI ui)
        {
            // A null or destroyed book counts as both components missing.
            TradeLoanUI trade = ui ? ui.GetComponent<TradeLoanUI>() : null;
            BulkTradeUI bulk = ui ? ui.GetComponent<BulkTradeUI>() : null;
            List<string> missing = new List<string>();
            if (!trade) missing.Add("loan controls (TradeLoanUI)");
            else
            {
                if (!trade.root) missing.Add("loan controls root");
                if (!trade.loan) missing.Add("Loan button");
                if (!trade.ui) missing.Add("loan controls' book link");
            }
            if (!bulk) missing.Add("bulk and cart controls (BulkTradeUI)");
            else missing.AddRange(bulk.Missing());
            string state = string.Join(", ", missing.ToArray());
            // lastMissing is static, so one state is shared by every trade book and a repeat of
            // the same list is logged only once.
            if (state == lastMissing) return;
            lastMissing = state;
            if (missing.Count > 0)
                Plugin.Log?.LogWarning($"Trade book opened without the mod's {state} " +
                    "(removed or never built; see any earlier 'Trade book' error).");
            else Plugin.Log?.LogInfo("Trade book controls present again.");
        }

        private static string lastMissing;

        internal void InvalidateQuote()
        {
            quoteInitialized = false;
            timer = 0f;
        }

        private void Build(EconomyUI target)
        {
            ui = target;
            // The stock page has fixed one-line spacing. The cloned text and action frame occupy only one blank
            // goods row, so the list shifts down slightly and the remaining rows compress to make room.
            foreach (TextMesh text in ui.GetComponentsInChildren<TextMesh>(true))
                text.color = BookUI.Ink;
            MeshRenderer buy = Fields.Get<EconomyUIButton>(ui, "buyButton")
                .GetComponent<MeshRenderer>();
            // This frame is the common space for both button bounds and for the moved goods rows.
            Transform parent = buy.transform.parent.parent.parent;
            root = new GameObject("Respondentia trade controls");
            root.layer = buy.gameObject.layer;
            root.transform.SetParent(parent, false);
            Bounds buyFrame = BookUI.InFrameBounds(buy, parent);
            Bounds sellFrame = BookUI.InFrameBounds(Fields.Get<EconomyUIButton>(ui, "sellButton")
                .GetComponent<MeshRenderer>(), parent);
            // Moves the buy button so its top edge sits 0.007 below the sell button's bottom edge.
            // Example: sell min z 0.10, buy height 0.03, buy centre 0 gives shift 0.078, a new
            // centre of 0.078 and a top edge of 0.093.
            float shift = (sellFrame.min.z - 0.007f) - buyFrame.size.z * 0.5f - buyFrame.center.z;
            buy.transform.position += parent.TransformVector(Vector3.forward * shift);
            buyFrame = BookUI.InFrameBounds(buy, parent);
            // Places Loan one button height plus the same 0.007 gap beyond the moved buy button.
            // Frame z is negated here, as x is, to get the Button's y.
            float y = -buyFrame.center.z + buyFrame.size.z + 0.007f;
            Font font = Fields.Get<TextMesh>(ui, "textBuyPrice").font;
            loan = BookUI.Button(root.transform, buy, font, "Loan",
                -buyFrame.center.x, y, buyFrame.size.x, buyFrame.size.z,
                () => MarketEntry.BulkTrade.Execute(ui, TradeAction.Loan, MarketEntry.BulkTrade.Quantity(loan)), new Color(0.38f, 0.8f, 1f), out loanText, true);
            // Two text lines belong in the otherwise blank native price area.
            info = BookUI.Text(root.transform, font, "",
                0.42f, 0.08f, 0.013f, 0.24f, TextAnchor.LowerRight);
            info.lineSpacing = 1.05f;
            // These sit in the vacant upper half of the right action panel: the standard sale slot keeps its full
            // Bottomry/Bulk height, and the prompt never overdraws that information.
            warningLabel = BookUI.Text(root.transform, font, "", 0.205f, 0.043f, 0.012f, 0.2f,
                TextAnchor.UpperLeft, Color.red);
            warning = BookUI.Text(root.transform, font, "", 0.205f, 0.027f, 0.012f, 0.2f,
                TextAnchor.UpperLeft, Color.black);
            walletLabel = BookUI.Text(root.transform, font, "", 0.205f, 0.008f, 0.012f, 0.2f,
                TextAnchor.UpperLeft, Color.red);
            walletAfter = BookUI.Text(root.transform, font, "", 0.205f, -0.008f, 0.012f, 0.2f,
                TextAnchor.UpperLeft, Color.black);
            // The upper intersection belongs to the worst-case sale prompt; bankruptcy occupies the same-sized lower
            // Bulk/Bottomry slot, while Loan keeps the entire upper action row.
            bankrupt = new BankruptcyPrompt(root.transform, buy, font, "Bankruptcy",
                -0.111f, -0.032f, 0.285f, 0.031f, () =>
                {
                    IslandMarket port = Fields.Get<IslandMarket>(ui, "currentIsland");
                    // Region 0 stands in when the book has no current island.
                    return port ? MarketEntry.Reputations.Account(port) : 0;
                }, null, out bankLabel);
            consequence = BookUI.Text(root.transform, font, "",
                -0.111f, -0.052f, 0.012f, 0.3f, TextAnchor.UpperCenter, BookUI.Warning);
            foreach (EconomyUIButton good in Fields.Get<EconomyUIButton[]>(ui, "goodsListButtons"))
            {
                Vector3 position = parent.InverseTransformPoint(good.transform.position);
                float magnitude = -position.z;
                // Compresses each goods row toward z = -0.431 by 0.88. A row at 0.431 stays put;
                // one at 0.631 moves to 0.431 + 0.2 * 0.88 = 0.607. The y scale below uses the
                // same factor so rows shrink with their spacing.
                position.z = -(0.431f + (magnitude - 0.431f) * 0.88f);
                good.transform.position = parent.TransformPoint(position);
                Vector3 scale = good.transform.localScale;
                scale.y *= 0.88f;
                good.transform.localScale = scale;
            }
            MarketEntry.BulkTradeUI.Attach(ui, loan, loanText);
            // Starts hidden; Tick shows it only while the book is active.
            root.SetActive(false);
        }

        private void LateUpdate()
        {
            try { Tick(); }
            catch (Exception e) { BookLog.Error("updating the loan controls", e); }
        }

        private void Tick()
        {
            if (!root) return;
            // The wrapper has no reliable signal for every close path: escape, buying carried cargo, the idle mark
            // and a save completing behind the page can all deactivate the page directly. Tick while it is open, and
            // derive while closed, so a desk buried behind the page cannot keep the loan offer active.
            root.SetActive(ui.uiActive);
            // Closing the page drops a pending confirmation, so reopening shows the plain
            // Bankruptcy button.
            if (!ui.uiActive) bankrupt.Stop();
            else bankrupt.Tick();
            // Office (or desk) totals need the saved loan lists, which a new game's early frames do not have.
            // The Loan button holds its place and only goes dark, rather than moving the buy button around.
            bool office = ui.uiActive && World.Ready && OfficeEntry.OfficeBook.Active(ui) != 0;
            // Compares before calling SetActive, so nothing is toggled on frames where the state
            // already matches.
            if (loan && loan.gameObject.activeSelf == office) loan.gameObject.SetActive(!office);
            if (loanText && loanText.gameObject.activeSelf == office) loanText.gameObject.SetActive(!office);
            if (info && info.gameObject.activeSelf == office) info.gameObject.SetActive(!office);
            // Everything below needs a loaded world, the currency market and wallet, so a new
            // game's first frames stop here.
            if (!ui.uiActive || !World.Ready || !CurrencyMarket.instance || PlayerGold.currency == null) return;
            timer -= Time.unscaledDeltaTime;
            // Recomputes at most every 0.15 s. InvalidateQuote zeroes the timer and clears
            // quoteInitialized, so the next frame recomputes and refreshes the page.
            if (timer > 0f) return;
            timer = 0.15f;
            IslandMarket island = Fields.Get<IslandMarket>(ui, "currentIsland");
            int good = ui.currentSelectedGood;
            if (!island) return;
            Good carried = Loans.Next(island, good);
            // 0 stands for no carried cargo and still takes part in the change check.
            int cargo = carried ? carried.GetComponent<SaveablePrefab>().instanceId : 0;
            int current = (int)Fields.Get<Currency>(ui, "currentPlayerCurrency");
            int gross = Loans.SaleProceedsQuote(ui, island, good);
            bool water = Settings.WaterEnabled;
            // RefreshPage runs only when an input to the quote changed, or on the first pass, not
            // on every 0.15 s tick.
            if (!quoteInitialized || lastPort != island.GetPortIndex() || lastGood != good ||
                lastCargoId != cargo || lastCurrency != current || lastGross != gross || lastWaterEnabled != water)
            {
                quoteInitialized = true;
                lastPort = island.GetPortIndex();
                lastGood = good;
                lastCargoId = cargo;
                lastCurrency = current;
                lastGross = gross;
                lastWaterEnabled = water;
                ui.RefreshPage();
            }
            int region = MarketEntry.Reputations.Account(island);
            TradeBatch quote = MarketEntry.BulkTrade.Quote(ui, TradeAction.Loan, MarketEntry.BulkTrade.Quantity(loan));
            bool loanable = quote.Valid; string why = quote.Error;
            int show = MarketEntry.Fx.Currency(island);
            info.text =
                "Respondentia loan\n" +
                "Credit: " + Loans.Credit(Loans.Available(region), show) + " / " +
                Loans.Credit(Loans.Limit(region), show) + " " + PlayerGold.GetCurrencyName(show) + "\n" +
                (loanable ? "Interest rate: " + (Rules.Interest(MarketEntry.Reputations.Level(region)) * 100d).ToString("0") + "%"
                          : why == "Requires reputation level 1" ? "Interest repaid when sold cargo" : why);
            bankLabel.text = "Declare bankruptcy (" + BookUI.RegionName(region) + ")";
            RentalState vessel = Rentals.Current;
            // Only a rental carrying a bottomry loan in this region is reported as going back.
            bool rented = vessel != null && Bottomry.On(vessel.ship).Any(l => l.region == region);
            consequence.text = Loans.BankruptcyRefusal(region) ??
                (bankrupt.Asking
                    ? "Declare bankruptcy in " + BookUI.RegionName(region) + "?\n" +
                      PlayerGold.GetCurrencyName(region) + " and reputation to 0, its loans cancelled"
                    : PlayerGold.GetCurrencyName(region) + " and " + BookUI.RegionName(region) +
                      " reputation to 0\nIts loans cancelled: financed cargo and pledges taken") +
                (rented ? "\nThe rented " + Rentals.Name(vessel.ship) + " goes back" : "");
            // Cleared before the early returns below, so a warning from a previous good or port
            // never lingers.
            warningLabel.text = warning.text = walletLabel.text = walletAfter.text = "";
            // Before selling, warn the player if any unit the table pays for is a taken loan: native selling only sees
            // the cart.
            if (!carried || !MarketEntry.Fx.TryBookQuote(ui, island.GetPortIndex(), good, false, out _)) return;
            TradeBatch sale = MarketEntry.BulkTrade.Quote(ui, TradeAction.Sell, MarketEntry.BulkTrade.Quantity(Fields.Get<EconomyUIButton>(ui, "sellButton")));
            if (!sale.Valid) return;
            // Sums shortfalls per debt currency as long, so many int shortfalls cannot overflow
            // while summed.
            KeyValuePair<int, long>[] owed = sale.Units.Where(u => u.Shortfall > 0)
                .GroupBy(u => u.DebtCurrency).Select(g => new KeyValuePair<int, long>(
                    g.Key, g.Sum(u => (long)u.Shortfall))).ToArray();
            if (owed.Length == 0) return;
            warningLabel.text = "Loan Shortfall";
            // Display is clamped to int.MaxValue; the true total can be larger.
            warning.text = string.Join(" + ", owed.Select(o => BookUI.Money(
                (int)Math.Min(int.MaxValue, o.Value), PlayerGold.GetCurrencyName(o.Key))).ToArray());
            walletLabel.text = "Wallet After";
            // A total above int.MaxValue, or a debit the wallet cannot take, shows "Wallet limit
            // exceeded" instead of a balance.
            walletAfter.text = string.Join(" + ", owed.Select(o =>
                o.Value <= int.MaxValue && BookUI.TryWalletAfterDebit(PlayerGold.currency[o.Key], (int)o.Value, out int after)
                    ? BookUI.Money(after, PlayerGold.GetCurrencyName(o.Key))
                    : "Wallet limit exceeded").ToArray());
        }
    }
}
