/*
 * Adds a page to the game's log that lists the bottomry loans held in the world state and settles
 * them. Attach builds it once per log: a bookmark copied from the log's last mode button, and a
 * page copied from the log's book with its children stripped, then laid out with text rows and
 * Settle buttons. The bookmark toggles the page, and showing it first closes the log's own menu.
 * While the page is open, Update refreshes it every half second and hides it once the log's book
 * is active again. OfficeOpened hides it from outside and also closes the treasury book.
 */
using System;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// The bottomry ledger in the log book: a bookmark of its own opens a page listing the loans
    /// on the player's ships and houses, each settled from here at the remote rate.
    /// </summary>
    public sealed class LedgerUI : MonoBehaviour
    {
        /// <summary>
        /// At most six loans show: after sorting by due day, any loan past the sixth is not listed.
        /// </summary>
        private const int Rows = 6;

        private MissionListUI log;
        private GameObject logBook;
        private GameObject page;
        private TextMesh subtitle, empty;
        private readonly TextMesh[] names = new TextMesh[Rows], terms = new TextMesh[Rows];
        private readonly LoanAction[] settle = new LoanAction[Rows];
        private readonly TextMesh[] settleLabels = new TextMesh[Rows];
        /// <summary>
        /// The loan each row printed at the last Refresh, so a Settle press acts on the loan the
        /// player saw even if the world's list has changed since.
        /// </summary>
        private readonly BottomryLoan[] shown = new BottomryLoan[Rows];
        /// <summary>
        /// Seconds until the next refresh. It counts down in unscaled time, so it keeps running
        /// while the game's time scale is 0.
        /// </summary>
        private float timer;

        /// <summary>Adds the ledger to the log once; a log whose parts are missing goes without it.</summary>
        internal static void Attach(MissionListUI log)
        {
            // The component itself marks a log as served, so a second call on the same log adds
            // nothing.
            if (!log || log.GetComponent<LedgerUI>()) return;
            var ledger = log.gameObject.AddComponent<LedgerUI>();
            try
            {
                if (!ledger.Build(log)) throw new Exception("the log book's parts not found");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Bottomry ledger not built: " + e.Message);
                // The ledger component is removed rather than left half built.
                Destroy(ledger);
            }
        }

        /// <summary>The log opens on a port's mission office: the ledger pages over the log close.</summary>
        internal static void OfficeOpened(MissionListUI log)
        {
            // A log without a ledger still closes the treasury book.
            var ledger = log ? log.GetComponent<LedgerUI>() : null;
            if (ledger) ledger.Hide();
            TreasuryBook.Close();
        }

        private bool Build(MissionListUI source)
        {
            log = source;
            logBook = Fields.Get<GameObject>(log, "book");
            var modeButtons = Fields.Get<GPButtonLogMode[]>(log, "logModeButtons");
            var economy = EconomyUI.instance;
            // The economy panel's buy button lends its renderer to the Settle buttons.
            if (!logBook || modeButtons == null || !economy) return false;
            var marks = modeButtons.Where(m => m).ToArray();
            // With no live mode button there is no shelf to copy a bookmark from.
            if (marks.Length == 0) return false;
            // A font whose name holds "Architect" is preferred, else the first font any text in
            // the log uses.
            Font font = OfficeUiParts.FontOf(log, "Architect", log.GetComponentsInChildren<TextMesh>(true).Select(t => t.font).FirstOrDefault(f => f));
            var native = Fields.Get<EconomyUIButton>(economy, "buyButton").GetComponent<MeshRenderer>();
            if (!font || !native) return false;

            // The bookmark: a copy of the log's last, one step further along the shelf.
            var shelf = marks[marks.Length - 1].transform;
            var holder = new GameObject("bottomry bookmark");
            holder.layer = log.gameObject.layer;
            holder.transform.SetParent(log.transform, false);
            holder.transform.position = shelf.parent.position;
            holder.transform.rotation = shelf.parent.rotation;
            holder.transform.localScale = shelf.parent.localScale;
            var mark = OfficeUiParts.Clone(shelf.gameObject, holder.transform, false);
            mark.name = "bookmark Bottomry";
            // The step is the gap between the last two bookmarks, so the new one keeps their
            // spacing. For example, a last bookmark at x 0.3 and the one before at 0.2 give a step
            // of 0.1, so the new one sits at 0.4. With only one bookmark it moves 0.05 to the
            // right.
            Vector3 step = marks.Length > 1 ? shelf.localPosition - marks[marks.Length - 2].transform.localPosition : Vector3.right * 0.05f;
            mark.transform.localPosition = shelf.localPosition + step;
            var label = mark.GetComponentInChildren<TextMesh>(true);
            if (label)
            {
                label.text = "Bottomry";
                label.color = Color.black;
            }
            // page is assigned further down in Build, before any click can reach this action.
            OfficeUiParts.Action(mark, () => { OfficeUiParts.Click(); if (page.activeSelf) Hide(); else Show(); }, "Bottomry");

            // The page: the log's blank book with the ledger on it.
            page = OfficeUiParts.Clone(logBook, log.transform, false);
            page.name = "bottomry ledger";
            // DestroyImmediate, not Destroy: with a deferred destroy, the copied children's texts
            // would still be found and restyled at the end of Build.
            foreach (Transform child in page.transform.Cast<Transform>().ToArray()) DestroyImmediate(child.gameObject);
            var p = page.transform;
            // Texts are placed in the log's own space, as the treasury book's are.
            var sheet = new GameObject("bottomry ledger page");
            sheet.layer = log.gameObject.layer;
            sheet.transform.SetParent(p, true);
            sheet.transform.position = log.transform.position;
            sheet.transform.rotation = log.transform.rotation;
            var s = sheet.transform;
            BookUI.Text(s, font, "Bottomry", -0.168f, 0.345f, 0.026f, 0.3f, TextAnchor.LowerLeft);
            subtitle = BookUI.Text(s, font, "", -0.168f, 0.318f, 0.0145f, 0.3f, TextAnchor.LowerLeft);
            LedgerOrnament.Create(s, "bottomry title ornament", -0.172f, 0.144f, 0.303f);
            for (int r = 0; r < Rows; r++)
            {
                float y = 0.27f - r * 0.05f;
                // A copy of r, because every lambda in the loop would otherwise share the one loop
                // variable and see its final value.
                int k = r;
                names[r] = BookUI.Text(s, font, "", -0.168f, y, 0.0135f, 0.2f, TextAnchor.LowerLeft);
                terms[r] = BookUI.Text(s, font, "", -0.168f, y - 0.02f, 0.011f, 0.2f, TextAnchor.LowerLeft);
                settle[r] = BookUI.Button(s, native, font, "Settle", 0.09f, y - 0.008f, 0.1f, 0.03f, () => Settle(k), new Color(0.38f, 0.8f, 1f), out settleLabels[r], true);
            }
            empty = BookUI.Text(s, font, "", -0.014f, 0.2f, 0.0135f, 0.3f);
            foreach (var text in page.GetComponentsInChildren<TextMesh>(true)) BlackBookText.Apply(text);
            // The page starts hidden until the bookmark is pressed.
            page.SetActive(false);
            return true;
        }

        private void Show()
        {
            // Update closes the ledger whenever the log's book is active, so the log's menu is
            // turned off before the page shows.
            if (MissionListUI.instance) MissionListUI.instance.SetMenuActive(false);
            page.SetActive(true);
            timer = 0f;
            Refresh();
        }

        private void Hide()
        {
            if (page && page.activeSelf) page.SetActive(false);
        }

        private void Update()
        {
            if (!page || !page.activeSelf) return;
            // The log's own pages coming back cover the ledger: it closes.
            if (logBook && logBook.activeInHierarchy) { Hide(); return; }
            // For example, a timer of 0.5 needs frames adding up to half a second before the next
            // Refresh. Show sets it to 0, so the frame after Show refreshes again.
            if ((timer -= Time.unscaledDeltaTime) > 0f) return;
            timer = 0.5f;
            Refresh();
        }

        private void Refresh()
        {
            // Earliest due day first. Without a ready world every row is blank and the empty note
            // shows.
            var loans = World.Ready && World.State != null ? World.State.bottomry.OrderBy(l => l.dueDay).ToArray() : new BottomryLoan[0];
            subtitle.text = "Settled from here at the remote rate";
            empty.text = loans.Length == 0 ? "No ship or house is pledged" : "";
            for (int r = 0; r < Rows; r++)
            {
                var l = r < loans.Length ? loans[r] : null;
                shown[r] = l;
                // The button is shown or hidden through its parent object, and its label
                // separately, so empty rows show neither.
                settle[r].transform.parent.gameObject.SetActive(l != null);
                settleLabels[r].gameObject.SetActive(l != null);
                names[r].text = l != null ? Pledges.Name(l.pledge) + " · " + BookUI.RegionName(l.region) : "";
                if (l == null) { terms[r].text = ""; continue; }
                // A loan more than 0 days late shows how late it is. Otherwise it shows its due
                // day.
                int late = Bottomry.DaysLate(l);
                terms[r].text = (late > 0 ? LoanGate.Days(late) + " late" : "due day " + l.dueDay) + " · " +
                    BookUI.Money(Bottomry.Cost(l, -1), PlayerGold.GetCurrencyName(l.currency));
            }
        }

        private void Settle(int row)
        {
            OfficeUiParts.Click();
            var l = shown[row];
            // A row that the last refresh left empty ignores the press, though the click sound has
            // already played.
            if (l == null) return;
            Bottomry.Settle(l, -1);
            // Refreshed at once, so the list is redrawn without waiting for the timer.
            Refresh();
        }
    }
}
