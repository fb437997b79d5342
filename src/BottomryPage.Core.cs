/*
 * Gives an exchange window a bottomry page. For attaches one page per window. Opened runs each
 * time the window opens: it records the lending box and shows or hides the tab. The tab, the paper
 * and the rows are built once, the first time a lending box opens the window. Show and the tab
 * toggle the page; Refresh fills the rows from the player's lots, and Act borrows or settles
 * through Bottomry, then refreshes. Update closes the page when the window closes, and the paper
 * material is destroyed with the component.
 */
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// The bottomry page of an exchange box, laid over its window: the player's ships and houses,
    /// each to pledge to the box's region or, when pledged, to settle at this box's cost. A tab
    /// beside the window opens it; the window's own buttons rest while it is open
    /// (BottomryPageClickPatch).
    /// </summary>
    public sealed class BottomryPage : MonoBehaviour
    {
        /// <summary>
        /// The rows on one page. The text, button and shown arrays all have this length, and
        /// Refresh maps row r of page p to lot p * Rows + r.
        /// </summary>
        private const int Rows = 6;

        /// <summary>
        /// Set only by For, when the component is added.
        /// </summary>
        private CurrencyExchangeUI ui;
        /// <summary>
        /// Replaced on every Opened; null when the window was opened without a chest, so Show and
        /// Refresh do nothing.
        /// </summary>
        private LoanBox box;
        private LoanAction tab;
        private GameObject root;
        private TextMesh title, subtitle, pageLabel;
        private readonly TextMesh[] names = new TextMesh[Rows], terms = new TextMesh[Rows], labels = new TextMesh[Rows];
        private readonly LoanAction[] actions = new LoanAction[Rows];
        /// <summary>
        /// The lot each row showed at the last Refresh, so Act works on what the player saw rather
        /// than on a list sorted again.
        /// </summary>
        private readonly PurchasableBoat[] shown = new PurchasableBoat[Rows];
        private Material paper;
        /// <summary>
        /// Set to 0 by Show; the paging buttons move it, and Refresh clamps it to the pages that
        /// exist.
        /// </summary>
        private int pageIndex;
        /// <summary>
        /// Set before Build looks for its parts, so Build runs at most once per page even when it
        /// returns early; tab and root then stay null, and Open stays false.
        /// </summary>
        private bool built;

        /// <summary>The page is shown over the window.</summary>
        internal bool Open => root && root.activeSelf;

        /// <summary>
        /// Finds the window's page, adding it on the first call; ui is assigned only then.
        /// </summary>
        internal static BottomryPage For(CurrencyExchangeUI ui)
        {
            var page = ui.GetComponent<BottomryPage>();
            if (!page)
            {
                page = ui.gameObject.AddComponent<BottomryPage>();
                page.ui = ui;
            }
            return page;
        }

        /// <summary>The window opened at a box (chest, or null for another way in): the tab shows where the box lends.</summary>
        internal void Opened(Component chest)
        {
            // Closed first, so a page left open from an earlier box never shows its rows under
            // another box.
            Hide();
            box = chest ? LoanBox.Of(chest, Bottomry.IslandRegion(chest)) : null;
            // A trade office's chest is the office's treasury, not a lender.
            bool lends = box != null && OfficeBox.HouseOf(chest) == 0 && World.Ready;
            // Building waits for the first lending box, so windows opened only at offices or other
            // ways never get the extra objects.
            if (lends && !built) Build();
            // tab is null when Build has not run or gave up early, so there is nothing to show.
            if (tab) tab.gameObject.SetActive(lends);
        }

        private void Build()
        {
            built = true;
            // The tab is cloned from the exit button. The page's buttons borrow the mesh renderer
            // of the first exchange button that has a mesh filter, and every text with a font
            // gives the page its font and position.
            var exit = ui.transform.Find("button exit (1)");
            var native = ui.GetComponentsInChildren<CurrencyExchangeUIButton>(true)
                .Select(b => b.GetComponent<MeshRenderer>()).FirstOrDefault(r => r && r.GetComponent<MeshFilter>());
            var anchor = ui.GetComponentsInChildren<TextMesh>(true).Where(t => t.font).ToArray();
            if (!exit || !native || anchor.Length == 0) return;
            Font font = anchor[0].font;

            // The tab: the window's exit button, its click script and outlines taken off.
            var button = Instantiate(exit.gameObject, ui.transform);
            button.name = "button bottomry tab";
            DestroyImmediate(button.GetComponent<CurrencyExchangeUIButton>());
            foreach (var outline in button.GetComponentsInChildren<cakeslice.Outline>(true)) DestroyImmediate(outline);
            // The tab sits 0.12 local units from the exit button along z.
            button.transform.localPosition = exit.localPosition + new Vector3(0f, 0f, 0.12f);
            tab = button.AddComponent<LoanAction>();
            // One button both opens and closes the page; Show reloads the rows each time.
            tab.action = () => { OfficeUiParts.Click(); if (Open) Hide(); else Show(); };
            tab.lookText = "Bottomry";
            var tabText = button.GetComponentInChildren<TextMesh>(true);
            if (tabText) tabText.text = "Bottomry";

            // The page lies on the window's face, centred on its words, level with them.
            root = new GameObject("bottomry page");
            root.layer = ui.gameObject.layer;
            root.transform.SetParent(ui.transform, false);
            Vector3 centre = Vector3.zero;
            foreach (var t in anchor) centre += t.transform.position;
            // The centre is the mean of all anchor text positions; texts at x 0 and 0.2 centre it
            // at x 0.1.
            root.transform.position = centre / anchor.Length;
            // The first text's rotation, with the fixed LookRotation taken back out, aligns the
            // page's local axes with the face the texts lie on.
            root.transform.rotation = anchor[0].transform.rotation * Quaternion.Inverse(Quaternion.LookRotation(Vector3.down, Vector3.back));
            Vector3 lossy = ui.transform.lossyScale;
            // The inverse of the window's world scale makes one local unit one world unit, so
            // BookUI's sizes hold at any window scale; a lossy x of 0.5 gives a local x of 2.
            // Mathf.Max keeps a flattened axis from dividing by zero.
            root.transform.localScale = new Vector3(1f / Mathf.Max(1e-5f, lossy.x), 1f / Mathf.Max(1e-5f, lossy.y), 1f / Mathf.Max(1e-5f, lossy.z));

            var back = BookUI.Paper(root.transform, "bottomry page paper", 0.008f, 0.46f, 0.36f, out paper);
            var collider = back.GetComponent<Collider>();
            // The backing keeps no collider, so only the buttons laid on it take clicks.
            if (collider) DestroyImmediate(collider);

            var p = root.transform;
            title = BookUI.Text(p, font, "", -0.21f, 0.15f, 0.022f, 0.42f, TextAnchor.MiddleLeft);
            subtitle = BookUI.Text(p, font, "", -0.21f, 0.12f, 0.011f, 0.42f, TextAnchor.MiddleLeft);
            for (int r = 0; r < Rows; r++)
            {
                // Rows step 0.04 down from 0.085, so the sixth row sits at -0.115, clear of the
                // paging row at -0.16.
                float y = 0.085f - r * 0.04f;
                // A copy per row: the lambda captures k, whereas r is one variable shared by the
                // whole loop and would read Rows by the time any button is clicked.
                int k = r;
                names[r] = BookUI.Text(p, font, "", -0.21f, y + 0.006f, 0.0125f, 0.27f, TextAnchor.MiddleLeft);
                terms[r] = BookUI.Text(p, font, "", -0.21f, y - 0.01f, 0.0105f, 0.27f, TextAnchor.MiddleLeft);
                actions[r] = BookUI.Button(p, native, font, "", 0.15f, y, 0.12f, 0.03f, () => Act(k), new Color(0.38f, 0.8f, 1f), out labels[r], true);
            }
            pageLabel = BookUI.Text(p, font, "", 0f, -0.16f, 0.012f, 0.1f);
            // The previous-page button stops at 0, while the next-page button counts up freely;
            // Refresh clamps it to the last page.
            BookUI.Button(p, native, font, "<", -0.08f, -0.16f, 0.03f, 0.024f, () => { OfficeUiParts.Click(); pageIndex = Mathf.Max(0, pageIndex - 1); Refresh(); }, Color.white, out _, false);
            BookUI.Button(p, native, font, ">", 0.08f, -0.16f, 0.03f, 0.024f, () => { OfficeUiParts.Click(); pageIndex++; Refresh(); }, Color.white, out _, false);
            BookUI.Button(p, native, font, "Back", 0.17f, -0.16f, 0.08f, 0.03f, () => { OfficeUiParts.Click(); Hide(); }, Color.white, out _, true);
            root.SetActive(false);
        }

        private void Show()
        {
            if (!root || box == null) return;
            // Each opening starts from the first page.
            pageIndex = 0;
            root.SetActive(true);
            Refresh();
        }

        private void Hide()
        {
            if (root && root.activeSelf) root.SetActive(false);
        }

        private void Update()
        {
            // The page goes with the window.
            if (Open && (!ui || !ui.uiActive)) Hide();
        }

        /// <summary>The lots the player owns, and those pledged still, the pledged first.</summary>
        private PurchasableBoat[] Lots()
        {
            // A lot still pledged stays listed even once it is no longer owned. Pledged lots come
            // first, then all lots in save-number order, so the pages keep a stable order between
            // refreshes.
            return Pledges.All().Where(b => Pledges.Owned(b) || Bottomry.On(Pledges.Index(b)).Any())
                .OrderBy(b => Bottomry.On(Pledges.Index(b)).Any() ? 0 : 1).ThenBy(b => Pledges.Index(b)).ToArray();
        }

        internal void Refresh()
        {
            // Returns at once unless the page is open and has a box, so it can be called at any
            // time.
            if (!Open || box == null) return;
            int region = box.region;
            int level = MarketEntry.Reputations.Level(region);
            title.text = "Bottomry · " + box.PortName;
            // The rate is shown as a whole percentage: a rate of 0.07 reads "7".
            subtitle.text = level < 1 ? LoanGate.RepReason + " in " + BookUI.RegionName(region)
                : "Borrow twice a ship's or house's value at " + (Rules.BottomryRate(level) * 100d).ToString("0") + "%, due in "
                  + Rules.BottomryTerm(level) + " days; seized " + Bottomry.SeizeAfter + " days late";
            var lots = Lots();
            // Ceiling division, with at least one page: 13 lots make 3 pages, and 0 lots make 1
            // empty page.
            int pages = Mathf.Max(1, (lots.Length + Rows - 1) / Rows);
            // Clamped again in case the list shrank, for example after a settled lot was no longer
            // owned.
            pageIndex = Mathf.Clamp(pageIndex, 0, pages - 1);
            pageLabel.text = (pageIndex + 1) + " / " + pages;
            int currency = Rules.RegionCurrency(region);
            for (int r = 0; r < Rows; r++)
            {
                int i = pageIndex * Rows + r;
                var b = i < lots.Length ? lots[i] : null;
                shown[r] = b;
                // Rows past the end of the list hide their button and label and blank their texts.
                actions[r].transform.parent.gameObject.SetActive(b);
                labels[r].gameObject.SetActive(b);
                if (!b) { names[r].text = terms[r].text = ""; continue; }
                int index = Pledges.Index(b);
                // A lot carries at most one loan, since Refusal turns down a lot that is already
                // pledged.
                var loan = Bottomry.On(index).FirstOrDefault();
                names[r].text = Pledges.Name(index);
                if (loan != null)
                {
                    int late = Bottomry.DaysLate(loan);
                    terms[r].text = "Pledged in " + BookUI.RegionName(loan.region) + ", " + (late > 0 ? LoanGate.Days(late) + " late" : "due day " + loan.dueDay);
                    // The settle price is for this box. Bottomry.Cost charges the plain amount
                    // owed when this box's region is the lender, and its other-box amount when it
                    // is not.
                    labels[r].text = "Settle " + BookUI.Money(Bottomry.Cost(loan, region), PlayerGold.GetCurrencyName(loan.currency));
                }
                else
                {
                    // When the lot cannot be pledged, the refusal replaces the terms. The Borrow
                    // button still shows, and pressing it repeats the refusal as a notice.
                    string refusal = Bottomry.Refusal(b, region);
                    terms[r].text = refusal ?? "Lends " + BookUI.Money(Bottomry.Limit(b, currency), PlayerGold.GetCurrencyName(currency));
                    labels[r].text = "Borrow";
                }
            }
        }

        private void Act(int row)
        {
            OfficeUiParts.Click();
            var b = shown[row];
            if (!b || box == null) return;
            // The loan is read again at click time, so a loan settled or seized since the last
            // refresh is handled as it stands now.
            var loan = Bottomry.On(Pledges.Index(b)).FirstOrDefault();
            if (loan != null) Bottomry.Settle(loan, box.region);
            else
            {
                string refusal = Bottomry.Borrow(b, box.region);
                if (refusal != null) Notice.Show(refusal);
            }
            Refresh();
        }

        private void OnDestroy()
        {
            // The page owns the paper material that BookUI.Paper handed back, so the page frees
            // it.
            if (paper) Destroy(paper);
        }
    }
}
