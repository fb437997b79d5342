using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace EconomyOverhaul
{
    /// <summary>
    /// Outlines cargo deep blue while it gets wet and yellow while it dries. Each outlined
    /// renderer gets a twin child that carries the outline, so the game's own highlight outline on
    /// the item is left alone. Hook gives the outline effect the two colours for the slots used
    /// here; Unhook puts the effect's colours back and takes the twins away.
    /// </summary>
    internal static class WetOutline
    {
        internal const int None = 0, Wet = 1, Drying = 2;
        internal const string ShellName = "EconomyOverhaul wet outline";

        private static bool hooked;
        private static readonly Dictionary<cakeslice.OutlineEffect, Color[]> saved = new Dictionary<cakeslice.OutlineEffect, Color[]>();
        private static readonly Dictionary<GameObject, int> kinds = new Dictionary<GameObject, int>();

        internal static void Hook()
        {
            hooked = true;
            foreach (KeyValuePair<GameObject, int> pair in kinds.ToList()) Show(pair.Key, pair.Value);
        }

        internal static void Unhook()
        {
            foreach (KeyValuePair<cakeslice.OutlineEffect, Color[]> pair in saved)
            {
                if (!pair.Key) continue;
                pair.Key.lineColor1 = pair.Value[0];
                pair.Key.lineColor2 = pair.Value[1];
            }
            saved.Clear();
            foreach (GameObject cargo in kinds.Keys.ToList()) Show(cargo, None);
            hooked = false;
        }

        /// <summary>
        /// Sets the cargo's outline: None, Wet or Drying. Before Hook the choice is only kept.
        /// </summary>
        internal static void Set(GameObject cargo, int kind)
        {
            if (!cargo) return;
            int was = kinds.TryGetValue(cargo, out int k) ? k : None;
            if (kind == None) kinds.Remove(cargo); else kinds[cargo] = kind;
            if (hooked && was != kind) Show(cargo, kind);
        }

        private static void Show(GameObject cargo, int kind)
        {
            if (!cargo) { kinds.Remove(cargo); return; }
            List<GameObject> shells = cargo.GetComponentsInChildren<Transform>(true).Where(t => t.name == ShellName).Select(t => t.gameObject).ToList();
            if (kind == None)
            {
                foreach (GameObject shell in shells) Object.Destroy(shell);
                return;
            }
            Paint();
            if (shells.Count == 0)
                foreach (MeshRenderer r in cargo.GetComponentsInChildren<MeshRenderer>())
                {
                    MeshFilter filter = r.GetComponent<MeshFilter>();
                    if (r.name == ShellName || !filter || !filter.sharedMesh) continue;
                    GameObject shell = new GameObject(ShellName);
                    shell.layer = r.gameObject.layer;
                    shell.transform.SetParent(r.transform, false);
                    shell.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    MeshRenderer twin = shell.AddComponent<MeshRenderer>();
                    twin.sharedMaterials = r.sharedMaterials;
                    twin.shadowCastingMode = ShadowCastingMode.Off;
                    shell.AddComponent<cakeslice.Outline>();
                    shells.Add(shell);
                }
            foreach (GameObject shell in shells)
            {
                cakeslice.Outline outline = shell.GetComponent<cakeslice.Outline>();
                if (!outline) continue;
                outline.color = kind;
                outline.enabled = true;
            }
        }

        /// <summary>
        /// Each outline effect met for the first time keeps its old colours for Unhook and takes
        /// the wet and drying colours in slots 1 and 2.
        /// </summary>
        private static void Paint()
        {
            foreach (cakeslice.OutlineEffect effect in Object.FindObjectsOfType<cakeslice.OutlineEffect>())
            {
                if (!effect || saved.ContainsKey(effect)) continue;
                saved[effect] = new[] { effect.lineColor1, effect.lineColor2 };
                effect.lineColor1 = Rules.WetOutlineColor;
                effect.lineColor2 = Rules.DryingOutlineColor;
            }
        }
    }
}
