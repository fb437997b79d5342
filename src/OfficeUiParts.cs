using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Parts the office's pages borrow from the game's own panels: copies, lookups by name, click
    /// actions, fonts, the click sound, and taking and giving back the player's control.
    /// </summary>
    internal static class OfficeUiParts
    {
        /// <summary>
        /// A copy of the part under parent. With keepWorld it stays where the original is in the
        /// world; otherwise it takes the original's local place under its new parent.
        /// </summary>
        internal static GameObject Clone(GameObject source, Transform parent, bool keepWorld)
        {
            var copy = UnityEngine.Object.Instantiate(source, parent, keepWorld);
            copy.name = source.name;
            copy.layer = source.layer;
            return copy;
        }

        /// <summary>The first part at or under root with exactly this name, inactive ones included; null when none.</summary>
        internal static Transform Find(Transform root, string name)
        {
            if (!root) return null;
            return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        }

        /// <summary>The first part at or under root whose name starts with start; null when none.</summary>
        internal static Transform FindStart(Transform root, string start)
        {
            if (!root) return null;
            return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.StartsWith(start, StringComparison.Ordinal));
        }

        /// <summary>
        /// Makes the part answer a press with action alone: the game's own buttons on it are taken
        /// off first, so a copied part never does what its original did.
        /// </summary>
        internal static LoanAction Action(GameObject part, Action action, string look)
        {
            foreach (var old in part.GetComponents<GoPointerButton>())
                if (!(old is LoanAction)) UnityEngine.Object.DestroyImmediate(old);
            var act = part.GetComponent<LoanAction>() ?? part.AddComponent<LoanAction>();
            act.action = action;
            act.lookText = look;
            return act;
        }

        internal static void Click()
        {
            if (UISoundPlayer.instance) UISoundPlayer.instance.PlayUIClickSound();
        }

        /// <summary>A page takes the cursor and the player's control while it is shown.</summary>
        internal static void Take()
        {
            MouseLook.ToggleMouseLookAndCursor(false);
            Refs.SetPlayerControl(false);
        }

        /// <summary>Gives back what Take took.</summary>
        internal static void Give()
        {
            MouseLook.ToggleMouseLookAndCursor(true);
            Refs.SetPlayerControl(true);
        }

        /// <summary>The font of the first text under root whose font name holds name; fallback when none.</summary>
        internal static Font FontOf(Component root, string name, Font fallback)
        {
            if (!root) return fallback;
            var text = root.GetComponentsInChildren<TextMesh>(true)
                .FirstOrDefault(t => t.font && t.font.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            return text ? text.font : fallback;
        }

        /// <summary>
        /// The words broken into lines no wider than width, as the text would print them; a word
        /// wider than that keeps a line of its own. Existing line breaks stay.
        /// </summary>
        internal static string Wrap(TextMesh text, string words, float width)
        {
            if (string.IsNullOrEmpty(words)) return "";
            var built = new StringBuilder();
            foreach (string line in words.Split('\n'))
            {
                if (built.Length > 0) built.Append('\n');
                string row = "";
                foreach (string word in line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string longer = row.Length == 0 ? word : row + " " + word;
                    if (row.Length > 0 && BookUI.MeasureLine(text, longer) > width)
                    {
                        built.Append(row).Append('\n');
                        row = word;
                    }
                    else row = longer;
                }
                built.Append(row);
            }
            return built.ToString();
        }

        /// <summary>The coin's short name from regions.csv, else the game's currency name.</summary>
        internal static string ShortCoin(int coin)
        {
            string name = Content.Coin(coin);
            return string.IsNullOrEmpty(name) ? PlayerGold.GetCurrencyName(coin) : name;
        }
    }
}
