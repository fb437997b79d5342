/*
 * Orders mission lists for the mission board by a chosen sort and region, and adds two kinds of
 * controls built by cloning the game's own plates: sort and region dropdowns on the board, and
 * crate-count arrows on the mission page. Board holds the chosen sort and region as shared static
 * state. BoardUI's picks write that state, call Board.Changed to drop cached views, and ask the
 * list to reset its page so the new order is used. Harmony prefixes and postfixes hand the
 * office's update, mission generation, acceptance limits and delivery gold and reputation to
 * Missions, with the good being delivered marked while Deliver runs. When Postal Expansion is
 * loaded, its mission list is reordered in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace EconomyOverhaul
{
    /// <summary>One order for every mission list the board shows.</summary>
    internal static class Board
    {
        /// <summary>
        /// Region -1 maps to the first entry of Rules.BoardRegionNames, because Refresh indexes the
        /// names with Region + 1.
        /// </summary>
        internal static Rules.BoardSort Sort = Rules.BoardSort.PerMile;
        internal static int Region = -1;
        /// <summary>
        /// Bumped by Changed; a cached view is reused only while its stored stamp equals this.
        /// </summary>
        private static int stamp;
        /// <summary>
        /// Keyed by the list object itself, since List&lt;T&gt; keeps reference equality; each
        /// entry holds the stamp and element count from when the view was ordered.
        /// </summary>
        private static readonly Dictionary<List<Mission>, (int Stamp, int Count,
            List<Mission> View)> views = new Dictionary<List<Mission>, (int, int, List<Mission>)>();
        /// <summary>Each list keeps its order until this is called.</summary>
        internal static void Changed()
        {
            // Clearing drops every cached view, so each list is ordered afresh on its next View
            // call.
            stamp = stamp + 1;
            views.Clear();
        }
        internal static List<Mission> View(List<Mission> list)
        {
            // A null list gets a new empty list that is not cached.
            if (list == null) return new List<Mission>();
            (int s, int c, List<Mission> v) entry;
            // The count check catches lists that grew or shrank. For example, a view cached for 5
            // missions is rebuilt once the list holds 6.
            if (views.TryGetValue(list, out entry) && entry.s == stamp && entry.c == list.Count)
                return entry.v;
            // The view is a separate list, and the caller's list keeps its own order; InPlace
            // rewrites the list instead.
            var view = Ordered(list);
            views[list] = (stamp, list.Count, view);
            return view;
        }
        internal static List<Mission> Ordered(List<Mission> list)
        {
            // Null missions and missions without a destination port are dropped, so a view can be
            // shorter than its source list.
            var live = list.Where(m => m != null && m.destinationPort).ToList();
            // Keys and reputations are built in the same order as live, so the indices returned by
            // Rules.BoardOrder map straight back into live.
            var totals = live.Select(Key).ToArray();
            var reps = live.Select(m => MarketEntry.Reputations.Account(m.destinationPort)).ToArray();
            return Rules.BoardOrder(totals, reps, Region).Select(i => live[i]).ToList();
        }
        internal static void InPlace(List<Mission> list)
        {
            if (list == null) return;
            // The ordered copy is made before Clear, so clearing the source doesn't empty it;
            // dropped missions vanish from the source list.
            var ordered = Ordered(list);
            list.Clear();
            list.AddRange(ordered);
        }
        internal static float Rate(int region)
        {
            // Falls back to 1 when there is no market, no price array, an out-of-range region or a
            // non-positive price. For example, region 3 with only 2 prices gives 1.
            return CurrencyMarket.instance && CurrencyMarket.instance.currentPrices != null
                && region >= 0 && region < CurrencyMarket.instance.currentPrices.Length
                && CurrencyMarket.instance.currentPrices[region] > 0f
                ? CurrencyMarket.instance.currentPrices[region] : 1f;
        }
        internal static double RealTotal(Mission m)
        {
            // Needs a destination port, which Ordered guarantees by filtering.
            return Rules.RealValue(Missions.OfferedTotal(m), Rate((int)m.destinationPort.region));
        }
        /// <summary>
        /// Bound once when the type initialises, so every later call reuses the same delegate.
        /// </summary>
        private static readonly Func<Mission, int> GameRep = AccessTools.MethodDelegate<Func<Mission, int>>(
            AccessTools.Method(typeof(Mission), "GetDeliveryRep"));
        /// <summary>The game's delivery reputation times the number of goods offered.</summary>
        internal static int Reputation(Mission m)
        {
            // For example, a delivery reputation of 4 with 3 goods offered gives 12.
            return GameRep(m) * Missions.OfferedCount(m);
        }
        private static double Key(Mission m)
        {
            // Reputation is computed only for the Reputation sort; every other sort passes 0.
            return Rules.BoardKey(Sort, RealTotal(m), m.distance,
                Sort == Rules.BoardSort.Reputation ? Reputation(m) : 0);
        }
    }
    /// <summary>The mission board's two dropdowns, each a chosen plate over a list of
    /// others below. Picking one remakes the missions page.</summary>
    internal sealed class BoardUI : MonoBehaviour
    {
        /// <summary>
        /// Fallback centre x for both dropdowns, used when the room left of the list can't be
        /// measured.
        /// </summary>
        internal const float X = 0.4f;
        internal const float SortY = 0.19f;
        internal const float RegionY = 0.12f;
        /// <summary>
        /// Vertical distance between stacked plates: choice i sits at y - Step * (i + 1).
        /// </summary>
        internal const float Step = 0.049f;
        /// <summary>
        /// Largest share of the source plate's width a dropdown plate may take.
        /// </summary>
        internal const float Width = 0.62f;
        /// <summary>
        /// Grey level for choices that are not the current one.
        /// </summary>
        internal const float Shade = 0.78f;
        /// <summary>The gap between the board's list and the dropdowns.</summary>
        internal const float ListGap = 0.016f;
        /// <summary>
        /// Fraction of the camera's pixel width kept between the screen's left edge and the
        /// dropdowns.
        /// </summary>
        internal const float EdgeMargin = 0.02f;
        internal const float MinWidth = 0.3f;
        /// <summary>
        /// Points to the component on the most recently opened list.
        /// </summary>
        internal static BoardUI Instance;
        /// <summary>
        /// One dropdown: a head plate that toggles it, and one hidden choice plate per name.
        /// </summary>
        internal sealed class Drop
        {
            internal GameObject head;
            internal TextMesh headText;
            internal bool open;
            internal readonly List<(GameObject Root, TextMesh Text, Material Plate,
                LoanAction Action)> choices = new List<(GameObject, TextMesh, Material, LoanAction)>();
        }
        internal Drop SortDrop;
        internal Drop RegionDrop;
        private readonly List<GameObject> made = new List<GameObject>();
        /// <summary>
        /// NaN until Build runs; Opened compares it with the newly measured room.
        /// </summary>
        private float builtRoom = float.NaN;
        private MissionListUI ui;
        /// <summary>
        /// Once Build fails on this component, later openings do nothing.
        /// </summary>
        private bool failed;
        private bool narrowLogged;
        internal static void Opened(MissionListUI ui)
        {
            if (Startup.BlocksGameplay || !ui) return;
            // The component is reused across openings of the same list.
            var board = ui.GetComponent<BoardUI>() ?? ui.gameObject.AddComponent<BoardUI>();
            Instance = board;
            if (board.failed) return;
            float listLeft;
            float room = Room(ui, out listLeft);
            // Rebuilds when the room moved by 0.002 or more, or when exactly one of the two values
            // is NaN. For example, 0.501 against 0.5 keeps the plates; NaN against 0.5 rebuilds;
            // NaN against NaN keeps them.
            if (board.SortDrop != null && (!float.IsNaN(room) || !float.IsNaN(board.builtRoom))
                && !(Mathf.Abs(room - board.builtRoom) < 0.002f))
                board.Unmake();
            // Runs on first opening or after Unmake; a failure marks the board as failed for good.
            if (board.SortDrop == null && !board.Build(ui, room, listLeft))
            {
                board.failed = true;
                Plugin.Log.LogWarning("EconomyOverhaul: the mission board's plates were not found; no sort or region dropdown.");
                return;
            }
            // Each opening starts with both lists closed.
            board.Close();
            board.Refresh();
        }
        /// <summary>The room between the screen's left edge and the board's list, in the
        /// board's own frame.</summary>
        internal static float Room(MissionListUI list, out float listLeft)
        {
            // Stays 0 whenever NaN is returned early.
            listLeft = 0f;
            var page = Fields.Get<GameObject>(list, "pageButtons");
            if (!page || !page.transform.parent) return float.NaN;
            var frame = page.transform;
            var back = OfficeUiParts.Find(frame.parent, "mission button (back)");
            var plate = back ? back.Find("bg+trigger") : null;
            var mesh = plate ? plate.GetComponent<MeshRenderer>() : null;
            if (!mesh || !mesh.GetComponent<MeshFilter>()) return float.NaN;
            // The back plate's max.x, widened below by the welcome meshes, is taken as the list's
            // edge toward the screen's left. Room later subtracts it from the screen-edge point,
            // so this frame's x grows toward that edge.
            listLeft = BookUI.InFrameBounds(mesh, frame).max.x;
            var welcome = Fields.Get<GameObject>(list, "portWelcome");
            if (welcome)
                foreach (var r in welcome.GetComponentsInChildren<MeshRenderer>(true))
                    if (r.GetComponent<MeshFilter>())
                        listLeft = Mathf.Max(listLeft, BookUI.InFrameBounds(r, frame).max.x);
            var ui = GameObject.Find("UI camera");
            var cam = ui ? ui.GetComponent<Camera>() : null;
            if (!cam) cam = Camera.main;
            if (!cam) return float.NaN;
            // A point on the list's edge, at the sort row's height and the back plate's depth.
            var point = frame.TransformPoint(new Vector3(listLeft, SortY, back.localPosition.z));
            // A ray from a pixel EdgeMargin of the width in from the left, at the same screen
            // height. For example, 1920 pixels gives 38.4 pixels in.
            var ray = cam.ScreenPointToRay(new Vector3(
                cam.pixelRect.xMin + cam.pixelWidth * EdgeMargin, cam.WorldToScreenPoint(point).y, 0f));
            float along;
            // The plane through the point, facing the frame's forward, is the board's own plane; a
            // ray parallel to it gives NaN.
            if (!new Plane(frame.TransformDirection(Vector3.forward), point).Raycast(ray, out along))
                return float.NaN;
            // The hit's x minus the list edge and ListGap; this is negative when the list already
            // reaches past the margin.
            return frame.InverseTransformPoint(ray.GetPoint(along)).x - listLeft - ListGap;
        }
        private void Unmake()
        {
            // Destroys every clone, then nulls the drops so Opened's next Build makes them anew.
            foreach (var o in made) if (o) Destroy(o);
            made.Clear();
            SortDrop = RegionDrop = null;
        }
        private bool Build(MissionListUI list, float room, float listLeft)
        {
            ui = list;
            var root = Fields.Get<GameObject>(list, "pageButtons");
            if (!root || !root.transform.parent) return false;
            var back = OfficeUiParts.Find(root.transform.parent, "mission button (back)");
            if (!back) return false;
            var source = back.Find("bg+trigger"); /* the list's own plate */
            var sourceMesh = source ? source.GetComponent<MeshRenderer>() : null;
            if (!sourceMesh || !sourceMesh.GetComponent<MeshFilter>()) return false;
            // Width of the source plate along the frame's x, the base for the share below.
            float sourceWidth = BookUI.InFrameBounds(sourceMesh, root.transform).size.x;
            /* Within the room left of the list, never wider than the set share of the
               plate, and held off the list by a small gap. */
            float share = Width;
            float x = X;
            if (!float.IsNaN(room) && sourceWidth > 0f)
            {
                // For example, room 0.2 and width 0.5 give a share of 0.4 and x = listLeft + 0.016
                // + 0.1, the scaled plate's centre. Room 0.1 gives 0.2, which clamps to 0.3 and is
                // logged once.
                share = Mathf.Clamp(room / sourceWidth, MinWidth, Width);
                x = listLeft + ListGap + sourceWidth * share / 2f;
                if (room / sourceWidth < MinWidth && !narrowLogged)
                {
                    narrowLogged = true;
                    Plugin.Log.LogInfo("EconomyOverhaul: little room left of the mission board on this screen (" + (room / sourceWidth * 100f).ToString("F0") + "% of a row): its dropdowns may run off the screen's edge.");
                }
            }
            // Kept for Opened's rebuild check.
            builtRoom = room;
            SortDrop = Make(root.transform, back, "sort", x, SortY, share, Rules.BoardSortNames.Length,
                pick: i => Pick(true, i), toggle: () => Toggle(true));
            RegionDrop = Make(root.transform, back, "region", x, RegionY, share, Rules.BoardRegionNames.Length,
                pick: i => Pick(false, i), toggle: () => Toggle(false));
            // If either Make returns null, Build fails; any clones already made stay in made.
            return SortDrop != null && RegionDrop != null;
        }
        private Drop Make(Transform parent, Transform source, string name, float x, float y,
            float share, int count, Action<int> pick, Action toggle)
        {
            var drop = new Drop();
            var head = Plate(parent, source, "EconomyOverhaul " + name, x, y, share, toggle);
            // A failed Plate returns the default tuple, whose Root is null.
            if (head.Root == null) return null;
            made.Add(head.Root);
            drop.head = head.Root;
            drop.headText = head.Text;
            for (int i = 0; i < count; i++)
            {
                // Each lambda needs its own copy, because the for loop shares one variable i
                // across passes.
                int captured = i;
                // Choices stack down from the head. For example, with sort at 0.19 they sit at
                // 0.141, 0.092 and so on.
                var choice = Plate(parent, source, "EconomyOverhaul " + name + " choice " + i, x,
                    y - Step * (i + 1), share, () => pick(captured));
                if (choice.Root == null) return null;
                made.Add(choice.Root);
                // Hidden until Show opens this dropdown.
                choice.Root.SetActive(false);
                drop.choices.Add(choice);
            }
            return drop;
        }
        /// <summary>One of the board's own plates, cloned and held to the given share of
        /// its width, with its own material and a label fit to the plate.</summary>
        private static (GameObject Root, TextMesh Text, Material Plate, LoanAction Action) Plate(
            Transform parent, Transform source, string name, float x, float y, float share, Action action)
        {
            var root = OfficeUiParts.Clone(source.gameObject, parent, false);
            root.name = name;
            root.transform.localPosition = new Vector3(x, y, source.localPosition.z);
            var back = root.transform.Find("bg+trigger");
            var text = root.transform.Find("text") ? root.transform.Find("text").GetComponent<TextMesh>() : null;
            var mesh = back ? back.GetComponent<MeshRenderer>() : null;
            // A clone without the expected parts is destroyed, and the default tuple tells Make to
            // fail.
            if (!back || !text || !mesh || !back.GetComponent<Collider>())
            {
                Destroy(root);
                return default;
            }
            var scale = back.localScale;
            /* The local axis that lies most along the frame's x. */
            int axis = 0;
            float best = -1f;
            // Picks the local axis whose rotated direction has the largest x part; a tie keeps the
            // earlier axis. For example, a 90° turn about z maps local up onto x, so axis 1 is
            // chosen.
            for (int n = 0; n < 3; n++)
            {
                var direction = back.localRotation * (n == 0 ? Vector3.right : n == 1 ? Vector3.up : Vector3.forward);
                if (Mathf.Abs(direction.x) > best)
                {
                    best = Mathf.Abs(direction.x);
                    axis = n;
                }
            }
            scale[axis] *= share;
            back.localScale = scale;
            var mesh2 = back.GetComponent<MeshFilter>() ? back.GetComponent<MeshFilter>().sharedMesh : null;
            // The plate's width after scaling: the mesh's bound size on that axis times the new
            // scale.
            float extent = mesh2 ? mesh2.bounds.size[axis] * scale[axis] : 0f;
            if (mesh2)
            {
                var p = root.transform.localPosition;
                // Shrinking happens about the pivot, so the root is shifted by the gap between the
                // plate's measured centre and x; this centres the plate itself on x.
                p.x += x - BookUI.InFrameBounds(mesh, parent).center.x;
                root.transform.localPosition = p;
            }
            // Each plate gets its own material copy, so Show can tint one choice without tinting
            // the others. It is then handed to the action as ownedMaterial.
            var plate = new Material(mesh.sharedMaterial);
            mesh.sharedMaterial = plate;
            // Each click plays the click and then runs the given action.
            var act = OfficeUiParts.Action(back.gameObject, () => { OfficeUiParts.Click(); action(); }, "");
            act.ownedMaterial = plate;
            text.color = Color.black;
            // Cleared here; Refresh and Show write the labels.
            text.text = "";
            if (extent > 0f)
            {
                // An existing LoanTextFit on the clone is reused. The label may take 90% of the
                // plate: extent 0.3 gives 0.27.
                var fit = text.GetComponent<LoanTextFit>() ?? text.gameObject.AddComponent<LoanTextFit>();
                fit.originalScale = text.transform.localScale;
                fit.maxWidth = extent * 0.9f;
            }
            return (root, text, plate, act);
        }
        private void Toggle(bool sort)
        {
            var d = sort ? SortDrop : RegionDrop;
            // The state is read before Close, so clicking an open head closes it and opening one
            // dropdown closes the other.
            bool was = d.open;
            Close();
            d.open = !was;
            Refresh();
        }
        private void Pick(bool sort, int i)
        {
            // The choice index follows Rules.BoardSortNames, in the enum's order.
            if (sort) Board.Sort = (Rules.BoardSort)i;
            else Board.Region = i - 1 /* the list offsets Region by one */;
            // Invalidates cached views so the reset page below uses the new order.
            Board.Changed();
            Close();
            Refresh();
            // The page is rebuilt only while a port dude is set on the list.
            if (ui && Fields.Get<PortDude>(ui, "currentPortDude")) ui.ResetPage();
        }
        internal void Close()
        {
            if (SortDrop != null) SortDrop.open = false;
            if (RegionDrop != null) RegionDrop.open = false;
        }
        internal void Refresh()
        {
            if (SortDrop == null || RegionDrop == null) return;
            SortDrop.headText.text = "Sort: " + Rules.BoardSortNames[(int)Board.Sort];
            RegionDrop.headText.text = "Region: " + Rules.BoardRegionNames[Board.Region + 1];
            Show(SortDrop, (int)Board.Sort, Rules.BoardSortNames);
            Show(RegionDrop, Board.Region + 1, Rules.BoardRegionNames);
            /* The region head hides while the sort list is open over it. */
            RegionDrop.head.SetActive(!SortDrop.open);
        }
        private static void Show(Drop d, int chosen, string[] names)
        {
            for (int i = 0; i < d.choices.Count; i++)
            {
                var c = d.choices[i];
                c.Text.text = names[i];
                // The current choice is white and the rest Shade grey; materials without _Color
                // are left as they are.
                if (c.Plate && c.Plate.HasProperty("_Color"))
                    c.Plate.color = i == chosen ? Color.white : new Color(Shade, Shade, Shade, 1f);
                // SetActive is called only when the state actually differs.
                if (c.Root.activeSelf != d.open) c.Root.SetActive(d.open);
            }
        }
        /// <summary>
        /// Opens or closes the dropdown as a head click would, then runs choice i's action; Pick
        /// closes both drops afterwards.
        /// </summary>
        internal void Click(bool sort, int i)
        {
            Toggle(sort);
            (sort ? SortDrop : RegionDrop).choices[i].Action.OnActivate();
        }
    }
    internal static class BoardOpenPatch
    {
        /// <summary>
        /// Hands each opened list to BoardUI.Opened.
        /// </summary>
        internal static void Postfix(MissionListUI __instance) => BoardUI.Opened(__instance);
    }
    /// <summary>Two small arrows beside the mission page's amount that choose how many
    /// crates the mission takes.</summary>
    internal static class QuantityArrows
    {
        internal const float Size = 0.5f;
        internal const float Gap = 0.012f;
        internal const float LabelGap = 0.02f;
        /// <summary>
        /// The page the arrows were made on; a different page calls Build again.
        /// </summary>
        private static MissionDetailsUI built;
        private static bool failed;
        private static GameObject less;
        private static GameObject more;
        private static TextMesh amount;
        private static TextMesh label;
        /// <summary>
        /// The amount's original x, restored when the count can't be chosen.
        /// </summary>
        private static float amountX;
        /// <summary>
        /// Half an arrow plate's width in the amount's parent frame, overwritten by each arrow
        /// Arrow makes.
        /// </summary>
        private static float half;
        /// <summary>
        /// Offset from the root's x to its plate's centre, so Place can centre the plate rather
        /// than the pivot.
        /// </summary>
        private static float lessCentre;
        private static float moreCentre;
        /// <summary>
        /// The mission that Clicked changes.
        /// </summary>
        private static Mission current;
        internal static GameObject Less => less;
        internal static GameObject More => more;
        internal static void Show(MissionDetailsUI page, Mission mission)
        {
            if (failed || !page) return;
            if (built != page && !Build(page))
            {
                failed = true;
                Plugin.Log.LogWarning("EconomyOverhaul: the mission page's arrows were not made; the cargo count can't be chosen.");
                return;
            }
            current = mission;
            bool choosable = Missions.CanChoose(mission);
            var position = amount.transform.localPosition;
            if (!choosable)
            {
                position.x = amountX;
                amount.transform.localPosition = position;
                less.SetActive(false);
                more.SetActive(false);
                return;
            }
            // The arrows' row ends at the nearer of the amount's original x and the label's edge
            // less LabelGap.
            float right = label ? Mathf.Min(amountX, LabelRight(label, amount.transform.parent) - LabelGap) : amountX;
            // For example, right 1.0, half 0.05 and Gap 0.012 give start 0.938. The fewer plate is
            // centred at 0.95, and with a 0.2-wide amount the more plate is centred at 0.676.
            float start = right - 2f * half - Gap;
            float width = BookUI.MeasureLine(amount, amount.text);
            position.x = start;
            amount.transform.localPosition = position;
            // Subtracting the centre offset places each plate's centre, not its root, at the
            // target.
            Place(less, right - half - lessCentre);
            Place(more, start - width - Gap - half - moreCentre);
            less.SetActive(true);
            more.SetActive(true);
        }
        private static void Place(GameObject arrow, float x)
        {
            var position = arrow.transform.localPosition;
            position.x = x;
            arrow.transform.localPosition = position;
        }
        private static float LabelRight(TextMesh text, Transform frame)
        {
            float share;
            // The edge lies at the anchor minus this share of the line's width: all of it for left
            // anchors, none for right anchors, half otherwise.
            switch (text.anchor)
            {
                case TextAnchor.UpperLeft:
                case TextAnchor.MiddleLeft:
                case TextAnchor.LowerLeft:
                    share = 1f;
                    break;
                case TextAnchor.UpperRight:
                case TextAnchor.MiddleRight:
                case TextAnchor.LowerRight:
                    share = 0f;
                    break;
                default:
                    share = 0.5f;
                    break;
            }
            var position = text.transform.localPosition;
            // Trailing spaces are trimmed so they don't count toward the width.
            position.x -= BookUI.MeasureLine(text, (text.text ?? "").TrimEnd()) * share;
            // Converts from the label's parent frame into the amount's parent frame.
            return frame.InverseTransformPoint(text.transform.parent.TransformPoint(position)).x;
        }
        private static bool Build(MissionDetailsUI page)
        {
            amount = Fields.Get<TextMesh>(page, "amount");
            var list = MissionListUI.instance;
            var root = Fields.Get<GameObject>(page, "UI");
            // The label is found among all children, inactive ones included, by its trimmed text
            // being exactly "Amount:".
            label = root ? root.GetComponentsInChildren<TextMesh>(true)
                .FirstOrDefault(t => (t.text ?? "").Trim() == "Amount:") : null;
            var buttons = list ? Fields.Get<GameObject>(list, "pageButtons") : null;
            // The arrows are cloned from the list's previous and next page buttons, found by name
            // prefix.
            var previous = buttons ? OfficeUiParts.FindStart(buttons.transform, "mission button (previous") : null;
            var next = buttons ? OfficeUiParts.FindStart(buttons.transform, "mission button (next") : null;
            if (!amount || !previous || !next) return false;
            var parent = amount.transform.parent;
            amountX = amount.transform.localPosition.x;
            // Fewer crates is delta -1 and more crates is +1.
            less = Arrow(previous, parent, "EconomyOverhaul fewer crates", -1, out lessCentre);
            more = Arrow(next, parent, "EconomyOverhaul more crates", 1, out moreCentre);
            if (!less || !more) return false;
            built = page;
            return true;
        }
        private static GameObject Arrow(Transform source, Transform parent, string name, int delta, out float centre)
        {
            centre = 0f;
            var root = OfficeUiParts.Clone(source.gameObject, parent, true);
            root.name = name;
            // Arrows are drawn at half the page button's scale.
            root.transform.localScale *= Size;
            var back = root.transform.Find("bg+trigger");
            var mesh = back ? back.GetComponent<MeshRenderer>() : null;
            if (!back || !mesh || !back.GetComponent<Collider>())
            {
                UnityEngine.Object.Destroy(root);
                return null;
            }
            var position = root.transform.localPosition;
            position.y = amount.transform.localPosition.y;
            // Placed on the amount's row, offset slightly in depth from the amount text.
            position.z = amount.transform.localPosition.z - 0.002f;
            root.transform.localPosition = position;
            var bounds = BookUI.InFrameBounds(mesh, parent);
            half = bounds.extents.x;
            centre = bounds.center.x - position.x;
            OfficeUiParts.Action(back.gameObject, () => Clicked(delta), delta < 0 ? "Fewer" : "More");
            root.SetActive(false);
            return root;
        }
        private static void Clicked(int delta)
        {
            var page = built;
            // When Missions.Choose refuses the change, nothing plays and the page stays as it is.
            if (!page || current == null || !Missions.Choose(current, delta)) return;
            OfficeUiParts.Click();
            // The page's own update methods are called by name, then MissionPage.Show redraws the
            // page.
            Fields.Call(page, "UpdateTexts");
            Fields.Call(page, "UpdateMap");
            MissionPage.Show(page, current);
        }
        internal static void Click(int delta)
        {
            var arrow = delta < 0 ? less : more;
            // Runs the arrow's action as if it were clicked; missing arrows are ignored.
            if (arrow) arrow.GetComponentInChildren<LoanAction>(true)?.OnActivate();
        }
    }
    /// <summary>Postal Expansion's mission list, when that mod is loaded, takes the
    /// board's sort and region.</summary>
    internal static class PostalBoardCompatibility
    {
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            // Searched by full type name across all loaded assemblies; a missing type gives null
            // rather than an error.
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(
                "PostalExpansion.PostalMissionUi", false)).FirstOrDefault(t => t != null);
            if (type == null) return; /* no Postal Expansion loaded */
            // Matched by both name and return type, so a changed signature falls through to the
            // warning.
            var method = AccessTools.GetDeclaredMethods(type).FirstOrDefault(x =>
                x.Name == "GetAvailableMissions" && x.ReturnType == typeof(List<Mission>));
            if (method == null)
            {
                Plugin.Log?.LogWarning("Postal Expansion board compatibility unavailable: its mission list changed; its list keeps its own order.");
                return;
            }
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(PostalBoardCompatibility), nameof(Ordered)));
            Plugin.Log?.LogInfo("Postal Expansion: its mission list takes the board's sort and region.");
        }
        private static void Ordered(List<Mission> __result)
        {
            // Skipped while Startup.BlocksGameplay holds; otherwise Postal Expansion's returned
            // list is reordered in place.
            if (__result != null && !Startup.BlocksGameplay) Board.InPlace(__result);
        }
    }
    /// <summary>Opening the office without the economy page resets the missions and
    /// builds the port's first page afresh.</summary>
    internal static class OfficeOpenPatch
    {
        internal static void Prefix(PortDude __instance, bool openEconomyUI)
        {
            // Opening the economy page leaves the missions as they are.
            if (openEconomyUI) return;
            Missions.Reset();
            // Asks the port for its page 0 missions right after the reset.
            if (__instance.GetPort()) __instance.GetPort().GetMissions(0, false);
        }
    }
    /// <summary>The office's update runs the mod's warehouse instead, unless the office
    /// is left to the game.</summary>
    [HarmonyPatch(typeof(IslandMissionOffice), "Update")]
    internal static class WarehousePatch
    {
        private static bool Prefix(IslandMissionOffice __instance)
        {
            // Returning true lets the game's own Update run; false below skips it.
            if (Missions.Vanilla(__instance)) return true;
            Missions.Warehouse(__instance);
            return false;
        }
    }
    /// <summary>The office's offers are written by the mod, unless the office is left
    /// to the game.</summary>
    [HarmonyPatch(typeof(IslandMissionOffice), "GenerateMissions")]
    internal static class GenerateMissionPatch
    {
        private static bool Prefix(IslandMissionOffice __instance, int page, bool world, ref Mission[] __result)
        {
            // Skipping the original leaves the mod's array as the result.
            if (Missions.Vanilla(__instance)) return true;
            __result = Missions.Generate(__instance, page, world);
            return false;
        }
    }
    /// <summary>Acceptance, held to the number of outstanding missions the origin port
    /// allows by reputation (MarketEntry.Reputations.MaxMissions), and reported after.</summary>
    [HarmonyPatch(typeof(PlayerMissions), nameof(PlayerMissions.AcceptMission))]
    internal static class AcceptMissionPatch
    {
        private static bool Prefix(Mission mission)
        {
            // Returning false skips AcceptMission. A null mission, or one whose index is already 0
            // or more, is refused.
            if (mission == null || mission.missionIndex >= 0) return false;
            // With a cap of 3 and 3 outstanding missions, acceptance is refused; with no missions
            // list at all, it goes ahead.
            return PlayerMissions.missions == null
                || PlayerMissions.GetMissionCount() < MarketEntry.Reputations.MaxMissions(mission.originPort);
        }
        private static void Postfix(Mission mission, bool __runOriginal)
        {
            // __runOriginal is false when the prefix refused, so only missions actually accepted
            // are reported.
            if (__runOriginal && mission != null) Missions.Accepted(mission);
        }
    }
    /// <summary>Marks the good being delivered, once per item, so the reward patches
    /// below know it; the previous value comes back afterwards, even when Deliver throws.</summary>
    [HarmonyPatch(typeof(Good), nameof(Good.Deliver))]
    internal static class DeliveryContextPatch
    {
        private static bool Prefix(Good __instance, out Good __state)
        {
            // Saved before any early return, so the finalizer can always restore it.
            __state = Missions.Delivering;
            if (__instance.GetAssignedMission() == null) return false;
            // An item whose instance id was already recorded is not delivered again.
            if (!Missions.DeliveredItems.Add(__instance.GetComponent<SaveablePrefab>().instanceId)) return false;
            Missions.Delivering = __instance;
            return true;
        }
        private static Exception Finalizer(Exception __exception, Good __state)
        {
            // Runs whether Deliver threw or not; returning the exception passes it on unchanged.
            Missions.Delivering = __state;
            return __exception;
        }
    }
    [HarmonyPatch(typeof(Mission), "GetDeliveryPrice")]
    internal static class MissionGoldPatch
    {
        private static void Postfix(Mission __instance, ref int __result)
        {
            // Only positive prices are replaced, and only for the mission assigned to the good now
            // being delivered.
            if (__result > 0 && Missions.Delivering && Missions.Delivering.GetAssignedMission() == __instance)
                __result = Missions.DeliveryGold(__instance, __result, Missions.Delivering.GetComponent<ShipItem>());
        }
    }
    [HarmonyPatch(typeof(Mission), "GetDeliveryRep")]
    internal static class MissionRepPatch
    {
        /// <summary>
        /// Runs after other postfixes, Postal Expansion's included. Outside a delivery it still
        /// runs, with a null item.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("com.modauthor.postalexpansion")]
        private static void Postfix(Mission __instance, ref int __result)
        {
            bool delivering = Missions.Delivering && Missions.Delivering.GetAssignedMission() == __instance;
            __result = Missions.DeliveryReputation(__instance, __result,
                delivering ? Missions.Delivering.GetComponent<ShipItem>() : null);
        }
    }
    [HarmonyPatch(typeof(Mission), nameof(Mission.DeliverGood))]
    internal static class MissionDeliveredPatch
    {
        /// <summary>
        /// Reports each finished DeliverGood to Missions.
        /// </summary>
        private static void Postfix(Mission __instance) => Missions.Delivered(__instance);
    }
}
