// The stand-in world's sleep screen: the game's Sleep, with the text it shows over the dark (the recovery words).
using UnityEngine;

public static partial class StandInWorld
{
    static void SleepScreen()
    {
        var sleep = new GameObject("sleep").AddComponent<Sleep>();
        sleep.recoveryText = (TextMesh)Make(typeof(TextMesh), "recovery text", sleep.transform);
    }
}
