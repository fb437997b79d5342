using System;
using System.Collections.Generic;
using System.Linq;

namespace EconomyOverhaul;

/// <summary>
/// The player's own trade ledger. Each market the player opens the book at is written into it as a
/// snapshot of that day's prices; while the book is open, the market's known prices show the
/// ledger's snapshots wherever they are newer (the view). The view is taken down when the book
/// closes and around the save's capture, so the market's own reports are what is saved. Snapshots
/// no ledger, boat or market refers to are dropped when saving.
/// </summary>
internal static class TradeBook
{
    /// <summary>The most snapshots a ledger holds (StateCodec refuses more).</summary>
    internal const int Kept = 128;

    private static EconomyUI open;
    private static IslandMarket market;
    private static PriceReport[] own;

    internal static void Open(EconomyUI ui)
    {
        if (!World.Ready || !ui) return;
        HideView();
        open = ui;
        market = Fields.Get<IslandMarket>(ui, "currentIsland");
        if (!market) return;
        Take(market);
        ShowView();
    }

    internal static void Close() => HideView();

    internal static void Closed()
    {
        HideView();
        open = null;
        market = null;
    }

    /// <summary>Puts the ledger's newer snapshots over the market's known prices.</summary>
    internal static void ShowView()
    {
        if (own != null || !market || !World.Ready || market.knownPrices == null) return;
        own = market.knownPrices;
        PriceReport[] view = (PriceReport[])own.Clone();
        int self = market.GetPortIndex();
        foreach (BookSnapshot s in Ledger())
        {
            if (s.port == self || s.port < 0 || s.port >= view.Length) continue;
            if (view[s.port] != null && view[s.port].day >= s.day) continue;
            view[s.port] = new PriceReport { day = s.day, buyPrices = (int[])s.buy.Clone(), sellPrices = (int[])s.sell.Clone(), approved = true };
        }
        market.knownPrices = view;
    }

    /// <summary>Restores the market's own reports; true when a view was up.</summary>
    internal static bool HideView()
    {
        if (own == null) return false;
        if (market) market.knownPrices = own;
        own = null;
        return true;
    }

    /// <summary>Closes the view once the book is no longer open on the market it was built for.</summary>
    internal static void Watch()
    {
        if (open == null) return;
        if (!open || !open.uiActive || !World.Ready || !ReferenceEquals(Fields.Get<IslandMarket>(open, "currentIsland"), market))
            Closed();
    }

    internal static void Reset()
    {
        HideView();
        open = null;
        market = null;
    }

    /// <summary>Drops ledger ids whose snapshot the save lacks, and trims the ledger to Kept.</summary>
    internal static void Loaded()
    {
        SaveState s = World.State;
        if (s.bookSnapshots == null) s.bookSnapshots = new List<BookSnapshot>();
        if (s.playerBook == null) s.playerBook = new List<int>();
        var ids = new HashSet<int>(s.bookSnapshots.Select(x => x.id));
        s.playerBook.RemoveAll(id => !ids.Contains(id));
        Trim(s);
    }

    /// <summary>Before saving: drops every snapshot nothing refers to.</summary>
    internal static void Collect()
    {
        SaveState s = World.State;
        if (s.bookSnapshots == null) return;
        var used = new HashSet<int>(s.playerBook ?? new List<int>());
        foreach (BoatState b in (s.fleet ?? new List<BoatState>()).Concat(s.playerFleet ?? new List<BoatState>()))
            if (b?.book != null) used.UnionWith(b.book);
        foreach (MarketState m in s.markets)
        {
            if (m?.book != null) used.UnionWith(m.book.Select(e => e.snapshot));
            if (m?.bookIncoming != null) used.UnionWith(m.bookIncoming.Select(e => e.snapshot));
        }
        s.bookSnapshots.RemoveAll(x => !used.Contains(x.id));
    }

    /// <summary>A new day keeps only each port's newest snapshot in the ledger.</summary>
    internal static void AdvanceDay(int day)
    {
        if (!World.Ready) return;
        Trim(World.State);
    }

    /// <summary>Writes today's prices of the market into the ledger, replacing its older snapshot of that port.</summary>
    private static void Take(IslandMarket m)
    {
        SaveState s = World.State;
        int goods = Content.GameGoods();
        if (goods <= 0 || m.currentSupply == null) return;
        var snap = new BookSnapshot { id = ++s.bookNextId, port = m.GetPortIndex(), day = GameState.day, seen = World.CalendarHour, buy = new int[goods], sell = new int[goods] };
        for (int g = 1; g < goods && g < m.currentSupply.Length; g++)
        {
            snap.buy[g] = Fx.Raw(m, g, true);
            snap.sell[g] = Fx.Raw(m, g, false);
        }
        s.bookSnapshots.Add(snap);
        s.playerBook.Add(snap.id);
        Trim(s);
    }

    private static IEnumerable<BookSnapshot> Ledger()
    {
        SaveState s = World.State;
        var ids = new HashSet<int>(s.playerBook);
        return s.bookSnapshots.Where(x => ids.Contains(x.id));
    }

    private static void Trim(SaveState s)
    {
        var byId = s.bookSnapshots.ToDictionary(x => x.id);
        var newest = new Dictionary<int, int>();
        foreach (int id in s.playerBook)
            if (byId.TryGetValue(id, out BookSnapshot x) && (!newest.TryGetValue(x.port, out int had) || byId[had].seen <= x.seen))
                newest[x.port] = id;
        var keep = new HashSet<int>(newest.Values);
        s.playerBook.RemoveAll(id => !keep.Contains(id));
        if (s.playerBook.Count > Kept) s.playerBook.RemoveRange(0, s.playerBook.Count - Kept);
    }
}
