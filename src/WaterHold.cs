using System;
using UnityEngine;

namespace EconomyOverhaul
{
    // Holds for ten seconds after a game loads or starts, or after the player wakes up.
    public sealed class WaterHoldClock
    {
        private float left;
        private bool wasWoken;

        public bool Holding { get { return left > 0f; } }

        // Starting, or the first step after waking, sets the hold to ten seconds; otherwise it
        // counts down by the seconds that have passed.
        public void Step(float seconds, bool starting, bool justWoke)
        {
            // Only the step where the wake flag turns on sets the hold, so a flag that stays on
            // for several steps sets it once.
            if (starting || (justWoke && !wasWoken)) left = 10f;
            else if (left > 0f) left = Math.Max(0f, left - Math.Max(0f, seconds));
            wasWoken = justWoke;
        }
    }

    internal static class WaterHold
    {
        internal static bool Active { get { return clock.Holding; } }

        internal static void Step()
        {
            // Stepped at most once a frame, however many callers ask.
            if (frame == Time.frameCount) return;
            frame = Time.frameCount;
            clock.Step(Time.time - last, GameState.currentlyLoading || GameState.justStarted,
                       GameState.justWokeUp);
            last = Time.time;
        }

        private static readonly WaterHoldClock clock = new WaterHoldClock();
        private static int frame = -1;
        private static float last;
    }
}
