/*
 * Adds bulk-quantity labels and a cart-delivery checkbox to the game's trade book (EconomyUI), and
 * supplies the hover and cart checks they need. Attach binds the component to a book, caches its
 * buttons and text sizes, and builds the checkbox once. LateUpdate then throttles calls to
 * RefreshLabels, which rewrites the pill captions, the hover breakdowns, the amount column and the
 * conversion line. The Harmony postfix on RefreshPage refreshes the labels whenever no trade batch
 * is running, and CartSessionPatch's prefix clears the cart choice. ButtonHover finds which pill
 * is under the gaze or cursor, and CartDelivery checks the hired carrier, prices its fees with
 * overflow checks and loads goods into it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    [DefaultExecutionOrder(1000)]
    public sealed partial class BulkTradeUI : MonoBehaviour
    {
        /// <summary>
        /// Both start at -1, which never equals a hover result (0 to 3), so the first active frame
        /// always refreshes.
        /// </summary>
        int previousKey = -1;
        int previousHover = -1;
        EconomyUI ui;
        EconomyUIButton buy;
        EconomyUIButton sell;
        LoanAction loan;
        TextMesh loanText;
        /// <summary>
        /// Counts down in unscaled seconds, so pausing the game doesn't stop the safety refresh.
        /// </summary>
        float timer;
        LoanAction cart;
        TextMesh cartMark;
        TextMesh cartLabel;
        GameObject cartRoot;
        /// <summary>
        /// Market the cart choice belongs to; when the book's current island is another object, the
        /// choice no longer counts.
        /// </summary>
        IslandMarket cartMarket;
        bool cartSelected;
        /// <summary>
        /// Captured at Attach so Apply can restore each pill's own size on every refresh.
        /// </summary>
        float buyTextSize, loanTextSize, sellTextSize;
        TextMesh storageLabel;
        /// <summary>
        /// Original storage caption, kept so the swap to "hired cart" can be undone.
        /// </summary>
        string storageLabelText;
        /// <summary>
        /// The raw flag counts only while the book is open, not loading, and still on the market it
        /// was chosen for, so a choice made at another port reads false before RefreshLabels clears
        /// it.
        /// </summary>
        internal bool CartSelected => cartSelected && ui && ui.uiActive
            && !World.Loading && ReferenceEquals(cartMarket, Fields.Get<IslandMarket>(ui, "currentIsland"));

        /// <summary>
        /// Reuses an existing component, so calling again rebinds the fields instead of adding a
        /// duplicate, and the cart control is built only the first time.
        /// </summary>
        internal static void Attach(EconomyUI ui, LoanAction loan, TextMesh text)
        {
            var bulk = ui.GetComponent<BulkTradeUI>();
            if (!bulk)
                bulk = ui.gameObject.AddComponent<BulkTradeUI>();
            bulk.ui = ui;
            bulk.loan = loan;
            bulk.loanText = text;
            bulk.buy = Fields.Get<EconomyUIButton>(ui, "buyButton");
            bulk.sell = Fields.Get<EconomyUIButton>(ui, "sellButton");
            bulk.buyTextSize = Fields.Get<TextMesh>(bulk.buy, "text").characterSize;
            bulk.loanTextSize = text.characterSize;
            bulk.sellTextSize = Fields.Get<TextMesh>(bulk.sell, "text").characterSize;
            // Found by substring; if no label matches, the storage caption swap is skipped.
            bulk.storageLabel = ui.GetComponentsInChildren<TextMesh>(true).FirstOrDefault(t => t.text.Contains("storage area"));
            if (bulk.storageLabel)
                bulk.storageLabelText = bulk.storageLabel.text;
            if (!bulk.cartRoot)
                bulk.CreateCartControl();
            foreach (var b in new[] { bulk.buy, bulk.sell })
            {
                var label = Fields.Get<TextMesh>(b, "text");
                // Skips missing labels and labels already fitted, so a repeated Attach doesn't
                // stack fit components.
                if (!label || label.GetComponent<LoanTextFit>()) continue;
                var fit = label.gameObject.AddComponent<LoanTextFit>();
                fit.originalScale = label.transform.localScale;
                var pill = b.GetComponent<MeshRenderer>();
                // Caps label width at 92% of the pill's width in its frame, e.g. a 0.2-wide pill
                // gives a 0.184 limit.
                fit.maxWidth = BookUI.InFrameBounds(pill, label.transform.parent).size.x * 0.92f;
            }
        }

        /// <summary>
        /// Yields one description for each missing link and nothing when everything is wired.
        /// </summary>
        internal IEnumerable<string> Missing()
        {
            if (!ui) yield return "bulk controls' book link";
            if (!cartRoot) yield return "cart box";
            if (!cart) yield return "cart box button";
            if (!buy || !sell) yield return "Buy/Sell buttons the bulk labels use";
        }

        void LateUpdate()
        {
            // Errors are logged with context and the next frame tries again.
            try { Tick(); }
            catch (Exception error) { BookLog.Error("updating the bulk and cart controls", error); }
        }

        void Tick()
        {
            // Cart box visibility follows the book's open state, even while loading.
            if (cartRoot)
                cartRoot.SetActive(ui && ui.uiActive);
            if (!ui || !ui.uiActive || World.Loading)
            {
                // Clearing here means a reopened book starts with warehouse cargo.
                cartSelected = false;
                return;
            }
            // Also waits for the world to be ready and for startup to stop blocking gameplay.
            if (!ui || !ui.uiActive || !World.Ready || Startup.BlocksGameplay)
                return;
            int key = BulkTrade.HeldQuantity();
            int hover = ButtonHover.Which(buy, sell, loan);
            timer -= Time.unscaledDeltaTime;
            // Per-frame crate scans are wasteful; refresh on held-quantity or
            // hovered-pill changes, with a slow safety refresh.
            if (key != previousKey || hover != previousHover || timer <= 0f)
            {
                previousKey = key;
                previousHover = hover;
                // Safety refresh runs at most every 0.15 s when nothing changes.
                timer = 0.15f;
                Refresh();
            }
        }

        internal void Refresh()
        {
            try { RefreshLabels(); }
            catch (Exception error) { BookLog.Error("refreshing the bulk labels", error); }
        }

        void RefreshLabels()
        {
            if (!ui || !ui.uiActive || !World.Ready || Startup.BlocksGameplay)
                return;
            IslandMarket island = Fields.Get<IslandMarket>(ui, "currentIsland");
            // Moving to another market drops any earlier cart choice.
            if (!ReferenceEquals(cartMarket, island))
            {
                cartMarket = island;
                cartSelected = false;
            }
            // cartReason is null when a carrier is hired, so the description falls back to the fee
            // explanation.
            var cartCarrier = CartDelivery.Hired(island, out string cartReason);
            cart.unclickable = false;
            cart.description = cartSelected
                ? "Use warehouse cargo for purchases and sales instead"
                : cartReason ?? "Buy/Loan: load into your hired cart (10x normal transport fee). Sell: sell from that cart (20x normal transport fee plus storage). Cart fees require cash upfront.";
            cartMark.text = cartSelected ? "x" : "";
            cartLabel.color = Color.black;
            if (island)
            {
                var goodAmounts = Fields.Get<TextMesh>(ui, "textGoodAmounts");
                // Units purchasable before supply hits the limit: supply 12 and limit 5 give 8;
                // supply 4 gives 0.
                int buyable = Mathf.FloorToInt(Mathf.Max(0f, island.currentSupply[ui.currentSelectedGood]
                    - island.supplyPurchaseLimit + 1f));
                // Origin rules can forbid buying this good here, which zeroes the count.
                if (!Rules.PurchaseOriginAllowed(island.GetPortIndex(), ui.currentSelectedGood))
                    buyable = 0;
                // With the cart chosen, the salable count is the cart's goods; otherwise it is
                // held goods plus wharf goods sellable from the warehouse area, or held goods
                // alone if there is no area.
                var areaForSale = CartSelected ? null : island.GetWarehouseArea();
                int salable = CartSelected
                    ? (cartCarrier ? BulkTrade.SaleGoods(island, ui.currentSelectedGood, cartCarrier).Count() : 0)
                    : island.currentPlayerGoods[ui.currentSelectedGood]
                      + (areaForSale ? BulkTrade.Sellable(OfficeEntry.WharfGoods.AtPort(island), island,
                            ui.currentSelectedGood, areaForSale).Count() : 0);
                // When other sources cap the purchase, the first line shows the cap's remainder in
                // a color tag instead of the buyable count.
                bool capped = OfficeEntry.OfficeBook.FromOtherSources(ui, island,
                    ui.currentSelectedGood, out int cappedLeft);
                goodAmounts.text = capped
                    ? "<color=#010432>" + OfficeEntry.OfficeBook.Left(cappedLeft) + "</color>\n" + salable
                    : buyable + "\n" + salable;
                if (storageLabel)
                    storageLabel.text = CartSelected
                        ? storageLabelText.Replace("storage area", "hired cart")
                        : storageLabelText;
            }
            // Each pill gets the batch quantity read from its own button.
            Apply(buy, TradeAction.Buy, BulkTrade.Quantity(buy));
            Apply(sell, TradeAction.Sell, BulkTrade.Quantity(sell));
            Apply(loan, TradeAction.Loan, BulkTrade.Quantity(loan));
            var currentIsland = Fields.Get<IslandMarket>(ui, "currentIsland");
            var convertInfo = Fields.Get<TextMesh>(ui, "textConversionInfo");
            if (currentIsland)
            {
                // A wallet currency that differs from the island's gets the FX note; a hub port
                // shows the currency name; otherwise the line is blank.
                int wallet = (int)Fields.Get<Currency>(ui, "currentPlayerCurrency");
                convertInfo.text = wallet != Fx.Currency(currentIsland) ? "FX fees included"
                    : Rules.HubPort(currentIsland.GetPortIndex()) ? PlayerGold.GetCurrencyName(wallet) : "";
            }
        }

        // Each pill names its action and, for a batch, the count ("Sell x10"), at its own text size,
        // and shows that batch's breakdown as its hover text.
        void Apply(GoPointerButton button, TradeAction action, int quantity)
        {
            // The loan pill's caption is the TextMesh handed to Attach, not a field on the button.
            TextMesh label = button == loan ? loanText : Fields.Get<TextMesh>(button, "text");
            label.characterSize = action == TradeAction.Buy ? buyTextSize : action == TradeAction.Sell ? sellTextSize : loanTextSize;
            // A quantity of 0 or 1 shows just the action name.
            label.text = action + (quantity > 1 ? " x" + quantity : "");
            button.description = BulkTrade.Quote(ui, action, quantity).Breakdown();
        }

        internal void ResetCart()
        {
            cartSelected = false;
            // Binds the choice to the current island so CartSelected compares against a fresh
            // market.
            cartMarket = ui ? Fields.Get<IslandMarket>(ui, "currentIsland") : null;
        }

        internal void ToggleCart()
        {
            // Turning the cart on needs a hired carrier; turning it off always works. On refusal
            // the reason is shown and labels refresh without toggling.
            if (!CartSelected && !CartDelivery.Hired(Fields.Get<IslandMarket>(ui, "currentIsland"), out string reason))
            {
                Notice.Show(reason); Refresh(); return;
            }
            cartSelected = !CartSelected;
            // RefreshPage triggers the postfix, which refreshes these labels unless a batch is
            // running.
            ui.RefreshPage();
        }

        void CreateCartControl()
        {
            var pill = buy.GetComponent<MeshRenderer>();
            // Places the cart row three levels above the Buy pill so it shares the page's
            // transform and layer.
            var area = pill.transform.parent.parent.parent;
            cartRoot = new GameObject("Trade book cart delivery");
            cartRoot.layer = pill.gameObject.layer;
            cartRoot.transform.SetParent(area, false);
            var font = Fields.Get<TextMesh>(ui, "textBuyPrice").font;
            cartLabel = BookUI.Text(cartRoot.transform, font, "Load to/sell from cart",
                0.311f, -0.032f, 0.012f, 0.122f, TextAnchor.MiddleLeft);
            // The mark sits at the box's position and shows "x" when the cart is chosen.
            cartMark = BookUI.Text(cartRoot.transform, font, "", 0.299f, -0.032f, 0.014f, 0.009f, TextAnchor.MiddleCenter);
            var box = new GameObject("Cart delivery checkbox");
            box.layer = cartRoot.layer;
            box.transform.SetParent(cartRoot.transform, false);
            box.transform.localPosition = BookUI.Position(0.299f, -0.032f, 0.022f);
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // Four thin strips form a square outline: outer half-size 0.0055, inner 0.0049, so
            // each edge is 0.0006 thick.
            AddRect(vertices, triangles, -0.0055f, -0.0055f, 0.0055f, -0.0049f);
            AddRect(vertices, triangles, -0.0055f, 0.0049f, 0.0055f, 0.0055f);
            AddRect(vertices, triangles, -0.0055f, -0.0055f, -0.0049f, 0.0055f);
            AddRect(vertices, triangles, 0.0049f, -0.0055f, 0.0055f, 0.0055f);
            var frame = new Mesh();
            frame.vertices = vertices.ToArray();
            frame.triangles = triangles.ToArray();
            frame.RecalculateNormals();
            frame.RecalculateBounds();
            box.AddComponent<MeshFilter>().sharedMesh = frame;
            // A copy, so turning it black leaves the pill's material alone; the cart button holds
            // the mesh and material as owned.
            var material = new Material(pill.sharedMaterial);
            material.color = Color.black;
            box.AddComponent<MeshRenderer>().sharedMaterial = material;
            cart = box.AddComponent<LoanAction>();
            cart.action = ToggleCart;
            cart.ownedMesh = frame;
            cart.ownedMaterial = material;
            var collider = box.AddComponent<BoxCollider>();
            // The collider is far wider than the 0.011 frame and offset to one side, so a strip
            // beside the box is also clickable.
            collider.center = new Vector3(-0.064f, 0f, 0f);
            collider.size = new Vector3(0.142f, 0.008f, 0.019f);
            // Hides the game's conversion text and stores a new italic one in the cart row under
            // the same field, so later reads of that field, including RefreshLabels, get the new
            // text.
            var conversion = Fields.Get<TextMesh>(ui, "textConversionInfo");
            conversion.gameObject.SetActive(false);
            var repurposed = BookUI.Text(cartRoot.transform, conversion.font, "", 0.205f, -0.032f, 0.011f,
                0.083f, TextAnchor.MiddleLeft);
            repurposed.fontStyle = FontStyle.Italic;
            Fields.Set(ui, "textConversionInfo", repurposed);
        }

        /// <summary>
        /// Adds a flat quad at y = 0 in the XZ plane as two triangles, (0,2,1) and (0,3,2), offset
        /// by the vertices already present.
        /// </summary>
        static void AddRect(List<Vector3> v, List<int> t, float x1, float z1, float x2, float z2)
        {
            int first = v.Count;
            v.Add(new Vector3(x1, 0f, z1)); v.Add(new Vector3(x2, 0f, z1));
            v.Add(new Vector3(x2, 0f, z2)); v.Add(new Vector3(x1, 0f, z2));
            t.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
        }
    }

    [HarmonyPatch(typeof(EconomyUI), "RefreshPage")]
    static class BulkRefreshPatch
    {
        static void Postfix(EconomyUI __instance)
        {
            // Skipped during a batch so each step of a batched trade doesn't rebuild the labels.
            if (Economy.BatchDepth != 0)
                return;
            var bulk = __instance.GetComponent<BulkTradeUI>();
            if (bulk) bulk.Refresh();
        }
    }

    static class CartSessionPatch
    {
        /// <summary>
        /// Clears the cart choice and rebinds it to the current island.
        /// </summary>
        internal static void Prefix(EconomyUI __instance)
        {
            var bulk = __instance.GetComponent<BulkTradeUI>();
            if (bulk) bulk.ResetCart();
        }
    }

    static class ButtonHover
    {
        /// <summary>
        /// Uses gaze outside cursor menus and a raycast under the cursor inside them.
        /// </summary>
        internal static bool IsOver(GoPointerButton button)
        {
            if (!button || !button.gameObject.activeInHierarchy) return false;
            if (!GameState.inCursorMenu) return button.IsLookedAt();
            return ReferenceEquals(UnderCursor(), button);
        }
        /// <summary>
        /// Returns 1, 2 or 3 for the first hovered button in argument order, or 0 if none; the
        /// cursor raycast runs at most once per call, and only when needed.
        /// </summary>
        internal static int Which(GoPointerButton a, GoPointerButton b, GoPointerButton c)
        {
            bool cursor = GameState.inCursorMenu;
            bool cast = false;
            GoPointerButton under = null;
            bool Over(GoPointerButton x)
            {
                if (!x || !x.gameObject.activeInHierarchy) return false;
                if (!cursor) return x.IsLookedAt();
                if (!cast) { under = UnderCursor(); cast = true; }
                return ReferenceEquals(under, x);
            }
            return Over(a) ? 1 : Over(b) ? 2 : Over(c) ? 3 : 0;
        }

        /// <summary>
        /// Casts from the UI camera against layer 5, then from the main camera against layer 23,
        /// each up to 160 units, using the mouse position or the controller pointer's projected
        /// position.
        /// </summary>
        static GoPointerButton UnderCursor()
        {
            var pointer = MouseButtonPointer.instance;
            if (!pointer)
                return null;
            var display = Fields.Get<Camera>(pointer, "uiCam");
            var gameplay = Camera.main;
            if (!display || !gameplay)
                return null;
            bool mouse = Fields.Get<bool>(pointer, "trackMouse");
            var displayPoint = mouse ? Input.mousePosition : display.WorldToScreenPoint(pointer.controllerPointer.position);
            var gameplayPoint = mouse ? Input.mousePosition : gameplay.WorldToScreenPoint(pointer.controllerPointer.position);
            if (!Physics.Raycast(display.ScreenPointToRay(displayPoint), out var hit, 160f, 1 << 5)
                    && !Physics.Raycast(gameplay.ScreenPointToRay(gameplayPoint), out hit, 160f, 1 << 23))
                return null;
            // A hit on a collider without a pointer button gives null.
            return hit.collider.GetComponent<GoPointerButton>();
        }
    }

    static class CartDelivery
    {
        /// <summary>
        /// Returns the carrier only when the storage UI's current carrier is this port's carrier
        /// slot, its transport is in this island's scene and within 180 units of the observer;
        /// error is null on success, otherwise a message.
        /// </summary>
        internal static CargoCarrier Hired(IslandMarket market, out string error)
        {
            error = "Hire this port's cargo transport first";
            var storage = CargoStorageUI.instance;
            if (!market || !storage)
                return null;
            var carrier = Fields.Get<CargoCarrier>(storage, "currentCarrier");
            var current = Fields.Get<Transform>(storage, "currentDude");
            var port = market.GetComponent<Port>();
            var horizon = port && port.island ? port.island.GetComponentInParent<IslandHorizon>()
                : market.GetComponentInParent<IslandHorizon>();
            if (!horizon)
            {
                error = "Cargo transport unavailable at this port";
                return null;
            }
            var dude = current ? current.GetComponent<CargoTransportDude>() : null;
            var scene = current ? current.GetComponentInParent<IslandSceneryScene>() : null;
            // Uses the transport's own carrier index when it stands in this island's scene,
            // otherwise the island index.
            int transportIndex = scene && scene.parentIslandIndex == horizon.islandIndex && dude
                ? dude.carrierIndex : horizon.islandIndex;
            if (!carrier || CargoCarrier.carriers == null
                || transportIndex < 0 || transportIndex >= CargoCarrier.carriers.Length
                || !ReferenceEquals(carrier, CargoCarrier.carriers[transportIndex])
                || carrier.portIndex != transportIndex || !current
                || (scene && scene.parentIslandIndex != horizon.islandIndex)
                || (dude && dude.carrierIndex != transportIndex)
                || !Refs.observerMirror
                || Vector3.Distance(Refs.observerMirror.transform.position, current.position) > 180f)
                return null;
            error = null;
            return carrier;
        }

        /// <summary>
        /// A negative price is treated as overflow, and the checked multiply throws too; a price of
        /// 7 with the default multiplier gives 70.
        /// </summary>
        internal static int Fee(CargoCarrier carrier, ShipItem item, int multiplier = 10)
        {
            int fee = carrier.GetTransportPrice(item);
            if (fee < 0)
                throw new OverflowException("Cart fee exceeds wallet limit");
            return checked(fee * multiplier);
        }
        internal static void Stage(TradeBatch batch, List<Good> goods)
        {
            // The carrier must still be the one the batch was priced with.
            var carrier = Hired(batch.Market, out var reason);
            if (!carrier || !ReferenceEquals(carrier, batch.Carrier))
                throw new InvalidOperationException(reason ?? "Cart service changed");
            // Check every item first, then load them all into the cart.
            foreach (var good in goods)
            {
                var item = good.GetComponent<ShipItem>();
                // Rejects items without a rigidbody or collider, empty crates, and any whose fee
                // differs from the batch's quoted unit fee.
                if (!item.GetItemRigidbody() || !item.GetComponent<Collider>() || item is ShipItemCrate && item.amount <= 0f
                    || Fee(carrier, item) != batch.CartUnitFee)
                    throw new InvalidOperationException("Cargo cannot be loaded into the cart");
            }
            foreach (var good in goods)
            {
                var item = good.GetComponent<ShipItem>();
                item.GetItemRigidbody().EnterInventorySlot(carrier.transform);
                item.InsertIntoCargoCarrier(carrier);
                // Zero scale hides the loaded item; its storage days restart at 0.
                item.transform.localScale = Vector3.zero;
                item.daysInStorage = 0;
                carrier.cargo.Add(item);
            }
        }

        /// <summary>
        /// Removes the item from every carrier's cargo list and stops its rigidbody's coroutines
        /// only if some carrier held it.
        /// </summary>
        internal static void Detach(ShipItem item)
        {
            if (CargoCarrier.carriers == null) return;
            bool found = false;
            foreach (var carrier in CargoCarrier.carriers)
                if (carrier) found |= carrier.cargo.Remove(item);
            if (found && item.GetItemRigidbody()) item.GetItemRigidbody().StopAllCoroutines();
        }
    }
}
