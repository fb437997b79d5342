/*
 * Prepares a running game for the mod's removal. A two-click button calls Run, which settles
 * rentals, loans and bottomry, takes tarps down, removes mod items and shop spawners, and then
 * sets Prepared. While Prepared, a transpiler on the save makes it read null in place of each
 * market's supply and prices and each office's warehouse data.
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

internal static class Uninstall
{
    /// <summary>
    /// Real time until which a second click confirms; 0 means disarmed.
    /// </summary>
    private static float armedUntil;

    internal static bool Prepared { get; private set; }

    internal static void Reset()
    {
        Prepared = false;
        armedUntil = 0f;
    }

    /// <summary>
    /// Null when uninstalling may run, otherwise the reason shown instead of the button. It needs a
    /// playing, loaded game whose world is ready or save-blocked, finished startup preparation and
    /// no forced ship move.
    /// </summary>
    internal static string Refusal()
    {
        if (!GameState.playing || GameState.currentlyLoading || !(World.Ready || World.SaveBlocked)) return "Load a game first";
        if (Startup.BlocksGameplay) return "Wait until the economy preparation is done";
        return ForcedMove.Busy ? "Wait until the ship move is done" : null;
    }

    internal static void Draw(BepInEx.Configuration.ConfigEntryBase entry)
    {
        if (Prepared)
        {
            GUILayout.Label("Done: save, quit, then remove the mod.");
            return;
        }

        var refusal = Refusal();
        if (refusal != null)
        {
            GUILayout.Label(refusal);
            return;
        }

        // For example, a first click at 100.0 arms the button until 105.0. A second click before
        // then runs; a later one only re-arms.
        var confirming = Time.realtimeSinceStartup < armedUntil;
        if (!GUILayout.Button(confirming ? "Click again to confirm" : "Prepare to uninstall", GUILayout.ExpandWidth(true))) return;
        if (!confirming)
        {
            armedUntil = Time.realtimeSinceStartup + 5f;
            return;
        }

        // Disarming first means a later visit starts again at the first click.
        armedUntil = 0f;
        Run();
    }

    /// <summary>
    /// Returns how many items were removed, or -1 when already prepared or refused.
    /// </summary>
    internal static int Run()
    {
        if (Prepared || Refusal() != null) return -1;

        Rentals.EndForUninstall();
        foreach (var loan in World.State.cargo.Where(c => c.loan).ToList()) Loans.Collect(loan);
        // The loop runs over a copy because each agreement is removed from the list before being
        // charged what it owes.
        foreach (var agreement in World.State.bottomry.ToList())
        {
            World.State.bottomry.Remove(agreement);
            Bottomry.Charge(agreement, Bottomry.Owed(agreement));
        }
        Tarps.Clear();

        var removed = RemoveItems();
        foreach (var spawner in Resources.FindObjectsOfTypeAll<ShopItemSpawner>())
        {
            // scene.IsValid keeps out prefab assets, which FindObjectsOfTypeAll also returns, so
            // only spawners placed in a scene are destroyed.
            var prefab = spawner && spawner.gameObject.scene.IsValid() && spawner.itemPrefab ? spawner.itemPrefab.GetComponent<SaveablePrefab>() : null;
            if (prefab && Rules.ModItem(prefab.prefabIndex)) Object.Destroy(spawner.gameObject);
        }

        Missions.Reset();
        Prepared = true;
        World.Ready = false;
        World.SaveBlocked = false;
        Plugin.Log.LogInfo($"Prepared to uninstall: {removed} items of the mod removed; the next save holds no data of the mod.");
        Loans.Notify($"EconomyOverhaul removed from this game ({removed} items). Save, quit, then remove the mod.");
        return removed;
    }

    /// <summary>
    /// Destroys each live mod item, first taking it out of the crate its currentCrateId names. It
    /// then drops mod entries from every saveable object's cached local items. The count covers
    /// both.
    /// </summary>
    internal static int RemoveItems()
    {
        var save = SaveLoadManager.instance;
        var removed = 0;
        var all = save.GetCurrentPrefabs().Where(p => p).ToList();
        foreach (var prefab in all.Where(p => Rules.ModItem(p.prefabIndex)))
        {
            var item = prefab.GetComponent<ShipItem>();
            if (!item) continue;
            if (prefab.currentCrateId != 0)
                foreach (var crate in all.Where(c => c.instanceId == prefab.currentCrateId).Select(c => c.GetComponent<CrateInventory>()).Where(c => c))
                    crate.containedItems.Remove(item);
            item.DestroyItem();
            removed++;
        }

        foreach (var locals in (save.GetCurrentObjects() ?? Array.Empty<SaveableObject>())
                 .Select(o => o && o.localItems ? o.localItems.GetCachedItems() : null)
                 .Where(l => l != null))
            removed += locals.RemoveAll(d => d != null && Rules.ModItem(d.prefabIndex));
        return removed;
    }

    /// <summary>
    /// While Prepared, these give the save null; otherwise they pass the real values through.
    /// </summary>
    internal static float[] SavedSupply(IslandMarket m) => Prepared ? null : m.currentSupply;
    internal static PriceReport[] SavedPrices(IslandMarket m) => Prepared ? null : m.knownPrices;
    internal static int[] SavedWarehouse(IslandMissionOffice o) => Prepared ? null : o.GetData();
}

/// <summary>
/// Fields named as the configuration manager reads them from an entry's tags; CustomDrawer takes a
/// method shaped like Uninstall.Draw.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    public Action<BepInEx.Configuration.ConfigEntryBase> CustomDrawer;
    public bool? HideDefaultButton;
}

[HarmonyPatch]
internal static class UninstallSavePatch
{
    /// <summary>
    /// The save runs as an iterator, so the patch targets its MoveNext.
    /// </summary>
    private static MethodBase TargetMethod() => AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(SaveLoadManager), "DoSaveGame"));

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var supply = AccessTools.Field(typeof(IslandMarket), "currentSupply");
        var prices = AccessTools.Field(typeof(IslandMarket), "knownPrices");
        var warehouse = AccessTools.Method(typeof(IslandMissionOffice), "GetData");
        var supplyReads = 0;
        var priceReads = 0;
        var warehouseReads = 0;
        foreach (var instruction in instructions)
        {
            // The field load becomes a static call, and the object already on the stack becomes
            // its argument, so the stack keeps its shape.
            if (instruction.LoadsField(supply))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(Uninstall), nameof(Uninstall.SavedSupply));
                supplyReads++;
            }
            else if (instruction.LoadsField(prices))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(Uninstall), nameof(Uninstall.SavedPrices));
                priceReads++;
            }
            else if (instruction.Calls(warehouse))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(Uninstall), nameof(Uninstall.SavedWarehouse));
                warehouseReads++;
            }
            yield return instruction;
        }

        // Checked after the last instruction is yielded. Any count other than one throws, so
        // patching fails instead of leaving a read in place.
        if (supplyReads != 1 || priceReads != 1 || warehouseReads != 1)
            throw new InvalidOperationException($"The game's save of markets changed ({supplyReads}/{priceReads}/{warehouseReads})");
    }
}
