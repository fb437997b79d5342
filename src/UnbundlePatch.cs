using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// R (the alternative use) on a sold wood pole bundle opens it: the four poles are laid where
    /// the bundle's sticks were, and the bundle goes.
    /// </summary>
    internal static class UnbundlePatch
    {
        internal static void Postfix(GoPointerButton __instance, GoPointer activatingPointer)
        {
            ShipItem bundle = __instance as ShipItem;
            if (!bundle || !bundle.sold || bundle.held || bundle.nailed || !WoodPoles.Registered || !WoodPoles.IsBundle(bundle)) return;
            if (UnbundleCratePatch.ShownFrame == Time.frameCount) return;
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
