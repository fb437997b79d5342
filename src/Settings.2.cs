/*
 * Binds the mod's BepInEx configuration entries and exposes them through accessor properties that
 * fall back to built-in defaults while the entries are still null. Three entries get custom
 * drawers for the configuration manager: button rows and a slider that write straight back to the
 * entries, including the hidden hull-per-plank entry. Change handlers attached in Bind push new
 * values into active cargo, missions, lanterns, tarps and the visible trader fleet. Bind has to
 * run before any drawer is shown, because the drawers use the entries without null checks.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace EconomyOverhaul
{
  static class Settings
  {
    internal static ConfigEntry<bool> WaterDamage;
    internal static ConfigEntry<bool> WaterDamageHint;
    internal static ConfigEntry<bool> CoverHint;
    internal static ConfigEntry<bool> TarpWear;
    internal static ConfigEntry<bool> CargoDamageHint;
    internal static ConfigEntry<bool> FragileCargo;
    internal static ConfigEntry<KeyboardShortcut> BraceKey;
    internal static ConfigEntry<KeyboardShortcut> PoleLongerKey, PoleShorterKey;
    internal static ConfigEntry<KeyboardShortcut> PoleThickerKey, PoleThinnerKey;
    internal static ConfigEntry<KeyboardShortcut> PlankLongerKey, PlankShorterKey;
    internal static ConfigEntry<KeyboardShortcut> PlankWiderKey, PlankNarrowerKey;
    internal static ConfigEntry<KeyboardShortcut> PlankThickerKey, PlankThinnerKey;
    internal static ConfigEntry<bool> ShowRodWeight;
    internal static ConfigEntry<int> HammerTime;
    /// <summary>
    /// FixedHalfPercent stands for the fixed-per-plank mode whatever the slider's percent, since
    /// PlankCountButtons sets it for any slider value.
    /// </summary>
    internal enum PlankCount { FeeEquivalent, FixedHalfPercent }
    internal static ConfigEntry<PlankCount> PlanksNeeded;
    internal static ConfigEntry<float> PlankRepairPercent;
    /// <summary>
    /// Member order is toolbar order: WaterSpeedNames has one label per member, so a toolbar index
    /// converts straight to a member.
    /// </summary>
    internal enum WaterSpeed { Quarter, Half, ThreeQuarters, Normal }
    /// <summary>
    /// AsWaterDamage is 0 and has its own button; the five other members map to DryingSpeedNames at
    /// member value minus one.
    /// </summary>
    internal enum DryingSpeedChoice { AsWaterDamage, Normal, OneAndHalf, Double, TwoAndHalf, Triple }
    internal static ConfigEntry<WaterSpeed> WaterDamageSpeedOption;
    internal static ConfigEntry<DryingSpeedChoice> DryingSpeedOption;
    internal static ConfigEntry<int> LanternCoverOption;
    internal static ConfigEntry<bool> WetOutlineOption;
    internal static ConfigEntry<bool> DryingOutlineOption;
    internal static ConfigEntry<bool> VisibleTraders;
    /// <summary>
    /// Every fallback in these accessors matches the default passed to config.Bind, so values read
    /// before Bind agree with a fresh config.
    /// </summary>
    internal static bool FragileEnabled => FragileCargo?.Value ?? true;
    internal static bool CoverHintEnabled => CoverHint?.Value ?? false;
    internal static bool CargoDamageHintEnabled => CargoDamageHint?.Value ?? true;
    internal static bool RodWeightShown => ShowRodWeight?.Value ?? false;
    /// <summary>
    /// Widens the int entry to float seconds; Bind limits the entry to 0 through 20.
    /// </summary>
    internal static float HammerSeconds => HammerTime?.Value ?? 20;
    /// <summary>
    /// False both before Bind and in fee-equivalent mode.
    /// </summary>
    internal static bool FixedPlanks => PlanksNeeded != null
      && PlanksNeeded.Value == PlankCount.FixedHalfPercent;
    /// <summary>
    /// The stored percent goes through Rules.PlankRepairPercent, the same call the drawer's slider
    /// output passes, so the value read here and the value drawn agree.
    /// </summary>
    internal static double FixedRepairPercent => Rules.PlankRepairPercent(
      PlankRepairPercent?.Value ?? 0.5f);

    /// <summary>
    /// Custom drawer for Planks needed that also edits the hidden Hull repaired per plank entry
    /// through its slider; two toggles styled as buttons act as a pair of radio buttons.
    /// </summary>
    private static void PlankCountButtons(ConfigEntryBase entry)
    {
      // Both values are read once, so the checks after drawing compare against what this frame
      // displayed.
      bool fixedOn = FixedPlanks;
      float fixedPercent = (float)FixedRepairPercent;
      GUILayout.BeginVertical();

      // Fixing fee equivalent, on its own row, with the fixed rate under it.
      bool fee = GUILayout.Toggle(!fixedOn, "Fixing fee equivalent", "Button",
        GUILayout.ExpandWidth(true));
      GUILayout.BeginHorizontal();
      // Toggle returns false when the lit button is clicked and no branch below acts on that, so
      // clicking the active mode leaves it selected.
      bool fixedClicked = GUILayout.Toggle(fixedOn,
        "Fixed " + Rules.PercentText(fixedPercent) + "% per plank", "Button",
        GUILayout.Width(160));
      // The slider runs from 0.5 to 10, like the hidden entry's acceptable range.
      float fixedSlider = (float)Rules.PlankRepairPercent(GUILayout.HorizontalSlider(
        fixedPercent, 0.5f, 10f, GUILayout.ExpandWidth(true)));
      GUILayout.EndHorizontal();
      GUILayout.EndVertical();

      // Both sides went through Rules.PlankRepairPercent, so only a change that survives it
      // counts; such a drag also switches to fixed mode, and it is checked before the button
      // clicks.
      if (fixedSlider != fixedPercent)
      {
        PlankRepairPercent.Value = fixedSlider;
        PlanksNeeded.Value = PlankCount.FixedHalfPercent;
      }
      else if (fixedClicked && !fixedOn)
        PlanksNeeded.Value = PlankCount.FixedHalfPercent;
      else if (fee && fixedOn)
        PlanksNeeded.Value = PlankCount.FeeEquivalent;
    }
    /// <summary>
    /// Index i labels WaterSpeed member i; DryingSpeedNames index i labels DryingSpeedChoice member
    /// i + 1, e.g. index 2 is "2x" for Double.
    /// </summary>
    static readonly string[] WaterSpeedNames = { "0.25x", "0.5x", "0.75x", "1x" };
    static readonly string[] DryingSpeedNames = { "1x", "1.5x", "2x", "2.5x", "3x" };

    /// <summary>
    /// Casts the enum to its member index for Rules.WaterDamageSpeed; Normal (3) is used before
    /// Bind.
    /// </summary>
    internal static double WaterDamageSpeed
      => Rules.WaterDamageSpeed((int?)WaterDamageSpeedOption?.Value ?? (int)WaterSpeed.Normal);

    /// <summary>
    /// Passes the water damage speed along with the choice, so Rules.DryingSpeed has it when the
    /// choice is AsWaterDamage.
    /// </summary>
    internal static double DryingSpeed
      => Rules.DryingSpeed((int?)DryingSpeedOption?.Value ?? (int)DryingSpeedChoice.AsWaterDamage,
        WaterDamageSpeed);

    /// <summary>
    /// Bind limits the entry to 20 through 90.
    /// </summary>
    internal static int LanternCover => LanternCoverOption?.Value ?? 70;

    /// <summary>
    /// One toolbar row for the four speeds; the entry is written only when a click picks a
    /// different speed than the current one.
    /// </summary>
    private static void WaterSpeedButtons(ConfigEntryBase entry)
    {
      int current = (int)WaterDamageSpeedOption.Value;
      int clicked = GUILayout.Toolbar(current, WaterSpeedNames, GUILayout.ExpandWidth(true));
      if (clicked != current) WaterDamageSpeedOption.Value = (WaterSpeed)clicked;
    }

    private static void DryingSpeedButtons(ConfigEntryBase entry)
    {
      int current = (int)DryingSpeedOption.Value;
      GUILayout.BeginVertical();
      bool same = GUILayout.Toggle(current == (int)DryingSpeedChoice.AsWaterDamage,
        "As water damage speed", "Button", GUILayout.ExpandWidth(true));
      // With AsWaterDamage active the toolbar gets -1, so none of its buttons is lit; otherwise
      // member value minus one picks the lit label, e.g. Triple (5) lights "3x" at index 4.
      int clicked = GUILayout.Toolbar(
        current == (int)DryingSpeedChoice.AsWaterDamage ? -1 : current - 1,
        DryingSpeedNames, GUILayout.ExpandWidth(true));
      GUILayout.EndVertical();
      // A click on the lit As water damage button returns false and is ignored; a toolbar click
      // maps back by adding one, e.g. index 1 ("1.5x") becomes OneAndHalf, and the toggle branch
      // is checked first.
      if (same && current != (int)DryingSpeedChoice.AsWaterDamage)
        DryingSpeedOption.Value = DryingSpeedChoice.AsWaterDamage;
      else if (clicked >= 0 && clicked != current - 1)
        DryingSpeedOption.Value = (DryingSpeedChoice)(clicked + 1);
    }
    internal static bool WaterEnabled => WaterDamage?.Value ?? true;
    internal static bool TarpWearing => TarpWear?.Value ?? true;
    internal static bool WaterHintEnabled => WaterDamageHint?.Value ?? true;
    internal static bool WetOutlineEnabled => WetOutlineOption?.Value ?? true;
    internal static bool DryingOutlineEnabled => DryingOutlineOption?.Value ?? true;
    internal static bool VisibleTradersEnabled => VisibleTraders?.Value ?? true;
    /// <summary>
    /// TarpWear's value from before its latest change; the change handler hands it to Tarps.Rebase
    /// and stores what Rebase returns for the next change.
    /// </summary>
    static bool tarpWearWas = true;
    /// <summary>
    /// Entries go into the Cargo, Wood pole, Wood plank, Canvas, Traders and Uninstall sections;
    /// BepInEx takes each value from the config file when it holds one, otherwise the default given
    /// here.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
      WaterDamage = config.Bind("Cargo", "Enable water damage", true,
        "Enable cargo water damage, drying, wet appearance and condition-based value/reward reductions. When off, saved condition pauses and cargo has full condition value. Re-enabling resumes the saved condition.");
      WaterDamageHint = config.Bind("Cargo", "Show water damage percentage", true,
        "Show remaining water condition (100% to 0%) below vulnerable cargo hints. Hidden when water damage is disabled. This setting only changes the hint, not damage or cargo value.");
      // The custom drawer replaces the configuration manager's default control for this entry.
      WaterDamageSpeedOption = config.Bind("Cargo", "Water damage speed",
        WaterSpeed.Normal,
        new ConfigDescription("How fast cargo takes water damage, in water aboard, in the "
          + "sea and in rain: 0.25x, 0.5x, 0.75x or 1x (the default). Where cargo gets wet "
          + "stays the same. No effect while water damage is disabled.", null,
          new ConfigurationManagerAttributes {CustomDrawer = WaterSpeedButtons}));
      DryingSpeedOption = config.Bind("Cargo", "Drying speed",
        DryingSpeedChoice.AsWaterDamage,
        new ConfigDescription("How fast wet cargo dries: as the water damage speed "
          + "(the default), or 1x, 1.5x, 2x, 2.5x or 3x. How far cargo dries back stays "
          + "the same. No effect while water damage is disabled.", null,
          new ConfigurationManagerAttributes {CustomDrawer = DryingSpeedButtons}));
      LanternCoverOption = config.Bind("Cargo", "Lantern drying as % covered", 70,
        new ConfigDescription(
          "Lantern drying speed same as how many % covered. Big Lantern will be this value -20%.",
          new AcceptableValueRange<int>(20, 90)));
      LanternCoverOption.SettingChanged += (s, e) => Lanterns.Changed();
      CoverHint = config.Bind("Cargo", "Show cover percentage", false,
        "Show how much of vulnerable cargo's top is under cover (a deck, a roof or a canvas tarp), "
        + "0% to 100%, below its water damage line. Hidden when water damage is disabled. "
        + "This setting only changes the hint.");
      // Hint-only settings just refresh every active cargo's hint, while turning water damage
      // itself on or off makes each active cargo re-read its settings.
      CoverHint.SettingChanged += (s, e) => { foreach (var c in CargoCondition.Active) c.RefreshHint(); };
      CargoDamageHint = config.Bind("Cargo", "Show cargo damage percentage", true,
        "Show the damage of fragile cargo (gems, sculptures, marble, a fragile "
        + "mission's tools), 0% intact to 100% ruined, below its other hint lines. "
        + "This setting only changes the hint.");
      CargoDamageHint.SettingChanged += (s, e) =>
      { foreach (var c in CargoCondition.Active) c.RefreshHint(); };
      WetOutlineOption = config.Bind("Cargo", "Deep blue outline on wet cargo", true,
        "When you look at cargo that is getting wetter right now (in water aboard or in the "
        + "sea, or in rain with its top not fully covered), its outline is deep blue instead "
        + "of the usual colour. Cargo that is already wet but out of the water and the rain "
        + "shows the usual outline. Hidden when water damage is disabled.");
      DryingOutlineOption = config.Bind("Cargo", "Yellow outline for drying cargo", true,
        "When you look at wet cargo that is drying right now (in the open air or by a lit "
        + "lantern), its outline is yellow instead of the usual colour, until it has dried as "
        + "far as it can. Hidden when water damage is disabled.");
      FragileCargo = config.Bind("Cargo", "Enable fragile cargo", true,
        "Fragile cargo (gems, sculptures, marble, a fragile mission's tools) is damaged by "
        + "hull impacts, and fragile missions pay x2 when delivered intact. When off, no "
        + "mission is fragile: missions already taken lose their fragile x2 for good; saved "
        + "damage pauses and cargo has full value. Re-enabling resumes the saved damage.");
      // Runs on every change, on or off: Missions.DropFragile first, then each active cargo's hint
      // and appearance are refreshed.
      FragileCargo.SettingChanged += (s, e) =>
      {
        Missions.DropFragile();
        foreach (var c in CargoCondition.Active)
        {
          c.RefreshHint();
          c.RefreshAppearance();
        }
      };
      // Local helper so each key binding below needs only its KeyCode.
      KeyboardShortcut Key(KeyCode k) => new KeyboardShortcut(k);
      BraceKey = config.Bind("Wood pole", "Brace key", new KeyboardShortcut(KeyCode.H),
        "While holding a wood pole, this key braces it "
        + "(held at your side, pointing forward: with the pick-up key held (the left mouse by "
        + "default) it pushes boats, docks or the sea bed) or holds it loosely again.");
      // Pole and plank keys share the defaults Q, E, O and L, kept apart by their sections.
      PoleLongerKey = config.Bind("Wood pole", "Longer key", Key(KeyCode.Q),
        "While holding a wood pole, or pointing at one attached and not nailed, this key "
        + "makes it 0.1 m longer (held: it keeps lengthening). Held with the mouse wheel, "
        + "the game's rotate key leans the pole instead.");
      PoleShorterKey = config.Bind("Wood pole", "Shorter key", Key(KeyCode.E),
        "While holding a wood pole, or pointing at one attached and not nailed, this key "
        + "makes it 0.1 m shorter (held: it keeps shortening).");
      PoleThickerKey = config.Bind("Wood pole", "Thicker key", Key(KeyCode.O),
        "While holding a wood pole, or pointing at one attached and not nailed, this key "
        + "makes its diameter 0.2x bigger (up to 10x).");
      PoleThinnerKey = config.Bind("Wood pole", "Thinner key", Key(KeyCode.L),
        "While holding a wood pole, or pointing at one attached and not nailed, this key "
        + "makes its diameter 0.2x smaller (down to 1x).");
      PlankLongerKey = config.Bind("Wood plank", "Longer key", Key(KeyCode.Q),
        "While holding a wood plank in placement mode, or pointing at one attached by one end "
        + "and not nailed, this key makes it 0.1 m longer (held: it keeps lengthening).");
      PlankShorterKey = config.Bind("Wood plank", "Shorter key", Key(KeyCode.E),
        "While holding a wood plank in placement mode, or pointing at one attached by one end "
        + "and not nailed, this key makes it 0.1 m shorter (held: it keeps shortening).");
      PlankWiderKey = config.Bind("Wood plank", "Wider key", Key(KeyCode.O),
        "While holding a wood plank in placement mode, or pointing at one attached by one end "
        + "and not nailed, this key makes it wider, to the next 0.05 m (up to 1 m).");
      PlankNarrowerKey = config.Bind("Wood plank", "Narrower key", Key(KeyCode.L),
        "While holding a wood plank in placement mode, or pointing at one attached by one end "
        + "and not nailed, this key makes it narrower, to the next 0.05 m (down to 0.05 m).");
      PlankThickerKey = config.Bind("Wood plank", "Thicker key", Key(KeyCode.I),
        "While holding a wood plank in placement mode, or pointing at one attached by one end "
        + "and not nailed, this key makes it thicker, to the next 0.05 m (up to 1 m).");
      PlankThinnerKey = config.Bind("Wood plank", "Thinner key", Key(KeyCode.K),
        "While holding a wood plank in placement mode, or pointing at one attached by one end "
        + "and not nailed, this key makes it thinner, to the next 0.05 m (down to the standard "
        + "45 mm).");
      ShowRodWeight = config.Bind("Wood pole", "Show pole and plank weight", false,
        "While holding a wood pole or plank, the line under the view (its size) "
        + "also shows its weight in lb.");
      HammerTime = config.Bind("Wood plank", "Hammering time", 20,
        new ConfigDescription(
          "Seconds of hammering for one wood plank to repair a damaged hull (0: at once). "
          + "Half this when the hull is caulked with oakum.",
          new AcceptableValueRange<int>(0, 20)));
      PlanksNeeded = config.Bind("Wood plank", "Planks needed", PlankCount.FeeEquivalent,
        new ConfigDescription(
          "Fixing fee equivalent: the planks a ship needs for 1% of its hull cost about what "
          + "the shipyard charges to repair it (more planks for a bigger, dearer ship). "
          + "Fixed per plank: every plank repairs the slider's share of any ship's hull, 0.5% "
          + "to 10% in 0.5% steps (0.5% by default: 2 planks for 1%).", null,
          new ConfigurationManagerAttributes {CustomDrawer = PlankCountButtons}));
      // Browsable false hides this entry from the configuration manager's list; there it is set
      // through the slider under Planks needed.
      PlankRepairPercent = config.Bind("Wood plank", "Hull repaired per plank", 0.5f,
        new ConfigDescription(
          "With \"Planks needed\" on Fixed per plank: the share of a ship's hull one plank "
          + "repairs, 0.5% to 10% in 0.5% steps. Set with the slider under \"Planks needed\".",
          new AcceptableValueRange<float>(0.5f, 10f),
          new ConfigurationManagerAttributes { Browsable = false }));
      TarpWear = config.Bind("Canvas", "Tarp wearing", true,
        "Tied canvas tarps lose 10 health a game day and tear at 0. When off, every tarp's "
        + "health, colour and holes stay as they are. Turning it back on continues wearing "
        + "from there.");
      WaterDamage.SettingChanged += (s, e) => { foreach (var c in CargoCondition.Active) c.RefreshSettings(); };
      WaterDamageHint.SettingChanged += (s, e) => { foreach (var c in CargoCondition.Active) c.RefreshHint(); };
      TarpWear.SettingChanged += (s, e) => tarpWearWas = Tarps.Rebase(tarpWearWas);
      // Seeded with the loaded value once the handler is attached, so the first change passes
      // Tarps.Rebase the setting actually in force rather than the field's initial true.
      tarpWearWas = TarpWear.Value;
      VisibleTraders = config.Bind("Traders", "Visible traders", true,
        "Draw the trader fleet's ships on the sea within 3 km of you: sailing their lanes, "
        + "lying at their ports' berths and anchorages, a lantern on each mast at night, "
        + "their main cargo on deck. When off, the traders sail unseen as before; the trade "
        + "is the same either way.");
      // Fully qualified because this class's VisibleTraders field hides the type of the same name
      // inside Settings.
      VisibleTraders.SettingChanged += (s, e) => EconomyOverhaul.VisibleTraders.SettingChanged();
      // This string entry is kept in no field; Uninstall.Draw supplies its whole control, and
      // HideDefaultButton removes the configuration manager's reset button for it.
      config.Bind("Uninstall", "Prepare to uninstall", "",
        new ConfigDescription(
          "Before removing the mod from a running game: ends a ship rental and charges open "
          + "loans, removes every item of the mod (wood planks and their bundles, canvas "
          + "packs and tarps, wood poles and their bundles) and stops the mod. Then save, "
          + "quit and remove the mod. Click twice to confirm.", null,
          new ConfigurationManagerAttributes
          {
            CustomDrawer = Uninstall.Draw,
            HideDefaultButton = true
          }));
    }
  }
}
