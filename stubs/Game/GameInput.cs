// Stand-in for the game's GameInput: reads the game's named inputs through the keys bound to them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GameInput
{
    /// <summary>Keys bound to each input: [0] main, [1] alternative, [2] controller.</summary>
    public static Dictionary<InputName, KeyCode[]> keyCodes = new Dictionary<InputName, KeyCode[]>();
    public static float scrollAxis;

    public static KeyCode GetKeyCode(InputName inputName, bool alternative, bool controller)
    {
        KeyCode[] keys;
        if (!keyCodes.TryGetValue(inputName, out keys)) return KeyCode.None;
        int slot = controller ? 2 : alternative ? 1 : 0;
        return slot < keys.Length ? keys[slot] : KeyCode.None;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(InputName inputName)
    {
        return Input.GetKey(GetKeyCode(inputName, false, false)) || Input.GetKey(GetKeyCode(inputName, true, false)) || Input.GetKey(GetKeyCode(inputName, false, true));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(InputName inputName)
    {
        return Input.GetKeyDown(GetKeyCode(inputName, false, false)) || Input.GetKeyDown(GetKeyCode(inputName, true, false)) || Input.GetKeyDown(GetKeyCode(inputName, false, true));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(InputName inputName)
    {
        return Input.GetKeyUp(GetKeyCode(inputName, false, false)) || Input.GetKeyUp(GetKeyCode(inputName, true, false)) || Input.GetKeyUp(GetKeyCode(inputName, false, true));
    }

    /// <summary>The scroll input of this frame, as the host sets it.</summary>
    public static float GetScrollAxis() { return scrollAxis; }
}
