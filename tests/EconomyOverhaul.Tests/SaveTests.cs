/*
 * Drives the mod through a game's life with the game's own save and load calls. It covers the
 * new-game warm-up, the round trip of the mod's state in GameState.modData under the plug-in's
 * Guid in both slot forms, an unreadable slot, spawned mod items and the two-click uninstall. Each
 * test first calls PluginHost.NewGame, so the log, the frame errors and the game state start
 * fresh, while the plug-in and the world stay loaded from the first test on.
 */
using System.Linq;
using EconomyOverhaul;
using UnityEngine;
using Xunit;

namespace EconomyOverhaul.Tests
{
    /// <summary>The mod's life in a game: the warm-up, the save and load of its state, the uninstall.</summary>
    public class SaveTests
    {
        static SaveLoadManager Saves => SaveLoadManager.instance;

        /// <summary>The game's save coroutine: SaveGame, then the frames that write it.</summary>
        static void Save()
        {
            Saves.SaveGame(false);
            PluginHost.Frames(3);
        }

        [Fact]
        public void NewGameWarmUpHoldsTheSunTheBookAndTheSaveUntilTheEconomyIsPrepared()
        {
            PluginHost.NewGame();
            // With the entry gone, the second StartNewGame starts a fresh preparation, and no
            // frame runs before the checks below, so they see the warm-up before it has done any
            // work.
            GameState.modData.Remove(Plugin.Guid);
            StandInWorld.StartMenu.StartNewGame();
            GameState.playing = true;
            Assert.True(Startup.IsPreparing);
            Assert.True(Sun.sun.SunPaused());
            // The book is closed first so that OpenUI starts from a closed book; it must refuse to
            // open while the economy is being prepared.
            EconomyUI.instance.CloseUI();
            EconomyUI.instance.OpenUI(World.Market(0));
            Assert.False(EconomyUI.instance.uiActive);
            // The save is asked for mid-preparation; Draw then shows the progress line with the
            // note that the save waits.
            Saves.SaveGame(false);
            GUILayout.Drawn.Clear();
            Startup.Draw();
            Assert.Contains("EconomyOverhaul: preparing the economy... 0% (the save waits until it is done)", GUILayout.Drawn);

            PluginHost.Frames(5);
            Assert.False(Startup.IsPreparing);
            Assert.Contains(PluginHost.Log, l => l.StartsWith("Info: EconomyOverhaul prepared the economy"));
            Assert.False(Sun.sun.SunPaused());
            // The held save went out once the preparation was done.
            Assert.StartsWith(StateCodec.BinaryPrefix, GameState.modData[Plugin.Guid]);
            EconomyUI.instance.OpenUI(World.Market(0));
            Assert.True(EconomyUI.instance.uiActive);
            EconomyUI.instance.CloseUI();
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void SavesTheStateUnderTheGuidAndLoadsItBack()
        {
            PluginHost.NewGame();
            // The values are set before the save and zeroed after it, so only the load can bring
            // them back.
            World.State.chronosReputation = 1234;
            World.MarketData(0).bonus = 17;
            Save();
            Assert.StartsWith(StateCodec.BinaryPrefix, GameState.modData[Plugin.Guid]);

            World.State.chronosReputation = 0;
            World.MarketData(0).bonus = 0;
            // The game's own load path runs, and the ten frames let the mod read its slot and end
            // any preparation.
            StandInWorld.StartMenu.LoadGame();
            PluginHost.Frames(10);

            Assert.True(World.Ready && !Startup.IsPreparing);
            Assert.Equal(1234, World.State.chronosReputation);
            Assert.Equal(17f, World.MarketData(0).bonus);
            Assert.Empty(EngineLoop.Errors);
            Assert.DoesNotContain(PluginHost.Log, l => l.StartsWith("Error"));
        }

        /// <summary>The game keeps the slot it was given: the binary form this version writes, or the text form.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LoadsTheBinaryAndTheTextForm(bool binary)
        {
            PluginHost.NewGame();
            World.State.chronosReputation = 55;
            string slot = binary ? StateCodec.Encode(World.State) : StateCodec.Write(World.State);
            // Reset drops the live state, so the 55 read back can only come from the slot.
            World.Reset();
            GameState.modData[Plugin.Guid] = slot;
            // The slot passes through the game's mod-data save and then its load, as it would in a
            // saved game.
            Saves.SaveModData();
            Saves.LoadModData();
            Assert.True(World.Ready);
            Assert.Equal(55, World.State.chronosReputation);
        }

        [Fact]
        public void AnUnreadableSlotBlocksSavingAndKeepsTheData()
        {
            PluginHost.NewGame();
            World.Reset();
            // The slot is given the binary prefix and contents that the mod can't read.
            GameState.modData[Plugin.Guid] = StateCodec.BinaryPrefix + "AAAA";
            Saves.SaveModData();
            Saves.LoadModData();
            // The block keeps the mod from overwriting the unreadable entry. The checks below show
            // that it holds back the game's whole save too.
            Assert.True(World.SaveBlocked);
            Assert.Contains(PluginHost.Log, l => l.StartsWith("Error: EconomyOverhaul could not read this save's economy data"));
            GUILayout.Drawn.Clear();
            // One frame draws the on-screen error notice.
            PluginHost.Frames(1);
            Assert.Contains(GUILayout.Drawn, t => t.StartsWith("EconomyOverhaul could not read this save's economy data"));
            // The game's save waits: another mod's new entry is not written.
            GameState.modData["other.mod"] = "x";
            Save();
            // LoadModData reads back what was last written, so the missing other.mod entry shows
            // that the save never ran.
            Saves.LoadModData();
            Assert.False(GameState.modData.ContainsKey("other.mod"));
            // The unreadable entry is kept unchanged, so nothing of the save's economy data is
            // lost.
            Assert.Equal(StateCodec.BinaryPrefix + "AAAA", GameState.modData[Plugin.Guid]);
        }

        /// <summary>A mod item as the game spawns one from its prefab.</summary>
        static ShipItem Spawn(int prefab)
        {
            var item = Object.Instantiate(PrefabsDirectory.instance.directory[prefab]).GetComponent<ShipItem>();
            // Registering puts the item among the manager's current prefabs, so the save writes it
            // and GetCurrentPrefabs finds it after loading.
            item.GetComponent<SaveablePrefab>().RegisterToSave();
            return item;
        }

        /// <summary>The game's save keeps a plank, which its load makes again in the shape its health codes, a crate, which gets its
        /// condition again, and the time of day, so the mod's data reads as the save's own.</summary>
        [Fact]
        public void ASavedPlankAndCrateLoadBackInTheirShapeAndConditionAtTheSavedTimeOfDay()
        {
            PluginHost.NewGame();
            var plank = Spawn(WoodPlanks.PlankIndex);
            WoodPlanks.SetShape(plank, new Rules.PlankShape { length = 5, width = 2 });
            // The plank's shared mesh after SetShape is kept to compare with the loaded plank's,
            // which shows the load rebuilt the same shape.
            var mesh = plank.GetComponent<MeshFilter>().sharedMesh;
            // Instance ids survive the save and load, so they pick out the same plank and crate
            // afterwards.
            int id = plank.GetComponent<SaveablePrefab>().instanceId;
            int crate = Spawn(PrefabsDirectory.instance.GetGood(1).GetComponent<SaveablePrefab>().prefabIndex).GetComponent<SaveablePrefab>().instanceId;
            Sun.sun.localTime = 15f;
            Save();
            // The clock moves between the save and the load. The log check below shows the mod's
            // data still counted as the save's own.
            Sun.sun.localTime = 20f;
            StandInWorld.StartMenu.LoadGame();
            PluginHost.Frames(10);

            var loaded = Saves.GetCurrentPrefabs().Single(p => p.instanceId == id);
            Assert.Same(mesh, loaded.GetComponent<MeshFilter>().sharedMesh);
            // A missing component converts to false, so this asserts that the loaded crate has its
            // CargoCondition.
            Assert.True(Saves.GetCurrentPrefabs().Single(p => p.instanceId == crate).GetComponent<CargoCondition>());
            Assert.DoesNotContain(PluginHost.Log, l => l.EndsWith("the save was written without the mod's latest data."));
        }

        [Fact]
        public void PrepareToUninstallTakesTwoClicksRemovesTheModItemsAndTheNextSaveHoldsNothingOfTheMod()
        {
            PluginHost.NewGame();
            var plank = Spawn(WoodPlanks.PlankIndex);
            // Click names the button that the next Draw finds clicked.
            GUILayout.Click = "Prepare to uninstall";
            Uninstall.Draw(null);
            // The first click only arms; Prepared stays false until the confirm button is clicked.
            Assert.False(Uninstall.Prepared);
            GUILayout.Click = "Click again to confirm";
            Uninstall.Draw(null);
            Assert.True(Uninstall.Prepared);
            // The items go on the next frame, and a destroyed Unity object then tests false.
            PluginHost.Frames(1);
            Assert.False(plank);
            Assert.DoesNotContain(Saves.GetCurrentPrefabs(), p => Rules.ModItem(p.prefabIndex));
            Assert.Contains(PluginHost.Log, l => l.StartsWith("Info: Prepared to uninstall: ") && l.EndsWith(" items of the mod removed; the next save holds no data of the mod."));

            Save();
            Assert.False(GameState.modData.ContainsKey(Plugin.Guid));
            // savedSupply is private to SaveLoadManager, so it is read by reflection; every entry
            // being null shows the save stored no market supply.
            var supply = (float[][])HarmonyLib.AccessTools.Field(typeof(SaveLoadManager), "savedSupply").GetValue(Saves);
            Assert.All(supply, Assert.Null);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void PrepareToUninstallRemovesABoughtCanvasPack()
        {
            PluginHost.NewGame();
            var shop = MoneyTests.Shop(1, MoneyTests.FirstGood).shop;
            var pack = Object.Instantiate(Tarps.PackTemplate).GetComponent<ShipItem>();
            PlayerGold.currency[0] = 1000;   // Sand Port's crowns
            shop.TryToSellItem(pack);
            // Run is called directly, without the two clicks, and must also find the pack the
            // player bought.
            Uninstall.Run();
            PluginHost.Frames(1);
            Assert.False(pack);
        }

        [Fact]
        public void ASecondClickAfterFiveSecondsOnlyArmsAgain()
        {
            PluginHost.NewGame();
            GUILayout.Click = "Prepare to uninstall";
            Uninstall.Draw(null);
            // A single frame of 5.5 seconds outlasts the five-second arming, so the next click on
            // the first button arms again instead of confirming.
            PluginHost.Frames(1, 5.5f);
            GUILayout.Drawn.Clear();
            GUILayout.Click = "Prepare to uninstall";
            Uninstall.Draw(null);
            Assert.Contains("Prepare to uninstall", GUILayout.Drawn);
            Assert.False(Uninstall.Prepared);
            GUILayout.Click = "Click again to confirm";
            Uninstall.Draw(null);
            Assert.True(Uninstall.Prepared);
        }
    }
}
