/*
 * Draws the trade office screen and handles its confirm, route and row presses. Confirm and
 * PickRoute act on the current tab's selection, set the half-second click lock, then call Refresh.
 * Refresh lays out the tab row and, in order of precedence, draws the owed-wages notice, the crew
 * tab, the fleet tab or the upgrades list. Every view hands its body, price and status text to
 * SetInfo, which wraps the body with WrapTo and shrinks it in steps until it clears the buttons.
 * The layout helpers measure everything in the details frame, so plates, boxes and text line up
 * with one another.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace EconomyOverhaul
{
    public sealed partial class OfficePanel
    {
        /// <summary>
        /// Shorthand for the confirm button and the material copy it alone uses.
        /// </summary>
        void Enable(bool can) => Enable(confirm, confirmMaterial, can);

        // Greys a button out when it can't be used
        void Enable(LoanAction button, Material material, bool can)
        {
            // Greying only blocks clicks. A material without a _Color property keeps its look.
            button.unclickable = !can;
            // The grey keeps the alpha of the colour captured at build.
            if (material.HasProperty("_Color"))
                material.color = can ? confirmColor : new Color(0.604f, 0.604f, 0.604f, confirmColor.a);
        }

        // An office with wages owed locks the screen until they are paid
        bool Owed => Office.Wages(house) > 0;

        /// <summary>
        /// The action depends on the tab and row, but owed wages take precedence over all of them.
        /// </summary>
        void Confirm()
        {
            // Presses within LockFor of the last handled one are dropped. After a press at 10.0 s,
            // a press at 10.3 s is ignored and one at 10.5 s is handled.
            if (Time.unscaledTime < lockedUntil) return;
            Click();

            // Wages first
            if (Owed)
            {
                // A non-null result is shown to the player as a notice.
                string refusal = Office.PayWages(house);
                if (refusal != null) Notice.Show(refusal);
            }
            else if (tab == CrewTab)
            { if (crewSelected < candidates.Count) OfficeCrew.Hire(house, candidates[crewSelected]); }
            else if (tab == FleetTab) routeOpen = !routeOpen;
            else if (ClerkRow)
            {
                // The screen steps aside while the clerk is moved
                var yard = OfficeSites.Site(house);
                // This returns early, so the lock is not set and nothing is redrawn while the
                // screen is hidden. The placer is handed the confirm button.
                if (yard && yard.Clerk) { Hide(); ClerkPlacer.Begin(yard, confirm); return; }
                else Notice.Show("The clerk isn't here yet");
            }
            else if (selected < listed.Length) Office.Buy(house, listed[selected].Bit);

            // Every other branch sets the lock, including a failed wage payment and a toggle of
            // the route list.
            lockedUntil = Time.unscaledTime + LockFor;
            Refresh();
        }

        /// <summary>
        /// Called after each action and every half second by Update. It draws nothing for an office
        /// that is no longer live.
        /// </summary>
        internal void Refresh()
        {
            if (!Office.Live(house)) return;
            var yard = OfficeSites.Site(house);
            // Uses the yard's port name when there is one, otherwise the name LoanEntry.Pledges
            // gives for the house.
            string place = yard && yard.Port ? yard.Port.GetPortName() : LoanEntry.Pledges.Name(house);
            int coin = Office.Coin(house);
            title.text = "Trade office · " + place;

            // Falls back to the upgrades tab when the current tab's condition lapses, for example
            // when the crew upgrade stops working.
            if (!TabShown(tab)) tab = UpgradesTab;

            // The tab row, set from the screen's right edge, each plate sized to its words; the
            // upgrades tab shows only beside another
            float tabRight = 0.676f;
            // Tabs are placed one after another from x 0.676 downward, each taking its own width
            // plus TabGap.
            for (int i = 0; i < tabs.Length; i++)
            {
                // No tab shows while wages are owed. The upgrades tab needs at least one of tabs 1
                // to 5 beside it, and TabShown only ever allows tabs 1, 2 and 5 of those.
                bool shown = !Owed && TabShown(i) && (i != UpgradesTab || Enumerable.Range(1, tabs.Length - 1).Any(TabShown));
                tabs[i].text = shown ? TabName(i) : "";
                if (tabPlates[i]) tabPlates[i].SetActive(shown);
                if (shown)
                {
                    // Text measuring 0.2 gives w = 0.2 + 0.13 = 0.33 and a middle of 0.676 - 0.165
                    // = 0.511. The next tab then starts at 0.676 - 0.33 - 0.025 = 0.321. Text is
                    // counted as at most 0.32 wide.
                    float w = Mathf.Min(0.32f, BookUI.MeasureLine(tabs[i], TabName(i))) + TabPad * 2f;
                    float middle = tabRight - w / 2f;
                    var tp = tabs[i].transform.localPosition;
                    tabs[i].transform.localPosition = new Vector3(middle, 0.688f, tp.z);
                    if (tabPlates[i]) FitPlate(tabPlates[i], middle, w, i == tab);
                    tabRight -= w + TabGap;
                }
                // A hidden tab's collider is turned off so it cannot be clicked. Its look text is
                // still set.
                tabBoxes[i].enabled = shown;
                if (shown) FitBox(tabs[i], tabBoxes[i]);
                tabs[i].GetComponent<LoanAction>().lookText = TabName(i);
            }
            // Every row starts black, so only the upgrades view below greys any of them.
            foreach (var row in rows) row.color = Color.black;
            // The confirm button is always shown and the extra button is reset to lit. Each view
            // then decides whether the extra button is shown.
            confirm.transform.parent.gameObject.SetActive(true);
            Enable(extra, extraMaterial, true);
            // The route list only stays open on the fleet tab with no wages owed.
            if (Owed || tab != FleetTab) { routeOpen = false; HideRoutes(); }

            // Rows are emptied and their colliders turned off, so nothing but paying is possible.
            if (Owed)
            {
                int wages = Office.Wages(house);
                for (int i = 0; i < rows.Length; i++) { rows[i].text = ""; rowBoxes[i].enabled = false; }
                infoTitle.text = "The clerk's wages";
                // The quitting countdown is 30 minus the days owed, never below 1. Owed 27 days
                // shows "3 days", and owed 31 shows "1 day".
                SetInfo("You don't have enough gold in the treasury to pay the clerk. You cannot use the trade office until you have paid off their salary.",
                    "Owed: " + wages.ToString("N0") + " " + PlayerGold.GetCurrencyName(coin) +
                    "\nTreasury: " + Office.Treasury(Office.Region(house), coin).ToString("N0") +
                    "\nHe quits in " + Days(Math.Max(1, 30 - Office.OwedDays(house))), "");
                confirmText.text = "Pay wages";
                confirm.lookText = "Pay wages";
                Enable(true);
                // The extra button has no use here.
                extra.transform.parent.gameObject.SetActive(false);
                return;
            }

            if (tab == CrewTab)
            {
                RefreshCrew();
                return;
            }
            if (tab == FleetTab)
            {
                RefreshFleet();
                return;
            }

            // The extra button only appears on an owned clerk or wharf row, and only when
            // ClerkLook reports it available.
            bool clerkTab = ClerkRow || WharfRow;
            extra.transform.parent.gameObject.SetActive(clerkTab && ClerkLook.Available);
            if (clerkTab && ClerkLook.Available)
            {
                extraText.text = ClerkRow ? "Clerk's look" : "Wharfmaster's\nappearance";
                extra.lookText = ClerkRow ? "Clerk's look" : "Wharfmaster's appearance";
            }
            // An owned upgrade that is not working is marked paused. Rows past the listed upgrades
            // are blanked and made unclickable.
            for (int i = 0; i < rows.Length; i++)
            {
                bool inList = i < listed.Length;
                var upgrade = inList ? listed[i] : null;
                bool have = inList && Office.Has(house, upgrade.Bit);
                rows[i].text = inList ? (i == selected ? "> " : "") + upgrade.Name
                    + (have && !Office.Working(house, upgrade.Bit) ? "  (paused)" : "") : "";
                rowBoxes[i].enabled = inList;
                if (inList) FitBox(rows[i], rowBoxes[i]);
                // Only unowned upgrades with a refusal are greyed. Owned ones stay black.
                if (inList && !have && Office.UpgradeRefusal(house, upgrade.Bit) != null) rows[i].color = Unavailable;
            }
            // The selection is clamped, so a stale index of 5 with three upgrades listed shows the
            // third.
            var chosen = listed[Mathf.Clamp(selected, 0, listed.Length - 1)];
            infoTitle.text = chosen.Name;
            bool bought = Office.Has(house, chosen.Bit);
            bool paused = bought && !Office.Working(house, chosen.Bit);
            string refusal = bought ? null : Office.UpgradeRefusal(house, chosen.Bit);
            // The clerk's text is a format string that takes the salary and the office coin's
            // currency name.
            string effect = chosen.Bit == OfficeUpgrade.Clerk
                ? string.Format(chosen.Text, Office.Salary(house).ToString("N0"), PlayerGold.GetCurrencyName(coin))
                : chosen.Text;
            // The price and balance are always in gold, read from the GoldCurrency entry, not in
            // the office's coin.
            string price = bought ? "" : "Price: " + chosen.Price.ToString("N0") + " gold\nYou have "
                + PlayerGold.currency[MarketEntry.FxRules.GoldCurrency].ToString("N0") + " gold";
            // The status line is never used on the clerk row. Otherwise the paused notice comes
            // before any refusal.
            string instead = ClerkRow ? "" : paused ? "Paused until a clerk is hired again" : (bought ? "" : refusal ?? "");
            SetInfo(effect, price, instead, bought ? "Bought" : "");
            // An owned clerk row turns the button into the clerk mover, always enabled.
            if (ClerkRow)
            {
                confirmText.text = "Move clerk";
                confirm.lookText = "Move clerk";
                Enable(true);
                return;
            }
            confirmText.text = bought ? "Bought" : "Buy";
            confirm.lookText = confirmText.text;
            // Buying is allowed only when the upgrade is not owned and has no refusal.
            Enable(!bought && refusal == null);
        }

        /// <summary>
        /// Gives "1 day" for 1 and "3 days" for 3.
        /// </summary>
        static string Days(int n) => n + (n == 1 ? " day" : " days");

        // The title wraps beside the corner text; the text shrinks in steps until it fits above the
        // status line, the price below it
        void SetInfo(string text, string price, string statusText, string cornerText = "", int wholeRows = 0)
        {
            // Null status or corner text counts as empty, and the later length checks rely on
            // that.
            status.text = statusText ?? "";
            infoCorner.text = cornerText ?? "";
            var fit = infoTitle.GetComponent<LoanTextFit>();
            // A corner text narrows the title. With a corner measuring 0.15 the width is min(0.85,
            // 0.74 - 0.15 - 0.04) = 0.55.
            float width = infoCorner.text.Length == 0 ? TitleWidth
                : Mathf.Min(TitleWidth, RouteW - BookUI.MeasureLine(infoCorner, infoCorner.text) - CornerGap);
            // With a corner text the title is flattened to one line and rewrapped. Without one it
            // keeps its own breaks and the fit component limits its width.
            if (infoCorner.text.Length > 0) infoTitle.text = WrapTo(infoTitle, infoTitle.text.Replace('\n', ' '), width);
            if (fit) fit.maxWidth = width;

            // Line height per unit of the title's current y scale, times its unshrunk scale, gives
            // the title's line height regardless of any fitting shrink.
            float rowNow = LineHeight(infoTitle) / Mathf.Max(0.00001f, Mathf.Abs(infoTitle.transform.localScale.y));
            float rowAt = (fit ? fit.originalScale : infoTitle.transform.localScale).y;
            float titleHeightNow = rowNow * Mathf.Abs(rowAt);
            // The body starts one title line lower for each extra title line.
            float top = InfoTop - (Lines(infoTitle.text) - 1) * titleHeightNow;
            var p = infoText.transform.localPosition;
            infoText.transform.localPosition = new Vector3(p.x, top, p.z);
            // With a status line the body must stop higher, above that line.
            float bottom = status.text.Length == 0 ? bottomFree : bottomStatus;

            var textFit = infoText.GetComponent<LoanTextFit>();
            string wrapped = text ?? "";
            float height = 0f;
            // The price's lines are reserved below the body.
            float priceH = Lines(price) * LineHeight(infoPrice);
            float[] steps = { 1f, 0.92f, 0.85f, 0.78f, 0.72f, 0.66f, 0.6f };
            string[] fittedLines = (text ?? "").Split('\n');
            // With wholeRows, the next step down is taken if it keeps those first lines unbroken
            int fittedIndex = steps.Length - 1;
            // Takes the first scale at which everything fits. If none fits, the smallest, 0.6, is
            // used.
            for (int i = 0; i < steps.Length; i++)
                if (Apply(steps[i])) { fittedIndex = i; break; }
            int chosenIndex = fittedIndex;
            // Tries the fitted step and the one after it, keeping the first where the first
            // wholeRows lines each fit InfoWidth unbroken. If a summary line wraps at 1.0 but not
            // at 0.92, 0.92 is used; if neither works, the fitted step stays.
            if (wholeRows > 0)
                for (int i = fittedIndex; i <= Math.Min(fittedIndex + 1, steps.Length - 1); i++)
                    if (Apply(steps[i]) && fittedLines.Take(wholeRows).All(l => BookUI.MeasureLine(infoText, l) <= InfoWidth))
                    { chosenIndex = i; break; }
            // Applied once more because the checks above leave the text at the last step tried.
            Apply(steps[chosenIndex]);
            infoText.text = wrapped;
            infoPrice.text = price ?? "";
            // The final body line count is exposed through InfoLines.
            InfoLines = Lines(wrapped);
            var pp = infoPrice.transform.localPosition;
            // The price sits under the body, with StatusGap added only when there is body text.
            infoPrice.transform.localPosition = new Vector3(pp.x, top - height - (height > 0f ? StatusGap : 0f), pp.z);

            // Whether the text fits at this scale
            bool Apply(float s)
            {
                // Sets the scale, rewraps and measures, writing wrapped and height for the caller.
                InfoShrink = s;
                if (textFit) textFit.originalScale = infoScale * s;
                infoText.transform.localScale = infoScale * s;
                wrapped = WrapTo(infoText, text ?? "", InfoWidth);
                height = Lines(wrapped) * LineHeight(infoText);
                // With top 0.445, a body 0.6 high and a price 0.17 high, the end is at 0.445 - 0.6
                // - 0.02 - 0.17 = -0.345, which fits above a bottom of -0.37.
                return top - height - StatusGap - priceH >= bottom;
            }
        }

        /// <summary>
        /// Null or empty gives 0. "a\nb" gives 2.
        /// </summary>
        static int Lines(string s) => string.IsNullOrEmpty(s) ? 0 : s.Split('\n').Length;

        // One printed line in scene units, from the font's own line height
        static float LineHeight(TextMesh tm)
        {
            var face = tm.font;
            // Without a font a fixed height of 0.085 is used.
            if (!face) return 0.085f;
            int size = tm.fontSize > 0 ? tm.fontSize : face.fontSize;
            // The font's line height is scaled by the ratio of the text's size to the font's own
            // size, then by line spacing, character size, 0.1 and the text's y scale.
            return (float)face.lineHeight * size / Mathf.Max(1, face.fontSize) * tm.lineSpacing
                * tm.characterSize * 0.1f * Mathf.Abs(tm.transform.localScale.y);
        }

        // Words wrapped greedily to a width
        static string WrapTo(TextMesh tm, string text, float width)
        {
            // Existing line breaks are kept, and each paragraph is wrapped on its own.
            var built = new StringBuilder();
            foreach (string one in text.Split('\n'))
            {
                if (built.Length > 0) built.Append('\n');
                string run = "";
                foreach (string word in one.Split(' '))
                {
                    string grown = run.Length == 0 ? word : run + " " + word;
                    // The first word of a line is always taken, so a word wider than the width
                    // sits alone on its line rather than being split.
                    if (run.Length > 0 && BookUI.MeasureLine(tm, grown) > width)
                    { built.Append(run).Append('\n'); run = word; }
                    else run = grown;
                }
                built.Append(run);
            }
            return built.ToString();
        }

        // The crew tab - this office's candidates for the current period
        void RefreshCrew()
        {
            // The crew tab has no extra button.
            extra.transform.parent.gameObject.SetActive(false);
            // Candidates are fetched again when the period changes or the list is empty. Otherwise
            // only their hired flags are updated from the saved bits, and a flag is only ever
            // turned on.
            if (candidatesPeriod != OfficeCrew.Period || candidates.Count == 0)
            {
                candidates = OfficeCrew.Candidates(house);
                candidatesPeriod = OfficeCrew.Period;
            }
            else foreach (var c in candidates) c.Hired = c.Hired || IsHired(c.Slot);
            for (int i = 0; i < rows.Length; i++)
            {
                bool inList = i < candidates.Count;
                rows[i].text = inList ? (i == crewSelected ? "> " : "") + candidates[i].Name + ", "
                    + OfficeCrew.RoleNames[candidates[i].Role] + (candidates[i].Hired ? "  (hired)" : "") : "";
                rowBoxes[i].enabled = inList;
                if (inList) FitBox(rows[i], rowBoxes[i]);
            }
            // With no candidate at the selected index, the views below show empty text.
            var chosen = crewSelected < candidates.Count ? candidates[crewSelected] : null;
            infoTitle.text = chosen != null ? chosen.Name : "No candidates";
            // The refusal is asked even with no candidate chosen, and it alone decides whether the
            // button is enabled.
            string refusal = OfficeCrew.Refusal(house, chosen);
            string detail = chosen == null ? ""
                : OfficeCrew.RoleNames[chosen.Role] + "\n" + chosen.Stats + "\n\nNew candidates every 7 days.\nPaid as Virtual Crew pays its crew.";
            string cost = chosen == null ? "" : chosen.Hired ? "Hired" : "Hiring costs nothing";
            // The status line is shown only for a chosen candidate not yet hired.
            SetInfo(detail, cost, chosen == null || chosen.Hired ? "" : refusal ?? "");
            confirmText.text = chosen != null && chosen.Hired ? "Hired" : "Hire";
            confirm.lookText = confirmText.text;
            Enable(refusal == null);
        }

        // The fleet tab - the office's ships, their routes and the route choices
        void RefreshFleet()
        {
            // The fleet arrays are indexed by the ship numbers that OfficeFleet.Of returns.
            var state = Office.State;
            var fleet = OfficeFleet.Of(house).ToList();
            // A selection past the end, after a ship is dismissed, falls back to the first ship.
            if (shipSelected >= fleet.Count) shipSelected = 0;
            for (int i = 0; i < rows.Length; i++)
            {
                bool inList = i < fleet.Count;
                rows[i].text = inList ? (i == shipSelected ? "> " : "") + state.fleetName[fleet[i]]
                    + ", " + LoanEntry.Pledges.Name(state.fleetHull[fleet[i]]) : "";
                rowBoxes[i].enabled = inList;
                if (inList) FitBox(rows[i], rowBoxes[i]);
            }
            if (fleet.Count == 0)
            {
                routeOpen = false;
                HideRoutes();
                extra.transform.parent.gameObject.SetActive(false);
                infoTitle.text = "Trade fleet";
                SetInfo("No ships yet. Add one at Shipwright's storage in a yard of this region: up to 3 ships for each office.", "", "");
                confirmText.text = "Change route";
                confirm.lookText = "Change route";
                Enable(false);
                return;
            }
            int ship = fleet[shipSelected];
            infoTitle.text = state.fleetName[ship];
            bool assigned = OfficeFleet.Assigned(ship);
            int[] allowed = OfficeFleet.Allowed(state.fleetHull[ship]);
            // A hull with fewer than two allowed routes cannot change once assigned. Such a hull,
            // or one with no routes, forces the list closed.
            bool locked = assigned && allowed.Length < 2;
            if (locked || allowed.Length == 0) routeOpen = false;
            // While the list is open the confirm button reads Cancel, and Confirm then toggles the
            // list shut.
            if (routeOpen)
            {
                extra.transform.parent.gameObject.SetActive(false);
                SetInfo("Choose its route:", "", "");
                ShowRoutes(ship, allowed);
                confirmText.text = "Cancel";
                confirm.lookText = "Cancel";
                Enable(true);
                return;
            }
            HideRoutes();
            extra.transform.parent.gameObject.SetActive(true);
            string[] labels = OfficeFleet.SummaryLabels;
            string[] values = OfficeFleet.SummaryValues(ship);
            // Each summary label is paired with the value at the same index.
            string[] text = labels.Select((_, r) => labels[r] + ": " + values[r]).ToArray();
            SetInfo(string.Join("\n", text), "",
                locked ? "This hull takes only this route" : "", "", text.Length - 1);
            string label = assigned ? "Change route" : "Assign route";
            confirmText.text = label;
            confirm.lookText = label;
            Enable(!locked && allowed.Length > 0);
            // Within 4 seconds of a first dismiss press, the button asks for the second press that
            // Extra treats as the dismissal.
            extraText.text = Time.unscaledTime < dismissAsked + 4f ? "Sure? Dismiss" : "Dismiss";
            extra.lookText = extraText.text;
        }

        // The route choices under the text, up to five, one size for all, the ship's current one lit
        void ShowRoutes(int ship, int[] kinds)
        {
            // The kinds are kept so PickRoute can map a pressed plate back to a route.
            routeKinds = kinds;
            int shown = Math.Min(kinds.Length, RouteMax);
            int current = Office.State.fleetKind[ship];
            int region = Office.Region(Office.State.fleetHouse[ship]);
            // The first plate sits one body line, plus 0.09 of spacing, below the top of the info
            // text.
            float top = InfoTop - LineHeight(infoText) - 0.03f - 0.06f;
            float width = 0.61f, widest = 0f;
            for (int i = 0; i < shown; i++) widest = Mathf.Max(widest, BookUI.MeasureLine(routeTexts[i], OfficeFleet.RouteName(kinds[i], region)));
            // All labels share one scale. If the widest measures 0.8 the scale is 0.61 / 0.8 ≈
            // 0.76, and each label's limit becomes its own width times that, so they all shrink
            // alike.
            float scale = widest > width ? width / widest : 1f;
            for (int i = 0; i < RouteMax; i++)
            {
                bool used = i < shown;
                if (routePlates[i]) routePlates[i].SetActive(used);
                routeBoxes[i].enabled = used;
                string word = used ? OfficeFleet.RouteName(kinds[i], region) : "";
                var fit = routeTexts[i].GetComponent<LoanTextFit>();
                if (fit && used) fit.maxWidth = scale < 1f ? BookUI.MeasureLine(routeTexts[i], word) * scale : width;
                routeTexts[i].text = word;
                if (!used) continue;
                // Plates stack downward 0.135 apart, RouteH plus RouteGap.
                float middle = top - i * (RouteH + RouteGap);
                routeTexts[i].transform.localPosition = new Vector3(RouteX, middle + TabLabelLift, PlateZ());
                bool took = kinds[i] == current;
                // Labels of routes that can be chosen are black. Among refused ones, the ship's
                // current route is dark and the others light grey.
                routeTexts[i].color = OfficeFleet.KindRefusal(ship, kinds[i]) == null ? Color.black : took ? Unavailable : RefusedOnPlate;
                if (routePlates[i]) FitPlate(routePlates[i], RouteX, middle, RouteW, RouteH, took);
                FitBox(routeTexts[i], routeBoxes[i]);
                routeLabelActions[i].lookText = word;
                if (routeActions[i]) routeActions[i].lookText = word;
            }
        }

        void HideRoutes()
        {
            // Each part is checked, as parts may not have been built.
            for (int i = 0; i < RouteMax; i++)
            {
                if (routePlates[i]) routePlates[i].SetActive(false);
                if (routeTexts[i]) routeTexts[i].text = "";
                if (routeBoxes[i]) routeBoxes[i].enabled = false;
            }
        }

        // Sets one of the chosen ship's allowed routes
        void PickRoute(int r)
        {
            // Ignores presses when the list is closed, the tab has changed or the index has no
            // route.
            if (!routeOpen || tab != FleetTab || r >= routeKinds.Length) return;
            Click();
            var fleet = OfficeFleet.Of(house).ToList();
            // If the ship is gone, the list closes and the screen is redrawn.
            if (shipSelected >= fleet.Count) { routeOpen = false; Refresh(); return; }
            int ship = fleet[shipSelected];
            int kind = routeKinds[r];
            string refusal = OfficeFleet.KindRefusal(ship, kind);
            // A refused route leaves the list open and sets no lock.
            if (refusal != null) { Notice.Show(refusal); return; }
            routeOpen = false;
            // Picking the current route only closes the list.
            if (Office.State.fleetKind[ship] != kind) OfficeFleet.SetKind(ship, kind);
            lockedUntil = Time.unscaledTime + LockFor;
            Refresh();
        }

        // Whether a candidate's slot is marked hired for this office in the current period
        bool IsHired(int slot)
        {
            // The office's bank of hired bits counts only when its period matches the current one.
            var state = World.State?.office;
            int bank = Office.Slot(house);
            // Slot 2 tests the mask 4.
            return state?.crewHired != null && state.crewPeriod != null && state.crewPeriod[bank] == OfficeCrew.Period
                && (state.crewHired[bank] & (1 << slot)) != 0;
        }

        // A plate scaled to a size and moved to a place, lit when chosen
        void FitPlate(GameObject plate, float middle, float w, bool chosen) => FitPlate(plate, middle, TabY, w, TabH, chosen);

        /// <summary>
        /// The plate is scaled so its bounds in the details frame are w by h, then moved so their
        /// centre is at (middle, y, PlateZ).
        /// </summary>
        void FitPlate(GameObject plate, float middle, float y, float w, float h, bool chosen)
        {
            var mesh = plate.GetComponentInChildren<MeshRenderer>(true);
            if (!mesh) return;
            if (tabOnMat && tabOffMat) mesh.sharedMaterial = chosen ? tabOnMat : tabOffMat;
            var bounds = BookUI.InFrameBounds(mesh, details);
            var size = plate.transform.localScale;
            // Zero-sized bounds are left unscaled on that axis rather than divided by.
            if (bounds.size.x > 0.00001f) size.x *= w / bounds.size.x;
            if (bounds.size.y > 0.00001f) size.y *= h / bounds.size.y;
            plate.transform.localScale = size;
            float z = PlateZ();
            // Measured again because scaling moves the centre of the bounds.
            bounds = BookUI.InFrameBounds(mesh, details);
            plate.transform.localPosition += new Vector3(middle - bounds.center.x, y - bounds.center.y, z - bounds.center.z);
        }

        // The close button's depth, else a default
        float PlateZ()
        {
            // Plates take the close button's depth. Without its renderer they use 0.64.
            var renderer = close ? close.GetComponent<MeshRenderer>() : null;
            if (!renderer) return 0.64f;
            return BookUI.InFrameBounds(renderer, details).center.z;
        }

        // The box over a text's own extent - rendered bounds are axis-aligned in world space, so copy
        // it in the words' frame and restore the words' angle after
        static void FitBox(TextMesh text, BoxCollider box)
        {
            // Text without a renderer keeps its box as it was.
            var renderer = text.GetComponent<Renderer>();
            if (!renderer) return;
            var t = text.transform;
            var angle = t.rotation;
            // The rotation is cleared so the world-space bounds match the text's own axes, then
            // restored.
            t.rotation = Quaternion.identity;
            var bounds = renderer.bounds;
            var at = t.InverseTransformPoint(bounds.center);
            var size = t.InverseTransformVector(bounds.size);
            t.rotation = angle;
            box.center = at;
            // Each side is at least 0.01, so flat text still has a collider with some thickness.
            box.size = new Vector3(Mathf.Max(Mathf.Abs(size.x), 0.01f), Mathf.Max(Mathf.Abs(size.y), 0.01f), Mathf.Max(Mathf.Abs(size.z), 0.01f));
        }
    }
}
