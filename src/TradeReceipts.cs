using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    // Every receipt row is one good: amount, total, and a detail of where its money
    // went - the price less its damage, the loan paid, interest, then one segment per
    // port the cargo was bought in.
    internal static class TradeReceipts
    {
        // How many filed receipts are kept.
        internal const int Kept = 12;

        // The lines a page holds.
        internal const int PageLines = 14;

        /// <summary>
        /// Reset together with current whenever another slip starts, so each slot in rows describes
        /// the same-numbered slot in current.goods.
        /// </summary>
        private static TradeReceipt current;
        private static ReceiptRowState[] rows;

        // What one good's cargo amounted to: what moving it cost in damage, and whether
        // any part of it was written against a loan.
        internal static ReceiptUnit[] Units(TradeBatch batch)
        {
            try
            {
                // Any failure in here returns null for the whole batch rather than a partial
                // array.
                ReceiptUnit[] units = new ReceiptUnit[batch.Units.Count];
                bool sale = batch.Action == TradeAction.Sell;
                int wallet = batch.Currency;
                double walletRate = LoanEntry.Loans.Rate(wallet);
                for (int i = 0; i < units.Length; i++)
                {
                    TradeUnit u = batch.Units[i];
                    ReceiptUnit unit = new ReceiptUnit();
                    if (!sale)
                    {
                        // No part of a purchase is the drawer's loss.
                        unit.Financed = u.Principal > 0;
                        unit.Price = u.Quote.Total;
                        // Only the part not covered by the loan principal leaves the wallet.
                        unit.Wallet = u.Quote.Total - u.Principal;
                        units[i] = unit;
                        continue;
                    }
                    ShipItem cargo = u.Cargo.GetComponent<ShipItem>();
                    // A shortfall in the wallet's own currency came out of the payout.
                    unit.Wallet = u.Payout - (u.DebtCurrency == wallet ? u.Shortfall : 0);
                    WaterEntry.CargoCondition.Factors(cargo, out float water, out float cargoKept);
                    // The same quote at factor 1.0 is the undamaged price. With 100 undamaged, 90
                    // at the water factor and 81 actually paid, Water is 10 and Cargo is 9. With
                    // cargoKept at 1, printed is the actual quote, so Cargo is 0 and the whole gap
                    // is Water.
                    int undamaged = Fx.Quote(u.Raw, batch.Market, wallet, false, 1.0, false).Total;
                    int printed = cargoKept < 1f
                        ? Fx.Quote(u.Raw, batch.Market, wallet, false, water, false).Total
                        : u.Quote.Total;
                    unit.Price = undamaged;
                    unit.Water = undamaged - printed;
                    unit.Cargo = printed - u.Quote.Total;
                    CargoState loan = LoanEntry.Loans.Find(cargo);
                    if (loan != null)
                    {
                        // The loan is kept in its own currency; convert it to the wallet's.
                        double rate = walletRate / LoanEntry.Loans.Rate(LoanEntry.Loans.Currency(loan));
                        unit.Financed = true;
                        unit.Loan = (int)Math.Round(loan.principal * rate);
                        unit.Interest = (int)Math.Round(loan.interest * rate);
                        // A shortfall written in another currency is shown as its own line.
                        if (u.DebtCurrency != wallet)
                        {
                            unit.Shortfall = u.Shortfall;
                            unit.ShortfallCurrency = u.DebtCurrency;
                        }
                    }
                    CargoState purchase = CargoRecords.Of(cargo);
                    // A paidPort of 0 means no port is known; stored ports are one above the
                    // Port.ports index.
                    unit.PaidKnown = purchase != null && purchase.paidPort > 0 && Rules.RegionIndex(purchase.paidCurrency);
                    if (unit.PaidKnown)
                    {
                        // What was paid in the port it was bought in, in the wallet's currency.
                        unit.Paid = (int)Math.Round(purchase.paid * walletRate / LoanEntry.Loans.Rate(purchase.paidCurrency));
                        unit.PaidPort = purchase.paidPort;
                    }
                    units[i] = unit;
                }
                return units;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("Trade receipt details unavailable; this trade's receipt rows hold only the wallet's amounts. " + e);
                return null;
            }
        }

        // Called once per unit bought or sold. One slip serves a session, so rows join
        // the current one.
        internal static void Add(int good, bool sale, int currency, ReceiptUnit u)
        {
            EconomyUIReceiptScribe scribe = EconomyUIReceiptScribe.instance;
            EconomyUI ui = EconomyUI.instance;
            // Without a scribe, a UI or an open receipt, the unit is not recorded at all.
            if (!scribe || !ui || scribe.currentReceipt == null) return;

            // A new slip is noticed by reference alone, and its detail rows start empty.
            if (!ReferenceEquals(scribe.currentReceipt, current))
            {
                TradeReceipt fresh = scribe.currentReceipt;
                current = fresh;
                rows = new ReceiptRowState[fresh.goods.Length];
            }
            string port = ui.GetCurrentPortName();
            if (AddUnit(current, rows, good, sale, currency, u, port, GameState.day)) return;
            // A full slip: file it and start a fresh one for the rest.
            scribe.RequestCurrentReceipt();
            current = scribe.currentReceipt;
            rows = new ReceiptRowState[current.goods.Length];
            // Its result is not checked, so a unit that also fails to fit a fresh slip goes
            // unrecorded.
            AddUnit(current, rows, good, sale, currency, u, port, GameState.day);
        }

        // Files the just-printed slip together with its details.
        internal static void Printed(TradeReceipt receipt)
        {
            // Only the slip this class has been filling is filed; any other printed receipt is
            // ignored.
            if (receipt == null || !ReferenceEquals(receipt, current) || rows == null || !World.Ready) return;
            if (World.State.receipts == null) World.State.receipts = new List<ReceiptState>();
            Keep(World.State.receipts, Record(receipt, rows));
            // Cleared so the next Add starts a new set of rows and never writes into a filed
            // record.
            current = null;
            rows = null;
        }

        // A row holds one good, one trade currency, one direction and one payout state -
        // a financed purchase and a cash one stand as separate lines. A full slip
        // returns false.
        internal static bool AddUnit(TradeReceipt r, ReceiptRowState[] details, int good, bool sale, int currency, ReceiptUnit u, string port, int day)
        {
            int row = -1;
            // Rows with no detail are never joined, so game rows filled outside Add keep their own
            // slots.
            for (int i = 0; i < r.goods.Length && row < 0; i++)
                if (details[i] != null && r.goods[i] == good && r.tradeCurrencies[i] == currency
                    && details[i].sale == sale && details[i].financed == u.Financed)
                    row = i;
            if (row < 0)
            {
                // A good of 0 or less marks an empty slot.
                for (int i = 0; i < r.goods.Length && row < 0; i++)
                    if (r.goods[i] <= 0) row = i;
                if (row < 0) return false;
                r.goods[row] = good;
                r.tradeAmounts[row] = 0;
                r.tradeTotals[row] = 0;
                r.tradeCurrencies[row] = currency;
                // Each new row overwrites the slip's port, so the slip carries the port of its
                // newest row.
                r.portName = port;
                // paidKnown starts true and is only ever cleared below. One unit of unknown cost
                // clears it for the whole row.
                details[row] = new ReceiptRowState { financed = u.Financed, sale = sale, paidKnown = true };
            }
            ReceiptRowState d = details[row];
            // Sales count down and purchases up, so a sale row's amount is negative.
            r.tradeAmounts[row] += sale ? -1 : 1;
            r.tradeTotals[row] += u.Wallet;
            r.day = day;
            d.price += u.Price;
            d.water += u.Water;
            d.cargo += u.Cargo;
            d.loan += u.Loan;
            d.interest += u.Interest;
            d.paid += u.Paid;
            d.paidKnown &= u.PaidKnown;
            if (sale && u.PaidKnown)
            {
                // boughtPort, boughtPaid and boughtCount grow together and stay the same length;
                // Clean drops records where they differ.
                int slot = d.boughtPort == null ? -1 : Array.IndexOf(d.boughtPort, u.PaidPort);
                if (slot < 0)
                {
                    slot = d.boughtPort?.Length ?? 0;
                    Array.Resize(ref d.boughtPort, slot + 1);
                    Array.Resize(ref d.boughtPaid, slot + 1);
                    Array.Resize(ref d.boughtCount, slot + 1);
                    d.boughtPort[slot] = u.PaidPort;
                }
                d.boughtPaid[slot] += u.Paid;
                d.boughtCount[slot]++;
            }
            if (u.Shortfall > 0 && u.ShortfallCurrency != currency)
            {
                // Indexed by currency, so it must be RegionCount long.
                if (d.shortfall == null) d.shortfall = new int[Content.RegionCount];
                d.shortfall[u.ShortfallCurrency] += u.Shortfall;
            }
            return true;
        }

        internal static ReceiptState Record(TradeReceipt r, ReceiptRowState[] details) => new ReceiptState
        {
            port = r.portName,
            day = r.day,
            goods = (int[])r.goods.Clone(),
            amounts = (int[])r.tradeAmounts.Clone(),
            totals = (int[])r.tradeTotals.Clone(),
            currencies = (int[])r.tradeCurrencies.Clone(),
            rows = details
        };

        // Files a slip at the head and holds Kept of them. No game receipt is touched.
        internal static void Keep(List<ReceiptState> list, ReceiptState s)
        {
            // Newest at index 0. A 13th record pushes the oldest out.
            list.Insert(0, s);
            if (list.Count > Kept) list.RemoveRange(Kept, list.Count - Kept);
        }

        internal static List<ReceiptState> Clean(List<ReceiptState> list)
        {
            // A null list from the save becomes an empty one.
            if (list == null) return new List<ReceiptState>();
            // A saved record whose arrays disagree in length or hold an unknown currency
            // is dropped whole.
            list.RemoveAll(s => s == null || s.goods == null
                || s.amounts?.Length != s.goods.Length || s.totals?.Length != s.goods.Length
                || s.currencies?.Length != s.goods.Length || s.rows?.Length != s.goods.Length
                || s.currencies.Any(c => c < 0 || c >= Content.RegionCount)
                || s.rows.Any(x => x != null && ((x.shortfall != null && x.shortfall.Length < Content.RegionCount)
                    || (x.boughtPort?.Length ?? 0) != (x.boughtPaid?.Length ?? 0)
                    || (x.boughtPort?.Length ?? 0) != (x.boughtCount?.Length ?? 0))));
            // Older saves holding more than Kept records are trimmed to the newest.
            if (list.Count > Kept) list.RemoveRange(Kept, list.Count - Kept);
            return list;
        }

        // A saved record matches a receipt when everything the receipt printed agrees:
        // day, port, goods, amounts, totals and the currency each trade was settled in.
        internal static bool Matches(ReceiptState s, TradeReceipt r)
        {
            return s != null && r != null && s.day == r.day && s.port == r.portName
                && Same(s.goods, r.goods) && Same(s.amounts, r.tradeAmounts)
                && Same(s.totals, r.tradeTotals) && Same(s.currencies, r.tradeCurrencies);
        }

        private static bool Same(int[] a, int[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        // The slot the game filed the record in, checked first, and searched for when
        // that slot holds another slip.
        internal static ReceiptState Find(List<ReceiptState> list, TradeReceipt r, int index)
        {
            if (list == null || r == null) return null;
            if (index >= 0 && index < list.Count && Matches(list[index], r))
                return list[index];
            // On a slot miss, the first matching record wins, so two identical receipts both show
            // the earlier one's details.
            foreach (ReceiptState s in list)
                if (Matches(s, r)) return s;
            return null;
        }

        // The detail of a sale: the price, its damage, the loan and interest, any
        // shortfall written in another currency, what was paid in each port it was
        // bought in, then a rule and the profit.
        internal static List<ReceiptLine> Lines(ReceiptRowState row, int count, int currency)
        {
            var lines = new List<ReceiptLine>();
            // Purchases and rows without detail have no breakdown.
            if (row == null || !row.sale) return lines;
            Line("sold", row.price);
            if (row.water > 0) Line("water damage", -row.water);
            if (row.cargo > 0) Line("cargo damage", -row.cargo);
            if (row.financed)
            {
                Line("loan", -row.loan);
                Line("interest", -row.interest);
            }
            if (row.shortfall != null)
                for (int i = 0; i < row.shortfall.Length; i++)
                    if (row.shortfall[i] > 0) Line("shortfall", -row.shortfall[i], ReceiptLineKind.Shortfall, i);
            // The per-unit price divides by at least 1, so a zero count cannot divide by zero.
            if (row.paidKnown && row.boughtPort != null)
                for (int i = 0; i < row.boughtPort.Length; i++)
                    if (row.boughtPaid[i] > 0)
                        Line("bought", -row.boughtPaid[i], port: row.boughtPort[i],
                            each: (double)row.boughtPaid[i] / Math.Max(1, row.boughtCount[i]));
            // Without a known cost for every unit there is no profit, so neither the rule nor the
            // profit line is added.
            if (row.paidKnown)
            {
                Line("", 0, ReceiptLineKind.Rule);
                Line("profit", Profit(row), ReceiptLineKind.Profit);
            }
            return lines;

            // A coin of -1 means the row's own currency. A port of 0 means no port.
            void Line(string label, long value, ReceiptLineKind kind = ReceiptLineKind.Plain, int coin = -1, int port = 0, double each = 0)
            {
                lines.Add(new ReceiptLine { Label = label, Value = value, Kind = kind, Currency = coin < 0 ? currency : coin, Port = port, Each = each });
            }
        }

        // A sale's whole result - the price it cleared for, and where each batch's
        // money went.
        internal static long Profit(ReceiptRowState row) => (long)row.price - row.water - row.cargo
            - (row.financed ? (long)row.loan + row.interest : 0) - row.paid;

        // Where the wallet moved on this receipt, per currency, shortfalls included.
        internal static long[] Totals(TradeReceipt r, ReceiptState s)
        {
            long[] coin = new long[Content.RegionCount];
            for (int i = 0; i < r.goods.Length; i++)
            {
                // Empty slots and currencies out of range add nothing.
                if (r.goods[i] == 0) continue;
                if (r.tradeCurrencies[i] < 0 || r.tradeCurrencies[i] >= coin.Length) continue;
                // Purchases (positive amounts) take money out and sales put it in. Buying for 30
                // gives -30; selling for 25 gives +25.
                coin[r.tradeCurrencies[i]] += r.tradeAmounts[i] > 0 ? -(long)r.tradeTotals[i] : r.tradeTotals[i];
                int[] drawn = s?.rows != null && i < s.rows.Length ? s.rows[i]?.shortfall : null;
                if (drawn != null)
                    for (int k = 0; k < drawn.Length && k < coin.Length; k++) coin[k] -= drawn[k];
            }
            return coin;
        }

        // Which rows are drawn. When the page would overflow, rows after the open good
        // are hidden first, then rows before it.
        internal static bool[] Shown(int count, int open, int extra)
        {
            bool[] shown = new bool[count];
            for (int i = 0; i < count; i++)
                shown[i] = true;
            // open is a position among drawn rows, not a good index. The open row and its detail
            // lines are never hidden.
            int lines = count + (open >= 0 ? extra : 0);
            // The open good's detail wins the space.
            for (int i = count - 1; i > open && lines > PageLines; lines--, i--)
                shown[i] = false;
            for (int i = 0; i < open && lines > PageLines; lines--, i++)
                shown[i] = false;
            return shown;
        }
    }

    internal static class ReceiptPage
    {
        internal const string Detail = "<color=#030303>";
        internal const string Green = "<color=#003000>";
        internal const string Red = "<color=#B00000>";
        internal const string End = "</color>";
        // Marks a row written against a loan.
        internal const string Mark = " <size=40>(R)</size>";
        internal const string Closed = " ▸";
        internal const string Opened = " ▾";
        internal const string Rule = "────────";
        /// <summary>
        /// One printed line's height in the background's local space, as Place lays boxes out.
        /// </summary>
        internal const float Pitch = 0.0247f;
        internal const float NameReach = 0.16f;
        internal const float BoxDepth = 0.02f;

        /// <summary>
        /// Zero and positive values get a plus sign; negative ones carry their own minus.
        /// </summary>
        private static string Signed(long v) => v < 0 ? v.ToString(CultureInfo.InvariantCulture) : "+" + v;

        private static string Ink(string s) => Detail + s + End;

        private static string PortName(int port)
        {
            if (Port.ports == null) return "";
            // An index out of range or a destroyed port gives an empty name.
            if (port < 0 || port >= Port.ports.Length || !Port.ports[port]) return "";
            return Port.ports[port].GetPortName();
        }

        /// <summary>
        /// These field names must match the game's private fields on TradeReceiptsUI.
        /// </summary>
        private static readonly AccessTools.FieldRef<TradeReceiptsUI, GameObject> Background = AccessTools.FieldRefAccess<TradeReceiptsUI, GameObject>("background");
        private static readonly AccessTools.FieldRef<TradeReceiptsUI, TextMesh> NameText = AccessTools.FieldRefAccess<TradeReceiptsUI, TextMesh>("goodNameText");
        private static readonly AccessTools.FieldRef<TradeReceiptsUI, TextMesh> AmountText = AccessTools.FieldRefAccess<TradeReceiptsUI, TextMesh>("amountText");
        private static readonly AccessTools.FieldRef<TradeReceiptsUI, TextMesh> PriceText = AccessTools.FieldRefAccess<TradeReceiptsUI, TextMesh>("priceText");
        private static readonly AccessTools.FieldRef<TradeReceiptsUI, TextMesh> TotalText = AccessTools.FieldRefAccess<TradeReceiptsUI, TextMesh>("totalText");
        private static readonly AccessTools.FieldRef<TradeReceiptsUI, TextMesh> CoinText = AccessTools.FieldRefAccess<TradeReceiptsUI, TextMesh>("currencyText");
        private static readonly AccessTools.FieldRef<TradeReceiptsUI, TextMesh> FinalText = AccessTools.FieldRefAccess<TradeReceiptsUI, TextMesh>("finalTotalText");
        private static readonly AccessTools.FieldRef<TradeReceiptsUI, TradeReceipt[]> Receipts = AccessTools.FieldRefAccess<TradeReceiptsUI, TradeReceipt[]>("receipts");

        // The record shown last, to notice when the game hands the box another one.
        private static TradeReceiptsUI page;
        private static int shownIndex = -1;
        /// <summary>
        /// True only while Toggle redraws, so an open detail survives that redraw and nothing else.
        /// </summary>
        private static bool redrawing;

        // The good whose detail the player has open, by good index - -1 for none.
        private static int open = -1;
        // Which good each row box selects.
        private static readonly int[] boxRow = new int[12];
        // One box per row, laid over the lines this draw prints.
        private static LoanAction[] boxes;

        internal static int OpenRow { get { return open; } }

        // The box covering a line this draw printed, if the cursor may reach it.
        internal static LoanAction BoxOf(int row)
        {
            if (boxes == null) return null;
            for (int i = 0; i < boxes.Length; i++)
                if (boxes[i] && boxes[i].gameObject.activeSelf && boxRow[i] == row) return boxes[i];
            return null;
        }

        internal static void Show(TradeReceiptsUI ui, int index)
        {
            try { Draw(ui, index); }
            catch (Exception e)
            {
                // The game has already drawn the page, so a failure leaves its own drawing with no
                // boxes and no open detail.
                if (boxes != null) foreach (LoanAction box in boxes) if (box) box.gameObject.SetActive(false);
                open = -1;
                Plugin.Log?.LogError("Trade receipt page: the receipt is drawn as the game draws it. " + e);
            }
        }

        private static void Draw(TradeReceiptsUI ui, int index)
        {
            // A fresh record, or another page, closes the open detail.
            if (!redrawing || !ReferenceEquals(ui, page) || index != shownIndex) open = -1;
            page = ui;
            shownIndex = index;
            // Every box is hidden first, so none from an earlier draw stays clickable.
            if (boxes != null) foreach (LoanAction box in boxes) if (box && box.gameObject.activeSelf) box.gameObject.SetActive(false);
            TradeReceipt[] all = Receipts(ui);
            TradeReceipt receipt = all != null && index >= 0 && index < all.Length ? all[index] : null;
            ReceiptState state = receipt != null && World.Ready ? TradeReceipts.Find(World.State.receipts, receipt, index) : null;
            // With no saved record the page stays as the game drew it.
            if (state == null) { open = -1; return; }
            var shown = new List<int>();
            for (int i = 0; i < receipt.goods.Length; i++)
                if (receipt.goods[i] != 0) shown.Add(i);

            int pick = shown.IndexOf(open);
            // A good that is no longer drawn cannot stay open.
            if (pick < 0) open = -1;
            var detail = open >= 0 ? TradeReceipts.Lines(state.rows[open], Math.Abs(receipt.tradeAmounts[open]), receipt.tradeCurrencies[open]) : null;
            bool[] keep = TradeReceipts.Shown(shown.Count, pick, detail?.Count ?? 0);
            var goods = new StringBuilder();
            var amounts = new StringBuilder();
            var unit = new StringBuilder();
            var total = new StringBuilder();
            var coin = new StringBuilder();
            bool targets = Boxes(ui);
            int bin = 0;
            int line = 0;
            for (int slot = 0; slot < shown.Count; slot++)
            {
                if (!keep[slot]) continue;
                int item = shown[slot];
                int tally = receipt.tradeAmounts[item];
                int earned = receipt.tradeTotals[item];
                ReceiptRowState row = state.rows[item];
                bool sold = row != null && row.sale;
                goods.Append(PrefabsDirectory.instance.GetGood(receipt.goods[item]).name)
                    .Append(row != null && row.financed ? Mark : "")
                    .Append(sold ? (item == open ? Opened : Closed) : "").Append('\n');
                amounts.Append(tally > 0 ? "+" : "").Append(tally).Append('\n');
                // Rows without detail fall back to the printed total. The amount is at least 1, so
                // an amount of 0 cannot divide by zero.
                unit.Append(((float)(row != null ? row.price : earned) / Math.Max(1, Math.Abs(tally))).ToString("0.0")).Append('\n');
                // A purchase's total is shown as its negation; a sale's takes its sign.
                total.Append(tally < 0 ? Signed(earned) : earned == 0 ? "0" : "-" + earned).Append('\n');
                coin.Append(PlayerGold.GetCurrencyName(receipt.tradeCurrencies[item])).Append('\n');
                // Only sale rows get a box. line counts detail lines too, so each box sits over
                // its own row.
                if (sold && targets && bin < boxes.Length) Place(ui, boxes[bin], line, item, bin++);
                line++;
                // The bought and paid detail of the open good, a rule, then its profit
                // as a line of its own.
                if (item == open) foreach (ReceiptLine entry in detail)
                {
                    // Port is one above the Port.ports index; 0 means no port.
                    string label = entry.Kind == ReceiptLineKind.Rule ? "" : entry.Port > 0 ? entry.Label + " <size=40>(" + PortName(entry.Port - 1) + ")</size>" : entry.Label;
                    goods.Append(label == "" ? "" : Ink(label)).Append('\n');
                    // Empty cells keep every column on the same line count.
                    amounts.Append('\n');
                    unit.Append(entry.Each > 0 ? Ink(entry.Each.ToString("0.0")) : "").Append('\n');
                    total.Append(entry.Kind == ReceiptLineKind.Rule ? Ink(Rule)
                        : entry.Kind == ReceiptLineKind.Profit ? (entry.Value >= 0 ? Green : Red) + Signed(entry.Value) + End
                        : entry.Kind == ReceiptLineKind.Shortfall ? Red + Signed(entry.Value) + End
                        : Ink(Signed(entry.Value))).Append('\n');
                    coin.Append(entry.Kind == ReceiptLineKind.Rule ? "" : Ink(PlayerGold.GetCurrencyName(entry.Currency))).Append('\n');
                    line++;
                }
            }
            var final = new StringBuilder();
            // One line per moved currency.
            long[] moved = TradeReceipts.Totals(receipt, state);
            for (int i = 0; i < moved.Length; i++)
                if (moved[i] != 0)
                    final.Append(moved[i] > 0 ? "+" : "").Append(moved[i]).Append(' ').Append(PlayerGold.GetCurrencyName(i)).Append('\n');

            NameText(ui).text = goods.ToString();
            AmountText(ui).text = amounts.ToString();
            PriceText(ui).text = unit.ToString();
            TotalText(ui).text = total.ToString();
            CoinText(ui).text = coin.ToString();
            FinalText(ui).text = final.ToString();
        }

        // The row boxes, made once under the receipt's background.
        private static bool Boxes(TradeReceiptsUI ui)
        {
            GameObject parent = Background(ui);
            if (!parent) return false;
            // Boxes are rebuilt when the first is gone or sits under another background.
            if (boxes != null && boxes[0] && boxes[0].transform.parent == parent.transform) return true;
            boxes = new LoanAction[12];
            for (int i = 0; i < boxes.Length; i++)
            {
                var go = new GameObject("EconomyOverhaul receipt row " + i);
                go.layer = parent.layer;
                go.transform.SetParent(parent.transform, false);
                var plane = go.AddComponent<MeshRenderer>();
                // Nothing is drawn; a box is just its trigger collider.
                plane.sharedMaterials = new Material[0];
                plane.enabled = false;
                var collider = go.AddComponent<BoxCollider>();
                collider.isTrigger = true;
                // A copy per pass, so each box toggles its own slot and not the loop's last value.
                int slot = i;
                boxes[i] = OfficeUiParts.Action(go, () => Toggle(slot), "");
                go.SetActive(false);
            }
            return true;
        }

        // A box reaches from just past the start of the name column to the currency
        // column, over the given line.
        private static void Place(TradeReceiptsUI ui, LoanAction box, int line, int row, int slot)
        {
            Transform parent = box.transform.parent;
            Vector3 name = parent.InverseTransformPoint(NameText(ui).transform.position);
            float end = parent.InverseTransformPoint(CoinText(ui).transform.position).x;
            float start = name.x + NameReach;
            box.transform.localPosition = new Vector3((end + start) / 2, name.y - (line + 0.5f) * Pitch, name.z);
            box.GetComponent<BoxCollider>().size = new Vector3(Math.Abs(start - end), Pitch, BoxDepth);
            boxRow[slot] = row;
            box.gameObject.SetActive(true);
        }

        // One detail opens at a time; the page is redrawn at once.
        private static void Toggle(int slot)
        {
            if (!page || slot < 0 || slot >= boxRow.Length) return;
            int row = boxRow[slot];
            // Clicking the open row closes it; clicking any other row opens that one in its place.
            open = open == row ? -1 : row;
            redrawing = true;
            try { page.ShowReceipt(shownIndex); }
            finally { redrawing = false; }
        }
    }
}
