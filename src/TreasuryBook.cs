/*
 * Builds and runs a ledger overlay that borrows the game's log book look to show one region's
 * shared treasury and its trade fleet for a chosen trade office. The static Open method creates a
 * single hidden instance under the mission log on first use. Build then copies bookmarks, coin
 * tiles, fonts and button materials from existing UI through reflective Fields.Get lookups, and if
 * anything fails the half-built object is destroyed. Show resets the view state and calls Refresh,
 * which sets the bookmark looks and fills either the treasury page or the fleet page. Update
 * repeats Refresh every half second and hides the book when its office stops being live or the log
 * book itself is showing. Deposits and withdrawals go through an AmountWindow, and the treasury
 * page stays hidden while that window is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// At most one instance exists, and it is held in Instance. Refresh reads the view state fields
    /// (house, region, coin, tab, page, shipSelected) every time it runs, so each setter below
    /// stores its value and then calls Refresh.
    /// </summary>
    public sealed class TreasuryBook : MonoBehaviour
    {
        /// <summary>
        /// Only Open assigns this, and Open clears it again when a build fails. The bool tests on
        /// it use Unity's object check, so a destroyed book counts as absent.
        /// </summary>
        internal static TreasuryBook Instance;

        /// <summary>
        /// The office being shown. Show sets it, and Hide puts it back to 0, which makes
        /// Office.Live(house) false for Update and Refresh.
        /// </summary>
        int house;
        int region;
        /// <summary>
        /// Index of the chosen currency, 0 to 3. RefreshTreasury clamps it with Rules.CoinClamp
        /// before using it to index the coin arrays.
        /// </summary>
        int coin;
        /// <summary>
        /// 0 is the treasury page and 1 is the fleet page. The Close bookmark (index 2) hides the
        /// book and is never stored here.
        /// </summary>
        int tab;
        /// <summary>
        /// One page index shared by both tabs' pagers. It resets to 0 when the tab or the selected
        /// ship changes, and each refresh clamps it to the pages that exist.
        /// </summary>
        int page;
        /// <summary>
        /// Index into the filtered list of this region's traders built by RefreshFleet, not into
        /// OfficeFleet.Ships directly.
        /// </summary>
        int shipSelected;
        /// <summary>
        /// Seconds left until the next periodic Refresh, counted down in unscaled time.
        /// </summary>
        float timer;
        Font font;
        Font valueFont;
        /// <summary>
        /// strip comes from a goods-list button that has a mesh and backs the ship rows. native
        /// comes from the buy button and backs the plate and pager buttons.
        /// </summary>
        MeshRenderer strip;
        MeshRenderer native;
        /// <summary>
        /// Taken from the economy UI's buttonMaterials at indices 0 and 2, then swapped onto ship
        /// rows to mark which one is selected.
        /// </summary>
        Material rowNormal;
        Material rowSelected;
        GameObject treasuryPage;
        GameObject fleetPage;
        GameObject logBook;
        Transform outline;
        /// <summary>
        /// One font per currency index 0 to 3, each falling back to the log's main font when its
        /// face is not found.
        /// </summary>
        Font[] regionFonts;
        TextMesh subtitle;
        TextMesh status;
        TextMesh pageLabel;
        TextMesh recordsSubtitle;
        /// <summary>
        /// These row counts size the matching TextMesh arrays below, so changing a count also
        /// changes how many rows get built and how many records fit on a page.
        /// </summary>
        const int RecordRows = 10;
        const int ShipRows = 6;
        const int FormRows = 2;
        const int HistoryRows = 7;
        const int LifeRows = 3;
        LoanAction take;
        LoanAction put;
        TextMesh fleetSubtitle;
        TextMesh fleetEmpty;
        TextMesh shipTitle;
        TextMesh historyEmpty;
        TextMesh historyPageLabel;
        Material dividerMaterial;
        AmountWindow window;

        /// <summary>
        /// Index 0 is the Treasury bookmark, 1 is Trade fleet and 2 is Close, each holding its own
        /// on and off material and local position.
        /// </summary>
        readonly GameObject[] marks = new GameObject[3];
        readonly Material[] markOn = new Material[3];
        readonly Material[] markOff = new Material[3];
        readonly Vector3[] markOnAt = new Vector3[3];
        readonly Vector3[] markOffAt = new Vector3[3];
        Transform[] coins = new Transform[4];
        TextMesh[] coinNames = new TextMesh[4], coinRows = new TextMesh[4],
            treasuryValues = new TextMesh[4], walletValues = new TextMesh[4];
        readonly TextMesh[] recDay = new TextMesh[RecordRows];
        readonly TextMesh[] recOffice = new TextMesh[RecordRows];
        readonly TextMesh[] recWhat = new TextMesh[RecordRows];
        readonly TextMesh[] recAmount = new TextMesh[RecordRows];
        /// <summary>
        /// Remembers each button material's original main texture, so SetEnabled can clear the
        /// texture while disabled and put it back afterwards.
        /// </summary>
        readonly Dictionary<Material, Texture> plateTextures = new Dictionary<Material, Texture>();
        readonly TextMesh[] lifeLabels = new TextMesh[LifeRows];
        readonly TextMesh[] lifeValues = new TextMesh[LifeRows];
        readonly LoanAction[] shipRows = new LoanAction[ShipRows];
        readonly TextMesh[] shipNames = new TextMesh[ShipRows];
        readonly TextMesh[] shipHulls = new TextMesh[ShipRows];
        readonly TextMesh[] shipKinds = new TextMesh[ShipRows];
        readonly TextMesh[] formLabels = new TextMesh[FormRows];
        readonly TextMesh[] formValues = new TextMesh[FormRows];
        readonly TextMesh[] histDay = new TextMesh[HistoryRows];
        readonly TextMesh[] histPort = new TextMesh[HistoryRows];
        readonly TextMesh[] histCargo = new TextMesh[HistoryRows];
        readonly TextMesh[] histShare = new TextMesh[HistoryRows];

        /// <summary>
        /// One label per life row, in LifeRows order.
        /// </summary>
        static readonly string[] LifeLabelTexts = { "Most visited port", "Most sold goods", "Biggest profit trip" };
        static readonly Color Plate = new Color(0.38f, 0.8f, 1f);
        static readonly Color Disabled = new Color(0.74f, 0.71f, 0.66f);

        internal static bool IsOpen
        {
            get { return Instance && Instance.gameObject.activeSelf; }
        }
        /// <summary>
        /// True only while the book is open and showing office h.
        /// </summary>
        internal static bool IsOpenFor(int h) { return IsOpen && Instance.house == h; }

        // Typing a deposit or withdrawal: the Escape key then belongs to this.
        internal static bool Typing
        {
            get { return IsOpen && Instance.window && Instance.window.Open; }
        }

        /// <summary>
        /// Returns false and creates nothing when the office is not live or lacks the Treasury
        /// upgrade, or when the mission log, economy UI or currency exchange UI does not exist yet.
        /// The first successful call builds the book, and later calls reuse it and only call Show.
        /// </summary>
        internal static bool Open(int house)
        {
            if (!Office.Live(house) || !Office.Has(house, OfficeUpgrade.Treasury)) return false;
            if (!Instance)
            {
                var log = MissionListUI.instance;
                if (!log) return false;
                if (!EconomyUI.instance || !CurrencyExchangeUI.instance) return false;
                var go = new GameObject("trade office treasury book");
                // Child objects built later copy gameObject.layer from this object, so the whole
                // book ends up on the log's layer.
                go.layer = log.gameObject.layer;
                // Dormant until Show.
                go.SetActive(false);
                go.transform.SetParent(log.transform, false);
                Instance = go.AddComponent<TreasuryBook>();
                // A false return and a thrown exception both end in the same cleanup, so Instance
                // never stays pointing at a half-built book.
                try
                {
                    if (!Instance.Build(log)) throw new Exception("the log book's parts not found");
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning("Trade office: the Treasury book not built: " + exception.Message);
                    UnityEngine.Object.Destroy(go);
                    Instance = null;
                    return false;
                }
            }
            Instance.Show(house);
            return true;
        }

        internal static void Close()
        {
            // Does nothing when the book is already closed.
            if (IsOpen) Instance.Hide();
        }

        // Esc, one level per press instead of leaving the whole book.
        internal static bool Escape()
        {
            // Returns true when the press was used here. The first press cancels an open amount
            // window, and a later press hides the book.
            if (!IsOpen) return false;
            if (Instance.window && Instance.window.Open) Instance.window.Cancel();
            else Instance.Hide();
            return true;
        }

        // --- Construction --------------------------------------------------

        bool Build(MissionListUI log)
        {
            // Reads private fields of the mission log and the economy UI by name. The steps run in
            // this order: fonts, row and plate materials, an emptied copy of the book as backdrop,
            // bookmarks, both pages, then the amount window. A false return means a required part
            // was absent.
            var book = Fields.Get<GameObject>(log, "book");
            var modeButtons = Fields.Get<GPButtonLogMode[]>(log, "logModeButtons");
            var economy = EconomyUI.instance;
            if (!book || modeButtons == null) return false;
            logBook = book;
            font = OfficeUiParts.FontOf(log, "Architect", null);
            valueFont = OfficeUiParts.FontOf(log, "Kaushan", font);
            var reputation = Fields.Get<GameObject>(log, "reputationUI");
            Component fontRoot = reputation ? (Component)reputation.transform : log.transform;
            // Currency fonts are looked up under the reputation view when it exists, and under the
            // log otherwise.
            regionFonts = new[] { "Callimundial", "Polo-SemiBold", "IMMORTAL", "IMMORTAL" }
                .Select(name => OfficeUiParts.FontOf(fontRoot, name, font))
                .ToArray();
            // These chains do no null checks, so an exception thrown here goes up to the catch in
            // Open.
            native = Fields.Get<EconomyUIButton>(economy, "buyButton").GetComponent<MeshRenderer>();
            strip = Fields.Get<EconomyUIButton[]>(economy, "goodsListButtons")
                .First(b => b && b.GetComponent<MeshFilter>())
                .GetComponent<MeshRenderer>();
            var materials = Fields.Get<Material[]>(economy, "buttonMaterials");
            rowNormal = materials[0];
            rowSelected = materials[2];
            if (!font || !native || !strip) return false;

            // The copy keeps the book's own look, but its children are destroyed at once so that
            // only the pages built here sit on it.
            var clone = OfficeUiParts.Clone(book, transform, false);
            clone.name = "treasury book";
            // ToArray takes a snapshot of the children first, so destroying them does not change
            // the collection while the loop runs through it.
            foreach (Transform child in clone.transform.Cast<Transform>().ToArray())
                UnityEngine.Object.DestroyImmediate(child.gameObject);

            // The bookmark holder copies the local transform of the log's bookmark shelf, so the
            // copied bookmarks land where the originals sit.
            var shelf = modeButtons.FirstOrDefault(m => m)?.transform.parent;
            if (!shelf) return false;
            var bookmarks = new GameObject("treasury bookmarks");
            bookmarks.layer = gameObject.layer;
            bookmarks.transform.SetParent(transform, false);
            bookmarks.transform.localPosition = shelf.localPosition;
            bookmarks.transform.localRotation = shelf.localRotation;
            bookmarks.transform.localScale = shelf.localScale;

            // The log's own bookmarks lend their look: Treasury, Trade fleet, Close.
            var from = new[] { MissionListMode.reputation, MissionListMode.stats, MissionListMode.missions };
            var labels = new[] { "Treasury", "Trade fleet", "Close" };
            // Each bookmark copies the materials and the two resting positions of its source log
            // bookmark, and its text is replaced with the new label.
            for (int i = 0; i < 3; i++)
            {
                var source = modeButtons.FirstOrDefault(b => b && Fields.Get<MissionListMode>(b, "mode") == from[i]);
                if (!source) return false;
                markOn[i] = Fields.Get<Material>(source, "activeMat");
                markOff[i] = Fields.Get<Material>(source, "inactiveMat");
                markOnAt[i] = Fields.Get<Vector3>(source, "activeLocalPos");
                markOffAt[i] = Fields.Get<Vector3>(source, "inactiveLocalPos");
                marks[i] = OfficeUiParts.Clone(source.gameObject, bookmarks.transform, false);
                marks[i].name = "bookmark " + labels[i];
                var label = marks[i].GetComponentInChildren<TextMesh>(true);
                if (label)
                {
                    label.text = labels[i];
                    label.color = Color.black;
                }
                // k is a fresh copy for each pass, so every click handler keeps its own bookmark
                // index instead of the loop variable.
                int k = i;
                OfficeUiParts.Action(marks[i], () =>
                {
                    OfficeUiParts.Click();
                    if (k == 2)
                    {
                        Hide();
                        return;
                    }
                    tab = k;
                    page = 0;
                    Refresh();
                }, labels[i]);
            }
            // Refresh only updates bookmarks 0 and 1, so Close is set to its inactive material and
            // position once, here, and keeps them.
            var closeRenderer = marks[2].GetComponent<Renderer>();
            if (closeRenderer && markOff[2]) closeRenderer.sharedMaterial = markOff[2];
            marks[2].transform.localPosition = markOffAt[2];

            BuildTreasury();
            BuildFleet();
            // The window gets its own GameObject. If its build fails, the whole book build fails.
            window = new GameObject("treasury amount window").AddComponent<AmountWindow>();
            if (!window.Build(this, log, font, valueFont, native, strip)) return false;
            return true;
        }

        TextMesh Text(Transform p, string text, float x, float y, float size, float width = 0f,
            TextAnchor anchor = TextAnchor.LowerLeft, Font f = null)
        {
            // Uses the log's main font unless a font is passed in.
            return BookUI.Text(p, f ?? font, text, x, y, size, width, anchor, null, null, false);
        }

        // The Polo face sits low on its baseline.
        static float Lift(Font f, float size)
        {
            // Only fonts whose name contains "Polo" get an offset. For example, size 0.0135 gives
            // a lift of about 0.0083, and every other font gives 0.
            if (!f || f.name.IndexOf("Polo", StringComparison.OrdinalIgnoreCase) < 0) return 0f;
            return 0.615f * size;
        }

        MeshRenderer Divider(Transform parent, float x, float y, float width, float thickness = 0.00055f)
        {
            // Falls back to the Standard shader, and returns null with no divider when neither
            // shader is found.
            var shader = Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            if (!shader) return null;
            // One black material is created on first use and shared by every divider.
            if (!dividerMaterial)
            {
                dividerMaterial = new Material(shader);
                dividerMaterial.color = Color.black;
            }
            var divider = GameObject.CreatePrimitive(PrimitiveType.Cube);
            divider.name = "treasury row divider";
            divider.layer = parent.gameObject.layer;
            divider.transform.SetParent(parent, false);
            divider.transform.localPosition = BookUI.Position(x, y, 0.022f);
            divider.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.back);
            // A cube is flattened into a thin bar: width along x, with thickness defaulting to
            // 0.00055.
            divider.transform.localScale = new Vector3(width, thickness, 0.001f);
            var collider = divider.GetComponent<Collider>();
            // The collider is removed so the bar cannot catch pointer raycasts meant for the
            // buttons.
            if (collider) UnityEngine.Object.DestroyImmediate(collider);
            var renderer = divider.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = dividerMaterial;
            return renderer;
        }

        static void Finish(GameObject view)
        {
            // Sets the local y of every text on the page, including inactive ones and button
            // labels, to 0.014 while keeping x and z, then applies BlackBookText. It runs once,
            // after all of a page's texts exist.
            foreach (var text in view.GetComponentsInChildren<TextMesh>(true))
            {
                var at = text.transform.localPosition;
                text.transform.localPosition = new Vector3(at.x, 0.014f, at.z);
                BlackBookText.Apply(text);
            }
        }

        // The divider material is created here and destroyed with the book.
        void OnDestroy()
        {
            // The shared divider material is not an asset, so it is destroyed together with the
            // book.
            if (dividerMaterial) UnityEngine.Object.Destroy(dividerMaterial);
        }

        /// <summary>
        /// The left half holds a coin picker, the coin, treasury and wallet ledger, and the
        /// Withdraw and Deposit buttons. The right half holds the paged list of recent records.
        /// </summary>
        void BuildTreasury()
        {
            treasuryPage = new GameObject("treasury page");
            treasuryPage.layer = gameObject.layer;
            treasuryPage.transform.SetParent(transform, false);
            // This local name hides the page field, so the pager handlers below write this.page.
            var page = treasuryPage.transform;

            Text(page, "Treasury", -0.168f, 0.345f, 0.026f, 0.3f);
            subtitle = Text(page, "", -0.168f, 0.318f, 0.0145f, 0.3f);
            LedgerOrnament.Create(page, "treasury title ornament", -0.172f, 0.144f, 0.303f);

            var selectPanel = CurrencyExchangeUI.instance;
            var selectedTile = Fields.Get<Transform>(selectPanel, "buttonOutlineSell");
            // Keeps only the exchange tiles whose function is selectSellCurrency. Their index
            // field then picks the tile for each currency.
            var coinTiles = selectPanel.GetComponentsInChildren<CurrencyExchangeUIButton>(true)
                .Where(b => Fields.Get<object>(b, "function").ToString() == "selectSellCurrency")
                .ToArray();

            for (int c = 0; c < 4; c++)
            {
                var source = coinTiles.FirstOrDefault(x => Fields.Get<int>(x, "index") == c);
                // With no tile for a currency, coins[c] stays null, that coin cannot be clicked,
                // and the outline skips it.
                if (!source) continue;
                var coin = OfficeUiParts.Clone(source.gameObject, page, true).transform;
                coin.name = "treasury coin " + c;
                coins[c] = coin;
                foreach (Transform child in coin.Cast<Transform>().ToArray())
                {
                    // The copy loses its selection outline child and has its text children
                    // blanked, so only the coin picture is left.
                    if (selectedTile && child.name == selectedTile.name) UnityEngine.Object.DestroyImmediate(child.gameObject);
                    else
                    {
                        var drawn = child.GetComponent<TextMesh>();
                        if (drawn) drawn.text = "";
                    }
                }

                // To the page's size, and into place on it.
                var mesh = coin.GetComponent<MeshFilter>();
                // The mesh width is converted into book-local units. For example, a mesh 2 wide
                // with coin lossy scale 0.01 is 0.02 in world units; in a book of lossy scale 0.5
                // that is 0.04, so the coin is scaled by 1.6 to reach 0.064.
                float size = mesh && mesh.sharedMesh
                    ? mesh.sharedMesh.bounds.size.x * coin.lossyScale.x / Mathf.Max(1e-5f, transform.lossyScale.x)
                    : 0;
                if (size > 0.0001f) coin.localScale *= 0.064f / size;
                // Coins are spaced 0.074 apart starting at -0.128, so coin 3 sits at x 0.094.
                coin.position = transform.TransformPoint(BookUI.Position(-0.128f + 0.074f * c, 0.255f, 0.014f));
                int kind = c;
                OfficeUiParts.Action(coin.gameObject, () =>
                {
                    OfficeUiParts.Click();
                    this.coin = kind;
                    Refresh();
                }, PlayerGold.GetCurrencyName(c));
            }
            if (selectedTile)
            {
                // The outline copy is made once. RefreshTreasury moves it onto whichever coin is
                // selected.
                var od = OfficeUiParts.Clone(selectedTile.gameObject, transform, false);
                od.name = "treasury coin outline";
                outline = od.transform;
            }
            // All four name labels sit in the same spot, and RefreshTreasury turns on only the one
            // for the selected coin.
            for (int c = 0; c < 4; c++)
                coinNames[c] = Text(page, PlayerGold.GetCurrencyName(c),
                    -0.017f, 0.205f, 0.018f, 0.3f, TextAnchor.MiddleCenter, regionFonts[c]);

            // Ledger: coin | treasury | wallet.
            Text(page, "Currency", -0.168f, 0.172f, 0.0126f, 0.13f);
            Text(page, "Treasury", 0.052f, 0.172f, 0.0115f, 0.095f, TextAnchor.LowerRight);
            Text(page, "Wallet", 0.14f, 0.172f, 0.0115f, 0.08f, TextAnchor.LowerRight);
            Divider(page, -0.014f, 0.166f, 0.312f, 0.00055f);
            for (int c = 0; c < 4; c++)
            {
                // Rows are 0.032 apart: coin 0 is at y 0.14 and coin 3 at y 0.044. Each row name
                // is raised by Lift for its own font.
                float y = 0.14f - c * 0.032f;
                coinRows[c] = Text(page, PlayerGold.GetCurrencyName(c), -0.168f, y + Lift(regionFonts[c], 0.0135f),
                    0.0135f, 0.135f, TextAnchor.LowerLeft, regionFonts[c]);
                treasuryValues[c] = Text(page, "", 0.052f, y, 0.015f, 0.095f, TextAnchor.LowerRight, valueFont);
                walletValues[c] = Text(page, "", 0.14f, y, 0.015f, 0.08f, TextAnchor.LowerRight, valueFont);
                Divider(page, -0.014f, y - 0.006f, 0.312f, 0.00055f);
            }
            TextMesh label;
            // Both buttons open the amount window for the selected coin. The returned label is not
            // used.
            take = BookUI.Button(page, native, font, "Withdraw", -0.097f, -0.006f, 0.135f, 0.032f, () => Ask(false), Plate, out label, false);
            put = BookUI.Button(page, native, font, "Deposit", 0.069f, -0.006f, 0.135f, 0.032f, () => Ask(true), Plate, out label, false);
            status = Text(page, "", -0.014f, 0.021f, 0.0125f, 0.3f, TextAnchor.MiddleCenter);

            Text(page, "Recent records", 0.218f, 0.345f, 0.026f, 0.28f);
            recordsSubtitle = Text(page, "", 0.218f, 0.318f, 0.0145f, 0.28f);
            LedgerOrnament.Create(page, "treasury records ornament", 0.212f, 0.504f, 0.303f);

            Text(page, "Day", 0.216f, 0.277f, 0.0115f, 0.028f);
            Text(page, "Office", 0.246f, 0.277f, 0.0115f, 0.092f);
            Text(page, "Event", 0.346f, 0.277f, 0.0115f, 0.08f);
            Text(page, "Amount", 0.502f, 0.277f, 0.0115f, 0.07f, TextAnchor.LowerRight);
            Divider(page, 0.359f, 0.271f, 0.286f, 0.00055f);
            for (int i = 0; i < RecordRows; i++)
            {
                float y = 0.247f - i * 0.027f;
                recDay[i] = Text(page, "", 0.216f, y, 0.012f, 0.028f);
                recOffice[i] = Text(page, "", 0.246f, y, 0.012f, 0.092f);
                recWhat[i] = Text(page, "", 0.346f, y, 0.012f, 0.08f);
                recAmount[i] = Text(page, "", 0.502f, y, 0.013f, 0.07f, TextAnchor.LowerRight, valueFont);
            }
            pageLabel = Text(page, "", 0.36f, -0.02f, 0.015f, 0.1f, TextAnchor.MiddleCenter);
            // The back pager stops at page 0. The forward pager always increments, and
            // RefreshTreasury then clamps the page to the last one that exists.
            BookUI.Button(page, native, font, "<", 0.26f, -0.02f, 0.03f, 0.024f, () => { this.page = Math.Max(0, this.page - 1); Refresh(); }, Color.white, out label, false);
            BookUI.Button(page, native, font, ">", 0.46f, -0.02f, 0.03f, 0.024f, () => { this.page++; Refresh(); }, Color.white, out label, false);
            Finish(treasuryPage);
        }

        /// <summary>
        /// The left half holds up to six clickable ship rows. The right half holds the selected
        /// ship's summary and a paged trade history.
        /// </summary>
        void BuildFleet()
        {
            fleetPage = new GameObject("trade fleet page");
            fleetPage.layer = gameObject.layer;
            fleetPage.transform.SetParent(transform, false);
            var page = fleetPage.transform;

            Text(page, "Trade fleet", -0.168f, 0.345f, 0.026f, 0.3f);
            fleetSubtitle = Text(page, "", -0.168f, 0.318f, 0.0145f, 0.3f);
            LedgerOrnament.Create(page, "trade fleet title ornament", -0.172f, 0.144f, 0.303f);
            Text(page, "Ship", -0.168f, 0.272f, 0.0126f, 0.12f);
            Text(page, "Hull", -0.035f, 0.272f, 0.0126f, 0.07f);
            Text(page, "Trader type", 0.045f, 0.272f, 0.0126f, 0.095f);
            Divider(page, -0.014f, 0.265f, 0.312f, 0.00055f);
            TextMesh label;
            for (int r = 0; r < ShipRows; r++)
            {
                float y = 0.235f - r * 0.04f;
                int k = r;
                // Clicking a row selects it and sends the history back to its first page.
                shipRows[r] = BookUI.Button(page, strip, font, "", -0.014f, y, 0.312f, 0.033f, () =>
                {
                    OfficeUiParts.Click();
                    shipSelected = k;
                    this.page = 0;
                    Refresh();
                }, Color.white, out label, false);
                shipNames[r] = Text(page, "", -0.158f, y - 0.006f, 0.0135f, 0.115f);
                shipHulls[r] = Text(page, "", -0.035f, y - 0.006f, 0.0125f, 0.075f);
                shipKinds[r] = Text(page, "", 0.045f, y - 0.006f, 0.0125f, 0.095f);
            }
            // Drawn over the empty row area only when the region has no ships.
            fleetEmpty = Text(page, "", -0.014f, 0.2f, 0.0135f, 0.3f, TextAnchor.MiddleCenter);

            shipTitle = Text(page, "", 0.218f, 0.345f, 0.026f, 0.28f);
            for (int r = 0; r < FormRows; r++)
            {
                float y = 0.318f - r * 0.0235f;
                formLabels[r] = Text(page, "", 0.218f, y, 0.0125f, 0.11f);
                formValues[r] = Text(page, "", 0.335f, y, 0.0145f, 0.165f, TextAnchor.LowerLeft, valueFont);
            }
            for (int r = 0; r < LifeRows; r++)
            {
                // Life rows continue the form rows' 0.0235 spacing. Life row 0 lands at 0.318 - 2
                // × 0.0235 = 0.271.
                float y = 0.318f - (FormRows + r) * 0.0235f;
                lifeLabels[r] = Text(page, LifeLabelTexts[r], 0.218f, y, 0.0125f, 0.11f);
                lifeValues[r] = Text(page, "", 0.335f, y, 0.0135f, 0.165f, TextAnchor.LowerLeft, valueFont);
            }
            LedgerOrnament.Create(page, "trade fleet summary ornament", 0.212f, 0.504f, 0.209f);

            Text(page, "Trade history", 0.218f, 0.181f, 0.0145f, 0.28f);
            Text(page, "Day", 0.216f, 0.161f, 0.0115f, 0.028f);
            Text(page, "Sold at", 0.246f, 0.161f, 0.0115f, 0.092f);
            Text(page, "Cargo", 0.346f, 0.161f, 0.0115f, 0.08f);
            Text(page, "Your share", 0.502f, 0.161f, 0.0115f, 0.07f, TextAnchor.LowerRight);
            Divider(page, 0.359f, 0.155f, 0.286f, 0.00055f);
            for (int r = 0; r < HistoryRows; r++)
            {
                float y = 0.133f - r * 0.022f;
                histDay[r] = Text(page, "", 0.216f, y, 0.012f, 0.028f);
                histPort[r] = Text(page, "", 0.246f, y, 0.012f, 0.092f);
                histCargo[r] = Text(page, "", 0.346f, y, 0.012f, 0.08f);
                histShare[r] = Text(page, "", 0.502f, y, 0.013f, 0.07f, TextAnchor.LowerRight, valueFont);
            }
            historyEmpty = Text(page, "", 0.359f, 0.11f, 0.0125f, 0.28f, TextAnchor.MiddleCenter);
            historyPageLabel = Text(page, "", 0.36f, -0.02f, 0.015f, 0.1f, TextAnchor.MiddleCenter);
            // This pager shares the page field with the treasury pager. RefreshFleet clamps it to
            // the history's page count.
            BookUI.Button(page, native, font, "<", 0.26f, -0.02f, 0.03f, 0.024f, () => { this.page = Math.Max(0, this.page - 1); Refresh(); }, Color.white, out label, false);
            BookUI.Button(page, native, font, ">", 0.46f, -0.02f, 0.03f, 0.024f, () => { this.page++; Refresh(); }, Color.white, out label, false);
            Finish(fleetPage);
        }

        // --- Presentation ---------------------------------------------------

        void Show(int h)
        {
            // Region and coin are derived from the office, and the tab, page and selected ship
            // start fresh on every Show, even when the book is already open.
            house = h;
            region = Office.Region(h);
            coin = Office.Coin(h);
            tab = 0;
            page = 0;
            shipSelected = 0;
            // Other office views and the mission log menu are closed first, so only this book is
            // showing.
            OfficePanel.Close();
            OfficeItemsPage.Close();
            if (MissionListUI.instance) MissionListUI.instance.SetMenuActive(false);
            // OfficeUiParts.Take runs only when the book goes from hidden to shown, which keeps it
            // paired one-for-one with Give in Hide.
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
                OfficeUiParts.Take();
            }
            // Never open over a stale prompt.
            window.Cancel();
            timer = 0;
            Refresh();
        }

        void Hide()
        {
            // The guard stops Give from running twice for a single Take.
            if (!gameObject.activeSelf) return;
            if (window) window.Cancel();
            gameObject.SetActive(false);
            OfficeUiParts.Give();
            house = 0;
        }

        void Update()
        {
            // A house of 0 after Hide, or an office that closed, both fail this check.
            if (!Office.Live(house))
            {
                Hide();
                return;
            }

            // The log book covers the ledger: close it.
            if (logBook && logBook.activeInHierarchy)
            {
                Hide();
                return;
            }

            // Refreshes every 0.5 seconds of unscaled time, so the view keeps updating when the
            // game's time scale is 0.
            if ((timer -= UnityEngine.Time.unscaledDeltaTime) > 0) return;
            timer = 0.5f;
            Refresh();
        }

        // The fleet bookmark is offered where an office of this region has the Fleet upgrade.
        bool FleetShown()
        {
            // The fleet tab depends on any live office in the region having the Fleet upgrade, not
            // only the office being shown.
            return Office.Houses.Any(x => Office.Region(x) == region && Office.Live(x) && Office.Has(x, OfficeUpgrade.Fleet));
        }

        internal void Refresh()
        {
            // Falls back from the fleet tab to the treasury tab when the region loses its fleet,
            // then sets bookmark looks and page visibility before filling the active page.
            if (!Office.Live(house)) return;
            bool fleet = FleetShown();
            if (!fleet && tab == 1) tab = 0;

            bool[] active = new bool[2] { tab == 0, fleet && tab == 1 };
            for (int k = 0; k < 2; k++)
            {
                var renderer = marks[k].GetComponent<Renderer>();
                // A bookmark whose stored material is absent keeps the material it already has.
                if (renderer) renderer.sharedMaterial = active[k] ? markOn[k] ?? renderer.sharedMaterial : markOff[k] ?? renderer.sharedMaterial;
                marks[k].transform.localPosition = active[k] ? markOnAt[k] : markOffAt[k];
            }
            marks[1].SetActive(fleet);
            // The treasury page stays hidden while the amount window is open, so a periodic
            // refresh does not show it again under the prompt.
            treasuryPage.SetActive(tab == 0 && !window.Open);
            fleetPage.SetActive(tab == 1);
            if (tab == 0) RefreshTreasury();
            else RefreshFleet();
        }

        void RefreshTreasury()
        {
            // Counts the region's live offices: 1 gives "office" and 3 gives "3 offices".
            int offices = Office.Houses.Count(x => Office.Region(x) == region && Office.Live(x));
            subtitle.text = BookUI.RegionName(region) + ", shared by its " +
                (offices == 1 ? "office" : offices + " offices");
            coin = Rules.CoinClamp(coin);
            // The outline is attached to the selected coin, keeping its local transform, so it
            // follows that coin.
            if (outline && coins[coin]) outline.SetParent(coins[coin], false);
            for (int c = 0; c < 4; c++) coinNames[c].gameObject.SetActive(c == coin);

            for (int c = 0; c < 4; c++)
            {
                coinRows[c].text = (c == coin ? "> " : "") + PlayerGold.GetCurrencyName(c);
                treasuryValues[c].text = Office.Treasury(region, c).ToString("N0");
                walletValues[c].text = PlayerGold.currency[c].ToString("N0");
            }
            // Withdraw needs a positive treasury balance and Deposit needs a positive wallet
            // balance for the selected coin.
            bool available = Office.Treasury(region, coin) > 0;
            bool pocket = PlayerGold.currency[coin] > 0;
            SetEnabled(take, available);
            SetEnabled(put, pocket);
            take.description = available ? "Withdraw " + PlayerGold.GetCurrencyName(coin) + " from the treasury" : "Nothing in the treasury";
            put.description = pocket ? "Deposit " + PlayerGold.GetCurrencyName(coin) + " into the treasury" : "None in your wallet";
            status.text = !available && !pocket ? "No " + PlayerGold.GetCurrencyName(coin) + " in the treasury or your wallet" : "";

            var records = OfficeRecords.Of(region);
            recordsSubtitle.text = "The offices of " + BookUI.RegionName(region);
            // Rounds up: 23 records give (23 + 9) / 10 = 3 pages, and 0 records still give 1 page.
            int pages = Math.Max(1, (records.Count + RecordRows - 1) / RecordRows);
            page = Mathf.Clamp(page, 0, pages - 1);
            for (int i = 0; i < RecordRows; i++)
            {
                // On page 2, row 3 shows record 2 × 10 + 3 = 23.
                int n = page * RecordRows + i;
                var row = n < records.Count ? records[n] : null;
                recDay[i].text = row != null ? row.Day.ToString() : "";
                // With no records at all, the first row's office column says so and every other
                // cell stays blank.
                recOffice[i].text = row != null ? Office.Name(row.House) : i == 0 && records.Count == 0 ? "No records yet" : "";
                // A record kind outside the Names table leaves the event cell blank instead of
                // indexing past the array.
                recWhat[i].text = row != null && row.Kind >= 0 && row.Kind < OfficeRecords.Names.Length
                    ? OfficeRecords.Names[row.Kind] : "";
                // Only positive amounts get a "+". Negative amounts already carry their sign from
                // formatting.
                recAmount[i].text = row != null ? (row.Amount > 0 ? "+" : "") + row.Amount.ToString("N0") + " " + OfficeUiParts.ShortCoin(row.Coin) : "";
            }
            pageLabel.text = "Page " + (page + 1) + " / " + pages;
        }

        void RefreshFleet()
        {
            var state = Office.State;
            // Keeps the indices into OfficeFleet.Ships whose house belongs to this region. It is
            // empty when fleetHouse is null, and ships past its length are skipped.
            var traders = Enumerable.Range(0, OfficeFleet.Ships.Count)
                .Where(i => state.fleetHouse != null && i < state.fleetHouse.Length &&
                    Office.Region(state.fleetHouse[i]) == region)
                .ToList();
            fleetSubtitle.text = BookUI.RegionName(region) + ": " + traders.Count + (traders.Count == 1 ? " ship" : " ships");
            // Falls back to the first ship when the list has shrunk below the selection.
            if (shipSelected >= traders.Count) shipSelected = 0;

            for (int r = 0; r < ShipRows; r++)
            {
                bool has = r < traders.Count;
                int i = has ? traders[r] : -1;
                // Hides the whole row, backing included, when there is no ship for it.
                shipRows[r].transform.parent.gameObject.SetActive(has);
                var renderer = shipRows[r].GetComponent<MeshRenderer>();
                if (renderer) renderer.sharedMaterial = r == shipSelected ? rowSelected : rowNormal;
                shipNames[r].text = has ? state.fleetName[i] : "";
                shipHulls[r].text = has ? LoanEntry.Pledges.Name(state.fleetHull[i]) : "";
                shipKinds[r].text = has ? OfficeFleet.KindShort(i) : "";
            }
            fleetEmpty.text = traders.Count == 0
                ? "No ships in the trade fleet yet.\nAdd one at Shipwright's storage\nin a yard of this region." : "";

            // With no ships, every summary and history cell is cleared and nothing below runs.
            if (traders.Count == 0)
            {
                shipTitle.text = "";
                foreach (var text in formLabels.Concat(formValues).Concat(lifeLabels).Concat(lifeValues)
                    .Concat(histDay).Concat(histPort).Concat(histCargo).Concat(histShare))
                    text.text = "";
                historyEmpty.text = historyPageLabel.text = "";
                return;
            }

            // Turns the row index into a fleet index. For example, traders [2, 5] with
            // shipSelected 1 gives handle 5.
            int handle = traders[shipSelected];
            shipTitle.text = state.fleetName[handle];

            var values = new[]
            {
                OfficeFleet.Gold(state.fleetLife[handle]).ToString("0.0") + " gold",
                OfficeFleet.DaysIn(handle).ToString()
            };
            var labels = new[] { "Lifetime profit", "Days in fleet" };
            for (int r = 0; r < FormRows; r++)
            {
                formLabels[r].text = labels[r];
                formValues[r].text = values[r];
            }
            var life = OfficeFleet.LifeRows(handle);
            for (int r = 0; r < LifeRows; r++)
            {
                lifeLabels[r].text = LifeLabelTexts[r];
                lifeValues[r].text = life[r];
            }

            var rows = OfficeFleet.TripRows(handle);
            // The history is paged in blocks of HistoryPerPage, and an empty history still counts
            // as one page.
            int pages = Math.Max(1, (rows.Count + HistoryPerPage - 1) / HistoryPerPage);
            page = Mathf.Clamp(page, 0, pages - 1);
            for (int r = 0; r < HistoryPerPage; r++)
            {
                int i = page * HistoryPerPage + r;
                bool has = i < rows.Count;
                histDay[r].text = has ? rows[i][0] : "";
                histPort[r].text = has ? rows[i][1] : "";
                histCargo[r].text = has ? rows[i][2] : "";
                histShare[r].text = has ? rows[i][3] : "";
            }
            // Says whether an empty history belongs to a ship with or without a route.
            historyEmpty.text = rows.Count > 0 ? ""
                : OfficeFleet.Assigned(handle) ? "No trips yet" : "No trips yet: its route is not set";
            historyPageLabel.text = "Page " + (page + 1) + " / " + pages;
        }

        void SetEnabled(LoanAction button, bool on)
        {
            // A disabled button stops taking clicks, loses its texture and is tinted grey.
            // Enabling it restores the cached texture and the plate tint.
            button.unclickable = !on;
            var material = button.ownedMaterial;
            if (!material) return;
            // Texture dropped and tinted when off.
            if (!plateTextures.TryGetValue(material, out var texture)) plateTextures[material] = texture = material.mainTexture;
            material.mainTexture = on ? texture : null;
            button.SetTint(on ? Plate : Disabled);
        }

        // Hands the pick to the amount window.
        void Ask(bool deposit)
        {
            // The treasury page hides at once, and Refresh keeps it hidden until the window
            // closes.
            OfficeUiParts.Click();
            window.Show(deposit, house, coin);
            treasuryPage.SetActive(false);
        }

        internal int House { get { return house; } }

        /// <summary>
        /// Values outside 0 to 3 are clamped the next time the treasury page refreshes.
        /// </summary>
        internal int Coin
        {
            get { return coin; }
            set { coin = value; Refresh(); }
        }

        internal int Tab
        {
            get { return tab; }
            // Changing the tab always starts at the first page.
            set { tab = value; page = 0; Refresh(); }
        }

        internal int ShipSelected
        {
            get { return shipSelected; }
            set { shipSelected = value; Refresh(); }
        }

        internal int Page
        {
            get { return page; }
            set { page = value; Refresh(); }
        }

        internal AmountWindow Window
        {
            get { return window; }
        }

        internal bool FleetBookmark
        {
            get { return marks[1] && marks[1].activeSelf; }
        }

        /// <summary>
        /// Reads back the visible ledger text, one "name | treasury | wallet" line per coin, so it
        /// reflects the most recent Refresh.
        /// </summary>
        internal string FormText
        {
            get { return string.Join("\n", Enumerable.Range(0, 4)
                .Select(i => coinRows[i].text + " | " + treasuryValues[i].text + " | " + walletValues[i].text).ToArray()); }
        }

        internal string RecordsText
        {
            // Skips blank rows. The "No records yet" row is still included, because its office
            // cell is not empty.
            get { return string.Join("\n", Enumerable.Range(0, RecordRows)
                .Where(i => recDay[i].text.Length > 0 || recOffice[i].text.Length > 0)
                .Select(i => recDay[i].text + " | " + recOffice[i].text + " | " + recWhat[i].text + " | " + recAmount[i].text).ToArray()); }
        }

        internal string ShipsText
        {
            // Lists only rows that show a ship name.
            get { return string.Join("\n", Enumerable.Range(0, ShipRows)
                .Where(i => shipNames[i].text.Length > 0)
                .Select(i => shipNames[i].text + " | " + shipHulls[i].text + " | " + shipKinds[i].text).ToArray()); }
        }

        internal string SummaryText
        {
            // Joins the ship title, the nonempty form rows, every life row and the visible
            // history, or the empty-history message in place of the history.
            get { return shipTitle.text + "\n" +
                string.Join("\n", Enumerable.Range(0, FormRows)
                    .Where(i => formLabels[i].text.Length > 0)
                    .Select(i => formLabels[i].text + ": " + formValues[i].text).ToArray()) + "\n" +
                string.Join("\n", Enumerable.Range(0, LifeRows)
                    .Select(i => lifeLabels[i].text + ": " + lifeValues[i].text).ToArray()) + "\nTrade history: " +
                (historyEmpty.text.Length > 0 ? historyEmpty.text
                    : string.Join("; ", Enumerable.Range(0, HistoryRows)
                        .Where(r => histDay[r].text.Length > 0)
                        .Select(r => "day " + histDay[r].text + " " + histPort[r].text + " " + histCargo[r].text + " " + histShare[r].text).ToArray())); }
        }

        internal string HistoryPage
        {
            // Empty when the label was never built.
            get { return historyPageLabel ? historyPageLabel.text : ""; }
        }

        internal int HistoryShown
        {
            // Counts how many history rows on the current page show a day.
            get { return Enumerable.Range(0, HistoryRows).Count(r => histDay[r].text.Length > 0); }
        }

        internal static int HistoryPerPage
        {
            // One history page holds as many trips as there are history rows.
            get { return HistoryRows; }
        }

        // The coin the outline is parented onto.
        internal Transform OutlineCoin
        {
            // Null when no outline was built or it has not been moved onto a coin yet.
            get { return outline ? outline.parent : null; }
        }

        /// <summary>
        /// Returns null for a currency whose tile was not found when the book was built.
        /// </summary>
        internal Transform CoinButton(int coin) { return coins[coin]; }
    }
}
