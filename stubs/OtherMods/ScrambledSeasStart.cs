// Stand-in for Scrambled Seas' new-game start routine, which the plug-in finds by name when that mod is loaded: it
// scatters the islands from its seed, each from its own place by up to a kilometre each way, then moves the player.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ScrambledSeas
{
    public static class Patches
    {
        public static class StartNewGamePatch
        {
            /// <summary>How many of its steps have run.</summary>
            public static int Steps;

            /// <summary>The seed the islands are scattered from: one seed, one map.</summary>
            public static int Seed = 1;

            /// <summary>Each island's own place, before it was first scattered.</summary>
            static readonly Dictionary<Transform, Vector3> home = new Dictionary<Transform, Vector3>();

            /// <summary>Two steps of its own: it scatters the islands and moves the player.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static IEnumerator MovePlayerToStartPos(StartMenu menu)
            {
                Steps++;
                var random = new System.Random(Seed);
                foreach (Transform island in Refs.islands)
                {
                    if (!island) continue;
                    if (!home.ContainsKey(island)) home[island] = island.localPosition;
                    island.localPosition = home[island] + new Vector3(random.Next(-1000, 1001), 0, random.Next(-1000, 1001));
                }
                yield return null;
                Steps++;
            }
        }
    }
}
