// Test helper: the scene parts of the trade office and its wharf that the game would hold beside the stand-in world.
using UnityEngine;

namespace EconomyOverhaul.Tests
{
    /// <summary>
    /// The parts of the game's scene that the office's screens are copied from and that the
    /// stand-in world lacks: the canvas the currency exchange hangs under, and beside it the
    /// mission screen's details sheet with its name, static text, destination and accept button;
    /// at each port, the mission clerk's model and his desk (the book, the mission paper and the
    /// money chest); on each house, its sale sign.
    /// </summary>
    static class OfficeScene
    {
        public static void Build()
        {
            var exchange = CurrencyExchangeUI.instance;
            if (exchange.transform.parent) return;
            var canvas = new GameObject("ui canvas").transform;
            exchange.transform.SetParent(canvas, false);
            Text("text", Box("button exit (1)", exchange.transform));
            // The log book's fonts and the trade book's row materials, which the treasury ledger borrows.
            var fonts = Text("log font", MissionListUI.instance.transform);
            fonts.font = new Font("Architect");
            Text("value font", MissionListUI.instance.transform).font = new Font("Kaushan");
            var materials = typeof(EconomyUI).GetField("buttonMaterials", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            if (materials.GetValue(EconomyUI.instance) == null)
                materials.SetValue(EconomyUI.instance, new[] { Material(), Material(), Material() });
            var mission = new GameObject("mission UI").transform;
            mission.SetParent(canvas, false);
            var bg = Box("mission_details_UI_bg", mission);
            var details = new GameObject("details UI").transform;
            details.SetParent(bg, false);
            Text("text name", details);
            Text("static text", details);
            Text("text (destination)", details);
            var button = new GameObject("accept/cancel button").transform;
            button.SetParent(details, false);
            Text("text", Box("bg+trigger", button));

            // The house's island as the game loads it: its horizon (island index), its scene, its
            // cart carrier and the carrier's man with his cart near the house.
            var housePort = Office.PortOf(3);
            var island = housePort.transform.parent;
            int islandIndex = int.Parse(StandInWorld.Table("ports.csv")[housePort.portIndex][5]);
            var horizon = island.gameObject.AddComponent<IslandHorizon>();
            horizon.islandIndex = islandIndex;
            horizon.economy = housePort.island;
            while (UnityEngine.SceneManagement.SceneManager.sceneCountInBuildSettings <= islandIndex)
                UnityEngine.SceneManagement.SceneManager.AddBuildScene("Assets/Scenes/island " + UnityEngine.SceneManagement.SceneManager.sceneCountInBuildSettings + ".unity");
            UnityEngine.SceneManagement.SceneManager.LoadScene(islandIndex, UnityEngine.SceneManagement.LoadSceneMode.Additive);
            // In the island's scene, its dock (wharves.csv copies "dock/dock piece", a deck 4 m square whose top is at
            // its pivot); on the island, a mooring cleat with its spring.
            var dock = new GameObject("dock");
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(dock, UnityEngine.SceneManagement.SceneManager.GetSceneByBuildIndex(islandIndex));
            var deck = Box("dock piece", dock.transform).GetComponent<BoxCollider>();
            deck.center = new Vector3(0, -0.5f, 0);
            deck.size = new Vector3(4, 1, 4);
            var cleat = Box("cleat", island).gameObject.AddComponent<GPButtonDockMooring>();
            cleat.spring = cleat.gameObject.AddComponent<SpringJoint>();
            var carrier = new GameObject("cart carrier");
            carrier.transform.SetParent(island, false);
            carrier.SetActive(false);
            var cargoCarrier = carrier.AddComponent<CargoCarrier>();
            cargoCarrier.portIndex = islandIndex;
            cargoCarrier.transportPriceMult = 2;
            cargoCarrier.storagePriceMult = 1;
            carrier.SetActive(true);
            var cartMan = Box("cart dude", island);
            cartMan.localPosition = new Vector3(10, 1, -60);
            cartMan.gameObject.AddComponent<CargoTransportDude>().carrierIndex = islandIndex;
            Box("cart", cartMan);

            foreach (var port in new[] { housePort })
            {
                var dude = port.GetDude().transform;
                Box("port dude model", dude).gameObject.AddComponent<NPCAnimations>();
                var desk = new GameObject("mission UI").transform;
                desk.SetParent(dude, false);
                var book = Box("ui_book", desk).gameObject.AddComponent<GPButtonPortMissions>();
                typeof(GPButtonPortMissions).GetField("market", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(book, port.GetComponent<IslandMarket>());
                Box("button", Box("mission_details_UI_bg_001", desk)).gameObject.AddComponent<GPButtonPortMissions>();
                Box("moneychest", desk).gameObject.AddComponent<CurrencyExchangeUIButton>();
            }
            foreach (var lot in Object.FindObjectsOfType<PurchasableBoat>())
            {
                if (!lot.isHouse) continue;
                var sign = new GameObject("purchase UI").transform;
                sign.SetParent(lot.transform, false);
                Text("text (price)", sign);
                var buy = new GameObject("buy button").transform;
                buy.SetParent(sign, false);
                Box("plate", buy).gameObject.AddComponent<GPButtonPurchaseBoat>();
                Text("text", buy);
                typeof(PurchasableBoat).GetField("purchaseUI", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(lot, sign.gameObject);
            }
        }

        static Transform Box(string name, Transform parent)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshRenderer>().sharedMaterial = Material();
            return go.transform;
        }

        static TextMesh Text(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshRenderer>();
            var text = go.AddComponent<TextMesh>();
            text.font = new Font("book font");
            return text;
        }

        static Material Material() => new Material(Shader.Find("Standard"));
    }
}
