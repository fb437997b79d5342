using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace EconomyOverhaul
{
    internal static class Uninstall
    {
        /// <summary>
        /// Real-time deadline for the second click; 0 means disarmed.
        /// </summary>
        private static float armedUntil;
        // contained items too: the game's own destroy discards a crate's items, and a
        // kept-alive one would bank its mass on the crate's remains
        private static int itemsRemoved;
        internal static bool Prepared { get; private set; }
        // back at the main menu the next load rebuilds from a fresh install: the notice's
        // own line telling the player to re-enable stops being true, so the state clears
        internal static void Reset() { Prepared = false; armedUntil = 0f; }

        // why the current save cannot be prepared, if so
        internal static string? Refusal()
        {
            // The game must be loaded and either ready or blocked from saving; startup rebuilds
            // and forced ship moves must have finished.
            if (!GameState.playing || GameState.currentlyLoading || !(World.Ready || World.SaveBlocked)) return "Load a game first";
            if (Startup.BlocksGameplay) return "Wait until the economy preparation is done";
            if (ForcedMove.Busy) return "Wait until the ship move is done";
            return null;
        }

        internal static void Draw(ConfigEntryBase entry)
        {
            if (Prepared) { GUILayout.Label("Done: save, quit, then remove the mod."); return; }
            var refusal = Refusal();
            if (refusal != null) { GUILayout.Label(refusal); return; }
            // Time.realtimeSinceStartup ignores time scale, so a paused game still lets the arming
            // lapse. A first click at 100.0 arms until 105.0, a second at 103.0 runs, and one at
            // 106.0 only arms again.
            var armed = Time.realtimeSinceStartup < armedUntil;
            if (!GUILayout.Button(armed ? "Click again to confirm" : "Prepare to uninstall", GUILayout.ExpandWidth(true))) return;
            if (!armed) { armedUntil = Time.realtimeSinceStartup + 5f; return; }
            // Disarm before running, so a click after a refused run starts over.
            armedUntil = 0f;
            Run();
        }

        internal static int Run()
        {
            // -1 tells a refusal or a repeat apart from a run that removed 0 items.
            if (Prepared || Refusal() != null) return -1;
            // one registry holds removal, restoration and the resets behind them, so every
            // way of uninstalling does the same; once Prepared the patched save writer
            // answers the market reads with nothing
            foreach (var step in Lifecycle.Uninstall) step();
            Prepared = true;
            // Both flags are cleared, so the save state no longer reads as ready or blocked after
            // removal.
            World.Ready = false;
            World.SaveBlocked = false;
            // itemsRemoved is set only by RemoveAll and keeps its last value if no step called it.
            Plugin.Log.LogInfo($"Prepared to uninstall: {itemsRemoved} items of the mod removed; the next save holds no data of the mod.");
            Notice.Show($"EconomyOverhaul removed from this game ({itemsRemoved} items). Save, quit, then remove the mod.");
            return itemsRemoved;
        }

        // the model riding a stock fruit crate is destroyed with the crate: no
        // mod data then, just the mesh
        internal static void RemoveAll()
        {
            // Only RemoveItems is counted; the spawner objects destroyed below add nothing.
            itemsRemoved = RemoveItems();
            // items already thrown out, shown on the sea floor and dropped by a wreck
            foreach (var spawner in Resources.FindObjectsOfTypeAll<ShopItemSpawner>())
            {
                // FindObjectsOfTypeAll also returns assets; those have no valid scene and are
                // skipped.
                var prefab = spawner && spawner.gameObject.scene.IsValid() && spawner.itemPrefab
                    ? spawner.itemPrefab.GetComponent<SaveablePrefab>() : null;
                if (prefab && Rules.ModItem(prefab.prefabIndex))
                    UnityEngine.Object.Destroy(spawner.gameObject);
            }
        }

        internal static int RemoveItems()
        {
            // the registry lists every item the game tracks, while Port.ports misses an
            // item still aboard or moored outside its reserved radius
            var saves = SaveLoadManager.instance;
            var removed = 0;
            // Drops destroyed objects, and the list is a snapshot so destroying items inside the
            // loop cannot disturb it.
            var prefabs = saves.GetCurrentPrefabs().Where(p => p).ToList();
            foreach (var p in prefabs.Where(p => Rules.ModItem(p.prefabIndex)))
            {
                var item = p.GetComponent<ShipItem>();
                // A listed mod prefab without a ShipItem is neither destroyed nor counted.
                if (!item) continue;
                // A crate id of 0 means the item is not in a crate.
                if (p.currentCrateId != 0)
                    // an item kept in a crate is destroyed with it below
                    foreach (var crate in prefabs.Where(c => c.instanceId == p.currentCrateId).Select(c => c.GetComponent<CrateInventory>()).Where(c => c))
                        crate.containedItems.Remove(item);
                // Counted once per item, whether or not it sat in a crate.
                item.DestroyItem();
                removed++;
            }
            // still on an island's dock between saves, where no prefab object exists for a
            // save sweep
            foreach (var obj in saves.GetCurrentObjects() ?? Array.Empty<SaveableObject>())
            {
                // Objects without local items are skipped; null entries stay in the cached list.
                var items = obj && obj.localItems ? obj.localItems.GetCachedItems() : null;
                // RemoveAll returns how many entries it dropped.
                if (items != null) removed += items.RemoveAll(d => d != null && Rules.ModItem(d.prefabIndex));
            }
            return removed;
        }

        // market state the patched save writer reads; nothing once Prepared
        internal static float[]? SavedSupply(IslandMarket m) => Prepared ? null : m.currentSupply;
        internal static PriceReport[]? SavedPrices(IslandMarket m) => Prepared ? null : m.knownPrices;
        internal static int[]? SavedWarehouse(IslandMissionOffice o) => Prepared ? null : o.GetData();
    }

    // the entries Configuration Manager reads from this type by name
    internal sealed class ConfigurationManagerAttributes
    {
        public Action<ConfigEntryBase>? CustomDrawer;
        public bool? HideDefaultButton;
        public bool? Browsable;
        public string? DispName;
        public int? Order;
    }

    /// <summary>Once the mod is prepared for removal, the game's save writes no market supply,
    /// prices or warehouse data: the patch answers those reads with nothing.</summary>
    internal static class UninstallSavePatch
    {
        /// <summary>
        /// A field load pops the instance and pushes a value, and so does a static call taking that
        /// instance. Swapping the opcode and operand keeps the stack shape; the GetData call is
        /// replaced the same way.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var supply = AccessTools.Field(typeof(IslandMarket), nameof(IslandMarket.currentSupply));
            var prices = AccessTools.Field(typeof(IslandMarket), nameof(IslandMarket.knownPrices));
            var warehouse = AccessTools.Method(typeof(IslandMissionOffice), nameof(IslandMissionOffice.GetData));
            int s = 0, p = 0, w = 0;
            foreach (var i in instructions)
            {
                if (i.LoadsField(supply))
                { i.opcode = OpCodes.Call; i.operand = AccessTools.Method(typeof(Uninstall), nameof(Uninstall.SavedSupply)); s++; }
                else if (i.LoadsField(prices))
                { i.opcode = OpCodes.Call; i.operand = AccessTools.Method(typeof(Uninstall), nameof(Uninstall.SavedPrices)); p++; }
                else if (i.Calls(warehouse))
                { i.opcode = OpCodes.Call; i.operand = AccessTools.Method(typeof(Uninstall), nameof(Uninstall.SavedWarehouse)); w++; }
                // Every instruction is passed on, replaced or not.
                yield return i;
            }
            // each read must be found and replaced exactly once
            if (s != 1 || p != 1 || w != 1)
                throw new InvalidOperationException(
                    $"The game's save of markets changed ({s}/{p}/{w})");
        }
    }
}
