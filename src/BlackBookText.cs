using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>The log book's style for the mod's words: black, upright, drawn with its own font's material.</summary>
    internal static class BlackBookText
    {
        internal static void Apply(TextMesh text)
        {
            if (!text) return;
            text.color = Color.black;
            text.fontStyle = FontStyle.Normal;
            var renderer = text.GetComponent<MeshRenderer>();
            if (renderer && text.font) renderer.sharedMaterial = text.font.material;
        }
    }
}
