using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Nailed cargo shows no pick-up control: its controls line says that a hammer frees it.
    /// </summary>
    internal static class NailedCargoControlsPatch
    {
        internal static void Postfix(LookUI __instance, GoPointerButton button, TextMesh ___controlsText)
        {
            ShipItem item = button as ShipItem;
            if (!___controlsText || !item || !item.nailed || !item.sold || !item.GetComponent<CargoCondition>()) return;
            ___controlsText.text = "nailed: free it with a hammer";
        }
    }
}
