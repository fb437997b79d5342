using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// The controls line for a tarp's knot, and for a tie spot while a canvas pack is in hand.
    /// </summary>
    internal static class TarpKnotHint
    {
        internal static void Postfix(LookUI __instance, GoPointerButton button, TextMesh ___controlsText)
        {
            if (!___controlsText || !button || !Tarps.Registered) return;
            ShipItem held = Tarps.HeldPack;
            bool pack = held && held.held;
            if (button is TarpKnot knot && knot.Cloth)
            {
                ___controlsText.text = "click: take down (" + Mathf.RoundToInt(knot.Cloth.Health) + "%)\n"
                    + (pack ? "R: mend with this pack" : "R: colour");
                return;
            }
            if (!pack) return;
            ShipItem item = button as ShipItem;
            if (item ? !item.nailed : !Tarps.ShipOf(button.transform)) return;
            ___controlsText.text = "R: tie here" + (Tarps.SpotCount >= 3 ? "\nE: rig tarp (" + Tarps.SpotCount + " spots)" : "");
        }
    }
}
