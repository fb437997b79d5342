/*
 * Builds a trade office's item sales page by cloning the mission list's parchment, row slots, page
 * buttons, tabs and details sheet, then drives it from a few state fields. Open creates the single
 * instance on first use, and Show resets its state. Each row press, tab click, page turn or
 * purchase changes that state and calls Refresh, which redraws the tabs, the seven rows, the page
 * count and the details sheet from OfficeItems. Update also refreshes twice a second and hides the
 * page once the office's items upgrade stops working. HullBox computes the corners of a rotated
 * rectangle from a centre, a forward direction and half sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    // The item sales page of a trade office, built from the mission list's parchment: the left page lists what
    // this office offers in three tabs (unique, regional, modded), the last two filtered by region or mod; the
    // right page shows the chosen item with its sellers, its price and a Buy button.
    public sealed class OfficeItemsPage : MonoBehaviour
    {
        /// <summary>
        /// filterLook is a material this page makes itself in Build, so it is destroyed with the
        /// page; rowLook is the slots' shared material and is left alone.
        /// </summary>
        private void OnDestroy()
        {
            if (filterLook != null) Destroy(filterLook);
        }
        // ---- the page's parts -----------------------------------------------------------
        private readonly GameObject[] rowButtons = new GameObject[Rows];
        /// <summary>
        /// rowTexts[i] is the text of the slot whose trigger is rowButtons[i]; on the regional and
        /// modded tabs, slot 0 is the filter row.
        /// </summary>
        private readonly TextMesh[] rowTexts = new TextMesh[Rows];
        /// <summary>
        /// rowLook is put back on every non-filter row in Refresh, so a slot that was the filter
        /// row on another tab loses the tint.
        /// </summary>
        private Material rowLook, filterLook;
        private TextMesh pageCount;
        /// <summary>
        /// The index is the tab's kind: 0 unique, 1 regional, 2 modded (the copy made in Build).
        /// </summary>
        private readonly GameObject[] tabButtons = new GameObject[3];
        private Material tabOn, tabOff;
        /// <summary>
        /// The original pair's positions and scale are kept so that Refresh always computes both
        /// tab layouts from fixed points, not from wherever the tabs sit now.
        /// </summary>
        private Vector3 localAt, worldAt, tabScale;
        private GameObject details;
        private TextMesh itemName, soldLabel, sold, atLabel, at, priceLabel, price, have, buyText;
        /// <summary>
        /// Indexed by kind, like tabButtons.
        /// </summary>
        private static readonly string[] TabNames = { "unique", "regional", "modded" };

        // ---- state ----------------------------------------------------------------------
        internal static OfficeItemsPage Instance;
        /// <summary>
        /// selected is an index into the whole items list, not into the visible page, and -1 means
        /// none; filter indexes filters, with -1 meaning all; page pages the items, optionPage the
        /// filter options.
        /// </summary>
        private int house, kind, selected = -1, filter = -1, page, optionPage;
        /// <summary>
        /// While true, every row below the filter row lists filter options instead of items.
        /// </summary>
        private bool picking;
        /// <summary>
        /// Seconds of unscaled time left before the next periodic Refresh.
        /// </summary>
        private float timer;
        /// <summary>
        /// items is the current tab's list after the filter; filters holds its distinct keys, and
        /// counts[i] is how many entries have key filters[i].
        /// </summary>
        private List<OfficeItems.Entry> items = new List<OfficeItems.Entry>();
        private List<string> filters = new List<string>();
        private List<int> counts = new List<int>();
        /// <summary>
        /// Five slots come from the sheet (0 to 4); Build copies slot 4 to make slots 5 and 6.
        /// </summary>
        private const int Rows = 7;
        /// <summary>
        /// One width for both the text fit and the wrapping of the sellers line, so the two agree.
        /// </summary>
        private const float SoldWidth = 1.4f;

        internal static bool IsOpen => Instance && Instance.gameObject.activeSelf;

        /// <summary>
        /// Does nothing unless office h has a working items upgrade. A failed build logs a warning,
        /// destroys the half-built object and leaves Instance null, so a later Open tries again.
        /// </summary>
        internal static void Open(int h, int k = 0)
        {
            if (!Office.Working(h, OfficeUpgrade.Items)) return;
            if (!Instance)
            {
                MissionListUI log = MissionListUI.instance;
                if (!log) return;
                GameObject go = new GameObject("trade office items page");
                go.layer = log.gameObject.layer;
                // Kept inactive until Show, which activates it and calls OfficeUiParts.Take only
                // at that moment; Hide pairs this with Give.
                go.SetActive(false);
                // Parented to the mission list in its local space and on its layer, so the clones
                // keep their placement and render with it.
                go.transform.SetParent(log.transform, false);
                Instance = go.AddComponent<OfficeItemsPage>();
                try { if (!Instance.Build(log)) throw new Exception("the mission list's parts not found"); }
                catch (Exception e) { Plugin.Log.LogWarning("Trade office: the items page not built: " + e.Message); Destroy(go); Instance = null; return; }
            }
            Instance.Show(h, k);
        }

        internal static void Close() { if (IsOpen) Instance.Hide(); }

        /// <summary>
        /// Returns true only when it closed the page, so the caller can tell whether the key was
        /// used.
        /// </summary>
        internal static bool Escape()
        {
            if (!IsOpen) return false;
            Instance.Hide();
            return true;
        }

        private bool Build(MissionListUI log)
        {
            // Each part is read from the mission list by its member name; if any one is missing,
            // Build returns false and Open logs a warning.
            GameObject listParch = Fields.Get<GameObject>(log, "list");
            GameObject listUi = Fields.Get<GameObject>(log, "currentMissionsUI");
            GameObject detailsSrc = Fields.Get<GameObject>(log, "details");
            GPButtonMissionListWorld localButton = Fields.Get<GPButtonMissionListWorld>(log, "localButton");
            if (!listParch || !listUi || !detailsSrc || !localButton) return false;
            tabOn = localButton.activeMat;
            tabOff = localButton.inactiveMat;

            // ---- the parchment ------------------------------------------------------------
            GameObject paper = OfficeUiParts.Clone(listParch, transform, false);
            paper.name = "items list parchment";
            Transform ui = OfficeUiParts.Clone(listUi, transform, false).transform;
            ui.name = "items list";
            Transform slot3 = OfficeUiParts.Find(ui, "mission button (3)");
            Transform slot4 = OfficeUiParts.Find(ui, "mission button (4)");
            if (!slot3 || !slot4) return false;
            // dy is the height of one row step, taken from slots 3 and 4; growth covers the two
            // added rows.
            float dy = slot3.localPosition.y - slot4.localPosition.y;
            float growth = dy * 2f;
            const float gap = 0.012f;

            // the rows past the sheet's own are copies of its last slot, one step further down each
            for (int i = 5; i < Rows; i++)
            {
                Transform row = Instantiate(slot4.gameObject, slot4.parent).transform;
                row.name = "mission button (" + i + ")";
                // With a step of dy, row 5 lands one step below slot 4 and row 6 two steps below
                // it.
                row.localPosition = slot4.localPosition - new Vector3(0f, dy * (i - 4), 0f);
            }

            Material guide = null;
            for (int i = 0; i < Rows; i++)
            {
                Transform slot = OfficeUiParts.Find(ui, i == 0 ? "mission button" : "mission button (" + i + ")");
                if (!slot) return false;
                rowButtons[i] = slot.Find("bg+trigger").gameObject;
                rowTexts[i] = slot.Find("text").GetComponent<TextMesh>();
                // A copy per pass, so each lambda keeps its own slot index rather than the loop's
                // final value.
                int k = i;
                OfficeUiParts.Action(rowButtons[i], () => PressRow(k), "Look");
            }
            // the filter row's colour: a pale blue, so it reads as a choice rather than the next item. A copy,
            // so no other sheet sharing the material changes.
            guide = rowButtons[0].GetComponent<Renderer>() ? rowButtons[0].GetComponent<Renderer>().sharedMaterial : null;
            rowLook = guide;
            if (guide)
            {
                filterLook = new Material(guide) { name = "items filter row" };
                // The tint is applied only when the shader has a _Color property; otherwise the
                // copy looks like the original.
                if (filterLook.HasProperty("_Color")) filterLook.color = new Color(0.7f, 0.88f, 1f);
            }

            // the sheet grows by the added rows, its top edge held where it was
            Mesh sheet = paper.GetComponent<MeshFilter>() ? paper.GetComponent<MeshFilter>().sharedMesh : null;
            // Skipped for a sheet without a mesh or with a near-zero height, which would divide by
            // zero below.
            if (sheet && sheet.bounds.size.y > 0.0001f)
            {
                Vector3 oldTop = new Vector3(0f, sheet.bounds.max.y, 0f);
                // The top edge's world point is taken before scaling; after scaling, the sheet is
                // shifted by the difference, so it grows downward only. Example: height 1, y scale
                // 2, growth + gap 0.5 gives a new y scale of 2 × (1 + 0.25) / 1 = 2.5, so the
                // scaled height goes from 2 to 2.5.
                Vector3 fixedPoint = paper.transform.TransformPoint(oldTop);
                Vector3 sc = paper.transform.localScale;
                paper.transform.localScale = new Vector3(sc.x,
                    sc.y * (sheet.bounds.size.y + (growth + gap) / Mathf.Max(0.0001f, sc.y)) / sheet.bounds.size.y, sc.z);
                paper.transform.position += fixedPoint - paper.transform.TransformPoint(oldTop);
            }
            Transform buttons = OfficeUiParts.Find(ui, "page buttons");
            if (!buttons) return false;
            buttons.gameObject.SetActive(true);
            // These names are prefixes, matched with FindStart; each part moves down by growth to
            // sit below the added rows.
            foreach (string n in new[] { "mission button (next", "mission button (previous", "mission button (back)", "text (page count)" })
            {
                Transform t = OfficeUiParts.FindStart(buttons, n);
                if (t) t.localPosition -= new Vector3(0f, growth, 0f);
            }
            pageCount = OfficeUiParts.Find(buttons, "text (page count)").GetComponent<TextMesh>();
            OfficeUiParts.Action(OfficeUiParts.FindStart(buttons, "mission button (next").Find("bg+trigger").gameObject, () => Turn(1), "Next page");
            OfficeUiParts.Action(OfficeUiParts.FindStart(buttons, "mission button (previous").Find("bg+trigger").gameObject, () => Turn(-1), "Previous page");
            OfficeUiParts.Action(OfficeUiParts.FindStart(buttons, "mission button (back)").Find("bg+trigger").gameObject, () =>
            {
                OfficeUiParts.Click();
                // The house is copied first because Hide resets it to 0 before the office panel is
                // reopened.
                int h = house;
                Hide();
                OfficePanel.Open(h);
            }, "Back to the office");

            // ---- the tabs -------------------------------------------------------------------
            Transform first = OfficeUiParts.FindStart(buttons, "mission button (local)");
            Transform second = OfficeUiParts.FindStart(buttons, "mission button (world");
            if (!first || !second) return false;
            tabButtons[0] = first.gameObject;
            tabButtons[1] = second.gameObject;
            localAt = first.localPosition;
            worldAt = second.localPosition;
            tabScale = first.localScale;
            // a third tab, copied from the second; Refresh lays them out
            tabButtons[2] = Instantiate(second.gameObject, second.parent);
            tabButtons[2].name = "items tab (modded)";
            for (int i = 0; i < 3; i++)
            {
                int k = i;
                // Each tab's trigger switches to its own kind.
                OfficeUiParts.Action(tabButtons[i].transform.Find("bg+trigger").gameObject, () =>
                {
                    OfficeUiParts.Click();
                    SetKind(k);
                }, TabNames[i]);
                tabButtons[i].transform.Find("text").GetComponent<TextMesh>().text = TabNames[i];
            }

            // ---- the Item Details sheet ------------------------------------------------------
            details = OfficeUiParts.Clone(detailsSrc, transform, false);
            details.name = "items details";
            Transform d = details.transform;
            // the per-mission parts of the mission details sheet are not this one's
            foreach (string n in new[] { "map", "map zoomed pos", "bg", "text (coords)", "text (amount)",
            "text (cargo)", "text (weight)", "text (due)", "static text (1)", "text (distance)",
            "text (gold per mile)", "text (gold per unit)", "text (liability)", "text (insurance level)",
            "EconomyOverhaul category label", "EconomyOverhaul category", "EconomyOverhaul capacity",
            "EconomyOverhaul capacity origin", "EconomyOverhaul capacity destination",
            "EconomyOverhaul reputation", "EconomyOverhaul note" })
                foreach (Transform x in d.GetComponentsInChildren<Transform>(true).Where(x => x.name == n).ToArray())
                    x.gameObject.SetActive(false);
            // These labels all share one object name, so each is told apart by how its text
            // begins.
            TextMesh[] statics = d.GetComponentsInChildren<TextMesh>(true).Where(t => t.name == "static text").ToArray();
            TextMesh FindStatic(string start) => statics.FirstOrDefault(t => t.text.TrimStart().StartsWith(start, StringComparison.Ordinal));
            TextMesh soldLabel = FindStatic("Origin");
            TextMesh atLabel = FindStatic("Destination");
            TextMesh priceLabel = FindStatic("Reward");
            // Every static label except the three kept ones is hidden.
            foreach (TextMesh t in statics)
                if (t != soldLabel && t != atLabel && t != priceLabel) t.gameObject.SetActive(false);
            TextMesh itemName = OfficeUiParts.Find(d, "text name")?.GetComponent<TextMesh>();
            TextMesh sold = OfficeUiParts.Find(d, "text (origin)")?.GetComponent<TextMesh>();
            TextMesh at = OfficeUiParts.Find(d, "text (destination)")?.GetComponent<TextMesh>();
            TextMesh price = OfficeUiParts.Find(d, "text (total gold)")?.GetComponent<TextMesh>();
            // Any missing part stops the build before a field is set, so the page never runs half
            // wired.
            if (!itemName || !sold || !at || !price || !soldLabel || !atLabel || !priceLabel) return false;
            // the wallet over the buy button, as a twin of the gold line
            TextMesh TwinBelow(string n, float down, float scale)
            {
                // A copy of the price line under the same parent, placed down by the given amount
                // and scaled by the given factor.
                TextMesh t = Instantiate(price.gameObject, price.transform.parent).GetComponent<TextMesh>();
                t.name = n;
                t.transform.localPosition = price.transform.localPosition + new Vector3(0f, -down, 0f);
                t.transform.localScale = price.transform.localScale * scale;
                return t;
            }
            // The wallet line sits 0.085 below the price, at 80% of its size.
            TextMesh have = TwinBelow("items wallet", 0.085f, 0.8f);
            // "Sold at" hangs from its top left and moves up; the Destination label and field are not shown
            sold.anchor = TextAnchor.UpperLeft;
            Move(sold, 0.71f);
            atLabel.gameObject.SetActive(false);
            at.gameObject.SetActive(false);
            // the sellers' list is shrunk to fit the page's width
            LoanTextFit fit = sold.gameObject.GetComponent<LoanTextFit>() ?? sold.gameObject.AddComponent<LoanTextFit>();
            fit.originalScale = sold.transform.localScale;
            fit.maxWidth = SoldWidth;
            // The fields are set only after every lookup above has succeeded.
            this.soldLabel = soldLabel;
            this.atLabel = atLabel;
            this.priceLabel = priceLabel;
            this.itemName = itemName;
            this.sold = sold;
            this.at = at;
            this.price = price;
            this.have = have;
            Transform buy = OfficeUiParts.Find(d, "accept/cancel button");
            if (!buy) return false;
            // The count badge parts of the source button are hidden, each one only if it is
            // present.
            foreach (string n in new[] { "bg ", "text (mission count)", "bg (mission count)" })
            {
                Transform t = buy.Find(n);
                if (t) t.gameObject.SetActive(false);
            }
            OfficeUiParts.Action(buy.Find("bg+trigger").gameObject, Buy, "Buy");
            buyText = buy.Find("text").GetComponent<TextMesh>();
            buyText.text = "Buy";
            return true;
        }

        // sets the height only
        private static void Move(TextMesh t, float y) => t.transform.localPosition = new Vector3(
            t.transform.localPosition.x, y, t.transform.localPosition.z);

        /// <summary>
        /// Resets all page state for office h and tab k, closes the office panel, the treasury book
        /// and the mission list menu, and activates the page. Take is called only when the page
        /// becomes active, so a repeated Show while open does not take twice. Setting timer to 0
        /// means Update refreshes again on the next frame.
        /// </summary>
        private void Show(int h, int k)
        {
            house = h;
            kind = k;
            page = 0;
            selected = -1;
            filter = -1;
            picking = false;
            optionPage = 0;
            OfficePanel.Close();
            TreasuryBook.Close();
            if (MissionListUI.instance) MissionListUI.instance.SetMenuActive(false);
            if (!gameObject.activeSelf) { gameObject.SetActive(true); OfficeUiParts.Take(); }
            if (UISoundPlayer.instance) UISoundPlayer.instance.PlayParchmentSound();
            timer = 0f;
            Refresh();
        }

        /// <summary>
        /// Returns early when already inactive, so each Give matches exactly one Take.
        /// </summary>
        private void Hide()
        {
            if (!gameObject.activeSelf) return;
            gameObject.SetActive(false);
            OfficeUiParts.Give();
            house = 0;
        }

        /// <summary>
        /// Runs only while the page is active. The office check happens every frame, but the redraw
        /// happens every 0.5 s of unscaled time, so it continues while game time is paused or
        /// scaled.
        /// </summary>
        private void Update()
        {
            if (!Office.Working(house, OfficeUpgrade.Items)) { Hide(); return; }
            if ((timer -= Time.unscaledDeltaTime) > 0f) return;
            timer = 0.5f;
            Refresh();
        }

        /// <summary>
        /// Only the regional and modded tabs have a filter row.
        /// </summary>
        private bool Filtered => kind != 0;
        private int First => Filtered ? 1 : 0; // the filter row takes slot 0
        /// <summary>
        /// Six items per page on the filtered tabs and seven on the unique tab.
        /// </summary>
        private int PerPage => Rows - First;
        /// <summary>
        /// The modded tab groups by mod name, with null treated as empty; the regional tab groups
        /// by region name.
        /// </summary>
        private string Key(OfficeItems.Entry e) => kind == 2 ? e.Mod ?? "" : BookUI.RegionName(e.Region);
        private string AllLabel => kind == 2 ? "All mods" : "All regions";
        /// <summary>
        /// A ceiling division over items, or over the filters plus the "all" option while picking,
        /// with at least one page. Example: 13 items at 6 per page gives (13 + 5) / 6 = 3 pages; 0
        /// items gives 1.
        /// </summary>
        private int Pages => Math.Max(1, ((picking ? filters.Count + 1 : items.Count) + PerPage - 1) / PerPage);

        private void SetKind(int k)
        {
            kind = k;
            page = 0;
            selected = -1;
            filter = -1;
            picking = false;
            optionPage = 0;
            Refresh();
        }

        /// <summary>
        /// r is the slot index. The filter row opens or closes the option list. While picking, p is
        /// the option index, where 0 means all and p − 1 is the filter's index. Example: option
        /// page 1, 6 per page, slot 3 gives i = 2 and p = 8, which selects filters[7]. Options past
        /// the end change nothing.
        /// </summary>
        private void PressRow(int r)
        {
            OfficeUiParts.Click();
            if (Filtered && r == 0)
            {
                picking = !picking; // the filter row toggles its own options
                optionPage = 0;
                Refresh();
                return;
            }
            int i = r - First;
            if (picking)
            {
                int p = optionPage * PerPage + i; // index 0 "all", then filters
                if (p <= filters.Count)
                {
                    filter = p - 1;
                    picking = false;
                    page = 0;
                    selected = -1;
                }
                Refresh();
                return;
            }
            // An index into the whole items list; Refresh checks its range before showing details.
            selected = page * PerPage + i;
            Refresh();
        }

        /// <summary>
        /// Pages the option list while picking and the item list otherwise. A turn past either end
        /// is clamped to no change, so it plays no sound and does not redraw.
        /// </summary>
        private void Turn(int by)
        {
            int now = picking ? optionPage : page;
            int to = Mathf.Clamp(now + by, 0, Pages - 1);
            if (to == now) return;
            if (picking) optionPage = to; else page = to;
            if (UISoundPlayer.instance) UISoundPlayer.instance.PlayParchmentSound();
            Refresh();
        }

        // the mod tab shows only while some modded item is listed
        private bool TabShown(int k, List<OfficeItems.Entry> modded) => k < 2 || modded.Count > 0;

        internal void Refresh()
        {
            var modded = OfficeItems.ModdedList();
            if (!TabShown(kind, modded))
                SetKindQuiet(0);
            List<OfficeItems.Entry> all = kind == 2 ? modded : OfficeItems.List(house, kind == 1);
            // Distinct keeps the first-seen order, so the filters follow the list's own order.
            filters = Filtered ? all.Select(Key).Distinct().ToList() : new List<string>();
            counts = filters.Select(f => all.Count(x => Key(x) == f)).ToList();
            // A filter whose option no longer exists falls back to all.
            if (filter >= filters.Count) filter = -1;
            items = filter < 0 ? all : all.Where(x => Key(x) == filters[filter]).ToList();
            int pages = Pages;
            // Only the page of the list being shown is clamped.
            if (picking) optionPage = Mathf.Clamp(optionPage, 0, pages - 1);
            else page = Mathf.Clamp(page, 0, pages - 1);
            bool three = TabShown(2, modded);
            // In the three-tab layout, tab i sits at localAt − step/6 + (2i/3)·step, that is at
            // −1/6, 1/2 and 7/6 of the step. The middle tab is centred where the original pair's
            // midpoint was, and each tab is two thirds of a step apart, to match its width.
            Vector3 step = (worldAt - localAt);
            for (int i = 0; i < 3; i++)
            {
                // two layouts: three across, each two thirds as wide, or the original pair
                tabButtons[i].transform.localPosition = three
                    ? localAt - step / (2f * 3f) + step * (2f * i / 3f)
                    : i == 0 ? localAt : worldAt;
                tabButtons[i].transform.localScale = three ? new Vector3(tabScale.x * 2f / 3f, tabScale.y, tabScale.z) : tabScale;
                tabButtons[i].SetActive(TabShown(i, modded));
                Renderer bg = tabButtons[i].transform.Find("bg+trigger").GetComponent<Renderer>();
                // The tab for the current kind gets the active material; the others get the
                // inactive one.
                if (bg) bg.sharedMaterial = i == kind ? tabOn : tabOff;
            }
            for (int i = 0; i < Rows; i++)
            {
                bool on;
                string label;
                string look = "Look";
                bool filterRow = Filtered && i == 0;
                // The filter row is always shown and names the current filter.
                if (filterRow) { on = true; label = "Filter: " + (filter < 0 ? AllLabel : filters[filter]) + (picking ? "  (pick one)" : "  (change)"); look = "Filter"; }
                else if (picking)
                {
                    // Example: option page 0, slot 1 gives p = 0, the "all" row, whose count is
                    // the sum over all filters.
                    int p = optionPage * PerPage + i - First;
                    on = p <= filters.Count;
                    // "> " marks the option in force, which is filter + 1.
                    label = !on ? "" : (p - 1 == filter ? "> " : "") + (p == 0 ? AllLabel + " (" + counts.Sum() + ")" : filters[p - 1] + " (" + counts[p - 1] + ")");
                    look = "Show";
                }
                else
                {
                    // The item index for this slot, offset by the filter row when there is one.
                    int k = page * PerPage + i - First;
                    on = k < items.Count;
                    label = on ? items[k].Label : "";
                }
                rowButtons[i].SetActive(on);
                rowTexts[i].text = label;
                LoanAction act = rowButtons[i].GetComponent<LoanAction>();
                if (act) act.lookText = look;
                Renderer bg = rowButtons[i].GetComponent<Renderer>();
                // If no tinted copy was made, the filter row keeps the plain look; a null rowLook
                // leaves the row's current material in place.
                if (bg) bg.sharedMaterial = filterRow && filterLook ? filterLook : rowLook ?? bg.sharedMaterial;
            }
            // The page count is 1-based and belongs to whichever list is shown.
            pageCount.text = ((picking ? optionPage : page) + 1) + " / " + pages;
            int coin = Office.Coin(house);
            // No details while picking, or when the selection is out of range for the current,
            // possibly filtered, list.
            OfficeItems.Entry chosen = picking || selected < 0 || selected >= items.Count ? null : items[selected];
            details.SetActive(chosen != null);
            if (chosen == null) return;
            itemName.text = chosen.Label;
            soldLabel.text = "Sold at:";
            sold.text = OfficeUiParts.Wrap(sold, chosen.Sellers, SoldWidth);
            // the price in this office's currency, and the player's money beneath
            priceLabel.text = "Price:";
            int worth = OfficeItems.Price(house, chosen);
            // A price of 0 or less shows "-"; N0 adds thousands separators.
            price.text = worth > 0 ? worth.ToString("N0") + " " + PlayerGold.GetCurrencyName(coin) : "-";
            // coin is the currency index from Office.Coin, the same one used for the price's currency
            // name, so both lines name one currency.
            have.text = "You have " + PlayerGold.currency[coin].ToString("N0");
        }

        /// <summary>
        /// Uses the same range check as Refresh. If Refusal returns a reason, it is shown as a
        /// notice and nothing is bought; after a purchase, Refresh updates the lists, price and
        /// wallet.
        /// </summary>
        private void Buy()
        {
            OfficeItems.Entry chosen = selected < 0 || selected >= items.Count ? null : items[selected];
            if (chosen == null) return;
            OfficeUiParts.Click();
            string why = OfficeItems.Refusal(house, chosen);
            if (why != null) { Notice.Show(why); return; }
            OfficeItems.Buy(house, chosen);
            Refresh();
        }

        // SetKind without the refresh
        private void SetKindQuiet(int k)
        {
            kind = k;
            page = 0;
            selected = -1;
            filter = -1;
            picking = false;
            optionPage = 0;
        }

        // ---- hooks for tests --------------------------------------------------------------
        internal int Kind { get => kind; set => SetKind(value); }
        internal int Filter => filter;
        internal List<string> Filters => filters;
        internal bool Picking => picking;
        internal void PressRowForTest(int r) => PressRow(r);
        /// <summary>
        /// The setter does not clamp; the Refresh it calls clamps the page into range.
        /// </summary>
        internal int Page { get => page; set { page = value; Refresh(); } }
        /// <summary>
        /// An out-of-range value simply hides the details sheet on Refresh.
        /// </summary>
        internal int Selected { get => selected; set { selected = value; Refresh(); } }
        internal List<OfficeItems.Entry> Items => items;
        /// <summary>
        /// The non-empty row texts joined with " | ", followed by the page count.
        /// </summary>
        internal string RowsText => string.Join(" | ", rowTexts.Where(t => t.text.Length > 0).Select(t => t.text).ToArray()) + " (" + pageCount.text + ")";
        internal string DetailsText => !details.activeSelf
            ? "(no item open)"
            : itemName.text + " | " + soldLabel.text + " " + sold.text.Replace("\n", " ") + " | "
              + priceLabel.text + " " + price.text + " | " + have.text;
        internal bool BoughtAtShown => atLabel.gameObject.activeSelf || at.gameObject.activeSelf; // always hidden here
        /// <summary>
        /// False when the tab is missing or inactive.
        /// </summary>
        internal bool TabVisible(int k) => tabButtons[k] && tabButtons[k].activeSelf;
        internal void PressBuy() => Buy();
    }

    // A box over a hull: its centre, its unit forward direction (straight ahead when none is given), its half
    // length and half beam; the corners go bow right, bow left, stern left, stern right.
    public sealed class HullBox
    {
        /// <summary>
        /// X and Z are the centre, Fx and Fz the unit forward direction, A the half length and B
        /// the half beam.
        /// </summary>
        public readonly double X, Z, Fx, Fz, A, B;
        /// <summary>
        /// The forward direction is normalised. Example: (3, 4) has length 5 and becomes (0.6,
        /// 0.8). A length below 1e-9 is replaced by (0, 1).
        /// </summary>
        public HullBox(double x, double z, double fx, double fz, double halfLength, double halfBeam)
        {
            double n = Math.Sqrt(fx * fx + fz * fz);
            if (n < 1e-9) { fx = 0; fz = 1; n = 1; }
            X = x;
            Z = z;
            Fx = fx / n;
            Fz = fz / n;
            A = halfLength;
            B = halfBeam;
        }
        /// <summary>
        /// The right direction is forward turned a quarter turn, (Fz, −Fx); forward (0, 1) gives
        /// right (1, 0).
        /// </summary>
        public double Rx => Fz;
        public double Rz => -Fx;
        /// <summary>
        /// Corners 0 and 1 take +A (bow) and 2 and 3 take −A; corners 0 and 3 take +B (right) and 1
        /// and 2 take −B. Example: centre (0, 0), forward (0, 1), A 10, B 3 gives (3, 10), (−3,
        /// 10), (−3, −10) and (3, −10).
        /// </summary>
        public void Corner(int i, out double x, out double z)
        {
            double sa = i < 2 ? A : -A, sb = (i == 0 || i == 3) ? B : -B;
            x = X + sa * Fx + sb * Rx;
            z = Z + sa * Fz + sb * Rz;
        }
    }
}
