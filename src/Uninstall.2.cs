/*
 * Detects whether slot 67 of Port.ports is a valid Bottleneck Is. port with a usable market, and
 * keeps the economy in step when that answer or the objects change. On a change it restores or
 * snapshots the market's own production, cap, cycle and purchase limit. It then switches Supply,
 * reapplies supply to every market and refreshes saved data and fleets. It also adds or removes
 * the port in EconomyUI's bookmark list. Poll rate-limits Refresh, and a Harmony postfix repeats
 * the bookmark sync whenever the UI rebuilds its lists. All state is static and shared across
 * these calls.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EconomyOverhaul;

internal static class BottleneckCompatibility
{
    internal const int PortId = 67;
    private const string PortName = "Bottleneck Is.";
    /// <summary>
    /// False until the first rebuild, so the first Refresh always rebuilds, even when the port is
    /// absent.
    /// </summary>
    private static bool initialized;
    private static bool active;
    private static Port registeredPort;
    private static IslandMarket registeredMarket;
    /// <summary>
    /// Market whose original values the native fields hold; null when nothing is captured.
    /// </summary>
    private static IslandMarket nativeMarket;
    private static float[] nativeProduction;
    private static float nativeCap;
    private static float nativeCycle;
    private static float nativePurchaseLimit;
    /// <summary>
    /// Real-time point before which Poll does nothing.
    /// </summary>
    private static float nextPoll;

    internal static bool Active => active;

    internal static void Refresh()
    {
        // Skipped while Startup runs; the stored state is untouched, so a later call still sees
        // the difference and rebuilds.
        if (Startup.Running) return;

        Port port = null;
        IslandMarket market = null;
        if (Port.ports != null && Port.ports.Length > PortId)
        {
            var candidate = Port.ports[PortId];
            // The slot must hold a port with the same index, the emerald region and this name,
            // compared ignoring case; a different port in slot 67 counts as absent.
            if (candidate && candidate.portIndex == PortId && candidate.region == PortRegion.emerald &&
                string.Equals(candidate.GetPortName(), PortName, StringComparison.OrdinalIgnoreCase))
            {
                var candidateMarket = candidate.GetComponent<IslandMarket>();
                // The market must agree on the index and have at least 65 production entries.
                if (candidateMarket && candidateMarket.GetPortIndex() == PortId && candidateMarket.production != null && candidateMarket.production.Length >= 65)
                {
                    port = candidate;
                    market = candidateMarket;
                }
            }
        }

        var enabled = port && market;
        // A rebuild happens on the first call or when the enabled flag, port or market object
        // changes; otherwise only the bookmark sync below runs.
        if (!initialized || enabled != active || port != registeredPort || market != registeredMarket)
        {
            // A captured market that is no longer the current one gets its values back before any
            // new capture, so its snapshot is not lost.
            if (nativeMarket && nativeMarket != market) RestoreNativeMarket();
            // This capture comes before the Supply.Apply loop, so the snapshot holds the market's
            // values from before that loop runs.
            if (enabled && (nativeMarket != market || nativeProduction == null)) CaptureNativeMarket(market);
            active = enabled;
            registeredPort = port;
            registeredMarket = market;
            initialized = true;
            Supply.SetBottleneckEnabled(active);
            // Every port's market is reapplied, not just this one; those Supply reports as
            // contained also get known prices ensured.
            if (Port.ports != null)
                foreach (var candidate in Port.ports)
                    if (candidate)
                    {
                        var candidateMarket = candidate.GetComponent<IslandMarket>();
                        if (candidateMarket)
                        {
                            Supply.Apply(candidateMarket);
                            if (Supply.Contains(candidateMarket.GetPortIndex())) Economy.EnsureKnownPrices(candidateMarket, 0, false);
                        }
                    }
            // When disabling, the restore runs after the Apply loop, so the native values are the
            // last ones written.
            if (!active) RestoreNativeMarket();
            if (World.Ready)
            {
                if (active)
                {
                    // Saved data for port 67 is touched only when the world is ready, the port is
                    // active and a saved market exists.
                    var saved = World.Market(PortId);
                    if (saved)
                    {
                        World.MarketData(PortId);
                        Economy.Refresh(saved);
                    }
                }
                // Fleets are reconciled both when enabling and when disabling.
                Fleet.ReconcileNetworks(active);
            }
        }

        // Runs on every call, even without a rebuild.
        SyncEconomyUI(EconomyUI.instance);
    }

    internal static void Poll()
    {
        // realtimeSinceStartup ignores time scale, so the 0.5 s throttle keeps ticking while the
        // game is paused.
        if (Time.realtimeSinceStartup < nextPoll) return;
        nextPoll = Time.realtimeSinceStartup + 0.5f;
        Refresh();
    }

    private static void CaptureNativeMarket(IslandMarket market)
    {
        nativeMarket = market;
        // Cloned so later writes to market.production leave the snapshot unchanged.
        nativeProduction = (float[])market.production.Clone();
        nativeCap = market.goodsSoftCapOverride;
        nativeCycle = market.econCycleDuration;
        nativePurchaseLimit = market.supplyPurchaseLimit;
    }

    private static void RestoreNativeMarket()
    {
        if (nativeMarket && nativeProduction != null)
        {
            // Copies only the overlapping length, so arrays of different sizes neither throw nor
            // overrun.
            Array.Copy(nativeProduction, nativeMarket.production, Math.Min(nativeProduction.Length, nativeMarket.production.Length));
            nativeMarket.goodsSoftCapOverride = nativeCap;
            nativeMarket.econCycleDuration = nativeCycle;
            nativeMarket.supplyPurchaseLimit = nativePurchaseLimit;
        }
        // The snapshot is cleared even when nothing could be restored.
        nativeMarket = null;
        nativeProduction = null;
    }

    internal static void SyncEconomyUI(EconomyUI ui)
    {
        if (!ui) return;
        var bookmarks = Fields.Get<int[][]>(ui, "bookmarkIslands");
        // Returns early if there is no second bookmark list.
        if (bookmarks == null || bookmarks.Length <= 1 || bookmarks[1] == null) return;

        var eastPorts = bookmarks[1];
        var count = eastPorts.Count(p => p == PortId);
        // When active, the result holds exactly one 67, at the end: {60, 67, 61, 67} becomes {60,
        // 61, 67}. When inactive, every 67 is removed.
        if (active && count != 1)
            bookmarks[1] = eastPorts.Where(p => p != PortId).Concat(new[] { PortId }).ToArray();
        else if (!active && count > 0)
            bookmarks[1] = eastPorts.Where(p => p != PortId).ToArray();
        Fields.Set(ui, "bookmarkIslands", bookmarks);
    }
}

[HarmonyPatch(typeof(EconomyUI), nameof(EconomyUI.InitializeRegionIslands))]
internal static class BottleneckEconomyTabsPatch
{
    /// <summary>
    /// Runs after InitializeRegionIslands, so the edit is applied to the lists that method just
    /// built.
    /// </summary>
    private static void Postfix(EconomyUI __instance) => BottleneckCompatibility.SyncEconomyUI(__instance);
}
