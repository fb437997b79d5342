// The stand-in world's items as the game ships them and the places the jobs use them (the rest of the world is in
// StandInWorld.cs and StandInWorld.Scene.cs): each item prefab with its physics body; each good's prefab, a crate big
// with its size and inventory or, for a liquid good, a barrel; the hammer, the lanterns with their flame, the bottles,
// the scroll's page and pages, a tavern food and the items the office's Items page sells, each sold at a shop; a
// tavern counter selling that food and the drinks beside each rumour seller, the Kicia altar, and the ground by the
// office spots.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public static partial class StandInWorld
{
    /// <summary>The hammer's prefab and the tavern food's: items of the game's beside the others.</summary>
    const int Hammer = 2, Stew = 3;

    /// <summary>The empty bottle, a bottle of 10 sips.</summary>
    const int Bottle = 40;

    /// <summary>The full bottles, each of a drink (its amount) the rumour seller takes, by prefab.</summary>
    static readonly Dictionary<int, int> Drinks = new Dictionary<int, int> { { 96, 3 }, { 97, 6 }, { 98, 12 } };

    /// <summary>The lanterns, each with its flame.</summary>
    static readonly int[] Lanterns = { 110, 111, 112, 113, 114, 133, 134 };

    /// <summary>The items the office's Items page sells (src/Plugin.cs OfficeItems): first the unique ones, sold at the
    /// hub's shop, then each region's, sold at its capital's shop. Bottles among them are 40 and 96 to 98.</summary>
    static readonly int[][] OfficeWares =
    {
        new[] { 96, 97, 98, 40, 160, 133, 163, 164, 190, 191, 192, 193, 194, 195, 196, 134, 137, 138, 112, 113 },
        new[] { 83, 170, 80, 60, 66, 67, 78, 185, 107, 377, 374, 110, 300, 370, 382 },
        new[] { 93, 84, 171, 81, 61, 68, 69, 77, 186, 106, 378, 375, 111, 301, 371, 383 },
        new[] { 92, 85, 172, 82, 62, 63, 64, 65, 74, 75, 76, 187, 105, 379, 376, 114, 302, 372, 384 },
    };

    /// <summary>Kicia Bay's altar stands at Reed Bay: the world's Emerald port that is no capital, as Kicia Bay is (it
    /// sells Emerald's regional items, src/Plugin.cs).</summary>
    const int AltarPort = 3;

    /// <summary>The liquid goods (goods.csv liquid 1), which come in barrels.</summary>
    static readonly HashSet<int> Liquids = new HashSet<int>(Table("goods.csv").Where(r => r[3] == "1").Select(r => int.Parse(r[0])));

    /// <summary>What each island's shop sells beside its oakum, by island.</summary>
    static readonly Dictionary<int, List<GameObject>> wares = new Dictionary<int, List<GameObject>>();

    /// <summary>Every item has its physics body, made under it and, once in play, its separate copy that it follows; each
    /// knows the other.</summary>
    static void Body(ShipItem item)
    {
        var body = new GameObject(item.name + " body");
        body.transform.SetParent(item.transform, false);
        body.AddComponent<Rigidbody>().mass = item.mass;
        item.itemRigidbodyC = body.AddComponent<ItemRigidbody>();
        Set(item.itemRigidbodyC, "item", item);
    }

    /// <summary>A good's prefab, holding its units: a barrel for a liquid good (goods.csv liquid 1), else a crate with
    /// its inventory, both big with their size; lumber, a good of the game's beside goods.csv, comes loose.</summary>
    static ShipItem Cargo(GameObject holder, int good)
    {
        int index = good - PrefabsDirectory.ItemToGoodIndex(0);
        if (index == Lumber)
        {
            var lumber = Item<ShipItem>(holder, index, "lumber", 128);
            lumber.gameObject.AddComponent<Good>();
            return lumber;
        }
        bool liquid = Liquids.Contains(good);
        ShipItem item = liquid ? Item<ShipItemBottle>(holder, index, "good " + good, 100) : Item<ShipItemCrate>(holder, index, "good " + good, 100);
        item.amount = CrateUnits;
        if (liquid) Set(item, "capacity", item.health = CrateUnits);
        item.big = true;
        item.gameObject.AddComponent<Good>().sizeDescription = liquid ? "barrel" : "standard crate";
        if (!liquid) item.gameObject.AddComponent<CrateInventory>();
        return item;
    }

    /// <summary>The items and places the jobs use, once the ports stand.</summary>
    static void Items(GameObject holder, List<string[]> ports)
    {
        var directory = PrefabsDirectory.instance.directory;
        Array.Resize(ref directory, Math.Max(directory.Length, OfficeWares.SelectMany(w => w).Max() + 1));
        PrefabsDirectory.instance.directory = directory;
        T Prefab<T>(int index, string name) where T : ShipItem
        {
            if (!directory[index]) directory[index] = Item<T>(holder, index, name, 20).gameObject;
            return directory[index].GetComponent<T>();
        }
        Prefab<ShipItemHammer>(Hammer, "hammer");
        var stew = Prefab<ShipItemFood>(Stew, "stew");
        foreach (int index in OfficeWares.SelectMany(w => w))
            if (index == Bottle) Prefab<ShipItemBottle>(index, "bottle " + index).health = 0;
            else if (Drinks.TryGetValue(index, out int drink)) Prefab<ShipItemBottle>(index, "bottle " + index).amount = drink;
            else Prefab<ShipItem>(index, "item " + index);
        foreach (int index in Lanterns)
        {
            var flame = new GameObject("flame");
            flame.transform.SetParent(directory[index].transform, false);
            flame.AddComponent<Light>();
        }
        // The scroll shows its pages on its page.
        var scroll = directory[91].GetComponent<ShipItemScroll>();
        var page = Part("page", scroll.transform);
        UnityEngine.Object.DestroyImmediate(page.GetComponent<Collider>());
        Set(scroll, "page", page.GetComponent<MeshRenderer>());
        Set(scroll, "pages", new Texture[] { new Texture2D(1, 1) { name = "scroll page 1" }, new Texture2D(1, 1) { name = "scroll page 2" } });

        var houses = Table("houses.csv");
        var officeSpots = Table("office_spots.csv");
        foreach (var row in ports)
        {
            var port = Port.ports[int.Parse(row[0])];
            var island = port.transform.parent;
            int index = int.Parse(row[5]);
            // The shop sells a hammer and an empty bottle, and the office's items: the hub's its unique ones, a
            // capital's its region's.
            var sold = new List<int> { Hammer, Bottle };
            if (row[6] == "hub") sold.AddRange(OfficeWares[0]);
            if (row[6] == "capital") sold.AddRange(OfficeWares[(int)port.region + 1]);
            wares[index] = sold.Distinct().Select(i => directory[i]).ToList();
            // The tavern's counter beside its rumour seller, off the market's warehouse, sells a meal and the drinks.
            var counter = Part("tavern counter", port.transform).AddComponent<ShopArea>();
            counter.transform.localPosition = new Vector3(8, 0.5f, 0);
            var keeper = counter.gameObject.AddComponent<Shopkeeper>();
            Set(keeper, "economy", port.island);
            keeper.RegisterShop(counter);
            Set(counter, "keeper", keeper);
            var meal = new GameObject("food slot").AddComponent<ShopItemSpawner>();
            meal.transform.SetParent(counter.transform, false);
            meal.transform.localPosition = Vector3.up;
            meal.itemPrefab = stew.gameObject;
            foreach (int drink in Drinks.Keys)
            {
                var slot = new GameObject("drink slot").AddComponent<ShopItemSpawner>();
                slot.transform.SetParent(counter.transform, false);
                slot.transform.localPosition = new Vector3(0, 1, drink - 95);
                slot.itemPrefab = directory[drink];
            }
            if (port.portIndex == AltarPort)
            {
                var altar = Part("kicia altar", island);
                altar.transform.localPosition = new Vector3(-20, 1, 10);
                altar.GetComponent<Collider>().isTrigger = true;
                altar.AddComponent<KiciaAltar>();
            }
            // The ground the office stands on: level land under its spots (office_spots.csv), its top at their foot,
            // reaching four metres round them.
            var spots = houses.Where(h => int.Parse(h[4]) == port.portIndex).SelectMany(h => officeSpots.Where(s => s[0] == h[0]))
                .Select(s => new Vector3(float.Parse(s[2], CultureInfo.InvariantCulture), float.Parse(s[3], CultureInfo.InvariantCulture), float.Parse(s[4], CultureInfo.InvariantCulture))).ToList();
            if (spots.Count == 0) continue;
            var ground = Part("ground", island).transform;
            float x0 = spots.Min(s => s.x), x1 = spots.Max(s => s.x), z0 = spots.Min(s => s.z), z1 = spots.Max(s => s.z);
            ground.localPosition = new Vector3((x0 + x1) / 2, spots.Min(s => s.y) - 0.5f, (z0 + z1) / 2);
            ground.localScale = new Vector3(x1 - x0 + 8, 1, z1 - z0 + 8);
        }
    }

    /// <summary>An island's shop's wares, a slot each along the shop beside its oakum.</summary>
    static void Wares(ShopArea shop, int island)
    {
        if (!wares.TryGetValue(island, out var sold)) return;
        for (int i = 0; i < sold.Count; i++)
        {
            var slot = new GameObject("slot " + sold[i].name).AddComponent<ShopItemSpawner>();
            slot.transform.SetParent(shop.transform, false);
            slot.transform.localPosition = new Vector3(0, 0, 1 + i);
            slot.itemPrefab = sold[i];
        }
    }
}
