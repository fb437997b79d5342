// Stand-in for the game's FloatingOriginManager: the offset by which the shifting world is moved from real coordinates.
using UnityEngine;

public class FloatingOriginManager : MonoBehaviour
{
    public static FloatingOriginManager instance;
    public static bool ShiftingThisFrame;
    /// <summary>Shifted position = real position + this offset.</summary>
    public Vector3 outCurrentOffset;
    private bool shifting;

    private void Awake()
    {
        instance = this;
    }

    public Vector3 RealPosToShiftingPos(Vector3 realPos) { return realPos + outCurrentOffset; }

    public Vector3 ShiftingPosToRealPos(Vector3 shiftingPos) { return shiftingPos - outCurrentOffset; }
}
