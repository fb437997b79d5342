// The short host: plays the mod loader for the plug-in. It registers the plug-in, adds it to a
// GameObject (Awake), runs frames (Start, Update, FixedUpdate, OnGUI) in the least world the
// jobs need, and ends with OnDestroy. The log goes to the console.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using EconomyOverhaul;
using UnityEngine;
using Object = UnityEngine.Object;

static class Program
{
    static int Main()
    {
        Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "EconomyOverhaul-example");
        EngineLoop.Reset();
        Chainloader.PluginInfos[Plugin.Guid] = new PluginInfo(new BepInPlugin(Plugin.Guid, "EconomyOverhaul", Plugin.Version));
        var host = new GameObject("BepInEx_Manager");
        host.AddComponent<Plugin>();
        // The game loads its scene after the loader has started the plug-ins, so the world's parts wake patched.
        StandInWorld.Build();
        EngineLoop.Frames(10);
        // A new game: the economy is prepared first, then play begins.
        StandInWorld.StartMenu.StartNewGame();
        EngineLoop.Frames(600);
        Object.Destroy(host);
        // The engine destroys it at the end of the frame.
        EngineLoop.Frame();
        Console.WriteLine(EngineLoop.Errors.Count == 0 ? "Frames ran with no error." : EngineLoop.Errors.Count + " errors in the frames.");
        return EngineLoop.Errors.Count == 0 ? 0 : 1;
    }
}
