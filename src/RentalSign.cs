/*
 * Gives ships a rent-or-return scroll by cloning each ship's purchase sign and swapping its buy
 * button for a LoanAction that opens RentalPanel. Poll runs its Pledges upkeep about once a second
 * of unscaled time and attaches one RentalSign to each ship that has a purchase sign but no sign
 * yet. Each sign then refreshes four times a second in Update, showing the scroll only while the
 * ship is for rent or, once rented, moored. While a rented ship is being sailed, Cleats outlines
 * her untied cleats and keeps them in marked so the outlines can be cleared later.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    // a rental scroll beside each ship's purchase sign: rent her, or return her once moored
    public sealed class RentalSign : MonoBehaviour
    {
        /// <summary>
        /// the lowest reputation level in the ship's home region that allows renting her; below it
        /// the scroll shows this number instead of a price
        /// </summary>
        const int RentalRep = 3;

        /// <summary>
        /// one countdown shared by every sign, so the upkeep in Poll runs once per interval however
        /// often Poll is called
        /// </summary>
        static float poll;

        // where the scroll sits on ships whose purchase sign hangs straight off the ship, by shipyard index
        static readonly Dictionary<int, Vector3> places = new Dictionary<int, Vector3>
        {
            { 10, new Vector3(-0.082f, 4.067f, 2.117f) },
            { 20, new Vector3(-0.067f, 4.498f, 4.387f) },
            { 30, new Vector3(-0.045f, 4.067f, 2.035f) },
            { 90, new Vector3(0.104f, 3.681f, 3.248f) },
            { 80, new Vector3(-0.012f, 4.326f, 11.724f) },
            { 70, new Vector3(0f, 5.494f, -10.442f) },
            { 40, new Vector3(0.7065f, 2.237f, -0.2875f) },
            { 50, new Vector3(-0.7113f, 4.047f, 6.1093f) }
        };

        internal PurchasableBoat boat;
        internal GameObject scroll;
        internal TextMesh text;
        internal TextMesh label;
        internal LoanAction button;
        float timer;
        bool occupiedNoted;
        /// <summary>
        /// the cleats outlined at the last refresh, kept so their outlines can be switched off
        /// later; it starts empty rather than null so the loops need no check
        /// </summary>
        GPButtonDockMooring[] marked = new GPButtonDockMooring[0];

        internal static void Poll()
        {
            // unscaled time keeps the countdown running when the game's time scale is changed; at
            // 60 calls a second the work runs about every 60th call
            if ((poll -= Time.unscaledDeltaTime) > 0f) return;
            poll = 1f;
            Pledges.RecordBerths();
            Pledges.TieWaiting();
            Pledges.SendHomeLater();
            foreach (PurchasableBoat ship in Pledges.All())
            {
                if (Pledges.IsShip(ship) && ship.GetComponent<RentalSign>() == null && Fields.Get<GameObject>(ship, "purchaseUI") != null)
                    ship.gameObject.AddComponent<RentalSign>().Build(ship);
            }
        }

        void Build(PurchasableBoat ship)
        {
            boat = ship;
            GameObject purchase = Fields.Get<GameObject>(ship, "purchaseUI");
            bool wasActive = purchase.activeSelf;
            // the sign is switched off while it is cloned so the copy starts inactive and its
            // scripts don't wake before the buy button is replaced; the sign's own state is then
            // put back
            purchase.SetActive(false);
            scroll = Instantiate(purchase, purchase.transform.parent);
            purchase.SetActive(wasActive);
            scroll.name = "boat rental UI";

            GPButtonPurchaseBoat buy = scroll.GetComponentInChildren<GPButtonPurchaseBoat>(true);
            // with no buy button the scroll is dropped and left null, and Update then only tends
            // the cleats
            if (buy == null)
            {
                Destroy(scroll);
                scroll = null;
                return;
            }
            GameObject plate = buy.gameObject;
            // DestroyImmediate removes the buy component and any outline at once, before
            // LoanAction is added to the same object in this call
            DestroyImmediate(buy);
            foreach (Component part in plate.GetComponents<Component>())
            {
                if (part != null && part.GetType().Name == "Outline") DestroyImmediate(part);
            }
            button = plate.AddComponent<LoanAction>();
            button.action = Open;
            button.lookText = "";

            TextMesh[] texts = scroll.GetComponentsInChildren<TextMesh>(true);
            // the label is the text beside the button plate, meaning it shares the plate's parent;
            // the body text is whichever other TextMesh comes first
            label = texts.FirstOrDefault(t => t.transform.parent == plate.transform.parent);
            text = texts.FirstOrDefault(t => t != label);
            if (text == null || label == null)
            {
                Destroy(scroll);
                scroll = null;
                return;
            }
            LoanTextFit fit = text.gameObject.AddComponent<LoanTextFit>();
            fit.originalScale = text.transform.localScale;
            fit.maxWidth = 0.4f;

            Transform t0 = scroll.transform;
            t0.localRotation = purchase.transform.localRotation;
            t0.localScale = purchase.transform.localScale;
            Vector3 place;
            // the fixed place is used only when the ship's index is listed and her sign hangs
            // straight off the ship; otherwise the scroll stacks above the sign
            if (places.TryGetValue(Pledges.Index(ship), out place) && purchase.transform.parent == ship.transform)
            {
                t0.localPosition = place;
            }
            else
            {
                MeshFilter mesh = purchase.GetComponent<MeshFilter>();
                // for example, a mesh 0.418 high with a y scale of 2 gives a height of 0.836, so
                // the scroll sits 0.896 along the sign's up direction; 0.418 is also used when
                // there is no mesh
                float height = (mesh != null && mesh.sharedMesh != null ? mesh.sharedMesh.bounds.size.y : 0.418f) * purchase.transform.localScale.y;
                t0.localPosition = purchase.transform.localPosition + purchase.transform.localRotation * Vector3.up * (height + 0.06f);
            }
            scroll.SetActive(false);
        }

        void Open()
        {
            if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayUIClickSound();
            RentalPanel.Open(boat);
        }

        void Update()
        {
            // the ship is gone, so the sign removes itself
            if (boat == null)
            {
                Destroy(this);
                return;
            }
            if ((timer -= Time.unscaledDeltaTime) > 0f) return;
            timer = 0.25f;
            if (boat.GetComponent<SaveableObject>() == null)
            {
                if (scroll != null) Destroy(scroll);
                Destroy(this);
                return;
            }
            // cleats are tended before the null check so outlines still work on ships whose scroll
            // failed to build
            Cleats();
            if (scroll == null) return;

            bool rented = World.Ready && Rentals.Is(boat);
            // a rented ship offers return only while moored, an unrented one only while for rent;
            // before World.Ready the scroll stays hidden
            bool shown = World.Ready && (rented ? Rentals.Moored(boat) : Rentals.ForRent(boat));
            if (scroll.activeSelf != shown) scroll.SetActive(shown);
            if (!shown) return;
            if (rented)
            {
                text.text = "RETURN BOAT\n\nmoored at her berth";
                label.text = "Return";
                return;
            }
            int region = Rentals.HomeRegion(boat);
            int currency = Rentals.Currency(region);
            // the price is the daily rental rule applied to the ship's value in her home region's
            // currency
            text.text = Reputations.Level(region) < RentalRep
                ? "BOAT RENTAL\n\nneeds " + BookUI.RegionName(region) + " rep. " + RentalRep
                : "BOAT RENTAL\n\n" + Rentals.Money(Rules.RentalDaily(Rentals.Value(boat, currency)), currency) + " a day";
            label.text = "Rent";
        }

        // the cleats of a rented ship being sailed: untied ones outlined until all are tied
        void Cleats()
        {
            BoatMooringRopes ropes = boat.GetComponent<BoatMooringRopes>();
            // cleats count only while she is rented, nothing is loading, the player's current boat
            // sits under her and she has cleats; any other case gives none, which clears the
            // outlines below
            GPButtonDockMooring[] cleats = World.Ready && Rentals.Is(boat) && !GameState.currentlyLoading && GameState.currentBoat != null && GameState.currentBoat.IsChildOf(boat.transform) && Rentals.HasCleats(boat)
                ? new[] { ropes.mooringFront, ropes.mooringBack }.Select(t => t.GetComponent<GPButtonDockMooring>()).Where(m => m != null).ToArray()
                : new GPButtonDockMooring[0];

            foreach (GPButtonDockMooring old in marked)
            {
                // turns the outline off on cleats that have left the set since the last refresh
                if (old != null && !cleats.Contains(old)) old.enableRedOutline = false;
            }
            marked = cleats;
            if (cleats.Length == 0)
            {
                occupiedNoted = false;
                return;
            }

            bool allTied = cleats.All(m => Rentals.Tied(boat, m.transform));
            foreach (GPButtonDockMooring cleat in cleats)
            {
                bool tied = Rentals.Tied(boat, cleat.transform);
                // once every cleat is tied none is outlined; until then untied ones are outlined
                // and tied ones flash
                cleat.enableRedOutline = !allTied && !tied;
                if (tied && !allTied) cleat.FlashOutline(0.6f);
            }

            // a spring holding a body but not counted as tied for her, within 80 of the berth,
            // means another ship is there; the notice shows once, and occupiedNoted resets only
            // past 120 or when no cleats apply
            if (cleats.Any(m => m.spring != null && m.spring.connectedBody != null && !Rentals.Tied(boat, m.transform)) && Rentals.NearBerth(boat, 80f))
            {
                if (!occupiedNoted) Notice.Show("Berth occupied: move the other ship");
                occupiedNoted = true;
                return;
            }
            if (!Rentals.NearBerth(boat, 120f)) occupiedNoted = false;
        }

        void OnDisable()
        {
            // Update stops while disabled, so the outlines are cleared here or they would stay lit
            foreach (GPButtonDockMooring cleat in marked)
            {
                if (cleat != null) cleat.enableRedOutline = false;
            }
            marked = new GPButtonDockMooring[0];
        }
    }
}
