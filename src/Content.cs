using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using BepInEx.Bootstrap;
using UnityEngine;

namespace EconomyOverhaul
{
    internal static class Content
    {
        internal const int MaxTier = 4;
        internal const int OfficeRoutes = 5;
        internal static readonly List<RegionRow> Regions = new();
        internal static readonly Dictionary<int, PortRow> Ports = new();
        internal static readonly Dictionary<int, GoodRow> Goods = new();
        internal static readonly Dictionary<int, float[]> Production = new();
        internal static readonly List<ContentPack> Packs = new();
        private static readonly List<FleetDefinition> fleet = new();
        private static Dictionary<string, int> planPools = new();
        private static readonly List<OfficeKindRow> officeKinds = new();
        private static readonly List<HullRow> hulls = new();
        private static GoodRow[] goodTable = Array.Empty<GoodRow>();
        private static RegionRow[] regionTable = Array.Empty<RegionRow>();
        private static RegionRow gold;
        private static RegionRow ownRep;
        private static bool loaded;
        private static int tableCount;
        /// <summary>
        /// The count is one fewer than PortRegion's members; port rows and houses must have a
        /// region below it.
        /// </summary>
        internal static readonly int PortRegions = Enum.GetValues(typeof(PortRegion)).Length - 1;
        private static bool[] floating = Array.Empty<bool>();
        private static bool[] currencyRows = Array.Empty<bool>();
        private static int[] floatingList = Array.Empty<int>();
        private static readonly HashSet<int> managed = new();
        private static readonly Dictionary<int, int> islandAccounts = new();
        private static readonly List<HouseRow> houses = new();
        // every port a pack names; filled in Read(), where a port two packs both name fails the check
        private static readonly Dictionary<int, PortRow> packPorts = new();
        private static Dictionary<int, PortRow> livePorts = new();
        private static HashSet<ContentPack> livePacks = new();
        // the packs' ports over every install, and those of the live packs alone
        private static int[] packPortList = Array.Empty<int>();
        private static int[] livePortList = Array.Empty<int>();
        // the first port flagged hub
        private static int hub = -1;
        internal static readonly string[] PortFlags =
            { "vanilla", "modrun", "capital", "hub", "lagoon", "rough", "nonetwork", "nodemand", "nodestination", "nomission", "noaward", "nolookup", "noshare" };
        internal static Func<string, bool> ModLoaded = guid => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(guid);

        // Readers enter through Fleet(), PlanPool(), Houses() and the port and hull scans, which Load() first.
        internal static FleetDefinition[] Fleet()
        {
            if (!loaded) Load();
            // A copy is returned, so callers cannot change the loaded fleet; HullList, by
            // contrast, hands out the live list.
            return fleet.ToArray();
        }

        // the pool a plan draws on: the largest any row naming it gives, 1 for a plan no row names
        internal static int PlanPool(string plan)
        {
            if (!loaded) Load();
            return planPools.TryGetValue(plan, out int pool) ? pool : 1;
        }

        // each plan's pool: the largest over the rows naming it
        internal static Dictionary<string, int> PlanPools(IEnumerable<FleetDefinition> rows)
        {
            var pools = new Dictionary<string, int>();
            foreach (var r in rows)
                foreach (string plan in r.Plans)
                    if (plan != null) pools[plan] = pools.TryGetValue(plan, out int pool) ? Math.Max(pool, r.Pool) : r.Pool;
            return pools;
        }

        // the office's kinds in their number order, read from office_fleet.csv
        internal static OfficeKindRow[] OfficeKinds()
        {
            if (!loaded) Load();
            return officeKinds.ToArray();
        }

        // the hulls in load order
        internal static HullRow[] Hulls()
        {
            if (!loaded) Load();
            return hulls.ToArray();
        }

        // the same rows as the live collection
        internal static IReadOnlyList<HullRow> HullList
        {
            get { if (!loaded) Load(); return hulls; }
        }

        internal static HullRow Hull(int number)
        {
            if (!loaded) Load();
            foreach (var h in hulls)
                if (h.Number == number) return h;
            return null;
        }

        // whether a hull may load: one without a mod always, else when its mod is on the install
        internal static bool Live(HullRow h) => h != null && (h.Mod.Length == 0 || ModLoaded(h.Mod));

        // the houses in the table's order, with their wharves and places
        internal static HouseRow[] Houses()
        {
            if (!loaded) Load();
            return houses.ToArray();
        }

        internal static HouseRow House(int house)
        {
            if (!loaded) Load();
            foreach (var h in houses)
                if (h.House == house) return h;
            return null;
        }

        // whether a house may load: one without a mod always, else when its mod is on the install
        internal static bool Live(HouseRow h) => h != null && (h.Mod.Length == 0 || ModLoaded(h.Mod));

        // a hull column's token as a hull number: an engine index, else a row's key; a token no row has throws
        internal static int HullNumber(string token, string file)
        {
            if (!loaded) Load();
            // A numeric token matches only an engine index. Modded hulls have Index -1 and can
            // never be named by number; the Index >= 0 test keeps "-1" from matching them.
            var row = int.TryParse(token, out var n)
                ? hulls.FirstOrDefault(h => h.Index >= 0 && h.Index == n)
                : hulls.FirstOrDefault(h => h.Key == token);
            if (row == null) throw new InvalidDataException($"{file} names the hull \"{token}\", which hulls.csv has no row for");
            return row.Number;
        }

        /// <summary>
        /// The uint cast folds negative regions into the out-of-range test.
        /// </summary>
        internal static RegionRow Region(int region) { if (!loaded) Load(); return (uint)region < (uint)regionTable.Length ? regionTable[region] : null; }
        internal static RegionRow Gold { get { if (!loaded) Load(); return gold; } }
        /// <summary>
        /// This is -1 when no region row is tagged ownrep.
        /// </summary>
        internal static int OwnAccount { get { if (!loaded) Load(); return ownRep is { Account: var a } ? a : -1; } }
        /// <summary>
        /// The count takes the widest of the table and the game's gold and reputation arrays, so
        /// arrays sized by it hold every currency the game or a save can index.
        /// </summary>
        internal static int RegionCount { get { if (!loaded) Load(); return Math.Max(tableCount, Math.Max(PlayerGold.currency?.Length ?? 0, PlayerReputation.GetSaveData()?.Length ?? 0)); } }
        // whether a currency floats against gold
        internal static bool Floating(int currency) { if (!loaded) Load(); return (uint)currency < (uint)floating.Length && floating[currency]; }
        // whether regions.csv has a row for the currency
        internal static bool HasCurrency(int currency) { if (!loaded) Load(); return (uint)currency < (uint)currencyRows.Length && currencyRows[currency]; }
        // the floating currencies ascending
        internal static int[] FloatingCurrencies { get { if (!loaded) Load(); return floatingList; } }

        // a floating currency's rank among the floating ones
        internal static int FloatIndex(int currency) { if (!loaded) Load(); int n = 0; foreach (int c in floatingList) if (c < currency) n++; return n; }

        // one rate per currency: the table's where it has one, else the game's price
        internal static double[] Rates()
        {
            if (!loaded) Load();
            var rates = new double[RegionCount];
            // Every row's currency is below tableCount, which is no more than RegionCount, so this
            // index stays in range.
            foreach (RegionRow region in regionTable) rates[region.Currency] = region.Rate;
            // The negated test also catches NaN. Slots with no row stay 0 and take the game's
            // price.
            for (int c = 0; c < rates.Length; c++) if (!(rates[c] > 0)) rates[c] = GamePrice(c);
            return rates;
        }

        // the game's current price for a currency, 1 where it has none
        private static double GamePrice(int currency)
        {
            var market = CurrencyMarket.instance;
            // The Unity bool test also treats a destroyed market as absent.
            return market && market.currentPrices != null && currency < market.currentPrices.Length && market.currentPrices[currency] > 0f ? market.currentPrices[currency] : 1;
        }

        // the larger of the table's good count and the one a managed market holds, which is -1 outside a live game
        internal static int GameGoods() => Math.Max(GoodCount, MarketGoods());
        internal static int MarketGoods()
        {
            if (!loaded) Load();
            foreach (int island in managed)
            {
                var target = World.Market(island);
                // The first managed island with a live market production array gives the count.
                if (target && target.production != null) return target.production.Length;
            }
            return -1;
        }
        // a warning where goods.csv has rows for goods past the game's count
        internal static IEnumerable<string> PastGame(int gameGoods)
        {
            if (!loaded) Load();
            if (gameGoods < 0) return Array.Empty<string>();
            int[] past = Goods.Keys.Where(g => g >= gameGoods).OrderBy(g => g).ToArray();
            if (past.Length > 0)
            {
                string names = string.Join(", ", past.Select(g => g.ToString()).ToArray());
                return new[] { $"EconomyOverhaul's goods.csv has rows for goods the game doesn't have ({names}; the game has {gameGoods}): no market writes a price report and no pack switches on until the game has them" };
            }
            return Array.Empty<string>();
        }

        // grows a save written under fewer goods or currencies to the current widths, filling new rate slots from
        // the rates
        internal static void Grow(SaveState s, double[] rates, int[] floats, int goods)
        {
            if (s == null) return;
            if (s.markets != null)
                foreach (var m in s.markets)
                    if (m != null) { GrowReports(m.reports, goods); GrowReports(m.incoming, goods); }
            if (s.fleet != null)
                foreach (var b in s.fleet)
                    if (b != null) GrowReports(b.reports, goods);
            if (s.playerFleet != null)
                foreach (var b in s.playerFleet)
                    if (b != null) GrowReports(b.reports, goods);
            if (s.bookSnapshots != null)
                foreach (var snap in s.bookSnapshots)
                    if (snap != null) { snap.buy = Grow(snap.buy, goods); snap.sell = Grow(snap.sell, goods); }
            // Currency arrays widen to the rate count, which is RegionCount when the rates come
            // from Rates().
            int width = rates.Length;
            s.fractionalPenalty = Grow(s.fractionalPenalty, width, null);
            var fx = s.fx;
            if (fx != null)
            {
                int was = floats.Count(c => c < (fx.rates?.Length ?? 0));
                fx.rates = Grow(fx.rates, width, rates);
                fx.basis = Grow(fx.basis, width, rates);
                fx.smooth = Grow(fx.smooth, width, rates);
                fx.cargo = Grow(fx.cargo, width, null);
                fx.shops = Grow(fx.shops, width, null);
                fx.npc = Grow(fx.npc, width, null);
                fx.closes = Closes(fx.closes, was, rates, floats);
            }
            if (s.receipts != null)
                foreach (var r in s.receipts)
                    if (r?.rows != null)
                        foreach (var row in r.rows)
                            if (row != null) row.shortfall = Grow(row.shortfall, width);
        }

        // grows each report's per-good arrays to n
        private static void GrowReports(List<ReportState> reports, int n)
        {
            if (reports == null) return;
            foreach (var r in reports)
                if (r != null) { r.supply = Grow(r.supply, n); r.values = Grow(r.values, n); r.buy = Grow(r.buy, n); r.sell = Grow(r.sell, n); }
        }
        /// <summary>
        /// An array already at or past n is left as it is; saves are only widened, never cut.
        /// </summary>
        private static float[] Grow(float[] a, int n) => a == null || a.Length >= n ? a : SaveLoadManager.ResizeArray(a, n);
        private static int[] Grow(int[] a, int n) => a == null || a.Length >= n ? a : SaveLoadManager.ResizeArray(a, n);
        private static double[] Grow(double[] a, int n, double[] fill)
        {
            if (a == null || a.Length >= n) return a;
            int old = a.Length;
            Array.Resize(ref a, n);
            // fill must be at least n long. Grow passes rates with n equal to rates.Length.
            if (fill != null) for (int c = old; c < n; c++) a[c] = fill[c];
            return a;
        }

        // lays the saved closes out for the current floating count; closes of an unknown width are dropped
        private static double[] Closes(double[] closes, int was, double[] rates, int[] floats)
        {
            int now = floats.Length;
            if (closes == null || was == now) return closes;
            // A width that shrank, is unknown, or doesn't divide the length cannot be laid out, so
            // the closes are dropped rather than misread.
            if (was <= 0 || was > now || closes.Length % was != 0) return Array.Empty<double>();
            int days = closes.Length / was;
            var grown = new double[days * now];
            for (int d = 0; d < days; d++)
                for (int f = 0; f < now; f++)
                    grown[d * now + f] = f < was ? closes[d * was + f] : rates[floats[f]];
            return grown;
        }

        // the coin name of a currency's region, empty where none
        internal static string Coin(int currency) { if (!loaded) Load(); return regionTable.FirstOrDefault(r => r.Currency == currency)?.Coin ?? ""; }

        // the regions' lanes and boards in table order
        internal static string[] Lanes()
        {
            if (!loaded) Load();
            // Regions without a lane are skipped, so lane positions don't follow region numbers;
            // Boards keeps one entry per region.
            return regionTable.Where(r => r.Lane.Length > 0).Select(r => r.Lane).ToArray();
        }
        internal static string[] Boards()
        {
            if (!loaded) Load();
            return regionTable.Select(r => r.Board).ToArray();
        }

        // the region's capital, else the hub region's
        private static int HubRegion => hub >= 0 && Ports.TryGetValue(hub, out var p) ? p.Region : -1;
        /// <summary>
        /// Main ports are searched before live pack ports, and the first capital found wins; -1
        /// where there is none.
        /// </summary>
        private static int CapitalIn(int region) => Ports.Values.Where(p => p.Region == region && p.Has("capital")).Select(p => p.Port)
            .Concat(livePorts.Values.Where(p => p.Region == region && p.Has("capital")).Select(p => p.Port)).DefaultIfEmpty(-1).First();
        /// <summary>
        /// The hub region is -1 when no hub row exists, and then so is the fallback.
        /// </summary>
        internal static int Capital(int region) { if (!loaded) Load(); int c = CapitalIn(region); return c >= 0 ? c : CapitalIn(HubRegion); }
        // the region's ruler title, else the hub region's
        internal static string Ruler(int region) { if (!loaded) Load(); string title = Region(region)?.Ruler; return string.IsNullOrEmpty(title) ? Region(HubRegion)?.Ruler ?? "" : title; }

        // one past the highest good in goods.csv
        internal static int GoodCount { get { if (!loaded) Load(); return goodCount; } }
        internal static GoodRow Good(int good) { if (!loaded) Load(); return (uint)good < (uint)goodTable.Length ? goodTable[good] : null; }
        private static int goodCount;
        internal static PortRow Port(int port) { if (!loaded) Load(); return Ports.TryGetValue(port, out var row) || livePorts.TryGetValue(port, out row) ? row : null; }
        internal static ContentPack Pack(string name) { if (!loaded) Load(); return Packs.FirstOrDefault(p => p.Name == name); }
        internal static bool PortHas(int port, string flag) => Port(port)?.Has(flag) ?? false;                                        // false outside the table

        // whether a port has a managed row, main or pack
        internal static bool Saved(int port) { if (!loaded) Load(); return managed.Contains(port); }

        // a managed port; a pack's port only while the game's port there matches its row
        internal static bool Managed(int port)
        {
            if (!loaded) Load();
            if (!managed.Contains(port)) return false;
            if (!packPorts.TryGetValue(port, out var row)) return true;
            // A pack port stays managed while the slot is empty or holds a port with another
            // index. Only a placed port at its own index that fails to match turns it off.
            var there = global::Port.ports != null && port < global::Port.ports.Length ? global::Port.ports[port] : null;
            return !there || there.portIndex != port || Matches(row, there);
        }

        // whether the overhaul claims a placed port: a managed main row, or a pack row that matches it with its mod
        // loaded
        internal static bool Claims(Port port)
        {
            if (!port) return false;
            if (!loaded) Load();
            // A main row decides alone, and a vanilla one claims nothing; a pack row also needs a
            // match and its mod.
            if (Ports.TryGetValue(port.portIndex, out var row)) return !row.Vanilla;
            return packPorts.TryGetValue(port.portIndex, out row) && Matches(row, port) && (string.IsNullOrEmpty(row.Mod) || ModOn(row));
        }
        // a placed port that is the port a row describes: index, region and name
        internal static bool Matches(PortRow row, Port port) =>
            port.portIndex == row.Port && (int)port.region == row.Region && string.Equals(port.GetPortName(), row.Name, StringComparison.OrdinalIgnoreCase);

        // a main row's port left to its loaded mod
        internal static bool ModRun(Port port)
        {
            if (!port) return false;
            if (!loaded) Load();
            return Ports.TryGetValue(port.portIndex, out var row) && row.ModRun && Matches(row, port) && ModOn(row);
        }
        // whether a row's mod is loaded, read once per ModLoaded
        internal static bool ModOn(PortRow row)
        {
            // The answer is cached per ModLoaded delegate, so assigning a new ModLoaded makes
            // every row read its mod again.
            if (row.ModReadBy != ModLoaded) { row.ModReadBy = ModLoaded; row.ModOn = ModLoaded(row.Mod); }
            return row.ModOn;
        }
        // whether every pack row naming a mod has it loaded
        internal static bool PackPresent(ContentPack pack) { foreach (var row in pack.Ports) if (!string.IsNullOrEmpty(row.Mod) && !ModOn(row)) return false; return true; }

        // a pack's row for a port, null where no pack names it
        internal static PortRow PackRow(int port) { if (!loaded) Load(); return packPorts.TryGetValue(port, out var row) ? row : null; }

        // every pack's ports, in pack order
        internal static int[] PackPorts { get { if (!loaded) Load(); return packPortList; } }
        // the live packs' ports
        internal static int[] LivePorts => livePortList;
        internal static bool IsLive(ContentPack pack) => livePacks.Contains(pack);
        // makes the given packs live and rebuilds the live port tables from them
        internal static void SetLive(IEnumerable<ContentPack> packs)
        {
            var live = new HashSet<ContentPack>(packs);
            var read = new Dictionary<int, PortRow>();
            foreach (var pack in Packs)
                if (live.Contains(pack))
                    foreach (var row in pack.Ports) read.Add(row.Port, row);
            // New tables are built and swapped in whole, so a throw above leaves the previous live
            // set in place.
            livePortList = read.Keys.ToArray();
            livePorts = read;
            livePacks = live;
        }

        // the hub port, and an island's account: its main row's, else a live pack row's, else the fallback
        internal static int Hub { get { if (!loaded) Load(); return hub; } }
        internal static int IslandAccount(int island, int fallback)
        {
            if (!loaded) Load();
            // A main row's account wins over any live pack row on the same island.
            if (islandAccounts.TryGetValue(island, out int account)) return account;
            foreach (var row in livePorts.Values)
                if (row.Island == island && row.Account >= 0) return row.Account;
            return fallback;
        }

        // the main and live pack ports with a flag, ascending
        internal static int[] PortsWith(string flag)
        {
            if (!loaded) Load();
            return Ports.Values.Concat(livePorts.Values)
                .Where(p => p.Has(flag)).Select(p => p.Port).OrderBy(p => p).ToArray();
        }

        // the goods whose rows pass a test
        internal static HashSet<int> GoodSet(Func<GoodRow, bool> test) { if (!loaded) Load(); return new HashSet<int>(Goods.Values.Where(test).Select(g => g.Good)); }

        // a good with a price profile
        internal static bool Priced(int good) => Good(good) is { Profile: {} };

        // the mismatches between the tables and the game: pack rows the placed port breaks, ports without a row,
        // ports left to their mods, and regions, currencies and goods without a row
        internal static List<string> Uncovered(Port[] ports, int goods, Func<int, string> goodName)
        {
            if (!loaded) Load();
            var found = new List<string>();
            if (ports != null)
                foreach (var port in ports)
                    if (port)
                    {
                        if (packPorts.TryGetValue(port.portIndex, out var claim) && !Matches(claim, port))
                            found.Add($"EconomyOverhaul's pack {claim.Pack} names port {claim.Port} {claim.Name} in region {claim.Region}, but the game's port {port.portIndex} is {port.GetPortName()} in region {(int)port.region}; the pack stays off and the port stays as the game or its mod made it.");
                        else if (!managed.Contains(port.portIndex) && !Ports.ContainsKey(port.portIndex)) found.Add($"EconomyOverhaul has no table row for port {port.portIndex} ({port.GetPortName()}, region {(int)port.region}); it stays as the game or its mod made it.");
                        else if (Ports.TryGetValue(port.portIndex, out claim) && claim.ModRun && ModOn(claim))
                            found.Add(Matches(claim, port)
                                ? $"EconomyOverhaul leaves port {claim.Port} ({claim.Name}, region {claim.Region}) to its mod {claim.Mod}: the game's market clock stays off it."
                                : $"EconomyOverhaul's row for port {claim.Port} names {claim.Name} in region {claim.Region}, run by its mod {claim.Mod}, but the game's port {port.portIndex} is {port.GetPortName()} in region {(int)port.region}; it stays as the game or its mod made it.");
                    }
            for (int r = 0; r < PortRegions; r++) if (Region(r) == null)
                found.Add($"EconomyOverhaul has no table row for region {r} ({(PortRegion)r}); it stays as the game or its mod made it.");
            foreach (int c in Enum.GetValues(typeof(Currency))) if (!HasCurrency(c))
                found.Add($"EconomyOverhaul has no table row for currency {c} ({(Currency)c}); it stays as the game or its mod made it.");
            // Good 0 is not checked, and a good the game can't name is skipped.
            for (int g = 1; g < goods; g++) if (Good(g) == null)
            {
                string name = goodName(g);
                if (name != null) found.Add($"EconomyOverhaul has no table row for good {g} ({name}); it stays as the game or its mod made it.");
            }
            return found;
        }

        // logs the tables' coverage of the game, once
        internal static void CheckGame()
        {
            if (gameChecked) return;
            // The flag is set before the work, so a check that throws is logged once and not
            // retried.
            gameChecked = true;
            try
            {
                var directory = PrefabsDirectory.instance;
                foreach (string message in Uncovered(global::Port.ports, GameGoods(), g =>
                {
                    var shipItem = directory ? directory.GetGood(g) : null;
                    return shipItem ? shipItem.name : null;
                })) Plugin.Log.LogInfo(message);
                // MarketGoods is -1 outside a live game, and PastGame then reports nothing.
                foreach (string message in PastGame(MarketGoods())) Plugin.Log.LogWarning(message);
            }
            catch (Exception e) { Plugin.Log.LogWarning("EconomyOverhaul's content check stopped: " + e.Message); }
        }
        private static bool gameChecked;

        private static float Number(string s) => s.Length > 0 ? float.Parse(s, CultureInfo.InvariantCulture) : 0f;
        private static int Id(string s) => s.Length > 0 ? int.Parse(s) : -1;
        /// <summary>
        /// Ids splits on single spaces, so a doubled space makes int.Parse throw and fails the
        /// load.
        /// </summary>
        private static int[] Ids(string s) => s.Length > 0 ? s.Split(' ').Select(int.Parse).ToArray() : null;
        private static int[] HullIds(string s, string file) => s.Length > 0 ? s.Split(' ').Select(t => HullNumber(t, file)).ToArray() : null;
        /// <summary>
        /// A blank is NaN rather than 0, so a missing measure can be told from a zero one.
        /// </summary>
        private static float Measured(string s) => s.Length > 0 ? float.Parse(s, CultureInfo.InvariantCulture) : float.NaN;

        internal static void Load()
        {
            if (loaded) return;
            loaded = true;   // a throw clears every table below, leaving nothing half-loaded
            // Read calls GoodCount, Priced and HullNumber, which check loaded. Setting the flag
            // first keeps them from re-entering Load and recursing without end.
            try { Read(); }
            catch
            {
                Regions.Clear(); Ports.Clear(); Goods.Clear(); Production.Clear(); Packs.Clear(); managed.Clear(); islandAccounts.Clear(); fleet.Clear(); packPorts.Clear();
                hulls.Clear(); officeKinds.Clear(); houses.Clear(); planPools = new(); packPortList = Array.Empty<int>(); SetLive(Array.Empty<ContentPack>());
                goodTable = Array.Empty<GoodRow>(); goodCount = 0; hub = -1;
                // Clearing loaded means the next reader runs Read again and meets the same error,
                // instead of reading empty tables.
                regionTable = Array.Empty<RegionRow>(); ownRep = gold = null; loaded = false; tableCount = 0;
                floating = currencyRows = Array.Empty<bool>(); floatingList = Array.Empty<int>();
                throw;
            }
        }
        private static void Read()
        {
            // each group's kind text, shared by all of its rows
            var kinds = new Dictionary<string, TraderKind>();
            foreach (var f in Embedded.Csv("regions.csv", header: true))
            {
                var tags = f[10].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var row = new RegionRow { Region = int.Parse(f[0]), Name = f[1], Currency = int.Parse(f[2]), Account = int.Parse(f[3]), Rate = double.Parse(f[4], CultureInfo.InvariantCulture), Lane = f[5], Board = f[6], Coin = f[7], Ruler = f[8], Title = f[9], Gold = tags.Contains("gold"), OwnRep = tags.Contains("ownrep") };
                // Region numbers must run 0, 1, 2 in file order, so regionTable[r].Region == r and
                // Region() can index directly. No two rows may share a currency.
                if (row.Region != Regions.Count || row.Currency < 0 || row.Account < 0 || !(row.Rate > 0) || double.IsInfinity(row.Rate) || Regions.Any(r => r.Currency == row.Currency)) throw new InvalidDataException("Invalid region row: " + string.Join(",", f));
                Regions.Add(row);
            }
            // Exactly one gold row is required, because Gold and the floating list rely on there
            // being one.
            if (Regions.Count(r => r.Gold) != 1 || Regions.Count(r => r.OwnRep) > 1) throw new InvalidDataException("regions.csv needs one gold row and at most one ownrep row");
            regionTable = Regions.ToArray(); gold = regionTable.First(r => r.Gold); ownRep = regionTable.FirstOrDefault(r => r.OwnRep);
            // The width covers the highest currency or account any row uses. For example,
            // currencies 0 to 5 with an account 7 give 8.
            tableCount = regionTable.Max(r => Math.Max(r.Currency, r.Account)) + 1;
            // Every currency but the gold row's floats; the list is ascending, so FloatIndex and
            // the saved closes share its order.
            floatingList = regionTable.Where(r => !r.Gold).Select(r => r.Currency).OrderBy(c => c).ToArray();
            floating = new bool[tableCount]; currencyRows = new bool[tableCount];
            foreach (var region in regionTable) { currencyRows[region.Currency] = true; floating[region.Currency] = !region.Gold; }
            foreach (var f in Embedded.Csv("goods.csv", header: true)) Goods.Add(int.Parse(f[0]), new GoodRow { Good = int.Parse(f[0]),
                Profile = f[1].Length > 0 ? (PriceProfile?)Enum.Parse(typeof(PriceProfile), f[1]) : null,
                WaterProof = f[2] == "1", Liquid = f[3] == "1", Demand = f[4] == "1", Fragile = Number(f[5]) >= 1f, FragileOdds = Number(f[5]), Rep = Id(f[6]),
                Cargo = f[7] == "1", CapFlow = f[8] == "1", BuyFrom = Id(f[9]), Cap = Number(f[10]), CapitalCap = Number(f[11]), PriceCap = Number(f[12]),
                NoSale = f[13] == "1", NoOffice = f[14] == "1", Lie = f[15] == "1" });
            goodCount = Goods.Keys.Max() + 1; goodTable = new GoodRow[goodCount];
            foreach (var row in Goods.Values) goodTable[row.Good] = row;
            // The dictionary Adds make a repeated port, or two main rows with accounts on one
            // island, fail the load. The hub is the first hub row in file order, since packs may
            // not flag one.
            foreach (var row in ReadPorts("ports.csv", null)) { Ports.Add(row.Port, row); if (!row.Vanilla) managed.Add(row.Port); if (row.Island >= 0 && row.Account >= 0) islandAccounts.Add(row.Island, row.Account); if (row.Has("hub") && hub < 0) hub = row.Port; }
            // Supply needs GoodCount and Priced, so it must come after goods.csv.
            ReadSupply("supply.csv", Ports.Values, Production);
            // Hulls come before the fleet and office kinds, whose hull columns resolve through
            // HullNumber.
            ReadHulls();
            fleet.AddRange(ReadFleet("fleet.csv", kinds, null));
            foreach (var f in Embedded.Csv("office_fleet.csv", header: true))
            {
                var office = new OfficeKindRow
                {
                    Name = f[1], Route = f[2], Group = f[3], Home = (OfficeHome)TraderKind.Choice(f[4], "home", new[] { "region", "capital", "none" }),
                    Fee = Number(f[5]), Share = Number(f[6]), ShareBig = Number(f[7]),
                    Early = double.Parse(f[8], CultureInfo.InvariantCulture), EarlyBig = double.Parse(f[9], CultureInfo.InvariantCulture),
                    Hulls = HullIds(f[10], "office_fleet.csv") ?? Array.Empty<int>(), ChronosRep = int.Parse(f[11]) };
                // Kind numbers must run 0, 1, 2 in file order. kinds holds only fleet.csv's groups
                // at this point, so an office kind can only name a main group.
                if (int.Parse(f[0]) != officeKinds.Count || !kinds.ContainsKey(office.Group) || office.Hulls.Length == 0 || office.Hulls.Any(n => hulls.First(h => h.Number == n).Mod.Length > 0))
                    throw new InvalidDataException($"office_fleet.csv: kind {f[0]} is not the next number, names no main fleet group, allows no hull or a modded one");
                officeKinds.Add(office);
            }
            // No hull may be taken by more than OfficeRoutes (5) office kinds.
            string problem = RouteProblem(officeKinds, hulls);
            if (problem != null) throw new InvalidDataException(problem);
            // every embedded pack in name order: its ports, its supply where it has any, then its fleet
            foreach (string pack in Embedded.Names("packs.").Select(n => n.Split('.')[1]).Distinct().OrderBy(n => n, StringComparer.Ordinal))
            {
                var content = new ContentPack { Name = pack };
                content.Ports.AddRange(ReadPorts($"packs.{pack}.ports.csv", pack));
                // packPorts holds only earlier packs' ports, so two packs naming one port fail
                // here, as does a pack repeating a port of its own.
                if (content.Ports.Count == 0 || content.Ports.Any(p => Ports.ContainsKey(p.Port) || packPorts.ContainsKey(p.Port) || p.Port < 0 || p.Vanilla || p.Has("hub") || p.Has("noshare")) || content.Ports.Select(p => p.Port).Distinct().Count() != content.Ports.Count)
                    throw new InvalidDataException($"Pack {pack} has no port, repeats a port or adds a vanilla, hub or noshare one");
                if (Embedded.Names($"packs.{pack}.offsets.csv").Any())
                    throw new InvalidDataException($"Pack {pack} has an offsets.csv: EconomyOverhaul shares a pack's make and use over the main ports itself");
                if (Embedded.Names($"packs.{pack}.supply.csv").Any()) ReadSupply($"packs.{pack}.supply.csv", content.Ports, content.Production);
                // Ports enter managed only after the pack's supply has been read against them.
                foreach (var row in content.Ports) { managed.Add(row.Port); packPorts.Add(row.Port, row); }
                packPortList = packPortList.Concat(content.Ports.Select(p => p.Port)).ToArray();
                if (Embedded.Names($"packs.{pack}.fleet.csv").Any())
                {
                    // The snapshot is taken before ReadFleet adds this pack's groups. A pack may
                    // repeat its own groups but not reuse one from the main table or an earlier
                    // pack.
                    var known = new HashSet<string>(kinds.Keys);   // the groups of the main table and the earlier packs
                    // ReadFleet is an iterator, so its checks and its additions to kinds run only
                    // as ToList drives it.
                    var rows = ReadFleet($"packs.{pack}.fleet.csv", kinds, content).ToList();
                    if (rows.Count == 0 || rows.Any(d => known.Contains(d.Group))) throw new InvalidDataException($"Pack {pack}'s fleet.csv has no row, or a group of the main table or another pack");
                    fleet.AddRange(rows);
                }
                Packs.Add(content);
            }
            // Lagoons are checked once every pack's fleet is in, over main and pack ports
            // together.
            string lagoons = LagoonProblem(Ports.Values.Concat(packPorts.Values), fleet);
            if (lagoons != null) throw new InvalidDataException(lagoons);
            // Pools are built after the packs, so a pack row can raise a main plan's pool.
            planPools = PlanPools(fleet);
            // Houses come last: they are checked against hull numbers and need pack ports for
            // their regions.
            ReadHouses();
        }

        // the houses, their wharves and their office and wharf spots
        private static void ReadHouses()
        {
            HouseRow Of(string house, string file) => houses.FirstOrDefault(h => h.House == int.Parse(house)) ?? throw new InvalidDataException($"{file} names the house {house}, which houses.csv has no row for");
            foreach (var f in Embedded.Csv("houses.csv", header: true))
            {
                var h = new HouseRow { House = int.Parse(f[0]), Object = f[1], Mod = f[2], Name = f[3], Port = int.Parse(f[4]), Table = int.Parse(f[5]), Cart = f[6] };
                TraderKind.Choice(h.Cart, "cart", new[] { "on", "keep", "add" });
                h.Region = Ports.TryGetValue(h.Port, out var port) || packPorts.TryGetValue(h.Port, out port) ? port.Region : -1;
                // House numbers are positive and never equal a hull number. The region comes from
                // the house's port row, main before pack; a port with no row gives -1 and fails.
                if (h.House <= 0 || houses.Any(x => x.House == h.House) || hulls.Any(x => x.Number == h.House) || h.Object.Length == 0 || h.Name.Length == 0 || h.Table < 0 || h.Region < 0 || h.Region >= PortRegions)
                    throw new InvalidDataException("Invalid houses.csv row: " + string.Join(",", f));
                houses.Add(h);
            }
            foreach (var f in Embedded.Csv("wharves.csv", header: true))
            {
                var h = Of(f[0], "wharves.csv");
                var w = new WharfRow { Kind = f[1], Piece = f[2], Mesh = f[3], Cleat = f[4], Lamp = f[5], Post = f[6], Rope = f[7], Path = f[8] };
                int kind = TraderKind.Choice(w.Kind, "kind", new[] { "pier", "grotto" });
                TraderKind.Choice(w.Path, "path", new[] { "", "oasis" });
                // A house has at most one wharf. A pier needs a piece, every wharf needs a cleat,
                // a post and a rope come together, and a post excludes a lamp.
                if (h.Wharf != null || (kind == 0 && w.Piece.Length == 0) || w.Cleat.Length == 0 || (w.Post.Length > 0) != (w.Rope.Length > 0) || (w.Post.Length > 0 && w.Lamp.Length > 0))
                    throw new InvalidDataException("Invalid wharves.csv row: " + string.Join(",", f));
                h.Wharf = w;
            }
            // at most one house has the oasis path
            if (houses.Count(h => h.Wharf is { Path: "oasis" }) > 1) throw new InvalidDataException("wharves.csv names the Oasis path at more than one house");
            foreach (var f in Embedded.Csv("office_spots.csv", header: true))
            {
                var h = Of(f[0], "office_spots.csv");
                // Empty cells are read as 0 here and counted, so a row needs exactly ten value
                // columns. wharf_spots drops empty cells instead.
                var v = f.Skip(2).Select(Number).ToArray();
                if (!Enum.IsDefined(typeof(OfficePart), f[1]) || v.Length != 10 || h.Places.Any(p => p.Part == f[1])) throw new InvalidDataException("Invalid office_spots.csv row: " + string.Join(",", f));
                h.Places.Add(new HouseSpot { Part = f[1], V = v });
            }
            foreach (var f in Embedded.Csv("wharf_spots.csv", header: true))
            {
                var h = Of(f[0], "wharf_spots.csv");
                int index = int.Parse(f[2]);
                bool cleat = f[1] == "OldCleat";
                var v = f.Skip(3).Where(x => x.Length > 0).Select(Number).ToArray();
                // OldCleat is not an enum part and takes three numbers; other parts take ten. A
                // part and index pair may appear once per house.
                if (h.Wharf == null || (!cleat && !Enum.IsDefined(typeof(WharfPart), f[1])) || index < 0 || v.Length != (cleat ? 3 : 10) || h.WharfPlaces.Any(p => p.Part == f[1] && p.Index == index))
                    throw new InvalidDataException("Invalid wharf_spots.csv row: " + string.Join(",", f));
                h.WharfPlaces.Add(new HouseSpot { Part = f[1], Index = index, V = v });
            }
        }

        // a fleet file's rows; a group's rows share one kind text
        private static IEnumerable<FleetDefinition> ReadFleet(string file, Dictionary<string, TraderKind> kinds, ContentPack pack = null)
        {
            foreach (var f in Embedded.Csv(file, header: true))
            {
                string kind = f[0];
                // A group name must be non-empty and must not end in a digit.
                if (kind.Length == 0 || char.IsDigit(kind[kind.Length - 1])) throw new InvalidDataException($"{file}: the group \"{kind}\" is empty or ends in a digit");
                var k = new TraderKind(f, 20);
                // A group's first row sets its kind. Later rows must carry the same text and then
                // share that first instance.
                if (!kinds.TryGetValue(kind, out var first)) kinds.Add(kind, k);
                else if (first.Text != k.Text) throw new InvalidDataException($"{file}: the rows of group {kind} differ in their kind columns");
                else k = first;
                string newcomers_tok = f[33];
                // A blank newcomers column draws one copy.
                int newcomers = newcomers_tok.Length > 0 ? int.Parse(newcomers_tok) : 1;
                if (newcomers < 1) throw new InvalidDataException($"{file}: a row of group {kind} draws {newcomers} copies of its plans; at least 1");
                // In the plan column a "-" stands for no plan; PlanPools skips those nulls.
                yield return new FleetDefinition(kind, int.Parse(f[1]), int.Parse(f[2]), int.Parse(f[3]), int.Parse(f[4]), Number(f[5]), Number(f[6]),
                    f[7] == "1", int.Parse(f[8]), Id(f[9]), Ids(f[10]), Ids(f[11]), Ids(f[12]), Ids(f[13]), HullIds(f[14], file), f[15].Length > 0 ? f[15].Split(' ').Select(x => x == "-" ? null : x).ToArray() : null,
                    f[16], Ids(f[17]), f[18] == "1", Ids(f[19]), k, (NetworkScope)TraderKind.Choice(f[32], "scope", new[] { "home", "all", "hub" }), pack, newcomers);
            }
        }

        // hulls.csv's rows in load order: an engine hull keeps its index, a modded one gets 1000 plus its place;
        // then hull_places.csv's places
        private static void ReadHulls()
        {
            foreach (var f in Embedded.Csv("hulls.csv", header: true))
            {
                var h = new HullRow
                {
                    Key = f[0], Index = Id(f[1]), Object = f[2], Mod = f[3], Name = f[4],
                    Class = TraderKind.Choice(f[5], "class", new[] { "small", "medium", "large" }), Pool = int.Parse(f[6]), Lantern = int.Parse(f[7]),
                    Units = Id(f[8]), Weight = Id(f[9]),
                    Helm = f[10].Length > 0 ? f[10].Split(' ').Select(Number).ToArray() : null,
                    Cabin = TraderKind.Choice(f[11], "deck", new[] { "open", "cabin" }) == 1,
                    Length = Measured(f[12]), Beam = Measured(f[13]), Draft = Measured(f[14]), Force = Measured(f[15]) };
                // An engine hull keeps its index. A modded one gets 1000 plus its file position,
                // so a modded fourth row becomes 1003. A clash with an engine index is caught as a
                // repeated number below.
                h.Number = h.Index >= 0 ? h.Index : 1000 + hulls.Count;
                // an empty, all-digit or repeated key, a repeated number, an index together with an object or neither,
                // no mod where there is no index, no name, a pool below 1, a helm not of three numbers, or units
                // without a weight are content errors
                if (h.Key.Length == 0 || h.Key.All(char.IsDigit) || hulls.Any(x => x.Key == h.Key || x.Number == h.Number) || (h.Index >= 0) == (h.Object.Length > 0)
                    || (h.Mod.Length == 0 && h.Index < 0) || h.Name.Length == 0 || h.Pool < 1 || (h.Helm != null && h.Helm.Length != 3) || (h.Units >= 0) != (h.Weight >= 0))
                    throw new InvalidDataException("Invalid hulls.csv row: " + string.Join(",", f));
                hulls.Add(h);
            }
            // a lantern or cargo place has three numbers and no name, a named fit five, a named range two; one cargo
            // place per hull at most
            foreach (var f in Embedded.Csv("hull_places.csv", header: true))
            {
                // HullNumber checks loaded, which Load set before Read, so this call does not
                // re-enter.
                int number = HullNumber(f[0], "hull_places.csv");
                int kind = TraderKind.Choice(f[1], "kind", new[] { "lantern", "cargo", "fit", "range" });
                var h = hulls.First(x => x.Number == number);
                var v = f.Skip(3).Where(x => x.Length > 0).Select(Number).ToArray();
                // The kinds are numbered in Choice order: 0 lantern and 1 cargo take three numbers
                // and no name, 2 fit takes five, and 3 range takes two.
                if (v.Length != (kind == 3 ? 2 : kind == 2 ? 5 : 3) || (kind >= 2) != (f[2].Length > 0) || (kind == 1 && h.Places.Any(p => p.Kind == "cargo")))
                    throw new InvalidDataException("Invalid hull_places.csv row: " + string.Join(",", f));
                h.Places.Add(new HullPlace { Kind = f[1], Name = f[2], V = v });
            }
        }

        // a ports file's rows: a port's number, name, tier cap, region, account, island, flags, mod and place
        private static IEnumerable<PortRow> ReadPorts(string file, string pack)
        {
            foreach (var f in Embedded.Csv(file, header: true))
            {
                var row = new PortRow
                {
                    Port = int.Parse(f[0]), Name = f[1], Tier = Id(f[2]), Region = Id(f[3]), Account = Id(f[4]), Island = Id(f[5]),
                    Pack = pack, Flags = f[6].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), Mod = f[7],
                    X = Measured(f[8]), Z = Measured(f[9]), Radius = Measured(f[10]) };
                string problem = ModRowProblem(row) ?? PortProblem(row);
                if (problem != null) throw new InvalidDataException(file + $": port {row.Port} " + problem);
                yield return row;
            }
        }

        // A modrun row names its mod, a name and a region, and is vanilla on the main table and not in a pack; only a
        // pack's row gives a place, with x, z and a radius.
        internal static string ModRowProblem(PortRow row)
        {
            // == and != bind left to right here: a main row (no pack) must be vanilla, and a pack
            // row must not be.
            if (row.ModRun && (row.Pack == null != row.Vanilla || string.IsNullOrEmpty(row.Mod) || string.IsNullOrEmpty(row.Name) || row.Region < 0))
                return "is flagged modrun without its mod's GUID, a name or a region, or with the vanilla flag where it doesn't belong (a main row needs it, a pack's row runs without it)";
            // Measured reads a blank as NaN, so a row either leaves all three place columns blank
            // or is a pack row giving them.
            if (!(float.IsNaN(row.X) && float.IsNaN(row.Z) && float.IsNaN(row.Radius)) && (row.Pack == null || float.IsNaN(row.X) || float.IsNaN(row.Z) || !row.Placed))
                return "gives a place that is not a pack row's x, z and a radius above 0";
            return null;
        }

        // A row's flags must be known; a managed row's tier, region and account must be within the tables' bounds.
        internal static string PortProblem(PortRow row)
        {
            foreach (string flag in row.Flags) if (Array.IndexOf(PortFlags, flag) < 0) return "has the flag \"" + flag + "\", which EconomyOverhaul doesn't know (it knows " + string.Join(", ", PortFlags) + ")";
            // Vanilla rows skip the tier, region and account bounds.
            if (row.Vanilla) return null;
            if (row.Tier < 0 || row.Tier > MaxTier) return "has tier " + row.Tier + ", outside 0-" + MaxTier + ", the tiers with a price cap";
            if (row.Region < 0 || row.Region >= PortRegions) return "has region " + row.Region + ", which the game doesn't have";
            // An account of -1 means none; any other value must be some region's account.
            if (row.Account >= 0 && !regionTable.Any(r => r.Account == row.Account)) return "has account " + row.Account + ", which no regions.csv row has";
            return null;
        }

        // a hull that more office kinds take than the office's route list shows
        internal static string RouteProblem(IEnumerable<OfficeKindRow> kinds, IEnumerable<HullRow> rows)
        {
            var wide = rows.FirstOrDefault(h => kinds.Count(k => k.Hulls.Contains(h.Number)) > OfficeRoutes);
            if (wide != null) return $"office_fleet.csv lets the hull {wide.Key} take more than {OfficeRoutes} kinds, more than the office's route list shows";
            return null;
        }

        // a port flagged lagoon outside every lagoon traders' home region
        internal static string LagoonProblem(IEnumerable<PortRow> ports, IEnumerable<FleetDefinition> rows)
        {
            var homes = rows.Where(d => d.Ffl).Select(d => d.Home).ToList();
            // A lagoon port's region must be the home of some row with Ffl set. With no such row,
            // any lagoon port fails.
            var outside = ports.FirstOrDefault(p => p.Has("lagoon") && !homes.Contains(p.Region));
            if (outside != null) return $"port {outside.Port} is flagged lagoon outside the lagoon traders' home region";
            return null;
        }

        // a supply file's coefficients over a collection of ports, one good per line.  A row naming a port without a
        // managed row, an unpriced good, a repeated good or a coefficient that is not finite is a content error.
        private static void ReadSupply(string file, IEnumerable<PortRow> ports, Dictionary<int, float[]> into)
        {
            foreach (var port in ports)
                if (!port.Vanilla) into.Add(port.Port, new float[GoodCount]);
            var set = new HashSet<long>();
            foreach (var f in Embedded.Csv(file, header: true))
            {
                int port = int.Parse(f[0]); int good = int.Parse(f[1]);
                float value = Supply.ParseCoefficient(f[2]);
                // The key packs the port into the high 32 bits and the good into the low. The uint
                // cast keeps a negative good from sign-filling over the port bits. Priced bounds
                // good below GoodCount, the array width.
                if (!into.TryGetValue(port, out float[] row) || !Priced(good) || !set.Add((long)port << 32 | (uint)good) || float.IsNaN(value) || float.IsInfinity(value))
                    throw new InvalidDataException("Invalid supply row in " + file + ": " + string.Join(",", f));
                row[good] = value;
            }
        }
    }
}
