/*
 * Decides who handles Escape, F10 or joystick button 6, in this order: a clerk being moved,
 * ClerkLook, the game outside play, the treasury book or items page, then the office panel.
 * Returning false keeps the game from acting on the key.
 */
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    internal static class OfficePanelEscapePatch
    {
        // An open panel takes the key, and a clerk being moved takes it before anything else.
        internal static bool Prefix(bool __runOriginal)
        {
            // An earlier prefix has already skipped the original, so this one does nothing.
            if (!__runOriginal)
            {
                return false;
            }

            if (!Input.GetKeyDown(KeyCode.Escape) && !Input.GetKeyDown(KeyCode.F10) && !Input.GetKeyDown(KeyCode.JoystickButton6))
            {
                return true;
            }

            if (ClerkPlacer.Active)
            {
                ClerkPlacer.Cancel();
                return false;
            }

            // ClerkLook holding the key leaves it to the game, so the mod's pages and panel stay
            // open.
            if (ClerkLook.KeyTaken)
            {
                return true;
            }

            if (!GameState.playing || GameState.currentlyLoading || GameState.currentShipyard)
            {
                return true;
            }

            if (TreasuryBook.Escape() || OfficeItemsPage.Escape())
            {
                return false;
            }

            if (!OfficePanel.IsOpen)
            {
                return true;
            }

            OfficePanel.Close();
            return false;
        }
    }
}
