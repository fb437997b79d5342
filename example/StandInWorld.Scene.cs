// The stand-in world's scene parts (the rest of the world is in StandInWorld.cs): the game's screens under the
// UI canvas, each port's clerk with his desk and its tavern's rumour seller, each lot's sale sign (and a ship's
// ladder), each island's horizon, cleat, cart carrier and scenery scene (its shop, the shipyard the wood vendors
// stand by, a wharf's dock), and the game's other interfaces. The parts the plug-in looks up by name carry the
// names it looks for.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Function = CurrencyExchangeUIButton.Function;

public static partial class StandInWorld
{
    /// <summary>Sets a field the game's scene sets, public or not.</summary>
    static void Set(object o, string field, object value) =>
        o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(o, value);

    static Material Paint() => new Material(Shader.Find("Standard"));

    /// <summary>A button as the game's books hold them: a holder with its plate and its label.</summary>
    static Transform Button(string name, Transform under)
    {
        var button = new GameObject(name).transform;
        button.SetParent(under, false);
        Part("bg+trigger", button);
        Make(typeof(TextMesh), "text", button);
        return button;
    }

    /// <summary>The mission log book ("mission UI"): the rows of the current missions, five a page, with the page
    /// buttons (back, previous, next) and the local and world tabs among them, and the details sheet with its labels, values, map and accept
    /// button. Its labels are written in Architect, its values in Kaushan.</summary>
    static void MissionBook(Transform canvas)
    {
        var book = Panel<MissionListUI>("mission UI", Enum.GetValues(typeof(MissionListMode)).Length, canvas, log =>
        {
            Set(log, "portWelcome", ((Component)Make(typeof(TextMesh), "text (port welcome)", log.transform)).gameObject);
            var rows = new GameObject("current mission buttons").transform;
            rows.SetParent(log.transform, false);
            for (int i = 0; i < 5; i++) Button(i == 0 ? "mission button" : "mission button (" + i + ")", rows).localPosition = new Vector3(0, -0.1f * i, 0);
            var pages = new GameObject("page buttons").transform;
            pages.SetParent(rows, false);
            foreach (var button in new[] { "back", "previous", "next", "local", "world" }) Button("mission button (" + button + ")", pages);
            Make(typeof(TextMesh), "text (page count)", pages);
            // Back leaves the port's board; previous and next turn its pages.
            foreach (var (button, step) in new[] { ("back", 0), ("previous", -1), ("next", 1) })
                Set(pages.Find("mission button (" + button + ")/bg+trigger").gameObject.AddComponent<GPButtonMissionListPage>(), "step", step);
            foreach (var list in new[] { "local", "world" })
            {
                var tab = pages.Find("mission button (" + list + ")/bg+trigger").gameObject.AddComponent<GPButtonMissionListWorld>();
                tab.activeMat = Paint();
                tab.inactiveMat = Paint();
                Set(tab, "world", list == "world");
                Set(log, list + "Button", tab);
            }
            var sheet = Part("mission_details_UI_bg", log.transform);
            var page = sheet.AddComponent<MissionDetailsUI>();
            var details = new GameObject("details UI").transform;
            details.SetParent(sheet.transform, false);
            Set(page, "UI", details.gameObject);
            Make(typeof(TextMesh), "text name", details);
            foreach (var label in new[] { "Origin port:", "Destination:", "Due:", "Reward:" }) ((TextMesh)Make(typeof(TextMesh), "static text", details)).text = label;
            foreach (var field in new[] { "origin", "destination", "due", "distance", "amount", "goldPerUnit", "goldPerMile", "totalGold", "locationText" })
                Set(page, field, Make(typeof(TextMesh), "text (" + Regex.Replace(field, "[A-Z]", c => " " + c.Value.ToLowerInvariant()) + ")", details));
            Set(page, "mapRenderer", Part("map", details).GetComponent<MeshRenderer>());
            // The accept button's label lies on its plate, and beside it.
            Make(typeof(TextMesh), "text", Button("accept/cancel button", details).Find("bg+trigger"));
            Set(log, "currentMissionsUI", rows.gameObject);
            Set(log, "pageButtons", pages.gameObject);
            Set(log, "details", sheet);
        });
        Font labels = new Font("Architect"), values = new Font("Kaushan");
        foreach (var text in book.GetComponentsInChildren<TextMesh>(true)) text.font = text.name.StartsWith("text (") ? values : labels;
    }

    /// <summary>The exchange booth: a tile for each currency to give and to take, the amount buttons (a row to give
    /// and a row to take, under their shared label), confirm and exit, the price text and the sell panel's board.</summary>
    static void Booth(Transform canvas, int currencies) => Panel<CurrencyExchangeUI>("currency exchange", currencies, canvas, ui =>
    {
        var booth = ui.transform;
        CurrencyExchangeUIButton Key(string name, Function function, int index, float x, float y)
        {
            var key = (CurrencyExchangeUIButton)Make(typeof(CurrencyExchangeUIButton), name, booth);
            key.transform.localPosition = new Vector3(x, y, 0);
            Set(key, "function", function);
            Set(key, "index", index);
            return key;
        }
        for (int c = 0; c < currencies; c++)
        {
            Key("button give currency (" + c + ")", Function.selectSellCurrency, c, c, 1);
            Key("button take currency (" + c + ")", Function.selectBuyCurrency, c, c, 2);
        }
        var steps = new[] { -100, -10, -1, 1, 10, 100 };
        foreach (var (function, y) in new[] { (Function.changeSellAmount, 3), (Function.changeBuyAmount, 4) })
        {
            var label = (TextMesh)Make(typeof(TextMesh), "text amounts", booth);
            label.transform.localPosition = new Vector3(2.5f, y + 0.5f, 0);
            label.text = string.Join("  ", steps.Select(s => s > 0 ? "+" + s : s.ToString()));
            for (int i = 0; i < steps.Length; i++) Key("button " + function + " " + steps[i], function, steps[i], i, y);
        }
        Key("button confirm", Function.confirm, 0, 0, 5);
        Key("button exit (1)", Function.close, 0, 1, 5);
        Make(typeof(TextMesh), "text price info", booth);
        var sell = new GameObject("panel  top (SELL)").transform;
        sell.SetParent(booth, false);
        Part("bg (1)", sell);
    });

    /// <summary>A port's mission clerk off the market's floor, with the reach he talks in, his model and his desk: the
    /// mission book (which opens the trade book of the port's market), the mission paper and the exchange's money chest.</summary>
    static void Clerk(Transform port)
    {
        var dude = new GameObject("port dude");
        dude.transform.SetParent(port, false);
        dude.transform.localPosition = new Vector3(0, 0, 10);
        var reach = dude.AddComponent<SphereCollider>();
        reach.isTrigger = true;
        reach.radius = 2;
        dude.AddComponent<PortDude>();
        // His model: his skin on the one bone it hangs from.
        var model = Part("port dude model", dude.transform);
        model.AddComponent<NPCAnimations>();
        var skin = new GameObject("body").AddComponent<SkinnedMeshRenderer>();
        skin.transform.SetParent(model.transform, false);
        skin.sharedMesh = model.GetComponent<MeshFilter>().sharedMesh;
        skin.bones = new[] { model.transform };
        var desk = new GameObject("mission UI").transform;
        desk.SetParent(dude.transform, false);
        Set(Part("ui_book", desk).AddComponent<GPButtonPortMissions>(), "market", port.GetComponent<IslandMarket>());
        Part("button", Part("mission_details_UI_bg_001", desk).transform).AddComponent<GPButtonPortMissions>();
        Part("moneychest", desk).AddComponent<CurrencyExchangeUIButton>();
    }

    /// <summary>The port's tavern keeper, who sells rumours beside the port's (the plug-in finds the port beside
    /// them): his speech bubble with its text, and the drink button (plate and label) in it, whose plate gives him
    /// the offered drink.</summary>
    static void Tavern(GameObject port)
    {
        port.AddComponent<PortRumors>();
        var keeper = port.AddComponent<TavernRumorsDude>();
        keeper.portIndex = port.GetComponent<Port>().portIndex;
        keeper.speechUI = new GameObject("speech ui");
        keeper.speechUI.transform.SetParent(port.transform, false);
        keeper.speechUI.transform.localPosition = new Vector3(10, 2, 0);
        keeper.text = (TextMesh)Make(typeof(TextMesh), "text", Part("bubble", keeper.speechUI.transform).transform);
        keeper.drinkButton = Button("drink button", keeper.speechUI.transform).gameObject;
        keeper.drinkButton.transform.Find("bg+trigger").gameObject.AddComponent<GPButtonInterface>().onActivateInterface = port;
    }

    /// <summary>A lot's sale sign beside it (the board with its price and the buy button) and a ship's boarding ladder
    /// at her hull's side, both off the market's floor.</summary>
    static void Fittings(PurchasableBoat lot)
    {
        if (!lot.isHouse)
        {
            var ladder = Part("ladder", lot.transform).AddComponent<BoatLadder>();
            ladder.transform.localPosition = new Vector3(-lot.transform.Find("hull").localScale.x / 2, 1, 0);
            ladder.GetComponent<MeshFilter>().sharedMesh.name = "ladder";
            ladder.GetComponent<MeshRenderer>().sharedMaterial.name = "wood4";
        }
        var sign = Part("purchase UI", lot.transform);
        sign.transform.localPosition = new Vector3(8, 2, 0);
        Make(typeof(TextMesh), "text (price)", sign.transform);
        Button("buy button", sign.transform).Find("bg+trigger").gameObject.AddComponent<GPButtonPurchaseBoat>();
        Set(lot, "purchaseUI", sign);
    }

    static ShipItemOakum oakum;

    /// <summary>Each island: its horizon, the list of parts it hides while the player is far, a mooring cleat, its cart
    /// carrier (none where a house's office adds one, houses.csv cart "add"), and its scenery loaded. The shops' oakum
    /// is a prefab beside the others.</summary>
    static void Islands(List<string[]> ports, GameObject prefabs)
    {
        oakum = Part("oakum", prefabs.transform).AddComponent<ShipItemOakum>();
        oakum.value = 20;
        oakum.amount = 1;
        Body(oakum);
        foreach (var row in ports)
        {
            var port = Port.ports[int.Parse(row[0])];
            var island = port.transform.parent;
            int index = int.Parse(row[5]);
            var horizon = island.gameObject.AddComponent<IslandHorizon>();
            horizon.islandIndex = index;
            horizon.economy = port.island;
            island.gameObject.AddComponent<IslandPerformanceSwitcher>();
            var cleat = Part("cleat", island).AddComponent<GPButtonDockMooring>();
            cleat.transform.localPosition = new Vector3(0, 1, -20);
            cleat.spring = cleat.gameObject.AddComponent<SpringJoint>();
            if (!Adds(port))
            {
                var carrier = new GameObject("cart carrier");
                carrier.SetActive(false);
                carrier.transform.SetParent(island, false);
                // By its cart man, away from the market's warehouse.
                carrier.transform.localPosition = new Vector3(10, 1, -60);
                var cart = carrier.AddComponent<CargoCarrier>();
                cart.portIndex = index;
                cart.currency = (Currency)port.region;
                cart.transportPriceMult = 2;
                cart.storagePriceMult = 1;
                carrier.SetActive(true);
            }
            LoadIsland(index);
        }
    }

    /// <summary>Whether a house's office at the port adds the island's cart carrier.</summary>
    static bool Adds(Port port) => Table("houses.csv").Any(h => h[6] == "add" && int.Parse(h[4]) == port.portIndex);

    /// <summary>Loads an island's scenery as the game does when the player comes near, in the island's scene at the
    /// build index of its number (the hub's lies in the main scene): a shop that sells oakum, the cart carrier's man
    /// with his cart (also where the carrier is the one a house's office adds), in island 1's scene the shipyard whose
    /// keeper the wood vendors look for, and in a wharf's island (wharves.csv) the dock its piece and lamp are copied
    /// from (a deck 4 m square whose top is at its pivot, and a street lamp with its manager).</summary>
    public static void LoadIsland(int index)
    {
        var port = Port.ports.First(p => p.transform.parent.GetComponent<IslandHorizon>().islandIndex == index);
        var scenery = new GameObject("island scenery").AddComponent<IslandSceneryScene>();
        scenery.parentIslandIndex = index;
        scenery.transform.position = port.transform.parent.position;
        if (index > 0) Into(scenery.gameObject, index);
        var keeper = Part("shopkeeper (tools)", scenery.transform).AddComponent<Shopkeeper>();
        keeper.transform.localPosition = new Vector3(-10, 1, -30);
        Set(keeper, "economy", port.island);
        var shop = new GameObject("shop area").AddComponent<ShopArea>();
        shop.transform.SetParent(scenery.transform, false);
        shop.transform.localPosition = new Vector3(-10, 1, -31);
        keeper.RegisterShop(shop);
        Set(shop, "keeper", keeper);
        var slot = new GameObject("oakum slot").AddComponent<ShopItemSpawner>();
        slot.transform.SetParent(shop.transform, false);
        slot.itemPrefab = oakum.gameObject;
        Wares(shop, index);
        if (index == 1) Part("shipyardkeeper (11)", scenery.transform).transform.localPosition = new Vector3(-20, 1, -30);
        var man = Part("cart dude", scenery.transform);
        man.transform.localPosition = new Vector3(10, 1, -60);
        man.AddComponent<CargoTransportDude>().carrierIndex = index;
        Part("cart", man.transform);
        foreach (var row in Table("wharves.csv").Where(w => Table("houses.csv").Any(h => h[0] == w[0] && int.Parse(h[4]) == port.portIndex)))
        {
            var piece = row[2].Split('/');
            var dock = new GameObject(piece[0]);
            if (index > 0) Into(dock, index);
            // By the island's mooring cleat, which stands at its deck's edge.
            dock.transform.position = scenery.transform.TransformPoint(new Vector3(0, 0.5f, -22));
            var deck = Part(piece[1], dock.transform).GetComponent<BoxCollider>();
            deck.center = new Vector3(0, -0.5f, 0);
            deck.size = new Vector3(4, 1, 4);
            var lamp = Part(row[5].Split('/')[1], dock.transform).AddComponent<IslandStreetlight>();
            lamp.offMat = Paint();
            Set(lamp, "onMat", Paint());
            lamp.streetlightManager = dock.AddComponent<IslandStreetlightsManager>();
        }
    }

    /// <summary>Moves a root part into the island scene of that build index, loaded beside the main one.</summary>
    static void Into(GameObject root, int index)
    {
        while (SceneManager.sceneCountInBuildSettings <= index) SceneManager.AddBuildScene("Assets/Scenes/island " + SceneManager.sceneCountInBuildSettings + ".unity");
        if (!SceneManager.GetSceneByBuildIndex(index).isLoaded) SceneManager.LoadScene(index, LoadSceneMode.Additive);
        SceneManager.MoveGameObjectToScene(root, SceneManager.GetSceneByBuildIndex(index));
    }

    /// <summary>The game's other interfaces: the notification box (its text a hundredth of the box, so a line holds
    /// some hundred letters), the look text, the receipt book and its scribe, the shop's buy menu, the sealed crate's
    /// prompt, the shipyard's menu and the cart's storage menu.</summary>
    static void Interfaces()
    {
        var notices = new GameObject("notification ui").AddComponent<NotificationUi>();
        var box = Part("box", notices.transform);
        var text = (TextMesh)Make(typeof(TextMesh), "text", box.transform);
        text.transform.localScale = Vector3.one * 0.01f;
        Set(notices, "UI", box);
        Set(notices, "text", text);
        Panel<LookUI>("look UI", 0);
        new GameObject("receipt scribe").AddComponent<EconomyUIReceiptScribe>().receiptsUI = Panel<TradeReceiptsUI>("receipt book", 0);
        Panel<BuyItemUI>("buy item ui", 0);
        Make(typeof(TextMesh), "text", Panel<CrateSealUI>("crate seal ui", 0).ui.transform);
        Panel<ShipyardUI>("shipyard UI", 0).shipyardOrderText = Panel<ShipyardOrderText>("order text", 0);
        new GameObject("cargo storage ui").AddComponent<CargoStorageUI>();
    }
}
