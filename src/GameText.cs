using System;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
  internal static class GameText
  {
    /// <summary>A copy of a game label that keeps only its Transform, TextMesh and
    /// MeshRenderer, with all children removed.</summary>
    internal static GameObject Bare(GameObject source, Transform parent, string name)
    {
      // The copy keeps the source's position under the given parent.
      GameObject label = UnityEngine.Object.Instantiate(source, parent);
      label.name = name;
      // DestroyImmediate removes components and children before the label is returned, not at
      // frame end.
      foreach (Component doomed in label.GetComponents<Component>())
        if (!(doomed is Transform) && !(doomed is TextMesh) && !(doomed is MeshRenderer))
          UnityEngine.Object.DestroyImmediate(doomed);
      foreach (Transform child in label.transform.Cast<Transform>().ToArray())
        UnityEngine.Object.DestroyImmediate(child.gameObject);
      return label;
    }
  }
}
