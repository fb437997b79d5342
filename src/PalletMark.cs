using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    // A pallet's own component: keeps the pallet in the live set while enabled, re-holds a sold
    // pallet once its saved pose has settled, and redraws its ropes twice a second.
    internal sealed class PalletMark : MonoBehaviour
    {
        private ShipItem item;
        private float next;

        private void OnEnable()
        {
            item = GetComponent<ShipItem>();
            // Only a pallet with a ShipItem joins the live set, and it leaves it whenever it is
            // disabled.
            if (item) WoodPallets.Live.Add(item);
        }

        private void OnDisable()
        {
            if (item) WoodPallets.Live.Remove(item);
        }

        private System.Collections.IEnumerator Start()
        {
            // Waits 30 physics steps so the loaded pose has settled before a sold pallet is held
            // again.
            for (int i = 0; i < 30; i++) yield return new WaitForFixedUpdate();
            if (item && item.sold) WoodPallets.Rehold(item);
        }

        private void Update()
        {
            // Ropes are redrawn at most every 0.5 seconds and only for sold pallets.
            if (!item || !item.sold || Time.time < next) return;
            next = Time.time + 0.5f;
            WoodPallets.ShowRopes(item, WoodPallets.RopedLoad(item));
        }
    }
}
