using UnityEngine;

namespace EconomyOverhaul;

// Where a button's text panel is put instead of above the button (ClerkLookTextPatch).
public sealed class ClerkTextAt : MonoBehaviour
{
    /// <summary>
    /// Left unset, the panel stays above the button.
    /// </summary>
    internal Transform at;
}
