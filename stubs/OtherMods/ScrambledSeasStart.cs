// Stand-in for Scrambled Seas' new-game start routine, which the plug-in finds by name when that mod is loaded.
using System.Collections;
using System.Runtime.CompilerServices;

namespace ScrambledSeas
{
    public static class Patches
    {
        public static class StartNewGamePatch
        {
            /// <summary>How many of its steps have run.</summary>
            public static int Steps;

            /// <summary>Two steps of its own: it scatters the islands and moves the player.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static IEnumerator MovePlayerToStartPos(StartMenu menu)
            {
                Steps++;
                yield return null;
                Steps++;
            }
        }
    }
}
