/*
 * Builds one extra wood shop for each listed port scene. Build finds the port's named keeper under
 * an island scenery root and turns the place's local poses into world poses. It then adds a
 * ShopArea with one trigger zone per cargo target, attaches a seller, and fills each target with
 * ShopItemSpawner slots. The seller is either a renamed copy of the nearest plain shopkeeper or,
 * at a shared place, the stall keeper that SharedKeeper lends. An AreaName child under the root
 * marks the port as built, so later Build calls for that root add nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EconomyOverhaul
{
    // A wood stock at each listed port: a stack of pallets, plank bundles (except where a stall is
    // shared) and pole bundles, sold by a copy of a nearby shopkeeper or, where shared, by the
    // wood stall's own keeper.
    internal static class WoodVendors
    {
        /// <summary>
        /// VendorName lets Build skip earlier copies when it picks a shopkeeper to copy, and
        /// AreaName marks a root as already built.
        /// </summary>
        internal const string VendorName = "EconomyOverhaul wood vendor";
        internal const string AreaName = "EconomyOverhaul wood stock";
        internal const string SlotName = "EconomyOverhaul wood stock item";

        // The shared stall whose keeper sells the stock at Kicia Bay.
        internal const string KiciaStall = "shop area (15)";

        /// <summary>
        /// Build picks the entry whose scene equals the shop scene's build index. The poses are
        /// local to the keeper's parent, and the yaws are degrees about its up axis. Rows entries
        /// give only block, because planks and poles follow at fixed offsets from it, while Apart
        /// uses each pose as given.
        /// </summary>
        internal static readonly Place[] Places =
        {
            new()
            {
                port = "Gold Rock City", scene = 1, keeper = "shipyardkeeper (11)", layout = Layout.Rows,
                block = new(1561.023f, 5.496f, -322.986f), blockYaw = 56.9f,
                vendor = new(1564.179f, 5.492f, -324.767f), vendorYaw = 56.9f,
            },
            new()
            {
                port = "Dragon Cliffs", scene = 9, keeper = "shipyardkeeper", layout = Layout.Rows,
                block = new(-157.266f, 1.534f, -547.594f), blockYaw = 337.07f,
                vendor = new(-156.391f, 1.557f, -546.527f), vendorYaw = 313.7f,
            },
            new()
            {
                port = "Fort Aestrin", scene = 15, keeper = "shopkeeper (shipyard)", layout = Layout.Apart,
                block = new(12.435f, 2.305f, 85.557f), blockYaw = 25.05f,
                planks = new(12.871f, 2.264f, 86.492f), planksYaw = 25.05f,
                poles = new(13.184f, 2.264f, 87.156f), polesYaw = 25.05f,
                vendor = new Vector3(10.156f, 2.263f, 87.797f), vendorYaw = 38.2f,
            },
            new()
            {
                port = "Kicia Bay", scene = 27, keeper = "shipyardkeeper (12)", layout = Layout.Apart,
                shared = true,
                block = new(-27.633f, 1.324f, 106.543f), blockYaw = 293.65f,
                poles = new(-29.547f, 1.36f, 112.627f), polesYaw = 24.02f,
            },
        };

        internal enum Layout { Rows, Apart }

        internal sealed class Place
        {
            internal string port;
            internal string keeper;
            internal int scene;
            internal Layout layout;
            internal bool shared;
            internal Vector3 block, vendor, planks, poles;
            internal float blockYaw, vendorYaw, planksYaw, polesYaw;
        }

        internal static void Build(ShopArea any)
        {
            // Every target spawns from the pallet, plank and pole prefabs, so nothing is built
            // until all three are available, and nothing is built once Uninstall.Prepared is set.
            if (!any || Uninstall.Prepared || !WoodPallets.Registered || !WoodPlanks.Registered
                || !WoodPoles.BundleTemplate) return;

            var scene = any.gameObject.scene;
            var place = Places.FirstOrDefault(p => p.scene == scene.buildIndex);
            if (place == null) return;

            // The search includes inactive objects. The keeper must be a direct child of an object
            // carrying IslandSceneryScene, and that parent becomes the root that all place poses
            // are relative to.
            var keeper = scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<Transform>(true))
                .FirstOrDefault(t => t.name == place.keeper && t.parent
                    && t.parent.GetComponent<IslandSceneryScene>());
            var root = keeper ? keeper.parent : null;
            if (!root || root.Find(AreaName)) return;
            // Turns a place yaw into a world rotation by applying it after the root's own
            // rotation.
            Quaternion WorldYaw(float y) => root.rotation * Quaternion.Euler(0f, y, 0f);

            // Cargo targets: the pallet stack, the plank bundles and the pole bundles.
            var layoutSlots = new List<(string name, Pose at)>();
            if (place.layout == Layout.Apart)
            {
                layoutSlots.Add(("stack", new(root.TransformPoint(place.block), WorldYaw(place.blockYaw))));
                if (!place.shared)
                    layoutSlots.Add(("planks", new(root.TransformPoint(place.planks), WorldYaw(place.planksYaw))));
                layoutSlots.Add(("poles", new(root.TransformPoint(place.poles), WorldYaw(place.polesYaw))));
            }
            else
            {
                var block = new Pose(root.TransformPoint(place.block), WorldYaw(place.blockYaw));
                Pose Along(Vector3 local) => new(block.position + block.rotation * local, block.rotation);
                // Rows lines the three targets up along the block's forward axis, 0.64, 1.77 and
                // 2.51 m ahead of the block, and all three share its rotation.
                layoutSlots.Add(("stack", Along(new Vector3(0f, 0f, 0.64f))));
                layoutSlots.Add(("planks", Along(new Vector3(0f, 0f, 1.77f))));
                layoutSlots.Add(("poles", Along(new Vector3(0f, 0f, 2.51f))));
            }
            int drawn = Rules.PoleBundlesAt(place.shared);
            int width = Rules.PoleColumnsAt(place.shared);
            // Integer division gives the number of pole layers: for example, 12 bundles in 4
            // columns make 3 layers of 4.
            int depth = drawn / width;

            // The sale area, with one trigger zone per cargo target.
            var area = new GameObject(AreaName);
            area.transform.SetParent(root, false);
            WoodPlanks.ScaleOne(area.transform);
            // The area takes the stack pose, because the stack is always the first target in both
            // layouts.
            area.transform.SetPositionAndRotation(layoutSlots[0].at.position, layoutSlots[0].at.rotation);

            foreach (var (name, at) in layoutSlots)
            {
                // Layer 2 is Unity's built-in Ignore Raycast layer, which keeps these triggers out
                // of raycasts that use the default mask.
                var zone = new GameObject($"EconomyOverhaul wood stock {name}") { layer = 2 };
                zone.transform.SetParent(area.transform, false);
                zone.transform.SetPositionAndRotation(at.position, at.rotation);
                var col = zone.AddComponent<BoxCollider>();
                col.isTrigger = true;
                // These are the cargo extents for each target. The pole box follows the 0.2 m
                // bundle grid used below: 3 layers of 4 columns give 0.6 m of height and 0.8 m of
                // width.
                var cargo = name == "stack" ? new Vector3(1.45f, 2.016f, 1.28f)
                    : name == "planks" ? new Vector3(1.75f, 0.714f, 0.68f) : new Vector3(2f, depth * 0.2f, width * 0.2f);
                // The padding is 0.3 m per axis, and the centre is raised by half the cargo
                // height. As a result, the box reaches from 0.15 m below the slot base to 0.15 m
                // above the cargo.
                col.size = cargo + new Vector3(0.3f, 0.3f, 0.3f);
                col.center = new(0f, cargo.y / 2f, 0f);
            }

            var shop = area.AddComponent<ShopArea>();
            if (shop.itemsForSale == null) shop.itemsForSale = new();

            // A shared place gets no copied seller. The stall named KiciaStall under the same root
            // supplies its keeper through SharedKeeper.
            if (place.shared)
            {
                // The stall's own keeper serves this area.
                area.AddComponent<SharedKeeper>().source =
                    ((Component)root).GetComponentsInChildren<ShopArea>(true).FirstOrDefault(a => a.name == KiciaStall);
            }
            else
            {
                // Candidates are direct children of the root other than the port's keeper,
                // excluding shipyard keepers and vendor copies from earlier builds. Of those, the
                // one closest to the keeper is copied.
                var original = ((Component)root).GetComponentsInChildren<Shopkeeper>(true)
                    .Where(s => s.transform != keeper && s.transform.parent == root
                        && !s.name.ToLowerInvariant().Contains("shipyard") && !s.name.StartsWith(VendorName))
                    .OrderBy(s => (s.transform.position - keeper.position).sqrMagnitude).FirstOrDefault();
                // Without a seller the stock could not be bought, so the half-built area is
                // destroyed and no slots are created.
                if (!original)
                {
                    Plugin.Log?.LogWarning($"Wood vendor at {place.port}: no shopkeeper to copy; the stock is not sold there.");
                    UnityEngine.Object.Destroy(area);
                    return;
                }
                // The copy is parented to the root, renamed so later searches skip it, moved to
                // the vendor pose and registered with the area. The ShopArea's keeper field is
                // then written through Fields.Set.
                var seller = UnityEngine.Object.Instantiate(original.gameObject, root).GetComponent<Shopkeeper>();
                seller.name = VendorName;
                seller.transform.SetPositionAndRotation(root.TransformPoint(place.vendor), WorldYaw(place.vendorYaw));
                seller.RegisterShop(area);
                Fields.Set(shop, "keeper", seller);
            }

            foreach (var (name, at) in layoutSlots)
            {
                // Eight pallets are stacked 0.252 m apart, with the bottom one at the stack
                // origin.
                if (name == "stack")
                    for (int i = 0; i < 8; i++)
                        Slot(root, WoodPallets.Template, new Pose(
                            at.position + at.rotation * new Vector3(0f, i * 0.252f, 0f),
                            at.rotation));
                else if (name == "planks")
                {
                    // Lying flat, two side by side in six layers.
                    var flat = at.rotation * Quaternion.LookRotation(Vector3.up, Vector3.right);
                    // The flat rotation turns the plank mesh's z axis upward, so half its z size
                    // lifts the bottom face onto the base. Subtracting the rotated bounds centre
                    // cancels the mesh's pivot offset. Layers rise 0.119 m apart, and each pair
                    // sits at -0.17 and +0.17 m across.
                    var plank = WoodPlanks.StockMesh;
                    float half = plank.bounds.size.z / 2f;
                    for (int i = 0; i < 6; i++)
                        for (int j = 0; j < 2; j++)
                            Slot(root, WoodPlanks.BundleTemplate, new Pose(
                                at.position + at.rotation * new Vector3(0f, half + i * 0.119f,
                                    (j - 0.5f) * 0.34f) - flat * plank.bounds.center, flat));
                }
                else
                {
                    // Pole bundles lie with their forward axis along the target's right. Half the
                    // mesh's y size sets the bottom layer on the base, and the rotated bounds
                    // centre is subtracted as for the planks.
                    var lying = at.rotation * Quaternion.LookRotation(Vector3.right, Vector3.up);
                    var bundle = WoodPoles.BundleMesh();
                    float half = bundle.bounds.size.y / 2f;
                    // Layers are 0.2 m apart and columns are centred on the target. With a width
                    // of 4, the column offsets are -0.3, -0.1, 0.1 and 0.3 m.
                    for (int j = 0; j < depth; j++)
                        for (int i = 0; i < width; i++)
                            Slot(root, WoodPoles.BundleTemplate, new Pose(
                                at.position + at.rotation * new Vector3(0f, half + j * 0.2f,
                                    (i - (width - 1) / 2f) * 0.2f) - lying * bundle.bounds.center,
                                lying));
                }
            }
            Plugin.Log?.LogInfo($"Wood vendor at {place.port}: 8 pallets, "
                + $"{(place.shared ? "the stall's own plank bundles, " : "12 plank bundles, ")}"
                + $"{drawn} pole bundles{(place.shared ? " (the furniture stall's keeper)." : ".")}");
        }

        // A shop slot at a world pose, sold by day only at the base price.
        private static void Slot(Transform root, GameObject prefab, Pose at)
        {
            // Each slot is a child of the root rather than of the area, and ScaleOne is applied
            // before the world pose is set.
            var slot = new GameObject(SlotName);
            slot.transform.SetParent(root, false);
            WoodPlanks.ScaleOne(slot.transform);
            slot.transform.SetPositionAndRotation(at.position, at.rotation);
            var spawner = slot.AddComponent<ShopItemSpawner>();
            spawner.itemPrefab = prefab;
            spawner.availableAtNight = false;
            spawner.priceMult = 1f;
        }
    }

    // Lends the source stall's shopkeeper to the shared area whenever it has none.
    internal sealed class SharedKeeper : MonoBehaviour
    {
        /// <summary>
        /// This is the stall area whose keeper is borrowed, and Build assigns it.
        /// </summary>
        internal ShopArea source;

        private void Update()
        {
            var area = GetComponent<ShopArea>();
            // This check runs every frame, so a keeper that the stall gains later is still picked
            // up. Once the area has a keeper of its own, nothing is changed.
            if (!area || !source || area.GetShopkeeper()) return;
            var keeper = source.GetShopkeeper();
            if (keeper) Fields.Set(area, "keeper", keeper);
        }
    }
}
