using System;
using System.Collections.Generic;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// The live economy: the state the game saves with its own (State), the lookups built over
    /// it, and the stages of its life. Each stage runs its table in Lifecycle, in array order.
    /// </summary>
    internal static class World
    {
        /// <summary>The state of the game in play; null until a game is started or loaded.</summary>
        internal static SaveState State;

        /// <summary>State.cargo by item id. Whoever adds or drops a record changes both.</summary>
        internal static readonly Dictionary<int, CargoState> Cargo = new Dictionary<int, CargoState>();

        /// <summary>State.removedCargo as a set, for the lookups done per item.</summary>
        internal static readonly HashSet<int> Removed = new HashSet<int>();

        /// <summary>
        /// State.markets by port. A port asked for before a state exists, or one the save does not
        /// keep, gets a record that is never saved.
        /// </summary>
        private static readonly Dictionary<int, MarketState> markets = new Dictionary<int, MarketState>();

        /// <summary>A state is live: a new game was started or a save was loaded.</summary>
        internal static bool Ready;

        /// <summary>True only while the game's LoadGame runs (BeginLoadPatch).</summary>
        internal static bool Loading;

        /// <summary>
        /// The game's saves are refused: the save's data of the mod could not be read, or the state
        /// could not be written. The warning says which.
        /// </summary>
        internal static bool SaveBlocked;

        private static string blockedWhy;
        private static float nextRetry;
        private static int lastDay = int.MinValue;

        /// <summary>Seconds of real time between two tries of a save that failed.</summary>
        private const float RetryEvery = 5f;

        /// <summary>
        /// The economy advances with game time: a state is live, nothing loads or prepares, and the
        /// game is in play.
        /// </summary>
        internal static bool Running => Ready && !Loading && !SaveBlocked && !Startup.Running && !GameState.currentlyLoading && GameState.playing && Sun.sun;

        /// <summary>The game's calendar in hours: day 2 at 6 o'clock is hour 54.</summary>
        internal static double CalendarHour => GameState.day * 24.0 + (Sun.sun ? Sun.sun.localTime : 0f);

        /// <summary>The market of a port, or null where the port or its market is missing.</summary>
        internal static IslandMarket Market(int port)
        {
            Port[] ports = Port.ports;
            if (ports == null || port < 0 || port >= ports.Length || !ports[port]) return null;
            return ports[port].GetComponent<IslandMarket>();
        }

        /// <summary>The economy's record of a port's market, made on first use.</summary>
        internal static MarketState MarketData(int port)
        {
            MarketState data;
            if (markets.TryGetValue(port, out data)) return data;
            data = new MarketState { port = port };
            markets.Add(port, data);
            // Only the ports the save keeps go into it; a save holding any other fails to load.
            if (State != null && Content.Saved(port)) State.markets.Add(data);
            return data;
        }

        /// <summary>
        /// Back to no game: every part forgets the last one (Lifecycle.Reset). Runs before a new
        /// game and before a load.
        /// </summary>
        internal static void Reset()
        {
            foreach (Action step in Lifecycle.Reset) step();
        }

        /// <summary>The world's own part of Reset: no state, no lookups, no flags.</summary>
        internal static void Clear()
        {
            State = null;
            Cargo.Clear();
            Removed.Clear();
            markets.Clear();
            Ready = false;
            SaveBlocked = false;
            blockedWhy = null;
            lastDay = int.MinValue;
        }

        /// <summary>
        /// A new game starts from a fresh state, whose markets are preheated before play.
        /// </summary>
        internal static void NewGame()
        {
            Reset();
            Live(Fresh(), true);
        }

        /// <summary>
        /// After the game has read its mod data: the mod's entry, or a fresh state for a save
        /// without one, whose claimed ports' mission warehouses are then migrated. An entry that
        /// cannot be read blocks saving, so the save keeps it.
        /// </summary>
        internal static void Load()
        {
            string slot;
            SaveState loaded;
            bool entry = GameState.modData.TryGetValue(Plugin.Guid, out slot) && !string.IsNullOrEmpty(slot);
            try
            {
                loaded = entry ? StateCodec.Decode(slot) : Fresh();
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("EconomyOverhaul could not read this save's economy data; saving is blocked so the data is kept. " + e);
                Clear();
                Block("EconomyOverhaul could not read this save's economy data (see the log). Saving is blocked so the data is not lost. To save without the mod's data, use \"Prepare to uninstall\" in the mod's settings.");
                return;
            }
            if (Rules.StaleSave(loaded.savedHour, CalendarHour))
                Plugin.Log?.LogWarning("EconomyOverhaul's economy data was saved at hour " + loaded.savedHour.ToString("F2") + " of the calendar, the game at hour "
                    + CalendarHour.ToString("F2") + ": the save was written without the mod's latest data.");
            Live(loaded, false);
            if (entry) return;
            foreach (Port port in Port.ports)
            {
                IslandMissionOffice office = port ? port.GetComponent<IslandMissionOffice>() : null;
                if (office && !Missions.Vanilla(office)) Missions.Migrate(port.GetComponent<IslandMarket>(), office, MarketData(port.portIndex));
            }
        }

        /// <summary>
        /// Before the game writes its mod data: the state goes in under the plug-in's GUID. A state
        /// that cannot be written leaves the entry as it was and blocks saving until it can be.
        /// </summary>
        internal static void SaveForGame(SaveLoadManager manager)
        {
            // Once the mod is prepared for removal, the save holds nothing of it.
            if (Uninstall.Prepared) { GameState.modData.Remove(Plugin.Guid); return; }
            if (!Ready || State == null) return;
            try { GameState.modData[Plugin.Guid] = Slot(); }
            catch (Exception e)
            {
                Plugin.Log?.LogError("EconomyOverhaul could not write its economy data; this save keeps the data of the last good save, and the save is tried again. " + e);
                Block("EconomyOverhaul could not write its economy data (see the log). The save is tried again every few seconds; saving waits until then.");
                Startup.HoldSave();
            }
        }

        /// <summary>
        /// Once a frame outside the preparation: the day's steps on a new day, and the midnight
        /// steps once per day, whatever the number of days that passed.
        /// </summary>
        internal static void Tick()
        {
            if (!Ready || Loading || SaveBlocked || GameState.currentlyLoading || State == null) return;
            int day = GameState.day;
            if (day != lastDay)
            {
                lastDay = day;
                foreach (Action<int> step in Lifecycle.Day) step(day);
            }
            if (day > State.reportDay)
            {
                // Stored first, so a step that fails is not run again every frame.
                State.reportDay = day;
                foreach (Action<int> step in Lifecycle.ReportDay) step(day);
            }
            Fleet.Advance();
        }

        /// <summary>
        /// Tries a failed save again every few seconds; once the state can be written, saving is
        /// open again and the held save goes out (Startup.SaveWhenReady).
        /// </summary>
        internal static void SaveRetryTick()
        {
            // A save whose data could not be read has no state to write: it stays blocked.
            if (!SaveBlocked || !Ready || State == null || Clock.Real < nextRetry) return;
            nextRetry = Clock.Real + RetryEvery;
            try { Slot(); }
            catch (Exception) { return; }
            SaveBlocked = false;
            blockedWhy = null;
            Plugin.Log?.LogInfo("EconomyOverhaul can write its economy data again; saving is open.");
        }

        /// <summary>The warning while saving is blocked, drawn from Plugin.OnGUI.</summary>
        internal static void DrawSaveWarning()
        {
            if (SaveBlocked && blockedWhy != null) GUILayout.Label(blockedWhy);
        }

        /// <summary>
        /// Puts every managed market back on the economy's numbers: its supply row, its cap with the
        /// saved bonus, and a fresh price report.
        /// </summary>
        internal static void RefreshMarkets()
        {
            if (Port.ports == null) return;
            foreach (Port port in Port.ports)
            {
                if (!port) continue;
                IslandMarket market = port.GetComponent<IslandMarket>();
                if (!market || !Supply.Contains(market.GetPortIndex())) continue;
                MarketData(market.GetPortIndex());
                Supply.Apply(market);
                Economy.Refresh(market);
            }
        }

        /// <summary>A new state, grown to the current widths and holding the full fleet.</summary>
        private static SaveState Fresh()
        {
            var state = new SaveState();
            Content.Grow(state, Content.Rates(), Content.FloatingCurrencies, Content.GameGoods());
            Fleet.TopUp(state);
            return state;
        }

        /// <summary>
        /// Makes a state the live one: its lookups are built, the parts take it up
        /// (Lifecycle.Loaded), and the preparation begins.
        /// </summary>
        private static void Live(SaveState state, bool fresh)
        {
            State = state;
            Cargo.Clear();
            foreach (CargoState cargo in state.cargo) Cargo[cargo.id] = cargo;
            Removed.Clear();
            Removed.UnionWith(state.removedCargo);
            markets.Clear();
            foreach (MarketState market in state.markets) markets[market.port] = market;
            Ready = true;
            SaveBlocked = false;
            blockedWhy = null;
            lastDay = int.MinValue;
            foreach (Action step in Lifecycle.Loaded) step();
            Startup.Begin(fresh);
        }

        /// <summary>The state as the slot string the game keeps, after the saving steps.</summary>
        private static string Slot()
        {
            foreach (Action step in Lifecycle.Saving) step();
            State.savedHour = CalendarHour;
            // A loaded older save was brought to the current layout when it was read.
            State.version = SaveState.Current;
            return StateCodec.Encode(State);
        }

        private static void Block(string why)
        {
            SaveBlocked = true;
            blockedWhy = why;
            nextRetry = Clock.Real + RetryEvery;
        }
    }
}
