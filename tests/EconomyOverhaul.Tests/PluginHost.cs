using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using EconomyOverhaul;
using UnityEngine;
using Xunit;

// The plug-in and the engine keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EconomyOverhaul.Tests
{
    /// <summary>
    /// The plug-in as the example host starts it, in the same stand-in world: registered with the
    /// loader, added to a GameObject and its first frames run. Like the game, the run loads it once
    /// and plays new games in it; each test starts its own.
    /// </summary>
    public static class PluginHost
    {
        public static readonly List<string> Log = new List<string>();
        /// <summary>The log of the plug-in's start and first frames.</summary>
        public static List<string> StartLog;
        static GameObject host;

        public static void Start()
        {
            if (host) return;
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "EconomyOverhaul-tests", Guid.NewGuid().ToString("N"));
            EngineLoop.Reset();
            BepInEx.Logging.Logger.Listeners.Add(e => Log.Add(e.Level + ": " + e.Data));
            // The loader loads the other mods' assemblies and starts their plug-ins on its object before it starts the
            // plug-in, which looks their classes up by name and their plug-ins up in its registry.
            var mods = System.Reflection.Assembly.Load("OtherMods");
            Chainloader.PluginInfos[Plugin.Guid] = new PluginInfo(new BepInPlugin(Plugin.Guid, "EconomyOverhaul", Plugin.Version));
            host = new GameObject("BepInEx_Manager");
            foreach (var mod in mods.GetTypes()) if (mod.IsSubclassOf(typeof(BaseUnityPlugin))) host.AddComponent(mod);
            host.AddComponent<Plugin>();
            // The game loads its scene after the loader has started the plug-ins, so the world's parts wake patched.
            StandInWorld.Build();
            // Its first frames at the start menu, as the example's: the traders' templates and sail plans are taken.
            EngineLoop.Frames(10);
            StartLog = new List<string>(Log);
        }

        /// <summary>A new game, prepared and in play, with the log and the frame errors of the test's own.</summary>
        public static void NewGame()
        {
            Start();
            Log.Clear();
            EngineLoop.Errors.Clear();
            // A new game's scene: day one, the markets holding no stock, the player looking ahead.
            GameState.day = 1;
            Camera.main.transform.localRotation = Quaternion.identity;
            var pointer = Camera.main.GetComponentInChildren<GoPointer>().transform;
            pointer.localPosition = Vector3.zero;
            pointer.localRotation = Quaternion.identity;
            foreach (var port in Port.ports)
            {
                if (!port) continue;
                var market = port.GetComponent<IslandMarket>();
                System.Array.Clear(market.currentSupply, 0, market.currentSupply.Length);
                System.Array.Clear(market.currentPlayerGoods, 0, market.currentPlayerGoods.Length);
            }
            StandInWorld.StartMenu.StartNewGame();
            for (int i = 0; i < 600 && (!World.Ready || Startup.Running || !GameState.playing); i++) EngineLoop.Frame();
            Assert.True(World.Ready && !Startup.IsPreparing, "the new game was not prepared");
        }

        /// <summary>The player stands with his eyes at eye, looking at the point at.</summary>
        public static void Look(Vector3 eye, Vector3 at)
        {
            Refs.charController.transform.position += eye - Camera.main.transform.position;
            Camera.main.transform.rotation = Quaternion.LookRotation(at - eye);
        }

        /// <summary>Runs frames of the given length.</summary>
        public static void Frames(int count, float seconds = 1 / 60f) => EngineLoop.Frames(count, seconds);
    }
}
