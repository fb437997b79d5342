namespace EconomyOverhaul
{
    /// <summary>
    /// Looking at a nailed plank in repair mode on a damaged ship shows, under the view, how far
    /// its hammering has gone, the hull damage and how much of the hull one plank repairs.
    /// </summary>
    internal static class PlankLookUIPatch
    {
        internal static void Postfix(LookUI ui, GoPointerButton button, UnityEngine.TextMesh controlsText, UnityEngine.TextMesh hintText)
        {
            if (!WoodPlanks.Registered || !hintText) return;
            string hint = WoodPlanks.RepairHint(button as ShipItem);
            if (hint != null) hintText.text = hint;
        }
    }
}
