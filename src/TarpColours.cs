using System;
using BepInEx.Configuration;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// The tarp colour setting: its drawer in the settings list, the colour a choice stands for,
    /// and the reading of values stored under older names.
    /// </summary>
    internal static class TarpColours
    {
        /// <summary>
        /// Tints for the 24 sail colours, in the order of Rules.SailColourNames.
        /// </summary>
        private static readonly Color[] Sail =
        {
            new Color(0.50f, 0.50f, 0.50f), new Color(0.55f, 0.22f, 0.16f), new Color(0.70f, 0.38f, 0.25f), new Color(0.39f, 0.29f, 0.18f),
            new Color(0.42f, 0.25f, 0.38f), new Color(0.45f, 0.10f, 0.10f), new Color(0.72f, 0.56f, 0.22f), new Color(0.80f, 0.72f, 0.55f),
            new Color(0.58f, 0.72f, 0.82f), new Color(0.20f, 0.35f, 0.62f), new Color(0.12f, 0.16f, 0.32f), new Color(0.78f, 0.78f, 0.78f),
            new Color(0.86f, 0.70f, 0.70f), new Color(0.56f, 0.63f, 0.50f), new Color(0.40f, 0.45f, 0.50f), new Color(0.52f, 0.42f, 0.34f),
            new Color(0.22f, 0.22f, 0.23f), new Color(0.95f, 0.95f, 0.93f), new Color(0.35f, 0.50f, 0.50f), new Color(0.52f, 0.74f, 0.90f),
            new Color(0.25f, 0.70f, 0.70f), new Color(0.22f, 0.50f, 0.25f), new Color(0.88f, 0.55f, 0.65f), new Color(0.66f, 0.60f, 0.80f)
        };

        internal static readonly Color Default = new Color(0.62f, 0.60f, 0.55f);

        /// <summary>
        /// The colour a tarp's stored colour text stands for: "" the default, a number the sail
        /// colour of that number, "#RRGGBB" that code.
        /// </summary>
        internal static Color Of(string colour)
        {
            if (string.IsNullOrEmpty(colour)) return Default;
            if (colour[0] == '#')
            {
                string hex = colour.Substring(1);
                if (hex.Length == 6 && int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out int rgb))
                    return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
                return Default;
            }
            return int.TryParse(colour, out int n) && n >= 1 && n <= Sail.Length ? Sail[n - 1] : Default;
        }

        /// <summary>
        /// The colour new tarps are tied in, from the setting.
        /// </summary>
        internal static string Current => Rules.TarpColourOf(Settings.TarpColour?.Value ?? Rules.TarpDefault, Settings.TarpColourCode?.Value ?? "");

        /// <summary>
        /// Steps back and forth through the choices; under Custom Color the code can be typed.
        /// </summary>
        internal static void Draw(ConfigEntryBase entry)
        {
            string choice = Rules.TarpChoice(Settings.TarpColour.Value);
            int index = Math.Max(0, Array.IndexOf(Rules.TarpColourChoices, choice));
            int count = Rules.TarpColourChoices.Length;
            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            bool back = GUILayout.Button("<", GUILayout.Width(30f));
            GUILayout.Label(choice, GUILayout.ExpandWidth(true));
            bool next = GUILayout.Button(">", GUILayout.Width(30f));
            GUILayout.EndHorizontal();
            if (choice == Rules.TarpCustom)
            {
                string code = GUILayout.TextField(Settings.TarpColourCode.Value, GUILayout.ExpandWidth(true));
                if (code != Settings.TarpColourCode.Value) Settings.TarpColourCode.Value = Rules.TarpCodeText(code);
            }
            GUILayout.EndVertical();
            if (back) Settings.TarpColour.Value = Rules.TarpColourChoices[(index + count - 1) % count];
            else if (next) Settings.TarpColour.Value = Rules.TarpColourChoices[(index + 1) % count];
        }

        /// <summary>
        /// Values stored under an older name ("Weathered grey", "Colour code") or unknown text are
        /// turned into the current choice; the code gets its leading #.
        /// </summary>
        internal static void ReadOld()
        {
            string choice = Rules.TarpChoice(Settings.TarpColour.Value);
            if (choice != Settings.TarpColour.Value) Settings.TarpColour.Value = choice;
            string code = Rules.TarpCodeText(Settings.TarpColourCode.Value);
            if (code != Settings.TarpColourCode.Value) Settings.TarpColourCode.Value = code;
        }
    }
}
