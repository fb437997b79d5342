using HarmonyLib;

namespace EconomyOverhaul;

// LookUI.Configure puts the text above its button; a button carrying ClerkTextAt has it moved
// to that spot instead, turned to face the camera.
internal static class ClerkLookTextPatch
{
    /// <summary>
    /// Runs after Configure and overrides its placement. Buttons without a set ClerkTextAt keep it.
    /// </summary>
    internal static void Postfix(LookUI __instance, GoPointerButton button)
    {
        var at = button ? button.GetComponent<ClerkTextAt>() : null;
        if (!at || !at.at) return;
        __instance.transform.position = at.at.position;
        // Skipped when there is no main camera.
        if (UnityEngine.Camera.main) __instance.transform.LookAt(UnityEngine.Camera.main.transform);
    }
}
