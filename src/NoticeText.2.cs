/*
 * Wraps notification text to fit the bubble. Wrap finds the live text mesh and, through BoxWidth
 * and Scale, measures the bubble's widest graphic once. It keeps 92% of that width in a static
 * field, then wraps each existing line greedily by word using Measure. The width is cached after
 * its first positive result and reused on every later call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
namespace EconomyOverhaul
{
// Wraps notification body text at 92% of the measured box width.
// Unknown layouts return text unchanged.
internal static class NoticeText
{
    internal const float Fill = 0.92f;
    /// <summary>
    /// Zero until the first successful measurement; WrapLine reads it as the line limit.
    /// </summary>
    static float width;

    internal static string Wrap(string text)
    {
        var ui = NotificationUi.instance;
        var m = ui ? Fields.Get<TextMesh>(ui, "text") : null;
        if (m == null || !m.font || string.IsNullOrEmpty(text)) return text;
        // A zero measurement leaves the width unset, so the next call measures again.
        if (width <= 0f) width = BoxWidth(ui, m) * Fill;
        if (width <= 0f) return text;
        return string.Join("\n", text.Split('\n').Select(line => WrapLine(m, line)).ToArray());
    }

    internal static float Measure(TextMesh mesh, string line)
    {
        // RequestCharactersInTexture makes character info valid before it is read.
        mesh.font.RequestCharactersInTexture(line, mesh.fontSize, mesh.fontStyle);
        float w = 0f;
        foreach (var c in line)
            if (mesh.font.GetCharacterInfo(c, out var info, mesh.fontSize, mesh.fontStyle))
                w += info.advance * 0.1f * mesh.characterSize;
        return w;
    }

    static string WrapLine(TextMesh mesh, string line)
    {
        var lines = new List<string>();
        var cur = "";
        // Empty entries are dropped, so runs of spaces collapse to one and a blank line comes back
        // empty.
        foreach (string word in line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string next = cur.Length == 0 ? word : cur + " " + word;
            // A word starts a new line only when the current line already holds something, so a
            // word wider than the box stays whole on its own line.
            if (cur.Length > 0 && Measure(mesh, next) > width) { lines.Add(cur); cur = word; }
            else cur = next;
        }
        if (cur.Length > 0) lines.Add(cur);
        return string.Join("\n", lines.ToArray());
    }

    // The widest mesh under the bubble's UI is the wrap box, measured in the
    // text mesh's own scale.
    internal static float BoxWidth(NotificationUi ui, TextMesh mesh)
    {
        var root = Fields.Get<GameObject>(ui, "UI");
        if (!root) return 0f;
        float find = 0f; Transform gfx = null;
        foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            if (mf.gameObject != mesh.gameObject && mf.sharedMesh != null
                && mf.sharedMesh.bounds.size.x * Scale(mf.transform, root.transform) > find)
            {
                // Example: bounds width 4 under a parent scaled 0.5 gives 2; with the text mesh
                // scaled 0.1, BoxWidth returns 20.
                find = mf.sharedMesh.bounds.size.x * Scale(mf.transform, root.transform);
                gfx = mf.transform;
            }
        float own = Scale(mesh.transform, root.transform);
        return gfx && own > 0f ? find / own : 0f;
    }

    static float Scale(Transform t, Transform root)
    {
        float s = 1f;
        while (t && t != root) { s *= Mathf.Abs(t.localScale.x); t = t.parent; }
        return s;
    }
}
}
