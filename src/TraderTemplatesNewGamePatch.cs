/*
 * Two prefixes that each call TraderHulls.Capture before the method they are attached to, changing
 * nothing else.
 */
using UnityEngine.SceneManagement;

namespace EconomyOverhaul
{
    internal static class TraderTemplatesNewGamePatch
    {
        internal static void Prefix() { TraderHulls.Capture(); }
    }

    internal static class TraderTemplatesLoadPatch
    {
        internal static void Prefix() { TraderHulls.Capture(); }
    }
}
