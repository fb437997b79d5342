/*
 * The panel is a page hung half a metre in front of the camera. It is built once, on the first
 * Open, from the rental sign's button mesh and font, and is then shown and hidden by toggling its
 * root. Open records the boat, takes the shared office UI parts and fills in the text. Close gives
 * the parts back and clears the boat. Act rents or returns through Rentals. On a refusal it shows
 * the reason and keeps the panel open; otherwise it closes the panel.
 */
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// The rental's terms, held before the player's eyes when a ship's rental scroll is pressed:
    /// the day rate, deposit and value, or for the ship rented now what returning her costs, with
    /// Rent or Return and Close. Escape closes it too (RentalPanelEscapePatch).
    /// </summary>
    internal static class RentalPanel
    {
        private static GameObject root;
        private static PurchasableBoat boat;
        private static TextMesh title, terms, note, actLabel;
        private static LoanAction act;
        private static Material paper;

        internal static bool IsOpen => root && root.activeSelf;

        internal static void Open(PurchasableBoat b)
        {
            var sign = b ? b.GetComponent<RentalSign>() : null;
            var cam = Camera.main;
            if (!sign || !sign.button || !sign.text || !cam) return;
            // Build runs only while root is null. If the sign's renderer or font is missing it
            // returns false and Open gives up, so a later press tries the build again.
            if (!root && !Build(sign, cam)) return;
            boat = b;
            // The UI parts are taken only when the panel goes from hidden to shown, so a second
            // Open while it is visible does not take them twice; Close gives them back once.
            if (!root.activeSelf)
            {
                root.SetActive(true);
                OfficeUiParts.Take();
            }
            if (UISoundPlayer.instance) UISoundPlayer.instance.PlayParchmentSound();
            Refresh();
        }

        internal static void Close()
        {
            if (!IsOpen) return;
            root.SetActive(false);
            OfficeUiParts.Give();
            // With boat cleared, Refresh stops early and Act only closes, until the next Open sets
            // it again.
            boat = null;
        }

        private static bool Build(RentalSign sign, Camera cam)
        {
            var native = sign.button.GetComponent<MeshRenderer>();
            Font font = sign.text.font;
            if (!native || !font) return false;
            root = new GameObject("boat rental panel");
            root.layer = cam.gameObject.layer;
            root.transform.SetParent(cam.transform, false);
            // Half a metre ahead, the page facing the eye, its up along the view's up.
            root.transform.localPosition = Vector3.forward * 0.5f;
            root.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.back);
            root.transform.localScale = Vector3.one;

            BookUI.Paper(root.transform, "rental panel paper", 0f, 0.42f, 0.27f, out paper);

            Transform p = root.transform;
            title = BookUI.Text(p, font, "BOAT RENTAL", 0f, 0.105f, 0.02f, 0.38f);
            terms = BookUI.Text(p, font, "", 0f, 0.03f, 0.012f, 0.38f);
            note = BookUI.Text(p, font, "", 0f, -0.05f, 0.011f, 0.38f, TextAnchor.MiddleCenter, BookUI.Warning);
            act = BookUI.Button(p, native, font, "Rent", -0.08f, -0.095f, 0.12f, 0.035f, Act, new Color(0.38f, 0.8f, 1f), out actLabel, true);
            BookUI.Button(p, native, font, "Close", 0.08f, -0.095f, 0.12f, 0.035f, () => { OfficeUiParts.Click(); Close(); }, Color.white, out _, true);
            // The panel is built hidden so that Open sees it inactive, then shows it and takes the
            // UI parts.
            root.SetActive(false);
            return true;
        }

        private static void Refresh()
        {
            if (!IsOpen || !boat) return;
            bool rented = Rentals.Is(boat);
            // A running rental takes its region and currency from the saved state, so the terms
            // shown match those agreed when it began.
            int region = rented ? Rentals.Current.region : Rentals.HomeRegion(boat);
            int currency = rented ? Rentals.Current.currency : Rentals.Currency(region);
            string name = Rentals.Name(Pledges.Index(boat));
            if (rented)
            {
                var r = Rentals.Current;
                // These are the days not yet billed, counted from the start day, today and the
                // charges already made, as Bill counts them.
                int days = Rules.RentalDays(r.startDay, GameState.day, r.charges);
                int damage = Rentals.Damage(boat, r);
                title.text = "RETURN BOAT";
                terms.text = name + "\nDays to pay: " + days + " x " + Rentals.Money(r.daily, currency) +
                    "\nRepairs: " + Rentals.Money(damage, currency) + "\nDeposit back: " + Rentals.Money(r.deposit, currency);
                note.text = Rentals.Moored(boat) ? "" : "Moor her at her berth first";
                actLabel.text = "Return";
            }
            else
            {
                double value = Rentals.Value(boat, currency);
                title.text = "BOAT RENTAL";
                terms.text = name + " · " + BookUI.RegionName(region) + "\n" + Rentals.Money(Rules.RentalDaily(value), currency) + " a day, billed every "
                    + Rules.RentalPeriod + " days\nDeposit: " + Rentals.Money(Rules.RentalDeposit(value), currency) + ", paid back on return\nDamage is charged";
                // Refusal is null when renting is allowed, which leaves the note blank.
                note.text = Rentals.Refusal(boat) ?? "";
                actLabel.text = "Rent";
            }
        }

        private static void Act()
        {
            OfficeUiParts.Click();
            if (!boat) { Close(); return; }
            string refusal = Rentals.Is(boat) ? Rentals.Return(boat) : Rentals.Rent(boat);
            // The panel is refreshed rather than closed, so the player sees the reason beside the
            // current terms.
            if (refusal != null) { Notice.Show(refusal); Refresh(); return; }
            Close();
        }
    }
}
