using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// R (the alternative use) on a sold wood pole bundle opens it: the four poles are laid where
    /// the bundle's sticks were, and the bundle goes. A sold plank bundle opens the same way into
    /// its eight planks.
    /// </summary>
    internal static class UnbundlePatch
    {
        internal static void Postfix(GoPointerButton __instance, GoPointer activatingPointer)
        {
            ShipItem bundle = __instance as ShipItem;
            if (!bundle || !bundle.sold || bundle.held || bundle.nailed) return;
            if (UnbundleCratePatch.ShownFrame == Time.frameCount) return;
            if (WoodPlanks.IsBundle(bundle)) { WoodPlanks.Unbundle(bundle); return; }
            if (!WoodPoles.Registered || !WoodPoles.IsBundle(bundle)) return;
            Transform root = FloatingOriginManager.instance ? FloatingOriginManager.instance.transform : null;
            int n = 0;
            foreach (Pose pose in WoodPoles.BundleLayout(bundle))
            {
                GameObject go = Object.Instantiate(WoodPoles.Template, pose.position, pose.rotation, root);
                ShipItem pole = go.GetComponent<ShipItem>();
                pole.sold = true;
                go.GetComponent<SaveablePrefab>().RegisterToSave();
                n++;
            }
            bundle.DestroyItem();
            Plugin.Log?.LogInfo("Wood pole bundle opened: " + n + " poles.");
        }
    }
}
