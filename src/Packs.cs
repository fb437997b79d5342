using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>Content packs are independent: each pack's efficiency, prices and bookmark tab turn on only
    /// while its own port is present and nothing vetoes it (vanilla file, other content or
    /// resource patch). Detection re-runs every half second, so material arriving mid-session -
    /// files extracted next to a running game, another mod's trigger flag appearing - takes
    /// effect at the next poll.</summary>
    internal static class Packs
    {
        /// <summary>
        /// One per pack and port row. Found and FoundMarket hold this pass's lookup, Port and
        /// Market the last applied one. Native with Production, Cap, Cycle and Limit hold the stock
        /// values to put back. Away only throttles the log.
        /// </summary>
        private sealed class Slot
        {
            internal ContentPack Pack = null!;
            internal PortRow Row;
            internal Port? Port, Found;
            internal IslandMarket? Market, FoundMarket;
            internal IslandMarket? Native;
            internal float[]? Production;
            internal float Cap, Cycle, Limit;
            internal bool Away;
        }
        private static Slot[]? slots;
        /// <summary>
        /// Built once from the loaded content and never rebuilt.
        /// </summary>
        private static Slot[] Slots
        {
            get
            {
                if (slots != null) return slots;
                Content.Load();
                return slots = Content.Packs.SelectMany(pack => pack.Ports.Select(row => new Slot { Pack = pack, Row = row })).ToArray();
            }
        }
        private static bool initialized;
        private static float nextPoll;
        private static List<ContentPack> on = new List<ContentPack>();

        // every pass re-Finds; only an actual membership change rebuilds. A rebuilding
        // startup says nothing until it is done: no pass then, and the fallback passes wait
        internal static void Refresh()
        {
            // Returns before the tab sync as well.
            if (Startup.Running) return;
            var items = Slots;
            // The first pass always rebuilds.
            var changed = !initialized;
            foreach (var s in items)
            {
                s.FoundMarket = Find(s, out s.Found);
                if (s.Found != s.Port || s.FoundMarket != s.Market) changed = true;
            }
            // every pass detects completeness so a changed one rebuilds on its own
            foreach (var pack in Content.Packs) if (Complete(pack) != on.Contains(pack)) changed = true;
            if (changed)
            {
                var live = Content.Packs.Where(Complete).ToList();
                foreach (var s in items)
                {
                    var market = live.Contains(s.Pack) ? s.FoundMarket : null;
                    // Restore before Capture: a slot whose market changed gets its old stock
                    // values back before the new one's are copied.
                    if (s.Native != null && s.Native != market) Restore(s);
                    // A market already captured is not captured again, so the mod's own figures
                    // are never saved as stock.
                    if (market != null && (s.Native != market || s.Production == null)) Capture(s, market);
                    s.Port = s.Found; s.Market = s.FoundMarket;
                }
                on = live;
                initialized = true;
                // patterns only for the live packs
                var production = new Dictionary<int, float[]>();
                // Keyed by port index; a later slot on the same port overwrites an earlier one.
                foreach (var s in items) if (on.Contains(s.Pack) && s.Production != null) production[s.Row.Port] = s.Production;
                foreach (var line in Supply.SetPacks(on, production)) Plugin.Log.LogInfo(line);
                // Port.ports can be null before a world is loaded.
                if (Port.ports != null)
                    foreach (var p in Port.ports)
                    {
                        if (!p) continue;
                        var market = p.GetComponent<IslandMarket>();
                        if (!market) continue;
                        Supply.Apply(market);
                        if (Supply.Contains(market.GetPortIndex())) Economy.EnsureKnownPrices(market, 0);
                    }
                // a port nobody vouches for keeps the stock figures
                foreach (var s in items) if (!on.Contains(s.Pack)) Restore(s);
                if (World.Ready)
                {
                    foreach (var s in items) if (on.Contains(s.Pack))
                    {
                        var market = World.Market(s.Row.Port);
                        if (!market) continue;
                        World.MarketData(s.Row.Port);
                        Economy.Refresh(market);
                    }
                    Fleet.ReconcileNetworks();
                }
            }
            // Runs on every pass, changed or not, so a newly built economy UI catches up.
            SyncEconomyUI(EconomyUI.instance);
        }

        // at most twice a second, driven by the game's update (no own coroutines)
        internal static void Poll()
        {
            if (Time.realtimeSinceStartup < nextPoll) return;
            // nextPoll starts at 0, so the first call refreshes at once.
            nextPoll = Time.realtimeSinceStartup + 0.5f;
            Refresh();
        }

        private static IslandMarket? Find(Slot s, out Port? found)
        {
            found = null;
            var row = s.Row;
            var ports = Port.ports;
            // A row index outside the port list, or a row whose mod is off, finds nothing.
            if (ports == null || row.Port >= ports.Length ||
                (!string.IsNullOrEmpty(row.Mod) && !Content.ModOn(row))) return null;
            var port = ports[row.Port];
            if (!port || !Content.Matches(row, port)) return null;
            var market = port.GetComponent<IslandMarket>();
            // The production array must hold at least every good, so the copies in Capture and
            // Restore cover them all.
            if (!market || market.GetPortIndex() != row.Port ||
                market.production == null || market.production.Length < Content.GoodCount) return null;
            // an exported place is not enough: the same source on another install keeps
            // its index in a place where no such port belongs
            if (row.Placed && !Home(s, port)) return null;
            found = port;
            return market;
        }

        private static bool Home(Slot s, Port port)
        {
            var row = s.Row;
            var origin = FloatingOriginManager.instance;
            // Converts the shifted scene position to world coordinates when a floating origin is
            // in use.
            var p = origin ? origin.ShiftingPosToRealPos(port.transform.position) : port.transform.position;
            bool home = Rules.InPlace(p.x, p.z, row.X, row.Z, row.Radius);
            // Logs only when the result flips. With Away false and home false, Away becomes true
            // and one line is written.
            if (home == s.Away)
            {
                s.Away = !home;
                var inv = CultureInfo.InvariantCulture;
                if (s.Away) Plugin.Log.LogInfo($"EconomyOverhaul's pack {row.Pack} finds port {row.Port} {row.Name} at {p.x.ToString("0", inv)}, {p.z.ToString("0", inv)}, more than {row.Radius.ToString("0", inv)} m from its place {row.X.ToString("0", inv)}, {row.Z.ToString("0", inv)}: the pack stays off while the port lies elsewhere.");
            }
            return home;
        }

        /// <summary>
        /// A pack with no port rows counts as complete.
        /// </summary>
        private static bool Complete(ContentPack pack)
        {
            foreach (var s in Slots) if (s.Pack == pack && !s.FoundMarket) return false;
            return true;
        }

        private static void Capture(Slot s, IslandMarket market)
        {
            s.Native = market;
            // Cloned, so later writes to the market's array leave the stock copy intact.
            s.Production = (float[])market.production.Clone();
            s.Cap = market.goodsSoftCapOverride; s.Cycle = market.econCycleDuration; s.Limit = market.supplyPurchaseLimit;
        }
        private static void Restore(Slot s)
        {
            if (s.Native && s.Production != null)
            {
                // Copies only the overlapping length when the arrays differ.
                Array.Copy(s.Production, s.Native.production, Math.Min(s.Production.Length, s.Native.production.Length));
                s.Native.goodsSoftCapOverride = s.Cap; s.Native.econCycleDuration = s.Cycle; s.Native.supplyPurchaseLimit = s.Limit;
            }
            // Cleared even if the market was destroyed, so the slot captures afresh next time.
            s.Native = null; s.Production = null;
        }

        internal static void SyncEconomyUI(EconomyUI ui)
        {
            if (!ui) return;
            var islands = Fields.Get<int[][]>(ui, "bookmarkIslands");
            // Written back only when a tab changed.
            if (islands != null && SyncTabs(islands, on)) Fields.Set(ui, "bookmarkIslands", islands);
        }

        /// <summary>Only live packs' ports join the bookmark tabs; re-syncing drops a
        /// pack that went away (island move back to the trigger file's place) and adds
        /// one that returned. <c>live</c> is the packs with everything required present.</summary>
        internal static bool SyncTabs(int[][] islands, ICollection<ContentPack> live)
        {
            var items = Slots;
            bool changed = false;
            foreach (var slot in items)
            {
                int region = slot.Row.Region, id = slot.Row.Port;
                // Regions outside the array, or without a tab, are skipped.
                if (region < 0 || region >= islands.Length || islands[region] == null) continue;
                var tab = islands[region];
                int count = 0;
                foreach (int other in tab) if (other == id) count++;
                bool want = live.Contains(slot.Pack);
                // A live pack's port appears exactly once and an inactive one's not at all. A tab
                // {3,7,7} with port 7 wanted becomes {3,7}.
                if (want ? count == 1 : count == 0) continue;
                var without = tab.Where(p => p != id);
                // The other ports keep their order; a wanted port is appended at the end.
                islands[region] = (want ? without.Concat(new[] { id }) : without).ToArray();
                changed = true;
            }
            return changed;
        }
    }

    /// <summary>Keeps the bookmark tabs in step with the packs' enabled state: the fallback garden
    /// adds its ports only after load, when the tabs are already built around the vanilla
    /// list, so switching the mod off or on must rebuild them rather than just the prices.</summary>
    [HarmonyPatch(typeof(EconomyUI), "InitializeRegionIslands")]
    internal static class PackTabsPatch
    {
        // after the game built the tabs, and after the load injection rewrote the arrays
        private static void Postfix(EconomyUI __instance) => Packs.SyncEconomyUI(__instance);
    }
}
