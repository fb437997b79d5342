// Stand-in for the Bottleneck Island mod, which the plug-in finds by its port: its plug-in adds its island to the game's
// world once the game's scene is loaded, with the port "Bottleneck Is." (port 67, in the emerald region) and the port's
// market, and can take it away.
using BepInEx;
using UnityEngine;

namespace BottleneckIsland
{
    [BepInPlugin("local.bottleneckisland", "Bottleneck Island", "1.0.0")]
    public class BottleneckIslandPlugin : BaseUnityPlugin
    {
        public const int PortIndex = 67;

        /// <summary>Its island, while it is in the world.</summary>
        public GameObject Island { get; private set; }

        /// <summary>Once the game's scene is loaded, its island is added to the world.</summary>
        private void Start()
        {
            if (Refs.shiftingWorld && Port.ports.Length > 0) AddIsland();
        }

        /// <summary>Adds its island in the shifting world, south of the others, with the port and its market: the
        /// market holds the goods of the world's markets, and its production list is as long as that of the game it
        /// was made for (65 goods).</summary>
        public IslandMarket AddIsland()
        {
            Island = new GameObject("Bottleneck Island");
            Island.transform.SetParent(Refs.shiftingWorld, false);
            Island.transform.localPosition = new Vector3(-1000, 0, -7000);
            var go = new GameObject("Bottleneck Is.");
            // The port wakes (and takes its place in Port.ports) once its number is set.
            go.SetActive(false);
            go.transform.SetParent(Island.transform, false);
            var port = go.AddComponent<Port>();
            port.portIndex = PortIndex;
            port.region = PortRegion.emerald;
            port.island = go.AddComponent<IslandEconomy>();
            var market = go.AddComponent<IslandMarket>();
            int goods = Port.ports[0].GetComponent<IslandMarket>().currentSupply.Length;
            market.production = new float[65];
            market.currentSupply = new float[goods];
            market.currentPlayerGoods = new int[goods];
            go.SetActive(true);
            return market;
        }

        /// <summary>Takes its island and port out of the world.</summary>
        public void RemoveIsland()
        {
            if (Island) Destroy(Island);
            Island = null;
        }
    }
}
