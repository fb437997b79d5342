using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    [HarmonyPatch(typeof(StartMenu), nameof(StartMenu.MovePlayerToStartPos))]
    static class PrepareNewGamePatch
    {
        static void Postfix(ref IEnumerator __result)
        {
            // Replacing the returned enumerator means everything the caller iterates passes
            // through Gate.
            __result = Startup.Gate(__result);
        }
    }

    [HarmonyPatch(typeof(StartMenu), nameof(StartMenu.LoadGameAnimation))]
    static class PrepareLoadPatch
    {
        static void Postfix(ref IEnumerator __result)
        {
            // Loading a save gets the same wrapping.
            __result = Startup.Gate(__result);
        }
    }

    /// <summary>Time held still means nothing spends against a map that is not warm.</summary>
    [HarmonyPatch(typeof(Sun), nameof(Sun.SunPaused))]
    static class PrepareClockPatch
    {
        static void Postfix(ref bool __result)
        {
            // This only ever forces a pause and never clears one the game itself reported.
            if (Startup.BlocksGameplay) __result = true;
        }
    }

    /// <summary>The trader's read rides the same warm-up as the rest.</summary>
    static class PrepareTradePatch
    {
        /// <summary>
        /// Returning false skips the original method, so the screen does not open during warm-up.
        /// </summary>
        internal static bool Prefix() => !Startup.BlocksGameplay;
    }

    /// <summary>The mission screen, same rule.</summary>
    static class PrepareMissionsPatch
    {
        internal static bool Prefix() => !Startup.BlocksGameplay;
    }

    /// <summary>
    /// A simulation that pays every frame's elapsed time in cycles stalls in
    /// proportion to the frame, so each frame pays at most a bounded number of
    /// cycles and carries the rest forward.
    /// </summary>
    static class SimulationClock
    {
        internal const int PreheatCycles = 10;

        internal const int WarmupCycles = 50;

        internal const int CycleBudget = 8;

        internal const int FleetEventBudget = 128;

        /// <summary>The clock's speed during ordinary play.</summary>
        internal const float NormalSpeed = 0.0003f;

        /// <summary>
        /// A restock interval in wall seconds for the given duration, measured
        /// at the ordinary clock speed.
        /// </summary>
        internal static double MarketInterval(float duration)
        {
            // Example: duration 1 gives 1 / 0.0003 / 0.8 ≈ 4166.67 seconds; dividing by 0.8
            // stretches the interval by a quarter.
            return duration / (double)NormalSpeed / 0.8;
        }

        internal static double WarehouseInterval
        {
            get { return 333.33331750085034; }
        }

        /// <summary>
        /// Counts cycles owed for the wall time that elapsed since the step last
        /// ran, without exceeding <paramref name="budget"/> and stopping while
        /// <paramref name="blocked" /> reports true. Whatever is not paid stays in
        /// <paramref name="remaining"/> for the next call.
        /// </summary>
        internal static int Advance(ref double remaining, double elapsed, double interval, int budget, Action cycle, Func<bool> blocked = null)
        {
            // Debt keeps growing while blocked or over budget and is paid on later calls. Example:
            // remaining 1, elapsed 30, interval 10 and budget 8 give three cycles and leave
            // remaining at 1.
            remaining -= elapsed;
            int performed = 0;
            // Interval must be positive; otherwise every unblocked call runs the full budget.
            // Blocked is checked before each cycle, so a blocked start pays nothing.
            while (remaining <= 0 && performed < budget && (blocked == null || !blocked()))
            {
                remaining += interval;
                cycle();
                performed++;
            }
            return performed;
        }

        /// <summary>Carried-state sibling of <see cref="Advance(ref double,double,double,int,Action,Func{bool})" />; closures over per-frame state allocate.</summary>
        internal static int Advance<T>(ref double remaining, double elapsed, double interval, int budget, T state, Action<T> cycle, Func<T, bool> blocked = null)
        {
            remaining -= elapsed;
            int performed = 0;
            while (remaining <= 0 && performed < budget && (blocked == null || !blocked(state)))
            {
                remaining += interval;
                cycle(state);
                performed++;
            }
            return performed;
        }
    }
}
