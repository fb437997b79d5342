// The least world the plug-in's jobs need, as the game loads it once the mod loader has started
// the plug-in: the ports of ports.csv with their islands and markets, the item prefabs the plug-in
// reads by index (the goods of goods.csv among them), the ships and the houses that the tables
// name, and the game's singletons; their scene parts are in StandInWorld.Scene.cs, the ships' own
// parts in StandInWorld.Ships.cs, the items and places the jobs use in StandInWorld.Items.cs. It is
// built from the plug-in's own embedded tables, so the data and the world agree.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using EconomyOverhaul;
using UnityEngine;

public static partial class StandInWorld
{
    /// <summary>Where each island lies (x, z), by port: the shipped map's places that MapStretch names (port 0 at the
    /// origin); the lanes and charts in data/ are drawn around these.</summary>
    static readonly Vector2[] IslandAt = { new Vector2(0, 0), new Vector2(-5397.4f, 1166.5f), new Vector2(-5248.4f, -1884f), new Vector2(3166.7f, -2574.5f), new Vector2(-183.1f, -3884.3f) };

    /// <summary>The item prefabs the plug-in takes by index, besides the goods: table, lantern, tarp cloth (and the scroll).</summary>
    static readonly int[] ItemPrefabs = { 67, 110, 120 };

    /// <summary>Lumber's item prefab: a market good of the game's, beside those of goods.csv.</summary>
    const int Lumber = 217;

    /// <summary>The units of its good a sealed goods crate holds.</summary>
    const int CrateUnits = 10;

    public static StartMenu StartMenu;
    static Font Font;

    /// <summary>The rows of one of the plug-in's embedded tables, header left out.</summary>
    public static List<string[]> Table(string name)
    {
        using var reader = new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream("EconomyOverhaul.Data." + name));
        reader.ReadLine();
        var rows = new List<string[]>();
        for (string line; (line = reader.ReadLine()) != null;) rows.Add(line.Split(','));
        return rows;
    }

    public static void Build()
    {
        Font = new Font("book font");
        GameState.day = 1;
        GameState.playing = false;
        GameState.modData.Clear();
        Refs.shiftingWorld = new GameObject("_shifting world").transform;
        new GameObject("floating origin").AddComponent<FloatingOriginManager>();
        new GameObject("sun").AddComponent<Sun>();
        new GameObject("save load manager").AddComponent<SaveLoadManager>();
        StartMenu = new GameObject("start menu").AddComponent<StartMenu>();
        var regions = Table("regions.csv");
        PlayerGold.currency = new int[regions.Count];
        var market = new GameObject("currency market").AddComponent<CurrencyMarket>();
        market.currentPrices = regions.Select(r => float.Parse(r[4], CultureInfo.InvariantCulture)).ToArray();
        var goods = Table("goods.csv").Select(r => int.Parse(r[0])).Append(PrefabsDirectory.ItemToGoodIndex(Lumber)).ToList();
        int goodCount = goods.Max() + 1;
        var tracker = new GameObject("market tracker").AddComponent<DebugMarketTracker>();
        DebugMarketTracker.goodsAmountSoftCap = 50;
        tracker.negativePriceMult = tracker.positivePriceMult = 1;
        // The book opens on the first good; its rows are drawn plain, selected or held, and it holds a fourth paint.
        var book = Panel<EconomyUI>("economy book", goodCount);
        book.currentSelectedGood = goods.Min();
        Set(book, "buttonMaterials", new[] { Paint(), Paint(), Paint(), Paint() });
        new GameObject("ui sounds").AddComponent<UISoundPlayer>();
        // The mission book and the exchange booth hang under the UI canvas, side by side, which the UI camera shows over
        // the player's view from a pace before it (their x running to the screen's left).
        var canvas = new GameObject("ui canvas").transform;
        new GameObject("UI camera").AddComponent<Camera>().transform.SetPositionAndRotation(new Vector3(0, 0, 1.5f), Quaternion.Euler(0, 180, 0));
        MissionBook(canvas);
        Booth(canvas, regions.Count);

        // Prefabs sit under an inactive holder, so they never run; copies are made active.
        var holder = new GameObject("prefabs");
        holder.SetActive(false);
        // A good's prefab stands at its item index.
        int goodsFrom = -PrefabsDirectory.ItemToGoodIndex(0);
        var directory = new GameObject[goods.Max() + goodsFrom + 1];
        foreach (int good in goods) directory[good + goodsFrom] = Cargo(holder, good).gameObject;
        foreach (int index in ItemPrefabs) directory[index] = Item<ShipItem>(holder, index, "item " + index, 20).gameObject;
        directory[91] = Item<ShipItemScroll>(holder, 91, "scroll", 5).gameObject;
        new GameObject("prefabs directory").AddComponent<PrefabsDirectory>().directory = directory;
        PrefabsDirectory.instance.sails = Sails(holder);

        var ports = Table("ports.csv");
        Refs.islands = new Transform[ports.Count];
        Port.ports = new Port[ports.Count];
        foreach (var row in ports)
        {
            int index = int.Parse(row[0]);
            var island = new GameObject("island " + index).transform;
            island.SetParent(Refs.shiftingWorld, false);
            island.localPosition = new Vector3(IslandAt[index].x, 0, IslandAt[index].y);
            Refs.islands[index] = island;
            var go = new GameObject(row[1]);
            // The port wakes (and takes its place in Port.ports) once its number is set.
            go.SetActive(false);
            go.transform.SetParent(island, false);
            var port = go.AddComponent<Port>();
            port.portIndex = index;
            port.region = (PortRegion)int.Parse(row[3]);
            port.island = go.AddComponent<IslandEconomy>();
            var islandMarket = go.AddComponent<IslandMarket>();
            islandMarket.production = new float[goodCount];
            islandMarket.currentSupply = new float[goodCount];
            islandMarket.currentPlayerGoods = new int[goodCount];
            go.AddComponent<IslandMissionOffice>();
            Clerk(go.transform);
            Tavern(go);
            // The market's warehouse: a floor under the market and the trigger area over it, 8 metres square.
            var floor = Part("warehouse floor", go.transform).transform;
            floor.localPosition = new Vector3(0, -0.5f, 0);
            floor.localScale = new Vector3(12, 1, 12);
            var area = new GameObject("warehouse area");
            area.transform.SetParent(go.transform, false);
            var box = area.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = new Vector3(0, 1.5f, 0);
            box.size = new Vector3(8, 3, 8);
            area.AddComponent<IslandMarketWarehouseArea>();
            go.SetActive(true);
            islandMarket.UpdateSelfPriceReport();
        }

        // The ships and the house of the tables, by save number: hulls.csv's engine hulls and houses.csv. A hull takes
        // in water up to its size, length by beam by draft (a unit a cubic metre).
        foreach (var row in Table("hulls.csv").Where(r => r[1].Length > 0))
            Lot(int.Parse(row[1]), row[4], false, Port.ports[0].transform, row.Skip(12).Take(3).Aggregate(1f, (v, f) => v * float.Parse(f, CultureInfo.InvariantCulture)));
        foreach (var row in Table("houses.csv"))
            Lot(int.Parse(row[0]), row[1], true, Port.ports[int.Parse(row[4])].transform);

        foreach (var lot in UnityEngine.Object.FindObjectsOfType<PurchasableBoat>()) Fittings(lot);
        Items(holder, ports);
        Islands(ports, holder);
        Interfaces();
        SleepScreen();
        Yards(ports);

        // The start menu's starter sets, one a region, each held inactive with its start ship until a new game starts there;
        // the start ship lies by the hub's quay west of its market, off the warehouse.
        var sets = regions.Select((_, region) =>
        {
            var set = new GameObject("starter set " + region).AddComponent<StarterSet>();
            set.gameObject.SetActive(false);
            set.region = region;
            set.starterBoat = new GameObject("start ship " + region).transform;
            set.starterBoat.SetParent(Port.ports[0].transform, false);
            set.starterBoat.localPosition = new Vector3(-20, 0, 0);
            return set;
        }).ToArray();
        typeof(StartMenu).GetField("starterSets", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(StartMenu, sets);
        PlayerAndWeather(sets, regions.Count);
    }

    static T Item<T>(GameObject holder, int index, string name, int value) where T : ShipItem
    {
        var go = Part(name, holder.transform);
        var item = go.AddComponent<T>();
        item.value = value;
        item.mass = 10;
        go.AddComponent<SaveablePrefab>().prefabIndex = index;
        Body(item);
        return item;
    }

    /// <summary>A plain painted box, the shape every part and item here takes.</summary>
    static GameObject Part(string name, Transform parent)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.SetParent(parent, false);
        go.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        return go;
    }

    /// <summary>One of the game's panels with the parts its scene holds, three levels down: each
    /// empty field of a part's type (texts, buttons, transforms, objects) gets a child of that name,
    /// a list of buttons gets rows of them (a row's number is its tab's mode or its good), and the parts' own fields
    /// are filled one level down.</summary>
    static T Panel<T>(string name, int rows, Transform under = null, Action<T> named = null) where T : Component
    {
        var panel = new GameObject(name).AddComponent<T>();
        panel.transform.SetParent(under, false);
        // The parts the plug-in looks up by their own names come first; Fill leaves them be.
        named?.Invoke(panel);
        Fill(panel, Part("area", Part("page", Part("pages", panel.transform).transform).transform).transform, rows, 1);
        return panel;
    }

    static bool IsPart(Type t) => t == typeof(TextMesh) || t == typeof(Transform) || t == typeof(GameObject) || typeof(GoPointerButton).IsAssignableFrom(t);

    static object Make(Type t, string name, Transform under)
    {
        var go = Part(name, under);
        if (t == typeof(TextMesh)) { var text = go.AddComponent<TextMesh>(); text.font = Font; return text; }
        // A button carries its label.
        if (typeof(GoPointerButton).IsAssignableFrom(t)) Make(typeof(TextMesh), "text", go.transform);
        return t == typeof(GameObject) ? go : t == typeof(Transform) ? go.transform : go.AddComponent(t);
    }

    static void Fill(Component c, Transform under, int rows, int depth)
    {
        for (var type = c.GetType(); type != typeof(MonoBehaviour) && type != null; type = type.BaseType)
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.FieldType.IsArray && IsPart(f.FieldType.GetElementType()) && f.GetValue(c) == null)
                {
                    var list = Array.CreateInstance(f.FieldType.GetElementType(), rows);
                    for (int i = 0; i < rows; i++)
                    {
                        var row = Make(f.FieldType.GetElementType(), f.Name + " " + i, under);
                        foreach (var key in new[] { "mode", "index" }) row.GetType().GetField(key, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.SetValue(row, i);
                        list.SetValue(row, i);
                        if (depth > 0 && row is Component part && !(row is Transform)) Fill(part, part.transform, rows, depth - 1);
                    }
                    f.SetValue(c, list);
                }
                if (!IsPart(f.FieldType) || f.GetValue(c) is UnityEngine.Object held && held) continue;
                var label = f.FieldType == typeof(TextMesh) ? under.Find(f.Name)?.GetComponent<TextMesh>() : null;
                object made = label ? label : Make(f.FieldType, f.Name, under);
                f.SetValue(c, made);
                if (depth > 0 && made is Component child && !(made is Transform)) Fill(child, child.transform, rows, depth - 1);
            }
    }

    static void Lot(int saveNumber, string name, bool house, Transform at, float capacity = 0)
    {
        var go = new GameObject(name);
        go.transform.SetParent(at, false);
        go.AddComponent<SaveableObject>().sceneIndex = saveNumber;
        var lot = go.AddComponent<PurchasableBoat>();
        lot.isHouse = house;
        lot.price = house ? 2000 : 1000;
        if (house) return;
        // The hull as drawn, in the game's paint (a texture of the ship's own), with no collider (hers are her parts); her mast.
        var hull = Part("hull", go.transform);
        UnityEngine.Object.DestroyImmediate(hull.GetComponent<Collider>());
        hull.GetComponent<MeshRenderer>().sharedMaterial.mainTexture = new Texture2D(1, 1) { name = name + " paint" };
        var mast = new GameObject("mast").AddComponent<Mast>();
        mast.transform.SetParent(go.transform, false);
        go.AddComponent<BoatRefs>().masts = new[] { mast };
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoatDamage>().waterUnitsCapacity = capacity;
        // The water in the hull: a flat surface at the hull's foot, with no collider.
        var water = GameObject.CreatePrimitive(PrimitiveType.Plane);
        water.name = "damage water";
        UnityEngine.Object.DestroyImmediate(water.GetComponent<Collider>());
        water.transform.SetParent(go.transform, false);
        water.AddComponent<BoatDamageWater>();
        Ship(go, saveNumber);
    }
}
