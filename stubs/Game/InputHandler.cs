// Stand-in for the game's InputHandler: catches Escape (or F10, or the controller's back button) each frame to toggle the game's menu.
using System.Runtime.CompilerServices;
using UnityEngine;

public class InputHandler : MonoBehaviour
{
    public static bool menuOpen;

    private void Update()
    {
        EscapeEventCatch();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void EscapeEventCatch()
    {
        if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.F10) || Input.GetKeyDown(KeyCode.JoystickButton6))
            menuOpen = !menuOpen;
    }
}
