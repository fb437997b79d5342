using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// The warm-up after a new game or a load: the economy is prepared in time slices (Pump, from
    /// Plugin.Update) before play goes on. Meanwhile the game's start routine is held, time stands
    /// still, the trade and mission screens stay shut, saves wait, and a progress line is drawn.
    /// </summary>
    internal static class Startup
    {
        /// <summary>The preparation still to do, one unit of work a step; null when there is none.</summary>
        private static IEnumerator work;
        private static int done, total;
        private static float began;
        private static double hour;

        /// <summary>The frame a wrapped start routine last stepped in.</summary>
        private static int gateFrame = -100;

        /// <summary>A save asked for while it could not be written, and its form.</summary>
        private static bool held, heldCompressed, lastCompressed;

        /// <summary>Preparation is pending: the pump runs in place of the world's tick.</summary>
        internal static bool IsPreparing => work != null;

        /// <summary>Play waits: time stands still and the economy's screens stay shut.</summary>
        internal static bool BlocksGameplay => IsPreparing;

        /// <summary>
        /// A start is under way: the preparation, or a start routine that stepped this frame or the
        /// last. A routine the game drops stops counting on its own.
        /// </summary>
        internal static bool Running => IsPreparing || Time.frameCount - gateFrame <= 1;

        /// <summary>
        /// The calendar hour the preparation stands at, for the price reports it makes: the hour
        /// of the save while preparing a load, the game's hour otherwise.
        /// </summary>
        internal static double CalendarHour => IsPreparing ? hour : World.CalendarHour;

        /// <summary>
        /// The game's start or load routine, held at its next step while the economy prepares, so
        /// everything after that step finds the economy ready.
        /// </summary>
        internal static IEnumerator Gate(IEnumerator inner)
        {
            while (true)
            {
                gateFrame = Time.frameCount;
                if (IsPreparing) { yield return null; continue; }
                if (!inner.MoveNext()) yield break;
                yield return inner.Current;
            }
        }

        /// <summary>
        /// Another mod's start routine runs on time, step for step; only once it is done does the
        /// caller wait for the preparation.
        /// </summary>
        internal static IEnumerator StartOnTime(IEnumerator routine, StartMenu menu)
        {
            while (true)
            {
                gateFrame = Time.frameCount;
                if (!routine.MoveNext()) break;
                yield return routine.Current;
            }
            while (IsPreparing)
            {
                gateFrame = Time.frameCount;
                yield return null;
            }
        }

        /// <summary>
        /// Starts the preparation of a state that has just become live. A new game's markets,
        /// which start empty, are preheated; every managed market then reports its prices.
        /// </summary>
        internal static void Begin(bool fresh)
        {
            double saved = World.State != null ? World.State.savedHour : 0;
            hour = !fresh && saved > 0 ? saved : World.CalendarHour;
            began = Clock.Real;
            done = 0;
            work = Prepare(fresh);
        }

        private static IEnumerator Prepare(bool fresh)
        {
            var markets = new List<IslandMarket>();
            foreach (SupplyRow row in Supply.ManagedRows())
            {
                IslandMarket market = World.Market(row.Port);
                if (market) markets.Add(market);
            }
            int cycles = fresh ? SimulationClock.PreheatCycles : 0;
            total = markets.Count * (cycles + 1);
            // One cycle of every market at a time, so they fill up alike.
            for (int cycle = 0; cycle < cycles; cycle++)
                foreach (IslandMarket market in markets)
                {
                    if (market) Economy.Cycle(market);
                    done++;
                    yield return null;
                }
            foreach (IslandMarket market in markets)
            {
                if (market)
                {
                    World.MarketData(market.GetPortIndex());
                    Economy.Refresh(market);
                }
                done++;
                yield return null;
            }
        }

        /// <summary>
        /// Works on the preparation for at most ms milliseconds or budget units, whichever ends
        /// first; the last unit may run over the time.
        /// </summary>
        internal static void Pump(double ms, int budget)
        {
            if (work == null) return;
            long start = Stopwatch.GetTimestamp();
            try
            {
                for (int n = 0; n < budget; n++)
                {
                    if (!work.MoveNext()) { Finish(); return; }
                    if ((Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency >= ms) return;
                }
            }
            catch (Exception e)
            {
                // Play must not wait forever on a step that fails.
                Plugin.Log?.LogError("EconomyOverhaul's economy preparation failed; play goes on with the economy as it stands. " + e);
                Finish();
            }
        }

        private static void Finish()
        {
            work = null;
            Plugin.Log?.LogInfo("EconomyOverhaul prepared the economy (" + total + " steps) in " + (Clock.Real - began).ToString("F1") + " s.");
        }

        /// <summary>
        /// The prefix of the game's SaveGame: false holds the save back, to go out once the
        /// preparation is done and saving is open (SaveWhenReady).
        /// </summary>
        internal static bool RequestSave(bool compressed)
        {
            if (BlocksGameplay || World.SaveBlocked)
            {
                held = true;
                heldCompressed = compressed;
                return false;
            }
            lastCompressed = compressed;
            return true;
        }

        /// <summary>A save that went out but could not write the economy is held, to go out again.</summary>
        internal static void HoldSave()
        {
            held = true;
            heldCompressed = lastCompressed;
        }

        /// <summary>Sends a held save once nothing holds it any more.</summary>
        internal static void SaveWhenReady()
        {
            if (!held || BlocksGameplay || World.SaveBlocked || GameState.currentlyLoading || !SaveLoadManager.instance) return;
            held = false;
            SaveLoadManager.instance.SaveGame(heldCompressed);
        }

        /// <summary>Drops the preparation and any held save: the game they were for is gone.</summary>
        internal static void Cancel()
        {
            work = null;
            done = total = 0;
            held = false;
            gateFrame = -100;
        }

        /// <summary>The progress line while preparing, drawn from Plugin.OnGUI.</summary>
        internal static void Draw()
        {
            if (!IsPreparing) return;
            int percent = total > 0 ? done * 100 / total : 0;
            GUILayout.Label("EconomyOverhaul: preparing the economy... " + percent + "%" + (held ? " (the save waits until it is done)" : ""));
        }
    }
}
