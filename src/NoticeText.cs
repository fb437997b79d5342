/*
 * Word-wraps notice text for the notification card: Wrap caches a width taken from the card's
 * widest mesh, then WrapLine greedily packs each line's words by the glyph advances Measure adds
 * up. Text passes through unchanged when the mesh, its font or that width is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
  // Wraps a multi-line notice string so no line is wider than 92% of the widest
  // quad of the notice card, measured in the text mesh's font.
  static class NoticeText
  {
    internal const float Fill = 0.92f;
    /// <summary>
    /// Cached wrap width in text-mesh units; while it is 0 it is recomputed on each call.
    /// </summary>
    static float width;

    /// <summary>
    /// Takes the widest other mesh under the card root, inactive ones included, scaled into root
    /// units, then divides by the text's own scale; 0 without a root, such a mesh or a nonzero
    /// scale.
    /// </summary>
    internal static float BoxWidth(NotificationUi ui, TextMesh mesh)
    {
      var top = Fields.Get<GameObject>(ui, "UI");
      if (!top) return 0;
      float width = 0;
      Transform best = null;
      foreach (var mf in top.GetComponentsInChildren<MeshFilter>(true))
      {
        if (mf.gameObject == mesh.gameObject || !mf.sharedMesh) continue;
        if (mf.sharedMesh.bounds.size.x * Scale(mf.transform, top.transform) > width)
        {
          width = mf.sharedMesh.bounds.size.x * Scale(mf.transform, top.transform);
          best = mf.transform;
        }
      }
      float ts = Scale(mesh.transform, top.transform);
      return best != null && ts > 0 ? width / ts : 0;
    }

    static float Scale(Transform t, Transform root)
    {
      float s = 1;
      // For example, local x scales 2 and -0.5 below root give 1.
      for (; t && t != root; t = t.parent) s *= Mathf.Abs(t.localScale.x);
      return s;
    }

    internal static float Measure(TextMesh mesh, string line)
    {
      mesh.font.RequestCharactersInTexture(line, mesh.fontSize, mesh.fontStyle);
      float w = 0;
      foreach (var c in line)
        if (mesh.font.GetCharacterInfo(c, out CharacterInfo ch, mesh.fontSize,
          mesh.fontStyle))
          w += ch.advance * 0.1f * mesh.characterSize;
      return w;
    }

    private static string WrapLine(TextMesh mesh, string line)
    {
      var lines = new List<string>();
      string cur = "";
      foreach (var word in line.Split(
        new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
      {
        string next = cur.Length == 0 ? word : cur + " " + word;
        // A word wider than the width still gets a line of its own, and runs of spaces collapse to
        // one.
        if (cur.Length > 0 && Measure(mesh, next) > width) { lines.Add(cur); cur = word; }
        else cur = next;
      }
      if (cur.Length > 0) lines.Add(cur);
      return string.Join("\n", lines.ToArray());
    }

    internal static string Wrap(string text)
    {
      var ui = NotificationUi.instance;
      var mesh = ui ? Fields.Get<TextMesh>(ui, "text") : null;
      if (!mesh || !mesh.font || string.IsNullOrEmpty(text)) return text;
      if (width <= 0)
        width = BoxWidth(ui, mesh) * Fill;
      if (width <= 0) return text;
      return string.Join("\n", text.Split(new[] { '\n' })
        .Select(line => WrapLine(mesh, line)).ToArray());
    }
  }
}
