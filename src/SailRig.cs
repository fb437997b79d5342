using UnityEngine;

namespace EconomyOverhaul;

/// One sail of a copy: its path, its transform and how it turns with the yard angle. Kind 0 stays at rest.
internal sealed class SailRig
{
    internal int[] Path;
    internal Transform T;
    internal Quaternion Rest, Base;
    internal float Zero;
    internal float Closest;
    internal Vector3 Axis = Vector3.forward, Face = Vector3.up;
    internal int Kind;
    internal int Order = -1;
    internal float Star = 1;
    internal float Lo = -89, Hi = 89;
    internal bool Yard;
    /// <summary>
    /// Turns about Axis by Zero + Star·side·angle. With Zero 10, Star 1, side -1 and angle 30, that
    /// is -20 degrees.
    /// </summary>
    internal Quaternion At(int side, float angle) =>
        Kind == 0 ? Rest : Base * Quaternion.AngleAxis(Zero + Star * side * angle, Axis);
}
