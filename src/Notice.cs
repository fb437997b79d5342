/*
 * Shows text through the game's NotificationUi singleton after wrapping it to fit the notification
 * box. Wrap reads the UI's private text TextMesh through Fields.Get and measures the box once with
 * BoxWidth. It caches Fill times that width, keeps existing line breaks, and packs words greedily
 * into rows using Measure. If the UI, its font or a usable width is missing, the text passes
 * through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
  internal static class Notice
  {
    internal const float Fill = 0.92f;
    /// <summary>
    /// Cached usable width in the text mesh's units. Zero means not yet measured, and it stays zero
    /// when measuring fails, so the next call tries again.
    /// </summary>
    private static float width;

    internal static void Show(string text)
    {
      if (NotificationUi.instance)
        NotificationUi.instance.ShowNotification(Wrap(text));
    }

    internal static void ShowFor(string text, float seconds)
    {
      if (NotificationUi.instance)
        NotificationUi.instance.ShowNotification(Wrap(text), seconds);
    }

    internal static string Wrap(string text)
    {
      NotificationUi ui = NotificationUi.instance;
      TextMesh mesh = ui ? Fields.Get<TextMesh>(ui, "text") : null;
      if (!mesh || !mesh.font || string.IsNullOrEmpty(text)) return text;
      // For example, a box 10 units wide gives a wrapping width of 9.2.
      if (width <= 0f) width = BoxWidth(ui, mesh) * Fill;
      if (width <= 0f) return text;
      return string.Join("\n", text.Split('\n')
        .Select(line => WrapLine(mesh, line)).ToArray());
    }

    internal static float Measure(TextMesh mesh, string line)
    {
      mesh.font.RequestCharactersInTexture(line, mesh.fontSize, mesh.fontStyle);
      float total = 0f;
      foreach (char c in line)
      {
        CharacterInfo info;
        // Characters the font cannot supply add nothing to the total.
        if (mesh.font.GetCharacterInfo(c, out info, mesh.fontSize, mesh.fontStyle))
          total += info.advance * 0.1f * mesh.characterSize;
      }
      return total;
    }

    private static string WrapLine(TextMesh mesh, string line)
    {
      List<string> rows = new List<string>();
      string current = "";
      foreach (string word in line.Split(new char[] { ' ' },
        StringSplitOptions.RemoveEmptyEntries))
      {
        string test = current.Length == 0 ? word : current + " " + word;
        // Words are never split: a single word wider than the limit still gets its own row,
        // because the check needs a non-empty current row.
        if (current.Length > 0 && Measure(mesh, test) > width)
        {
          rows.Add(current);
          current = word;
        }
        else current = test;
      }
      if (current.Length > 0) rows.Add(current);
      return string.Join("\n", rows.ToArray());
    }

    internal static float BoxWidth(NotificationUi ui, TextMesh mesh)
    {
      GameObject root = Fields.Get<GameObject>(ui, "UI");
      if (!root) return 0f;
      float widestUnits = 0f;
      Transform box = null;
      foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
      {
        // The label's own mesh is skipped so the text cannot be taken for the box.
        if (filter.gameObject == mesh.gameObject || !filter.sharedMesh) continue;
        if (filter.sharedMesh.bounds.size.x
            * Scale(filter.transform, root.transform) > widestUnits)
        {
          widestUnits = filter.sharedMesh.bounds.size.x
            * Scale(filter.transform, root.transform);
          box = filter.transform;
        }
      }
      float text = Scale(mesh.transform, root.transform);
      // Dividing by the text's scale puts the box width into the units Measure works in. For
      // example, a mesh 2 wide under scale 5 gives 10 units, and text under scale 0.5 then gives a
      // width of 20.
      return box && text > 0f ? widestUnits / text : 0f;
    }

    private static float Scale(Transform t, Transform root)
    {
      float scale = 1f;
      // Multiplies absolute x scales up to but not including root. If root is not an ancestor, it
      // runs to the top of the hierarchy.
      for (; t && t != root; t = t.parent) scale *= Mathf.Abs(t.localScale.x);
      return scale;
    }
  }
}
