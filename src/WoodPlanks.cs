using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EconomyOverhaul
{
    /// <summary>
    /// Wood planks and plank bundles. A plank keeps its shape (look, length, width, thickness and
    /// mode) coded in its health field. In placement mode it is held point first like a pole and
    /// can be sized and attached by an end; in repair mode it is nailed to a ship and hammered in,
    /// which repairs her hull. Bundles of eight are sold beside the shipyards, priced as a share
    /// of the market's lumber. This class also builds the item templates the other wood goods
    /// share, and sets the wood stock up beside the shipyards once their scene is there.
    /// </summary>
    internal static class WoodPlanks
    {
        /// <summary>The plank keeps prefab slot 640, its bundle 641.</summary>
        internal const int PlankIndex = 640;
        internal const int BundleIndex = 641;
        /// <summary>Slot 120 lends the item base and slot 217, the lumber, the wood material and value.</summary>
        private const int ItemBase = 120;
        private const int LumberIndex = 217;

        // The same strip of the wood texture the poles use; each look starts a little further along it.
        private const float UvPerMetre = 0.0925f;
        private const float U0 = 0.7645f;
        private const float UWidth = 0.012f;
        private const float V0 = 0.26f;
        private const float VPerLook = 0.01f;

        /// <summary>The plank prefab built by Register; null until then.</summary>
        internal static GameObject PlankTemplate;
        internal static GameObject BundleTemplate;
        /// <summary>The bundle's mesh: eight planks, two long, two across and two high, length along y.</summary>
        internal static Mesh StockMesh;

        /// <summary>Planks in the world, kept by their PoleHeldLook.</summary>
        internal static readonly HashSet<ShipItem> Live = new HashSet<ShipItem>();

        /// <summary>The template exists only after a complete registration, so a failed one leaves planks off.</summary>
        internal static bool Registered { get { return (bool)PlankTemplate; } }

        /// <summary>The lumber prefab's value, which sets how many planks a percent of hull takes.</summary>
        private static int lumberValue;

        private static readonly Dictionary<float, Mesh> meshes = new Dictionary<float, Mesh>();

        // ---- what an item is ---------------------------------------------------------------------

        /// <summary>The item's prefab slot, or -1 for nothing or an item without one.</summary>
        internal static int Index(ShipItem item)
        {
            if (!item) return -1;
            SaveablePrefab prefab = item.GetComponent<SaveablePrefab>();
            return prefab ? prefab.prefabIndex : -1;
        }

        internal static bool IsPlank(ShipItem item)
        {
            return Registered && Index(item) == PlankIndex;
        }

        internal static bool IsBundle(ShipItem item)
        {
            return (bool)BundleTemplate && Index(item) == BundleIndex;
        }

        internal static Rules.PlankShape Shape(ShipItem plank)
        {
            return Rules.PlankDecode(plank.health);
        }

        /// <summary>Codes the shape into health and puts on the mesh, colliders and mass that go with it.</summary>
        internal static void SetShape(ShipItem plank, Rules.PlankShape shape)
        {
            if (!plank) return;
            plank.health = Rules.PlankCode(shape);
            ApplyLook(plank);
        }

        /// <summary>A plank in placement mode: held point first and sized like a pole.</summary>
        internal static bool EndMode(ShipItem item)
        {
            return IsPlank(item) && Shape(item).end;
        }

        internal static float Length(ShipItem plank) { return Rules.PlankLength(Shape(plank).length); }
        internal static float Width(ShipItem plank) { return Rules.PlankWidth(Shape(plank)); }
        private static float Thickness(ShipItem plank) { return Rules.PlankThick(Shape(plank).thick); }

        internal static string SizeText(ShipItem plank)
        {
            var ic = CultureInfo.InvariantCulture;
            int thick = Shape(plank).thick;
            return Length(plank).ToString("F2", ic) + " m x " + Width(plank).ToString("F2", ic) + " m"
                + (thick > 0 ? " x " + Thickness(plank).ToString("F2", ic) + " m" : "")
                + (Settings.RodWeightShown && plank.held ? Rules.WeightText(plank.mass) : "");
        }

        /// <summary>Sets the transform's scale so that it is one in the world, whatever its parent's scale.</summary>
        internal static void ScaleOne(Transform t)
        {
            Vector3 parent = t.parent ? t.parent.lossyScale : Vector3.one;
            t.localScale = new Vector3(1f / parent.x, 1f / parent.y, 1f / parent.z);
        }

        // ---- templates ---------------------------------------------------------------------------

        /// <summary>
        /// An item template for slot index: a copy of the base prefab under parent, wearing the
        /// given mesh and material, with a box collider fitted to the mesh, the label, price and
        /// mass given, and big set for items carried in both hands. The base's other looks go.
        /// </summary>
        internal static GameObject Template(GameObject prefab, Transform parent, string name, Mesh mesh, Material material,
            int index, string label, int price, float mass, bool big)
        {
            GameObject go = Object.Instantiate(prefab, parent, false);
            go.name = name;
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            ScaleOne(go.transform);
            foreach (MeshRenderer other in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                // A renderer under one already removed is gone with it.
                if (other && other.gameObject != go) Object.DestroyImmediate(other.gameObject);
            }
            MeshFilter filter = go.GetComponent<MeshFilter>();
            if (!filter) filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            if (!renderer) renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            BoxCollider col = go.GetComponent<BoxCollider>();
            if (!col) col = go.AddComponent<BoxCollider>();
            col.size = mesh.bounds.size;
            col.center = mesh.bounds.center;
            ShipItem item = go.GetComponent<ShipItem>();
            item.name = label;
            item.value = price;
            item.mass = mass;
            item.big = big;
            item.sold = false;
            go.GetComponent<SaveablePrefab>().prefabIndex = index;
            return go;
        }

        internal static void Register(PrefabsDirectory directory)
        {
            // Registration runs once; a second call after success, or with no directory, does
            // nothing.
            if (Registered || !directory || directory.directory == null) return;
            GameObject[] arr = directory.directory;
            if (arr.Length > PlankIndex && arr[PlankIndex])
            {
                Plugin.Log?.LogError("Prefab slot 640 is used by another mod; wood planks are disabled.");
                return;
            }
            if (arr.Length <= LumberIndex || !arr[LumberIndex] || !arr[ItemBase])
            {
                Plugin.Log?.LogError("Lumber or item prefab missing; wood planks are disabled.");
                return;
            }
            try
            {
                GameObject holder = new GameObject("EconomyOverhaul plank template");
                // Inactive, so the templates never run or show, and kept across scene loads.
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);

                Material wood = arr[LumberIndex].GetComponent<MeshRenderer>().sharedMaterial;
                ShipItem lumber = arr[LumberIndex].GetComponent<ShipItem>();
                lumberValue = lumber ? lumber.value : 0;
                // A bundle is worth its share of a unit of lumber, and a plank an eighth of that.
                int bundlePrice = Rules.WoodShare(lumberValue, Rules.BundleHundredthsElsewhere);
                int plankPrice = Mathf.CeilToInt(bundlePrice / (float)Rules.PlankBundleCount);

                Rules.PlankShape plain = default(Rules.PlankShape);
                GameObject plank = Template(arr[ItemBase], holder.transform, "640 wood plank", Mesh(plain), wood,
                    PlankIndex, "wood plank", plankPrice, Rules.PlankMass(plain), false);
                ShipItem p = plank.GetComponent<ShipItem>();
                p.wallAttachment = true;
                p.health = Rules.PlankCode(plain);
                p.amount = 0f;

                // The held look, as on the poles: shown from the hand in placement mode.
                MeshRenderer coats = plank.GetComponent<MeshRenderer>();
                GameObject look = new GameObject(WoodPoles.HeldLookName);
                look.transform.SetParent(plank.transform, false);
                look.SetActive(false);
                look.AddComponent<MeshFilter>().sharedMesh = Mesh(plain);
                MeshRenderer shown = look.AddComponent<MeshRenderer>();
                shown.sharedMaterials = coats.sharedMaterials;
                shown.shadowCastingMode = coats.shadowCastingMode;
                shown.receiveShadows = coats.receiveShadows;
                WoodPoles.HeldPose(look.transform, Rules.PlankLength(plain.length), 0f);
                plank.AddComponent<PoleHeldLook>();

                if (arr.Length <= BundleIndex) arr = directory.directory = SaveLoadManager.ResizeArray(arr, BundleIndex + 1);
                arr[PlankIndex] = plank;
                PlankTemplate = plank;
                Plugin.Log?.LogInfo("Registered wood plank (640).");

                if (arr[BundleIndex])
                {
                    Plugin.Log?.LogError("Prefab slot 641 is used by another mod; wood plank bundles are disabled (no planks in shops).");
                    return;
                }
                StockMesh = BundleMesh();
                GameObject bundle = Template(arr[ItemBase], holder.transform, "641 wood plank bundle", StockMesh, wood,
                    BundleIndex, "wood plank bundle", bundlePrice, Rules.PlankBundleMass, true);
                ShipItem bundleItem = bundle.GetComponent<ShipItem>();
                bundleItem.wallAttachment = false;
                bundleItem.amount = 0f;
                arr[BundleIndex] = bundle;
                BundleTemplate = bundle;
                Plugin.Log?.LogInfo("Registered wood plank bundle (641).");
            }
            catch (Exception e)
            {
                PlankTemplate = null;
                Plugin.Log?.LogError("Wood plank registration failed; wood planks are disabled. " + e);
            }
        }

        // ---- geometry ----------------------------------------------------------------------------

        /// <summary>
        /// One plank: a box running from z = 0 back to the plank's length, as a pole does, its
        /// width along x and its thickness along y. Cached per shape; the mode does not change it.
        /// </summary>
        internal static Mesh Mesh(Rules.PlankShape shape)
        {
            shape.end = false;
            float key = Rules.PlankCode(shape);
            Mesh mesh;
            if (meshes.TryGetValue(key, out mesh) && mesh) return mesh;
            float length = Rules.PlankLength(shape.length), width = Rules.PlankWidth(shape), thick = Rules.PlankThick(shape.thick);
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            Box(verts, normals, uvs, tris, new Vector3(-width / 2f, -thick / 2f, -length), new Vector3(width / 2f, thick / 2f, 0f), 2,
                V0 + shape.look * VPerLook);
            mesh = Build("wood plank " + length.ToString("F2", CultureInfo.InvariantCulture) + " x "
                + width.ToString("F2", CultureInfo.InvariantCulture), verts, normals, uvs, tris);
            meshes[key] = mesh;
            return mesh;
        }

        /// <summary>Eight standard planks: two along y, two across x and two high along z.</summary>
        private static Mesh BundleMesh()
        {
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            float l = Rules.PlankLength0, w = Rules.PlankWidth0, t = Rules.PlankThickness;
            for (int i = 0; i < 2; i++)
                for (int k = 0; k < 2; k++)
                    for (int j = 0; j < 2; j++)
                    {
                        Vector3 low = new Vector3((k - 1) * w, (i - 1) * l, (j - 1) * t);
                        Box(verts, normals, uvs, tris, low, low + new Vector3(w, l, t), 1,
                            V0 + Rules.PlankLook(false, i, k, j) * VPerLook);
                    }
            return Build("wood plank bundle", verts, normals, uvs, tris);
        }

        /// <summary>A box with its grain along the given axis: v runs along it, u across.</summary>
        private static void Box(List<Vector3> verts, List<Vector3> normals, List<Vector2> uvs, List<int> tris,
            Vector3 min, Vector3 max, int along, float v0)
        {
            for (int axis = 0; axis < 3; axis++)
            {
                for (int side = 0; side < 2; side++)
                {
                    Vector3 normal = Vector3.zero;
                    normal[axis] = side == 0 ? -1f : 1f;
                    int a = (axis + 1) % 3, b = (axis + 2) % 3;
                    int across = along == a ? b : a;
                    int start = verts.Count;
                    for (int corner = 0; corner < 4; corner++)
                    {
                        Vector3 p = Vector3.zero;
                        p[axis] = side == 0 ? min[axis] : max[axis];
                        p[a] = corner == 1 || corner == 2 ? max[a] : min[a];
                        p[b] = corner >= 2 ? max[b] : min[b];
                        verts.Add(p);
                        normals.Add(normal);
                        float u = U0 + UWidth * (p[across] - min[across]) / (max[across] - min[across]);
                        uvs.Add(new Vector2(u, v0 + (p[along] - min[along]) * UvPerMetre));
                    }
                    // The corners go round a, then b; the winding is reversed on the low side so
                    // both faces point outward.
                    if (side == 1) tris.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
                    else tris.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
                }
            }
        }

        private static Mesh Build(string name, List<Vector3> verts, List<Vector3> normals, List<Vector2> uvs, List<int> tris)
        {
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return mesh;
        }

        /// <summary>Puts the plank's shape on: its mesh and held look, both box colliders, and its mass.</summary>
        internal static void ApplyLook(ShipItem plank)
        {
            if (!IsPlank(plank)) return;
            Rules.PlankShape shape = Shape(plank);
            Mesh mesh = Mesh(shape);
            MeshFilter filter = plank.GetComponent<MeshFilter>();
            if (filter) filter.sharedMesh = mesh;
            Transform look = plank.transform.Find(WoodPoles.HeldLookName);
            if (look)
            {
                look.GetComponent<MeshFilter>().sharedMesh = mesh;
                WoodPoles.HeldPose(look, Rules.PlankLength(shape.length), WoodPoles.Lean(plank));
            }
            BoxCollider col = plank.GetComponent<BoxCollider>();
            if (col)
            {
                col.size = mesh.bounds.size;
                col.center = mesh.bounds.center;
            }
            ItemRigidbody body = plank.itemRigidbodyC;
            BoxCollider bodyCol = body ? PoleBrace.boxCol(body) : null;
            if (bodyCol)
            {
                bodyCol.size = mesh.bounds.size;
                bodyCol.center = mesh.bounds.center;
            }
            plank.mass = Rules.PlankMass(shape);
            if (body && body.GetBody()) body.UpdateMass();
        }

        // ---- in the hand -------------------------------------------------------------------------

        /// <summary>
        /// The brace key switches a held, bought, unnailed plank between placement mode and repair
        /// mode. In placement mode the thicker and thinner keys step its thickness by 0.05 m, from
        /// the standard 45 mm up to 1 m.
        /// </summary>
        internal static void ModeKey(GoPointer pointer, ShipItem held)
        {
            if (!GameState.playing || !IsPlank(held) || !held.sold || held.nailed) return;
            Rules.PlankShape shape = Shape(held);
            if (Down(Settings.BraceKey, KeyCode.H))
            {
                shape.end = !shape.end;
                SetShape(held, shape);
                WoodPoles.ResetLean(held);
                Notice.Show(shape.end ? "Wood plank: placement mode" : "Wood plank: repair mode (nail it, then hammer it)");
                return;
            }
            if (!shape.end) return;
            int step = Down(Settings.PlankThickerKey, KeyCode.I) ? 1 : Down(Settings.PlankThinnerKey, KeyCode.K) ? -1 : 0;
            if (step == 0) return;
            if (PoleCarry.Carries(held))
            {
                Notice.Show("Thickness fixed: things on the plank");
                return;
            }
            int thick = Mathf.Clamp(shape.thick + step, 0, Rules.PlankMaxThickSteps);
            if (thick != shape.thick)
            {
                shape.thick = thick;
                SetShape(held, shape);
            }
            if (thick >= Rules.PlankMaxThickSteps || thick <= 0)
            {
                Notice.Show("Wood plank " + Thickness(held).ToString("F3", CultureInfo.InvariantCulture) + " m thick"
                    + (thick > 0 ? " (thickest)" : " (thinnest)"));
            }
        }

        private static bool Down(BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> key, KeyCode fallback)
        {
            return key != null ? key.Value.IsDown() : Input.GetKeyDown(fallback);
        }

        /// <summary>The held, bought pole or plank, if any; a held rod has its pointer set.</summary>
        internal static ShipItem HeldRod()
        {
            foreach (ShipItem rod in WoodPoles.Live) if (rod && rod.held && rod.sold) return rod;
            foreach (ShipItem rod in Live) if (rod && rod.held && rod.sold) return rod;
            return null;
        }

        /// <summary>
        /// Opens a bought plank bundle: its eight planks are laid where they lay in it, each with
        /// the look of its place, and the bundle goes. Returns how many were laid.
        /// </summary>
        internal static int Unbundle(ShipItem bundle)
        {
            if (!Registered || !IsBundle(bundle) || !bundle.sold) return 0;
            Transform root = FloatingOriginManager.instance ? FloatingOriginManager.instance.transform : null;
            // The plank's length runs along its back axis and the bundle's along y, so a quarter
            // turn about x lays each plank along the bundle.
            Quaternion turn = bundle.transform.rotation * Quaternion.Euler(90f, 0f, 0f);
            float l = Rules.PlankLength0, w = Rules.PlankWidth0, t = Rules.PlankThickness;
            int n = 0;
            for (int i = 0; i < 2; i++)
                for (int k = 0; k < 2; k++)
                    for (int j = 0; j < 2; j++)
                    {
                        Vector3 end = new Vector3((k - 0.5f) * w, (i - 1) * l, (j - 0.5f) * t);
                        GameObject go = Object.Instantiate(PlankTemplate, bundle.transform.TransformPoint(end), turn, root);
                        ShipItem plank = go.GetComponent<ShipItem>();
                        plank.sold = true;
                        SetShape(plank, new Rules.PlankShape { look = Rules.PlankLook(false, i, k, j) });
                        go.GetComponent<SaveablePrefab>().RegisterToSave();
                        n++;
                    }
            bundle.DestroyItem();
            Plugin.Log?.LogInfo("Wood plank bundle opened: " + n + " planks.");
            return n;
        }

        /// <summary>A plank or pole a save brings back takes on the shape its health codes.</summary>
        internal static void Loaded(SaveablePrefab prefab)
        {
            ShipItem item = prefab ? prefab.GetComponent<ShipItem>() : null;
            if (IsPlank(item)) ApplyLook(item);
            else if (WoodPoles.IsPole(item)) WoodPoles.ApplyLength(item);
        }

        /// <summary>
        /// A plank taken in hand, bought ones among them, wears its shape; a plank being hammered
        /// stops, and a bought one shows its size and mode.
        /// </summary>
        internal static void PickedUp(ShipItem item)
        {
            if (!IsPlank(item)) return;
            ApplyLook(item);
            if (ReferenceEquals(item, hammered)) { hammered = null; hammering = null; progress = 0f; }
            if (!item.sold) return;
            Notice.Show("Wood plank " + SizeText(item) + (EndMode(item)
                ? " (placement mode; brace key: repair mode)" : " (repair mode; brace key: placement mode)"));
        }

        // ---- hammering in ------------------------------------------------------------------------

        private static ShipItem hammered;
        private static ShipItemHammer hammering;
        private static float progress;

        /// <summary>
        /// The hammer's alternative use on a bought plank in repair mode, nailed to a ship whose
        /// hull is damaged, starts hammering it in, and the game's own use (pulling the nail) is
        /// skipped. Anything else is left to the game, and a use already cancelled stays so.
        /// </summary>
        internal static bool Hammer(ShipItemHammer hammer, bool runOriginal)
        {
            if (!runOriginal) return false;
            if (!Registered || !hammer || !hammer.sold || !hammer.held) return true;
            ShipItem plank = hammer.held.GetPointedAtItem();
            BoatDamage hull;
            if (!Repairable(plank, out hull)) return true;
            if (!ReferenceEquals(plank, hammered)) { hammered = plank; progress = 0f; }
            hammering = hammer;
            if (Seconds(hull) <= 0f) Finish(hull);
            return false;
        }

        /// <summary>A bought plank in repair mode, nailed, not in hand, on a ship with hull damage.</summary>
        private static bool Repairable(ShipItem plank, out BoatDamage hull)
        {
            hull = null;
            if (!IsPlank(plank) || !plank.sold || !plank.nailed || plank.held || EndMode(plank) || !plank.currentActualBoat) return false;
            hull = plank.currentActualBoat.GetComponentInParent<BoatDamage>();
            return hull && hull.hullDamage > 0f;
        }

        /// <summary>Hammering time, halved on a caulked hull.</summary>
        private static float Seconds(BoatDamage hull)
        {
            return Settings.HammerSeconds / (Rules.Caulked(hull.oakum, hull.hullDamage, hull.waterUnitsCapacity) ? 2f : 1f);
        }

        /// <summary>Planks for one percent of this ship's hull, as her shipyard's fee would have it.</summary>
        private static int PlanksPerPercent(BoatDamage hull)
        {
            PurchasableBoat boat = hull.GetComponent<PurchasableBoat>();
            return Rules.PlanksPerPercent(boat ? boat.price : 0, hull.waterUnitsCapacity, lumberValue);
        }

        /// <summary>The hull percent one plank repairs: the fixed setting, or a share of a percent.</summary>
        private static double RepairPercent(BoatDamage hull)
        {
            return Settings.FixedPlanks ? Settings.FixedRepairPercent : 1d / PlanksPerPercent(hull);
        }

        private static void Finish(BoatDamage hull)
        {
            ShipItem plank = hammered;
            double percent = RepairPercent(hull);
            hull.hullDamage = Mathf.Max(0f, hull.hullDamage - (float)(percent / 100d));
            hammered = null;
            hammering = null;
            progress = 0f;
            plank.DestroyItem();
            Notice.Show("Hull repaired by " + Rules.PercentText(percent) + "%; damage "
                + (hull.hullDamage * 100f).ToString("0.00", CultureInfo.InvariantCulture) + "%");
        }

        /// <summary>The hull hint for a plank that can be hammered in, or null.</summary>
        internal static string RepairHint(ShipItem plank)
        {
            BoatDamage hull;
            if (!Repairable(plank, out hull)) return null;
            double done = ReferenceEquals(plank, hammered) ? progress : 0d;
            return Settings.FixedPlanks
                ? Rules.HullHintFixed(done, hull.hullDamage, Settings.FixedRepairPercent)
                : Rules.HullHint(done, hull.hullDamage, PlanksPerPercent(hull));
        }

        // ---- each frame --------------------------------------------------------------------------

        private static float vendorPoll;
        private static readonly HashSet<ShopArea> triedAreas = new HashSet<ShopArea>();

        /// <summary>
        /// Each frame: dead planks leave the live set, hammering goes on while the hammer stays in
        /// hand and on its plank (it pauses, keeping its progress, when it leaves), and once a
        /// second the wood stock is set up in any newly loaded shipyard scene.
        /// </summary>
        internal static void Tick()
        {
            Live.RemoveWhere(p => !p);
            Vendors();
            if (ReferenceEquals(hammering, null)) return;
            BoatDamage hull;
            if (!hammering || !hammering.held || !ReferenceEquals(hammering.held.GetPointedAtItem(), hammered)
                || !Repairable(hammered, out hull))
            {
                hammering = null;
                return;
            }
            float seconds = Seconds(hull);
            progress += seconds > 0f ? Time.deltaTime / seconds : 1f;
            if (progress >= 1f) Finish(hull);
        }

        /// <summary>
        /// Each shop area is offered to the wood vendors and the canvas pack stock once, after every
        /// wood template is registered and while no scene is loading; a reloaded scene brings new
        /// areas, so its stock is set up again.
        /// </summary>
        private static void Vendors()
        {
            if ((vendorPoll -= Time.unscaledDeltaTime) > 0f) return;
            vendorPoll = 1f;
            if (GameState.currentlyLoading || Uninstall.Prepared || !Registered || !BundleTemplate
                || !WoodPallets.Registered || !WoodPoles.BundleTemplate) return;
            triedAreas.RemoveWhere(a => !a);
            foreach (ShopArea area in Object.FindObjectsOfType<ShopArea>())
            {
                if (triedAreas.Add(area)) { WoodVendors.Build(area); WoodVendors.Packs(area); }
            }
        }

        // ---- shop prices -------------------------------------------------------------------------

        private static int Lumber() { return PrefabsDirectory.ItemToGoodIndex(LumberIndex); }

        /// <summary>
        /// An unsold plank bundle or pallet costs its share of the market's price for a unit of
        /// lumber (more away from Kicia Bay), in the market's coins.
        /// </summary>
        internal static MoneyQuote BundleQuote(IslandMarket market, bool pallet)
        {
            int raw = Rules.WoodShare(Fx.Raw(market, Lumber(), true), Rules.WoodHundredths(pallet, market.GetPortIndex()));
            return Fx.Quote(raw, market, Fx.Currency(market), true, 1d, false);
        }

        /// <summary>A bundle or pallet bought takes its share of a unit of lumber off the market's supply.</summary>
        internal static void BundleSold(IslandMarket market, bool pallet)
        {
            int lumber = Lumber();
            market.currentSupply[lumber] -= Rules.WoodHundredths(pallet, market.GetPortIndex()) / 100f;
        }
    }
}
