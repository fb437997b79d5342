using System.Collections.Generic;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// While a bought pole or plank is in hand, the controls shown for whatever is looked at start
    /// with the held rod's keys: its sizes (unless things on it fix them) and the brace or mode key.
    /// </summary>
    internal static class RodPointedHintPatch
    {
        internal static void Postfix(LookUI ui, GoPointerButton button)
        {
            if (!ui || !(WoodPoles.Registered || WoodPlanks.Registered)) return;
            ShipItem rod = WoodPlanks.HeldRod();
            if (!rod || rod.nailed) return;
            TextMesh controls = Fields.Get<TextMesh>(ui, "controlsText");
            if (!controls) return;
            bool pole = WoodPoles.IsPole(rod);
            string brace = Settings.BraceKey != null ? Settings.BraceKey.Value.ToString() : "H";
            string thick = Settings.PlankThickerKey != null && Settings.PlankThinnerKey != null
                ? Settings.PlankThickerKey.Value + "/" + Settings.PlankThinnerKey.Value : "I/K";
            string length = WoodPoles.KeyPair(pole ? Settings.PoleLongerKey : Settings.PlankLongerKey, KeyCode.Q,
                pole ? Settings.PoleShorterKey : Settings.PlankShorterKey, KeyCode.E);
            string width = WoodPoles.KeyPair(pole ? Settings.PoleThickerKey : Settings.PlankWiderKey, WoodPoles.WiderKey,
                pole ? Settings.PoleThinnerKey : Settings.PlankNarrowerKey, WoodPoles.NarrowerKey);
            var keys = new List<(string, string)>();
            foreach (var line in Rules.RodHintLines(pole, WoodPlanks.EndMode(rod), PoleCarry.Carries(rod), brace, length, width, thick))
                keys.Add((line.Item1, line.Item1 + ": " + line.Item2));
            int sizeLines;
            controls.text = string.Join("\n", Rules.PointedControlLines(controls.text, keys, out sizeLines));
        }
    }
}
