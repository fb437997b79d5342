using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Keeps a text within maxWidth of its parent's units: when its widest line would print wider
    /// at originalScale, the whole text is scaled down evenly; otherwise it stands at originalScale.
    /// </summary>
    public sealed class LoanTextFit : MonoBehaviour
    {
        internal float maxWidth;
        internal Vector3 originalScale = Vector3.one;

        private TextMesh text;
        private string lastText;
        private float lastWidth = -1f;
        private Vector3 lastScale;

        private void LateUpdate()
        {
            if (!text) text = GetComponent<TextMesh>();
            if (!text) return;
            string now = text.text ?? "";
            // Measured again only when the words, the width or the base scale changed.
            if (now == lastText && maxWidth == lastWidth && originalScale == lastScale) return;
            lastText = now;
            lastWidth = maxWidth;
            lastScale = originalScale;
            float widest = 0f;
            foreach (string line in now.Split('\n'))
                widest = Mathf.Max(widest, BookUI.MeasureLine(text, line));
            float shrink = maxWidth > 0f && widest > maxWidth ? maxWidth / widest : 1f;
            transform.localScale = originalScale * shrink;
        }
    }
}
