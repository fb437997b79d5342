/*
 * Builds wood stock for sale at the shipyard scenes listed in Places, and canvas pack slots beside
 * oakum. Build matches the scene's build index to a Places entry and finds the named keeper whose
 * parent carries IslandSceneryScene, using that parent as the root. It then works out world poses
 * for the stock spots, creates a holder with a ShopArea and trigger boxes, gives the shop a
 * keeper, and fills each spot with ShopItemSpawner slots made by Slot. For a shared place,
 * SharedKeeper copies the stall's keeper into the shop once the stall has one.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EconomyOverhaul;

/// Stock for sale beside the shipyards: a stack of pallets, plank bundles and pole bundles,
/// sold by a keeper copied off a nearby shopkeeper. At Kicia Bay there are no plank rows
/// and the furniture stall's keeper sells the stock.
internal static class WoodVendors
{
    /// <summary>
    /// Also serves as the exclusion mark in the shopkeeper search, so a cloned vendor is never
    /// picked as the model for another.
    /// </summary>
    internal const string VendorName = "EconomyOverhaul wood vendor";
    /// <summary>
    /// Build's only repeat guard: once a child with this name exists under the root, Build returns
    /// at once.
    /// </summary>
    internal const string AreaName = "EconomyOverhaul wood stock";
    internal const string SlotName = "EconomyOverhaul wood stock item";
    /// <summary>
    /// Name of the ShopArea under the root whose keeper the shared stock borrows.
    /// </summary>
    internal const string KiciaStall = "shop area (15)";
    /// <summary>
    /// Packs skips any shelf that already has a child with this name, which keeps one pack slot per
    /// shelf across repeated calls.
    /// </summary>
    internal const string PackSlotName = "EconomyOverhaul canvas pack stock item";

    internal enum Layout
    {
        Rows,
        Apart
    }

    internal sealed class Place
    {
        /// <summary>
        /// port appears only in log lines; keeper is the transform name searched for; scene is
        /// compared with the scene's build index.
        /// </summary>
        internal string port;
        internal string keeper;
        internal int scene;
        internal Layout layout;
        /// Sells through the stall next door's keeper: no plank rows, just the pallets and
        /// the pole rows.
        internal bool shared;
        /// <summary>
        /// Local to the root and turned into world points with TransformPoint; yaws are degrees
        /// about the root's up axis. Rows reads only block and vendor, so its other fields stay
        /// zero, and a shared place never reads vendor.
        /// </summary>
        internal Vector3 block, vendor, planks, poles;
        internal float blockYaw, vendorYaw, planksYaw, polesYaw;
    }

    /// Rows: the pallets, planks and poles stand one behind the other off the block's pose.
    /// Apart: each stack has a pose of its own.
    internal static readonly Place[] Places =
    {
        new Place
        {
            // Build takes the first entry whose scene equals the build index, so a second entry
            // with the same scene would never be used.
            port = "Gold Rock City", scene = 1, keeper = "shipyardkeeper (11)",
            layout = Layout.Rows,
            block = new Vector3(1561.023f, 5.496f, -322.986f), blockYaw = 56.9f,
            vendor = new Vector3(1564.179f, 5.492f, -324.767f), vendorYaw = 56.9f
        },
        new Place
        {
            port = "Dragon Cliffs", scene = 9, keeper = "shipyardkeeper",
            layout = Layout.Rows,
            block = new Vector3(-157.266f, 1.534f, -547.594f), blockYaw = 337.07f,
            vendor = new Vector3(-156.391f, 1.557f, -546.527f), vendorYaw = 313.7f
        },
        new Place
        {
            port = "Fort Aestrin", scene = 15, keeper = "shopkeeper (shipyard)",
            layout = Layout.Apart,
            block = new Vector3(12.435f, 2.305f, 85.557f), blockYaw = 25.05f,
            planks = new Vector3(12.871f, 2.264f, 86.492f), planksYaw = 25.05f,
            poles = new Vector3(13.184f, 2.264f, 87.156f), polesYaw = 25.05f,
            vendor = new Vector3(10.156f, 2.263f, 87.797f), vendorYaw = 38.2f
        },
        new Place
        {
            port = "Kicia Bay", scene = 27, keeper = "shipyardkeeper (12)",
            layout = Layout.Apart, shared = true,
            block = new Vector3(-27.633f, 1.324f, 106.543f), blockYaw = 293.65f,
            poles = new Vector3(-29.547f, 1.36f, 112.627f), polesYaw = 24.02f
        }
    };

    internal static void Build(ShopArea any)
    {
        // A missing template or registration, or a prepared uninstall, stops the build before
        // anything is created.
        if (!any || Uninstall.Prepared || !WoodPallets.Registered || !WoodPlanks.Registered
            || !WoodPoles.BundleTemplate) return;
        Scene scene = any.gameObject.scene;
        Place place = Places.FirstOrDefault(p => p.scene == scene.buildIndex);
        if (place == null) return;

        // The keeper must sit directly under an object with IslandSceneryScene; a transform with
        // the same name anywhere else is passed over.
        Transform keeper = scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<Transform>(true))
            .FirstOrDefault(t => t.name == place.keeper && t.parent
                && t.parent.GetComponent<IslandSceneryScene>());
        Transform root = keeper ? keeper.parent : null;
        if (!root || root.Find(AreaName)) return;

        // The spots where the stock stands.
        List<(string, Pose)> spots = new List<(string, Pose)>();
        // Each yaw is applied on top of the root's rotation, so the poses stay relative to the
        // scenery.
        Quaternion Turn(float y) => root.rotation * Quaternion.Euler(0, y, 0);
        if (place.layout == Layout.Apart)
        {
            spots.Add(("stack", new Pose(root.TransformPoint(place.block), Turn(place.blockYaw))));
            if (!place.shared)
                spots.Add(("planks", new Pose(root.TransformPoint(place.planks), Turn(place.planksYaw))));
            spots.Add(("poles", new Pose(root.TransformPoint(place.poles), Turn(place.polesYaw))));
        }
        else
        {
            Pose block = new Pose(root.TransformPoint(place.block), Turn(place.blockYaw));
            Pose At(Vector3 local) => new Pose(block.position + block.rotation * local, block.rotation);
            // The rows step back along the block's local z. With the block at p facing f, the
            // pallets stand 0.64 along f, the planks 1.77 and the poles 2.51.
            spots.Add(("stack", At(new Vector3(0, 0, 0.64f))));
            spots.Add(("planks", At(new Vector3(0, 0, 1.77f))));
            spots.Add(("poles", At(new Vector3(0, 0, 2.51f))));
        }
        // The heights line up with the triggers: 8 pallets at 0.252 make 2.016, the stack box's
        // height, and 6 plank rows at 0.119 make 0.714, the planks box's height.
        const int pallets = 8;
        int poleBundles = Rules.PoleBundlesAt(place.shared);
        int poleColumns = Rules.PoleColumnsAt(place.shared);
        // Integer division, so poleColumns must not be zero, and only whole rows are laid out,
        // rows × columns bundles.
        int poleRows = poleBundles / poleColumns;
        const int stackWidth = 2, stackHeight = 6;

        GameObject holder = new GameObject(AreaName);
        holder.transform.SetParent(root, false);
        WoodPlanks.ScaleOne(holder.transform);
        // spots[0] is the stack in both layouts, so the holder sits at the pallets.
        holder.transform.SetPositionAndRotation(spots[0].Item2.position, spots[0].Item2.rotation);
        foreach (var spot in spots)
        {
            GameObject trigger = new GameObject("EconomyOverhaul wood stock " + spot.Item1)
                { layer = 2 };
            trigger.transform.SetParent(holder.transform, false);
            trigger.transform.SetPositionAndRotation(spot.Item2.position, spot.Item2.rotation);
            BoxCollider col = trigger.AddComponent<BoxCollider>();
            col.isTrigger = true;
            // The poles box follows the slot grid at 0.2 per row and per column; for example, 3
            // rows and 4 columns give 0.6 by 0.8 before padding.
            Vector3 size = spot.Item1 == "stack"
                ? new Vector3(1.45f, 2.016f, 1.28f)
                : spot.Item1 == "planks"
                    ? new Vector3(1.75f, 0.714f, 0.68f)
                    : new Vector3(2f, poleRows * 0.2f, poleColumns * 0.2f);
            // Padding adds 0.15 on each side. Raising the center by half the unpadded height lets
            // the box rise from the spot: for the stack, size y becomes 2.316 with its center at
            // 1.008, so the bottom sits at -0.15.
            col.size = size + new Vector3(0.3f, 0.3f, 0.3f);
            col.center = new Vector3(0f, size.y / 2, 0f);
        }

        ShopArea shop = holder.AddComponent<ShopArea>();
        // Makes sure the sale list exists before the keeper is registered and slots are added.
        if (shop.itemsForSale == null) shop.itemsForSale = new List<ShipItem>();
        if (place.shared)
        {
            // The furniture stall's keeper serves this stock too.
            SharedKeeper follow = holder.AddComponent<SharedKeeper>();
            // FirstOrDefault yields null when no stall has that name, and SharedKeeper then does
            // nothing.
            follow.source = root.GetComponentsInChildren<ShopArea>(true)
                .FirstOrDefault(a => a.name == KiciaStall);
        }
        else
        {
            // Their own keeper, copied off the nearest other shopkeeper.
            Shopkeeper copy = root.GetComponentsInChildren<Shopkeeper>(true)
                .Where(s => s.transform != keeper && s.transform.parent == root
                    && !s.name.ToLowerInvariant().Contains("shipyard")
                    && !s.name.StartsWith(VendorName))
                .OrderBy(s => (s.transform.position - keeper.position).sqrMagnitude)
                .FirstOrDefault();
            // With no candidate, the holder is destroyed and nothing else is made, since no slots
            // exist yet at this point.
            if (!copy)
            {
                Plugin.Log?.LogWarning($"Wood vendor at {place.port}: no shopkeeper to copy; "
                    + "the stock is not sold there.");
                Object.Destroy(holder);
                return;
            }
            Shopkeeper vendor = Object.Instantiate(copy.gameObject, root).GetComponent<Shopkeeper>();
            vendor.name = VendorName;
            vendor.transform.SetPositionAndRotation(
                root.TransformPoint(place.vendor), Turn(place.vendorYaw));
            // The clone registers the shop, and the shop's keeper member is also set to the clone,
            // so the two are linked both ways.
            vendor.RegisterShop(shop);
            Fields.Set(shop, "keeper", vendor);
        }
        foreach (var spot in spots)
        {
            if (spot.Item1 == "stack")
            {
                for (int i = 0; i < pallets; i++)
                {
                    // Slots go under the root, not the holder, so they are not children of the
                    // holder. Each pallet rises 0.252 along the spot's up: the eighth sits at
                    // 1.764.
                    Slot(root, WoodPallets.Template,
                        new Pose(spot.Item2.position + spot.Item2.rotation
                            * new Vector3(0, i * 0.252f, 0),
                            spot.Item2.rotation));
                }
                continue;
            }
            if (spot.Item1 == "planks")
            {
                // LookRotation(up, right) stands the bundle's local z upright, so half the mesh's
                // z size lifts the lowest row onto the spot. Subtracting turned × bounds center
                // puts the mesh's bounds, not its pivot, at the point, and the two columns sit at
                // ±0.17.
                Quaternion turned = spot.Item2.rotation * Quaternion.LookRotation(Vector3.up, Vector3.right);
                Mesh mesh = WoodPlanks.StockMesh;
                for (int row = 0; row < stackHeight; row++)
                {
                    for (int col = 0; col < stackWidth; col++)
                    {
                        Slot(root, WoodPlanks.BundleTemplate, new Pose(
                            spot.Item2.position + spot.Item2.rotation * new Vector3(0,
                                mesh.bounds.size.z / 2 + row * 0.119f,
                                (col - (stackWidth - 1) / 2f) * 0.34f) - turned * mesh.bounds.center,
                            turned));
                    }
                }
                continue;
            }
            // LookRotation(right, up) lays the bundle's z along the spot's x, the 2-unit side of
            // the poles box, and keeps y upright, so half the bounds' y size sets the bottom row.
            // With 4 columns the offsets are -0.3, -0.1, 0.1 and 0.3.
            Quaternion poleTurn = spot.Item2.rotation * Quaternion.LookRotation(Vector3.right, Vector3.up);
            Mesh poleMesh = WoodPoles.BundleMesh();
            for (int row = 0; row < poleRows; row++)
            {
                for (int col = 0; col < poleColumns; col++)
                {
                    Slot(root, WoodPoles.BundleTemplate, new Pose(
                        spot.Item2.position + spot.Item2.rotation * new Vector3(0,
                            poleMesh.bounds.size.y / 2 + row * 0.2f,
                            (col - (poleColumns - 1) / 2f) * 0.2f) - poleTurn * poleMesh.bounds.center,
                        poleTurn));
                }
            }
        }
        // Shared places report no plank count, since no plank slots were made for them.
        Plugin.Log?.LogInfo($"Wood vendor at {place.port}: {pallets} pallets, "
            + (place.shared ? "the stall's own plank bundles, " : stackWidth * stackHeight + " plank bundles, ")
            + poleBundles + " pole bundles" + (place.shared ? " (the furniture stall's keeper)." : "."));
    }

    /// <summary>
    /// Beside the oakum for sale in the scene of any shop area, a canvas pack for sale: one slot
    /// next to the first oakum slot under each parent, which then holds it.
    /// </summary>
    internal static void Packs(ShopArea any)
    {
        if (!any || !Tarps.Registered) return;
        // ToList takes the spawner set before any pack slot is added, so the loop never walks over
        // its own additions.
        foreach (ShopItemSpawner oakum in any.gameObject.scene.GetRootGameObjects()
            .SelectMany(r => r.GetComponentsInChildren<ShopItemSpawner>(true)).ToList())
        {
            // Oakum spawners with no parent use their own transform as the shelf, so the pack slot
            // becomes their child.
            Transform shelf = oakum.transform.parent ? oakum.transform.parent : oakum.transform;
            if (!oakum.itemPrefab || !oakum.itemPrefab.GetComponent<ShipItemOakum>() || shelf.Find(PackSlotName)) continue;
            // The pack stands 0.3 along the oakum slot's right axis, with the same rotation.
            Slot(shelf, Tarps.PackTemplate, new Pose(oakum.transform.position + oakum.transform.right * 0.3f,
                oakum.transform.rotation), PackSlotName);
        }
    }

    /// One stock spot: a shop item spawner for the prefab at the given pose, not sold at night.
    private static void Slot(Transform root, GameObject prefab, Pose at, string name = SlotName)
    {
        // Packs matches this name with shelf.Find. SetParent with false followed by a world pose
        // means at is in world space.
        GameObject slot = new GameObject(name);
        slot.transform.SetParent(root, false);
        WoodPlanks.ScaleOne(slot.transform);
        slot.transform.SetPositionAndRotation(at.position, at.rotation);
        ShopItemSpawner spawner = slot.AddComponent<ShopItemSpawner>();
        spawner.itemPrefab = prefab;
        spawner.availableAtNight = false;
        spawner.priceMult = 1f;
    }
}

/// Lends the furniture stall's keeper to the shared stock until it has one.
internal sealed class SharedKeeper : MonoBehaviour
{
    internal ShopArea source;

    /// <summary>
    /// Runs every frame. Once the shop reports a keeper, the first check returns and nothing more
    /// is done.
    /// </summary>
    private void Update()
    {
        ShopArea shop = GetComponent<ShopArea>();
        if (!shop || !source || shop.GetShopkeeper()) return;
        Shopkeeper keeper = source.GetShopkeeper();
        if (keeper) Fields.Set(shop, "keeper", keeper);
    }
}
