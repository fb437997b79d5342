using System.Collections;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// A black cover over the whole screen, faded in and out around the forced moves, so the
    /// player never sees the jump.
    /// </summary>
    internal static class Blackout
    {
        /// <summary>0 is clear, 1 is fully black.</summary>
        internal static float Alpha { get; private set; }

        private static Cover cover;

        /// <summary>
        /// Fades from the current cover to alpha over the given real seconds, one step a frame.
        /// Real time keeps the fade going while the game is paused.
        /// </summary>
        internal static IEnumerator FadeTo(float alpha, float seconds)
        {
            alpha = Mathf.Clamp01(alpha);
            if (!cover && Plugin.Instance) cover = Plugin.Instance.gameObject.AddComponent<Cover>();
            float from = Alpha, passed = 0f;
            while (passed < seconds)
            {
                Alpha = Mathf.Lerp(from, alpha, passed / seconds);
                yield return null;
                passed += Time.unscaledDeltaTime;
            }
            Alpha = alpha;
        }

        /// <summary>Draws the cover above the game's own screen.</summary>
        private sealed class Cover : MonoBehaviour
        {
            private void OnGUI()
            {
                if (Alpha <= 0f) return;
                Color was = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, Alpha);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = was;
            }
        }
    }
}
