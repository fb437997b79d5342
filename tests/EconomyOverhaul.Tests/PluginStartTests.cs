/*
 * Starts the plug-in under the test host and checks its start log for the load line, for no errors
 * and for no unavailable compatibility. It then plays a new game for 120 frames and expects no
 * frame error or logged error.
 */
using System.Linq;
using EconomyOverhaul;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EconomyOverhaul.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void LoadsWithEveryPatchAndRunsANewGameWithoutError()
        {
            PluginHost.Start();
            Assert.Contains(PluginHost.StartLog, l => l.StartsWith("Info: EconomyOverhaul 1.1.2 loaded"));
            Assert.DoesNotContain(PluginHost.StartLog, l => l.StartsWith("Error"));
            // The other mods' stand-ins are loaded: every compatibility with them installs.
            Assert.DoesNotContain(PluginHost.StartLog, l => l.Contains("unavailable"));
            // A prefix's owner is the Harmony id it was patched under, so this finds the plug-in's
            // own prefix on StartNewGame.
            var patched = Harmony.GetPatchInfo(AccessTools.Method(typeof(StartMenu), nameof(StartMenu.StartNewGame)));
            Assert.Contains(patched.Prefixes, p => p.owner == Plugin.Guid);
            Assert.True(Plugin.Instance.enabled);
            PluginHost.NewGame();
            PluginHost.Frames(120);
            Assert.Empty(EngineLoop.Errors);
            Assert.DoesNotContain(PluginHost.Log, l => l.StartsWith("Error"));
        }
    }
}
