using UnityEngine;

namespace EconomyOverhaul;

// Names the house an office's objects belong to.
public sealed class OfficeBox : MonoBehaviour
{
    internal int house;
    internal static Component Opening;
    // The house of the component's OfficeBox, 0 when it has none.
    internal static int HouseOf(Component c)
    {
        var o = c ? c.GetComponent<OfficeBox>() : null;
        // Only the component's own object is checked, not its parents.
        return o ? o.house : 0;
    }
}
