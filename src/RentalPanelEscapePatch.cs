using UnityEngine;

namespace EconomyOverhaul
{
/// <summary>
/// While the rental panel is open, Escape, F10 or the controller's back button close the panel
/// instead of reaching the game's own menu.
/// </summary>
internal static class RentalPanelEscapePatch
{
    internal static bool Prefix(bool __runOriginal)
    {
        // Another prefix already skipped the original; stay skipped.
        if (!__runOriginal) return false;
        if (!RentalPanel.IsOpen || !GameState.playing || GameState.currentlyLoading || GameState.currentShipyard)
            return true;
        if (!Input.GetKeyDown(KeyCode.Escape) && !Input.GetKeyDown(KeyCode.F10) && !Input.GetKeyDown(KeyCode.JoystickButton6))
            return true;
        // Returning false keeps the same key press from reaching the game's menu.
        RentalPanel.Close();
        return false;
    }
}
}
