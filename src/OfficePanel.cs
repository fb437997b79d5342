/*
 * Builds and runs the trade office screen, one shared instance cloned from the mission screen's
 * parts. Open creates and builds it on first use and destroys it if the build fails. Show resets
 * the tab, selections and route list for an office, and Hide hands control back to the player.
 * While open, Update closes the screen when its office stops being live and otherwise redraws it
 * every half second. The press handlers created in Build, and Extra for the middle button, change
 * the tab, selection or route state and redraw. The internal accessors read that state and set it,
 * each setter redrawing at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    // The trade office screen, built from the mission screen's parts: the list on the left beside
    // this office's name, and the highlighted one's name, effect and buy button on the right.
    public sealed partial class OfficePanel : MonoBehaviour
    {
        /// <summary>
        /// Text colour for rows and routes that cannot be chosen.
        /// </summary>
        internal static readonly Color Unavailable = new Color32(48, 48, 48, 255);
        /// <summary>
        /// Light grey for refused routes other than the current one.
        /// </summary>
        internal static readonly Color RefusedOnPlate = new Color32(170, 170, 170, 255);

        /// <summary>
        /// The one shared screen, null until a successful build.
        /// </summary>
        internal static OfficePanel Instance;
        GameObject root;
        Transform details;
        TextMesh title, status;
        /// <summary>
        /// The office shown, set back to 0 on hide.
        /// </summary>
        int house;
        int selected;
        /// <summary>
        /// Counts down to the next timed redraw.
        /// </summary>
        float timer;
        /// <summary>
        /// Presses before this unscaled time are ignored.
        /// </summary>
        float lockedUntil;
        const float LockFor = 0.5f;
        /// <summary>
        /// Replaced with the office's own list on each Show.
        /// </summary>
        Office.UpgradeInfo[] listed = Office.Upgrades;

        /// <summary>
        /// These indices match TabNames, and tabs 3 and 4 never pass TabShown.
        /// </summary>
        const int UpgradesTab = 0, CrewTab = 1, ItemsTab = 2, FleetTab = 5;

        /// <summary>
        /// Setting the selection redraws at once.
        /// </summary>
        internal int Selected { get => selected; set { selected = value; Refresh(); } }
        internal int Upgrades { get => listed.Length; }

        /// <summary>
        /// Eight rows, so at most eight entries are drawn.
        /// </summary>
        readonly TextMesh[] rows = new TextMesh[8];
        readonly BoxCollider[] rowBoxes = new BoxCollider[8];

        // The buttons' top edge and the status line's spot, measured at build
        float buttonsTop = -0.49f;
        /// <summary>
        /// These defaults are replaced in Measure when the close button's mesh is found.
        /// </summary>
        float statusY = -0.43f;
        float bottomStatus = -0.37f;
        float bottomFree = -0.47f;

        // The tab buttons - each the mission list's button, sized to its words
        readonly GameObject[] tabPlates = new GameObject[6];
        readonly TextMesh[] tabs = new TextMesh[6];
        readonly BoxCollider[] tabBoxes = new BoxCollider[6];
        /// <summary>
        /// Names by tab index. The Items tab opens a separate page instead of a view here.
        /// </summary>
        internal static readonly string[] TabNames = new string[] { "Upgrades", "Crew", "Items", "Regional", "Modded", "Fleet" };

        LoanAction confirm, close, extra;
        TextMesh confirmText, closeText, extraText;
        Material confirmMaterial, extraMaterial;
        /// <summary>
        /// The confirm button's lit colour, captured at build.
        /// </summary>
        Color confirmColor;

        /// <summary>
        /// The middle button: on the fleet tab it dismisses the selected ship, and on a clerk or
        /// wharf row it opens the look editor.
        /// </summary>
        void Extra()
        {
            if (Time.unscaledTime < lockedUntil) return;
            if (tab == FleetTab)
            {
                var fleet = OfficeFleet.Of(house).ToList();
                // Does nothing when no ship is selected.
                if (shipSelected >= fleet.Count) return;
                Click();
                lockedUntil = Time.unscaledTime + LockFor;
                // The first press arms and a second within 4 seconds dismisses. A press at 20.0
                // arms, one at 22.5 dismisses, and one at 24.5 would arm again. The half-second
                // lock stops a double click from doing both.
                if (Time.unscaledTime > dismissAsked + 4f)
                {
                    dismissAsked = Time.unscaledTime;
                    Refresh();
                }
                else
                {
                    dismissAsked = 0f;
                    OfficeFleet.Dismiss(fleet[shipSelected]);
                    // After a dismissal the selection returns to the first ship.
                    shipSelected = 0;
                    Refresh();
                }
                return;
            }
            if (!ClerkRow && !WharfRow) return;
            Click();
            lockedUntil = Time.unscaledTime + LockFor;
            // The clerk row edits the yard's clerk, and the wharf row edits the keeper for the
            // house.
            string message = ClerkRow ? ClerkLook.Edit(OfficeSites.Site(house)) : ClerkLook.EditKeeper(house);
            // A non-null message is shown as a notice.
            if (message != null) Notice.Show(message);
        }

        const float StatusGap = 0.02f;
        const int RouteMax = 5;
        const float RouteX = -0.35f, RouteW = 0.74f, RouteH = 0.12f, RouteGap = 0.015f;
        bool routeOpen;

        const float TabY = 0.67f, TabH = 0.135f, TabPad = 0.065f, TabGap = 0.025f;

        // The labels' lift above their plates
        const float TabLabelLift = 0.018f;
        Material tabOnMat, tabOffMat;
        int tab;
        int crewSelected;
        int shipSelected;
        /// <summary>
        /// 0 means no dismissal is pending.
        /// </summary>
        float dismissAsked;

        /// <summary>
        /// Choosing a ship disarms the dismissal and closes the list.
        /// </summary>
        internal int ShipSelected { get => shipSelected; set { shipSelected = value; dismissAsked = 0f; routeOpen = false; Refresh(); } }

        /// <summary>
        /// Upgrades always show. Crew and Items need their upgrade working, Crew also needs
        /// OfficeCrew.Available, and Fleet only needs its upgrade owned.
        /// </summary>
        bool TabShown(int t) => t == UpgradesTab || (t == CrewTab && Office.Working(house, OfficeUpgrade.Crew) && OfficeCrew.Available)
            || (t == ItemsTab && Office.Working(house, OfficeUpgrade.Items))
            || (t == FleetTab && Office.Has(house, OfficeUpgrade.Fleet));
        string TabName(int t) => TabNames[t];
        internal int Tab { get => tab; set { tab = value; Refresh(); } }
        internal int CrewSelected { get => crewSelected; set { crewSelected = value; Refresh(); } }
        List<OfficeCrew.Candidate> candidates = new List<OfficeCrew.Candidate>();
        /// <summary>
        /// -1 matches no period, so the next crew view fetches candidates.
        /// </summary>
        int candidatesPeriod = -1;
        internal List<OfficeCrew.Candidate> Candidates => candidates;

        /// <summary>
        /// Set by SetInfo: the shrink step used and the body's line count.
        /// </summary>
        internal float InfoShrink { get; private set; } = 1f;
        internal int InfoLines { get; private set; }
        internal string InfoTitle => infoTitle ? infoTitle.text : "";
        internal string Corner => infoCorner ? infoCorner.text : "";

        internal bool RouteOpen => routeOpen;
        /// <summary>
        /// The labels of the routes now drawn.
        /// </summary>
        internal string[] RouteLabels => routeTexts.Where(t => t && t.text.Length > 0).Select(t => t.text).ToArray();
        /// <summary>
        /// The index of the visible plate with the lit material. It is -1 when none is lit or no
        /// lit material was found.
        /// </summary>
        internal int RouteChosen
        {
            get
            {
                for (int i = 0; i < RouteMax; i++)
                {
                    var mr = routePlates[i] && routePlates[i].activeSelf
                        ? routePlates[i].GetComponentInChildren<MeshRenderer>(true) : null;
                    if (mr && tabOnMat && mr.sharedMaterial == tabOnMat) return i;
                }
                return -1;
            }
        }
        /// <summary>
        /// Uses the plate's action when one was made, else the label's. Both call PickRoute.
        /// </summary>
        internal void ClickRoute(int r)
        {
            if (r < 0 || r >= RouteMax) return;
            if (routeActions[r]) routeActions[r].OnActivate();
            else routeLabelActions[r].OnActivate();
        }

        readonly UnityEngine.GameObject[] routePlates = new UnityEngine.GameObject[RouteMax];
        readonly TextMesh[] routeTexts = new TextMesh[RouteMax];
        readonly BoxCollider[] routeBoxes = new BoxCollider[RouteMax];
        readonly LoanAction[] routeActions = new LoanAction[RouteMax];
        readonly LoanAction[] routeLabelActions = new LoanAction[RouteMax];
        /// <summary>
        /// The kinds last drawn, empty until routes are shown.
        /// </summary>
        int[] routeKinds = Array.Empty<int>();

        internal float ButtonsTop => buttonsTop;
        const float InfoTitleTop = 0.565f, InfoTop = 0.445f, InfoWidth = 0.78f, TitleWidth = 0.85f;
        const float CornerX = -0.72f, CornerGap = 0.04f;
        TextMesh infoTitle, infoText, infoPrice, infoCorner;
        Vector3 infoScale;

        /// <summary>
        /// True only for an owned clerk on the selected row.
        /// </summary>
        bool ClerkRow => selected < listed.Length && listed[selected].Bit == OfficeUpgrade.Clerk
            && Office.Has(house, OfficeUpgrade.Clerk);

        bool WharfRow => selected < listed.Length && listed[selected].Bit == OfficeUpgrade.Wharf
            && Office.Has(house, OfficeUpgrade.Wharf);

        /// <summary>
        /// True only while a built instance's root is active.
        /// </summary>
        internal static bool IsOpen => (bool)Instance && Instance.root && Instance.root.activeSelf;
        internal static bool IsOpenFor(int h) => IsOpen && Instance.house == h;

        internal static void Open(int h)
        {
            // Nothing opens for an office that is not live.
            if (!Office.Live(h)) return;
            if (!Instance || !Instance.root)
            {
                // The screen is built under the same parent as the currency exchange screen, and
                // not at all without it.
                Transform canvas = CurrencyExchangeUI.instance ? CurrencyExchangeUI.instance.transform.parent : null;
                if (!canvas) return;
                var holder = new GameObject("trade office UI");
                holder.layer = canvas.gameObject.layer;
                holder.transform.SetParent(canvas, false);
                // Kept inactive until Show turns it on.
                holder.SetActive(false);
                Instance = holder.AddComponent<OfficePanel>();
                // Half-built is destroyed - else each reopening stacks another copy
                if (!Instance.Build(holder)) { Destroy(holder); Instance = null; return; }
            }
            // Each open, new or reused, resets the screen for the office.
            Instance.Show(h);
        }

        internal static void Close() { if (IsOpen) Instance.Hide(); }

        // Built once, from the mission screen's own parts
        bool Build(GameObject holder)
        {
            root = holder;
            // Everything is looked up by name under the sibling mission screen.
            Transform mission = root.transform.parent.Find("mission UI");
            Transform bg = mission ? mission.Find("mission_details_UI_bg") : null;
            Transform missionDetails = bg ? bg.Find("details UI") : null;
            Transform nameParts = missionDetails ? missionDetails.Find("text name") : null;
            Transform textParts = missionDetails ? missionDetails.Cast<Transform>().FirstOrDefault(t => t.name == "static text") : null;
            Transform buttonParts = missionDetails ? missionDetails.Find("text (destination)") : null;
            Transform buttons = missionDetails ? missionDetails.Cast<Transform>().FirstOrDefault(t => t.name == "accept/cancel button") : null;
            // Returning false makes Open destroy the holder.
            if (!nameParts || !textParts || !buttonParts || !buttons)
            { Plugin.Log.LogWarning("Trade office scroll: mission screen parts not found"); return false; }

            // The mission screen's backing alone, its children taken off, set wider
            var scrollBg = UnityEngine.Object.Instantiate(bg.gameObject, root.transform);
            scrollBg.name = "trade office scroll bg";
            // Children are destroyed at once so later lookups do not find them.
            foreach (var ui in scrollBg.transform.Cast<Transform>().ToArray())
                UnityEngine.Object.DestroyImmediate(ui.gameObject);
            scrollBg.transform.localPosition = new Vector3(-0.22f, -0.008f, -0.167f);
            scrollBg.transform.localRotation = new Quaternion(-0.707107f, 0, 0, 0.707107f);
            scrollBg.transform.localScale = new Vector3(0.658913f, 1f, 1f);
            scrollBg.SetActive(true);

            // All positions on this screen are in this frame.
            details = new GameObject("details UI").transform;
            details.gameObject.layer = scrollBg.layer;
            details.SetParent(scrollBg.transform, false);
            details.localPosition = new Vector3(-0.167f, -0.005f, -0.182f);
            details.localScale = new Vector3(0.409766f, 0.270000f, 0.270002f);
            var textScale = new Vector3(0.0068f, 0.0085f, 0.0085f);
            title = Text(nameParts, details, "title", 0f, 0.851f, 0.648f, null, null, null, 1.5f);

            // The tabs - the mission list's button, lit on the chosen one - each with its printed child taken off
            Transform listButton = mission ? mission.Find("current mission buttons/page buttons/mission button (local)") : null;
            // Without the mission list's button the tab materials stay null and plates keep their
            // own material.
            var localButton = MissionListUI.instance ? Fields.Get<GPButtonMissionListWorld>(MissionListUI.instance, "localButton") : null;
            tabOnMat = localButton ? localButton.activeMat : null;
            tabOffMat = localButton ? localButton.inactiveMat : null;
            for (int i = 0; i < tabs.Length; i++)
            {
                // Each press keeps its own tab index.
                int t = i;
                Action press = () =>
                {
                    Click();
                    // The house is read before Hide resets it, then the Items page opens in place
                    // of this screen.
                    if (t == ItemsTab) { int at = house; Hide(); OfficeItemsPage.Open(at, 0); return; }
                    tab = t; routeOpen = false; Refresh();
                };
                // The starting spots are replaced by Refresh.
                tabs[i] = Text(buttonParts, details, "tab " + i, 0.676f - 0.27f * i, TabY, 0.648f, textScale * 1.6f,
                    TextAnchor.MiddleCenter, TextAlignment.Center, 0.32f);
                tabBoxes[i] = tabs[i].gameObject.AddComponent<BoxCollider>();
                var act = tabs[i].gameObject.AddComponent<LoanAction>();
                act.action = press;
                act.lookText = "";
                // Plates exist only when the mission list's button is found. Otherwise tabs are
                // text alone.
                if (listButton)
                {
                    var clone = OfficeUiParts.Clone(listButton.gameObject, details, true);
                    clone.name = "tab plate " + i;
                    var ui = clone.transform.Find("text");
                    if (ui) UnityEngine.Object.DestroyImmediate(ui.gameObject);
                    var trigger = clone.transform.Find("bg+trigger");
                    // The plate and its label run the same press.
                    if (trigger) OfficeUiParts.Action(trigger.gameObject, press, TabNames[i]);
                    clone.SetActive(false);
                    tabPlates[i] = clone;
                }
            }
            // The route choices, lit when the ship flies them
            for (int i = 0; i < RouteMax; i++)
            {
                int r = i;
                Action press = () => PickRoute(r);
                // The y of 0 is replaced in ShowRoutes.
                routeTexts[i] = Text(buttonParts, details, "route " + i, RouteX, 0f, 0.648f, textScale * 1.6f,
                    TextAnchor.MiddleCenter, TextAlignment.Center, 0.61f);
                routeBoxes[i] = routeTexts[i].gameObject.AddComponent<BoxCollider>();
                // Route boxes stay off until routes are shown.
                routeBoxes[i].enabled = false;
                routeLabelActions[i] = routeTexts[i].gameObject.AddComponent<LoanAction>();
                routeLabelActions[i].action = press;
                routeLabelActions[i].lookText = "";
                if (listButton)
                {
                    var clone = OfficeUiParts.Clone(listButton.gameObject, details, true);
                    clone.name = "route plate " + i;
                    var ui = clone.transform.Find("text");
                    if (ui) UnityEngine.Object.DestroyImmediate(ui.gameObject);
                    var trigger = clone.transform.Find("bg+trigger");
                    if (trigger) routeActions[i] = OfficeUiParts.Action(trigger.gameObject, press, "");
                    clone.SetActive(false);
                    routePlates[i] = clone;
                }
            }

            // The rows on the left
            for (int i = 0; i < rows.Length; i++)
            {
                int index = i;
                // Rows are 0.11 apart from y 0.53, so the eighth sits at -0.24.
                rows[i] = Text(buttonParts, details, "row " + i, 0.676f, 0.53f - 0.11f * i, 0.648f, null,
                    TextAnchor.UpperLeft, TextAlignment.Left, 0.62f);
                rowBoxes[i] = rows[i].gameObject.AddComponent<BoxCollider>();
                // Captures its own index
                Action press = () => { if (tab == FleetTab) { shipSelected = index; dismissAsked = 0f; } else if (tab == CrewTab) crewSelected = index; else selected = index; routeOpen = false; Click(); Refresh(); };
                // A row press sets only the current tab's selection, clears a pending dismissal on
                // the fleet tab, closes the list and redraws.
                var act = rows[i].gameObject.AddComponent<LoanAction>();
                act.action = press;
                act.lookText = "Select";
            }
            infoTitle = Text(textParts, details, "info title", StatusGap, InfoTitleTop, 0.648f, null, TextAnchor.UpperLeft, TextAlignment.Left, TitleWidth);
            infoText = Text(textParts, details, "info text", StatusGap, InfoTop, 0.648f, textScale, TextAnchor.UpperLeft, TextAlignment.Left, TitleWidth);
            // The body's unshrunk scale, which SetInfo's steps multiply.
            infoScale = infoText.transform.localScale;
            infoPrice = Text(buttonParts, details, "info price", StatusGap, 0.05f, 0.648f, null, TextAnchor.UpperLeft, TextAlignment.Left, TitleWidth);
            infoCorner = Text(buttonParts, details, "info corner", CornerX, InfoTitleTop, 0.648f, null, TextAnchor.UpperRight, TextAlignment.Right, 0.3f);
            // Its y is moved in Measure.
            status = Text(buttonParts, details, "status", 0f, -0.32f, 0.648f, null, TextAnchor.MiddleCenter, TextAlignment.Center, 1.55f);
            close = Button(buttons, "close", 0.49f, () => { Click(); Hide(); }, out closeText, out _);
            extra = Button(buttons, "extra", 0f, Extra, out extraText, out extraMaterial);
            confirm = Button(buttons, "confirm", -0.49f, Confirm, out confirmText, out confirmMaterial);
            foreach (var button in new[] { close, extra, confirm })
                button.transform.parent.localScale = Vector3.Scale(button.transform.parent.localScale, new Vector3(0.7f, 0.7f, 1f));
            closeText.text = "Close";
            close.lookText = "Close";
            // The extra button's words fit the wider of its labels
            var extraFit = extraText.gameObject.AddComponent<LoanTextFit>();
            extraFit.originalScale = extraText.transform.localScale;
            // The limit is the wider of "Keeper's look" and "Sure? Dismiss".
            extraFit.maxWidth = Mathf.Max(BookUI.MeasureLine(extraText, "Keeper's look"), BookUI.MeasureLine(extraText, "Sure? Dismiss"));
            // White stands in as the lit colour when the material has no _Color.
            confirmColor = confirmMaterial.HasProperty("_Color") ? confirmMaterial.color : Color.white;
            // Must run after the close button and status line exist.
            Measure();
            return true;
        }

        // The buttons' top edge, and from it the status line's place and the lowest the info may reach
        void Measure()
        {
            var buttonMesh = close ? close.GetComponent<MeshRenderer>() : null;
            var mesh = buttonMesh ? buttonMesh.GetComponent<MeshFilter>() : null;
            // The top edge is read from the close button's bounds only when it has a mesh.
            if (mesh && mesh.sharedMesh) buttonsTop = BookUI.InFrameBounds(buttonMesh, details).max.y;
            float statusHeight = LineHeight(status);
            statusY = buttonsTop + StatusGap + statusHeight / 2f;
            bottomStatus = statusY + statusHeight / 2f + StatusGap;
            bottomFree = buttonsTop + StatusGap;
            var p = status.transform.localPosition;
            status.transform.localPosition = new Vector3(p.x, statusY, p.z);
        }

        // A text line copied from the screen's own, placed, and fitted to a width when one is given
        static TextMesh Text(Transform source, Transform parent, string name, float x, float y,
            float z, Vector3? scale, TextAnchor? anchor, TextAlignment? alignment, float width)
        {
            var holder = GameText.Bare(source.gameObject, parent, name);
            holder.transform.localPosition = new Vector3(x, y, z);
            holder.transform.localRotation = source.localRotation;
            holder.transform.localScale = scale ?? source.localScale;
            var text = holder.GetComponent<TextMesh>();
            // A copied line starts empty and black.
            text.text = "";
            text.color = Color.black;
            if (anchor.HasValue) text.anchor = anchor.Value;
            if (alignment.HasValue) text.alignment = alignment.Value;
            // A width of 0 or less adds no fitting.
            if (width > 0f)
            {
                var fit = holder.AddComponent<LoanTextFit>();
                fit.originalScale = holder.transform.localScale;
                fit.maxWidth = width;
            }
            holder.SetActive(true);
            return text;
        }

        // A copy of the mission screen's button at a place, its plate stripped to mesh and collider,
        // with a material of its own
        LoanAction Button(Transform source, string name, float x, Action action, out TextMesh text, out Material material)
        {
            var holder = UnityEngine.Object.Instantiate(source.gameObject, details);
            holder.name = name;
            // Every button sits on one line and differs only in x.
            holder.transform.localPosition = new Vector3(x, -0.602f, 0.639f);
            foreach (string child in new[] { "bg ", "text (mission count)", "bg (mission count)" })
            {
                var unwanted = holder.transform.Find(child);
                if (unwanted) UnityEngine.Object.DestroyImmediate(unwanted.gameObject);
            }
            var plate = holder.transform.Find("bg+trigger");
            // Only the transform, mesh, renderer and collider stay, and a LoanAction is added as
            // the sole handler.
            foreach (var part in plate.GetComponents<Component>())
                if (!(part is Transform || part is MeshFilter || part is MeshRenderer || part is Collider))
                    UnityEngine.Object.DestroyImmediate(part);
            var act = plate.gameObject.AddComponent<LoanAction>();
            act.action = action;

            // Its own material, so its colour changes alone
            var paper = plate.GetComponent<MeshRenderer>();
            // A copy, so greying one button leaves the others alone. It is handed to the
            // LoanAction as its own.
            material = new Material(paper.sharedMaterial);
            paper.sharedMaterial = material;
            act.ownedMaterial = material;
            text = plate.transform.Find("text").GetComponent<TextMesh>();
            text.color = Color.black;
            holder.SetActive(true);
            return act;
        }

        static void Click()
        {
            // Plays nothing without a sound player.
            if (UISoundPlayer.instance) UISoundPlayer.instance.PlayUIClickSound();
        }

        void Show(int h)
        {
            // Only one of the office screens at a time
            TreasuryBook.Close();
            OfficeItemsPage.Close();
            house = h;
            listed = Office.ListedAt(h);
            // Selects the first upgrade not owned. When all are owned, FindIndex gives -1 and the
            // first row is selected.
            selected = Math.Max(0, Array.FindIndex(listed, u => !Office.Has(h, u.Bit)));
            tab = UpgradesTab;
            crewSelected = 0;
            shipSelected = 0;
            // The next crew view fetches candidates again.
            candidatesPeriod = -1;
            routeOpen = false;
            // Player control is switched only when the screen becomes visible, so showing another
            // office while open does not switch it twice.
            if (!root.activeSelf)
            {
                MouseLook.ToggleMouseLookAndCursor(false);
                root.SetActive(true);
                Refs.SetPlayerControl(false);
            }
            // Zero lets the next Update redraw as well.
            timer = 0f;
            Refresh();
        }

        void Hide()
        {
            // Hiding twice changes nothing.
            if (!root.activeSelf) return;
            root.SetActive(false);
            MouseLook.ToggleMouseLookAndCursor(true);
            Refs.SetPlayerControl(true);
            house = 0;
        }

        void Update()
        {
            // Closes when the office is gone
            if (!root || !root.activeSelf) return;
            // An office that stops being live closes the screen.
            if (!Office.Live(house)) { Hide(); return; }

            // The timer runs on unscaled time.
            if ((timer -= Time.unscaledDeltaTime) > 0f) return;

            // Refreshed every half second
            timer = 0.5f;
            Refresh();
        }
    }
}
