/*
 * Binds the mod's BepInEx settings for cargo, wood poles and planks, canvas tarps, traders and
 * uninstalling, and exposes read-only properties the rest of the mod checks. Before Bind runs each
 * entry is null, so each property falls back to a fixed value, which for all but HammerSeconds is
 * the same as the entry's bound default. Several entries get SettingChanged handlers that push a
 * change into live objects at once, mostly by refreshing every active CargoCondition. The tarp
 * wearing handler relies on tarpWearWas holding the value from before each change.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace EconomyOverhaul
{
    internal static class Settings
    {
        internal static ConfigEntry<bool> WaterDamage;
        internal static ConfigEntry<bool> WaterDamageHint;
        internal static ConfigEntry<bool> CoverHint;
        internal static ConfigEntry<bool> TarpWear;
        internal static ConfigEntry<bool> CargoDamageHint;
        internal static ConfigEntry<bool> FragileCargo;
        internal static ConfigEntry<KeyboardShortcut> BraceKey;
        internal static ConfigEntry<int> HammerTime;
        internal enum PlankCount { FeeEquivalent, FixedHalfPercent }
        internal static ConfigEntry<PlankCount> PlanksNeeded;
        /// <summary>
        /// The order must match PlankCount, because PlankCountButtons turns the clicked index into
        /// the enum by a cast: button 0 is FeeEquivalent and button 1 is FixedHalfPercent.
        /// </summary>
        static readonly string[] PlankCountNames = { "Fixing fee equivalent", "Fixed 0.5% per plank" };
        internal static ConfigEntry<bool> WetOutlineOption;
        internal static ConfigEntry<bool> VisibleTraders;
        /// <summary>
        /// The wearing setting as it stood before the latest change, handed to Tarps.Rebase so that
        /// the time since the last rebase is counted under the old setting.
        /// </summary>
        static bool tarpWearWas = true;

        /// <summary>
        /// FragileEnabled is true while FragileCargo is unbound, but CoverHintEnabled is false,
        /// following each entry's bound default.
        /// </summary>
        internal static bool FragileEnabled { get { return FragileCargo == null || FragileCargo.Value; } }
        internal static bool CoverHintEnabled { get { return CoverHint != null && CoverHint.Value; } }
        internal static bool CargoDamageHintEnabled { get { return CargoDamageHint == null || CargoDamageHint.Value; } }
        /// <summary>
        /// Before Bind this gives 20 seconds; after it, a whole number from 0 to 20 set by
        /// AcceptableValueRange.
        /// </summary>
        internal static float HammerSeconds { get { return HammerTime == null ? 20f : HammerTime.Value; } }
        /// <summary>
        /// Only the explicit FixedHalfPercent choice counts, so an unbound entry means the
        /// fee-equivalent count.
        /// </summary>
        internal static bool FixedPlanks { get { return PlanksNeeded != null && PlanksNeeded.Value == PlankCount.FixedHalfPercent; } }
        // BepInEx draws enum settings as a dropdown list: two choices deserve one-click buttons.
        static void PlankCountButtons(ConfigEntryBase entry)
        {
            // Reads PlanksNeeded without a null check; this drawer is only attached to that entry
            // inside Bind, so it exists whenever the drawer runs.
            int current = (int)PlanksNeeded.Value;
            int chosen = UnityEngine.GUILayout.Toolbar(current, PlankCountNames, UnityEngine.GUILayout.ExpandWidth(true));
            // Writes only when another button was clicked, so redrawing does not set the value or
            // raise SettingChanged on every frame.
            if (chosen != current) PlanksNeeded.Value = (PlankCount)chosen;
        }

        internal static bool WaterEnabled { get { return WaterDamage == null || WaterDamage.Value; } }
        internal static bool TarpWearing { get { return TarpWear == null || TarpWear.Value; } }
        internal static bool WaterHintEnabled { get { return WaterDamageHint == null || WaterDamageHint.Value; } }
        internal static bool WetOutlineEnabled { get { return WetOutlineOption == null || WetOutlineOption.Value; } }
        internal static bool VisibleTradersEnabled { get { return VisibleTraders == null || VisibleTraders.Value; } }

        internal static void Bind(ConfigFile config)
        {
            WaterDamage = config.Bind("Cargo", "Enable water damage", true, "Enable cargo water damage, drying, wet appearance and condition-based value/reward reductions. When off, saved condition pauses and cargo has full condition value. Re-enabling resumes the saved condition.");
            WaterDamageHint = config.Bind("Cargo", "Show water damage percentage", true, "Show remaining water condition (100% to 0%) below vulnerable cargo hints. Hidden when water damage is disabled. This setting only changes the hint, not damage or cargo value.");
            CoverHint = config.Bind("Cargo", "Show cover percentage", false, "Show how much of vulnerable cargo's top is under cover (a deck, a roof or a canvas tarp), 0% to 100%, below its water damage line. Hidden when water damage is disabled. This setting only changes the hint.");
            // The cover line only changes what a hint shows, so a hint refresh is enough here.
            CoverHint.SettingChanged += delegate (object s, System.EventArgs e)
            { foreach (CargoCondition root in CargoCondition.Active) root.RefreshHint(); };
            CargoDamageHint = config.Bind("Cargo", "Show cargo damage percentage", true, "Show the damage of fragile cargo (gems, sculptures, marble, a fragile mission's tools), 0% intact to 100% ruined, below its other hint lines. This setting only changes the hint.");
            CargoDamageHint.SettingChanged += delegate (object s, System.EventArgs e)
            { foreach (CargoCondition root in CargoCondition.Active) root.RefreshHint(); };
            WetOutlineOption = config.Bind("Cargo", "Deep blue outline on wet cargo", true, "When you look at cargo that is getting wetter right now (in water aboard or in the sea, or in rain with its top not fully covered), its outline is deep blue instead of the usual colour. Cargo that is already wet but out of the water and the rain shows the usual outline. Hidden when water damage is disabled.");
            FragileCargo = config.Bind("Cargo", "Enable fragile cargo", true, "Fragile cargo (gems, sculptures, marble, a fragile mission's tools) is damaged by hull impacts, and fragile missions pay x2 when delivered intact. When off, no mission is fragile: missions already taken lose their fragile x2 for good; saved damage pauses and cargo has full value. Re-enabling resumes the saved damage.");
            // Fragile missions are dropped before the hints and looks are redrawn, so each
            // CargoCondition is refreshed with the new setting already in force.
            FragileCargo.SettingChanged += delegate (object s, System.EventArgs e)
            { Missions.DropFragile(); foreach (CargoCondition root in CargoCondition.Active) { root.RefreshHint(); root.RefreshAppearance(); } };
            BraceKey = config.Bind("Wood pole", "Brace key", new KeyboardShortcut(UnityEngine.KeyCode.H), "While holding a wood pole, this key braces it (held at your side, pointing forward: with the pick-up key held (the left mouse by default) it pushes boats, docks or the sea bed) or holds it loosely again.");
            HammerTime = config.Bind("Wood plank", "Hammering time", 20, new ConfigDescription("Seconds of hammering for one wood plank to repair a damaged hull (0: at once). Half this when the hull is caulked with oakum.", new AcceptableValueRange<int>(0, 20)));
            // The custom drawer replaces the default dropdown with the two toolbar buttons of
            // PlankCountButtons.
            PlanksNeeded = config.Bind("Wood plank", "Planks needed", PlankCount.FeeEquivalent, new ConfigDescription("Fixing fee equivalent: the planks a ship needs for 1% of its hull cost about what the shipyard charges to repair it (more planks for a bigger, dearer ship). Fixed 0.5% per plank: every plank repairs 0.5% of any ship's hull (2 planks for 1%).", null, new ConfigurationManagerAttributes { CustomDrawer = PlankCountButtons }));
            TarpWear = config.Bind("Canvas", "Tarp wearing", true, "Tied canvas tarps lose 10 health a game day and tear at 0. When off, every tarp's health, colour and holes stay as they are. Turning it back on continues wearing from there.");
            // Water damage changes condition and value, not just the hint, so every active cargo
            // root reloads its settings rather than only redrawing its hint.
            WaterDamage.SettingChanged += delegate (object s, System.EventArgs e) { foreach (CargoCondition root in CargoCondition.Active) root.RefreshSettings(); };
            WaterDamageHint.SettingChanged += delegate (object s, System.EventArgs e) { foreach (CargoCondition root in CargoCondition.Active) root.RefreshHint(); };
            // re-enabling continues wearing from the recorded clock
            TarpWear.SettingChanged += delegate (object s, System.EventArgs e) { tarpWearWas = Tarps.Rebase(tarpWearWas); };
            // Seeds the previous value with what was loaded from the config file; for example, a
            // file with wearing off followed by the player turning it on calls Rebase(false), and
            // the handler stores the returned current value for the next change.
            tarpWearWas = TarpWear.Value;
            VisibleTraders = config.Bind("Traders", "Visible traders", true, "Draw the trader fleet's ships on the sea within 3 km of you: sailing their lanes, lying at their ports' berths and anchorages, a lantern on each mast at night, their main cargo on deck. When off, the traders sail unseen as before; the trade is the same either way.");
            VisibleTraders.SettingChanged += delegate (object s, System.EventArgs e) { EconomyOverhaul.VisibleTraders.SettingChanged(); };
            // The entry's value is never read; Uninstall.Draw is the whole control, and
            // HideDefaultButton removes the reset button.
            config.Bind("Uninstall", "Prepare to uninstall", "", new ConfigDescription("Before removing the mod from a running game: ends a ship rental and charges open loans, removes every item of the mod (wood planks and their bundles, canvas packs and tarps, wood poles and their bundles) and stops the mod. Then save, quit and remove the mod. Click twice to confirm.", null, new ConfigurationManagerAttributes { CustomDrawer = Uninstall.Draw, HideDefaultButton = true }));
        }
    }
}
