using cakeslice;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    // A wharf's ladder has lower copies with outlines of their own; late in every frame they take the ladder's own outline colour and its on/off state.
    [DefaultExecutionOrder(1000)]
    public sealed class WharfLadder : MonoBehaviour
    {
        internal Vector3 inward;
        internal Outline[] lower;
        private Outline own;

        /// <summary>
        /// Execution order 1000 runs this after the ordinary scripts, so the ladder's outline for
        /// this frame is already set.
        /// </summary>
        private void LateUpdate()
        {
            if (lower == null || lower.Length == 0) return;
            if (!own) own = GetComponent<Outline>();
            if (!own) return;
            // Destroyed copies are skipped, and a value is written only when it differs.
            foreach (var o in lower) if (o) { if (o.color != own.color) o.color = own.color; if (o.enabled != own.enabled) o.enabled = own.enabled; }
        }
    }

}
