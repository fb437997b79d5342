/*
 * Binds the mod's BepInEx settings for cargo, wood poles and planks, canvas, traders and
 * uninstalling, and exposes them as properties. The properties return built-in defaults while an
 * entry is still null. Custom drawers for ConfigurationManager draw button groups for the enum and
 * plank options and write picks straight back to the entries. SettingChanged handlers push changes
 * to active cargo, lanterns, missions, tarps and traders. The drawers read entries without null
 * checks, so Bind must have run before the settings window draws them.
 */
using BepInEx.Configuration;
using System;
using UnityEngine;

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
    internal static ConfigEntry<string> TarpColour;
    internal static ConfigEntry<string> TarpColourCode;
    internal static ConfigEntry<KeyboardShortcut> BraceKey;
    internal static ConfigEntry<KeyboardShortcut> PoleLongerKey;
    internal static ConfigEntry<KeyboardShortcut> PoleShorterKey;
    internal static ConfigEntry<KeyboardShortcut> PoleThickerKey;
    internal static ConfigEntry<KeyboardShortcut> PoleThinnerKey;
    internal static ConfigEntry<KeyboardShortcut> PlankLongerKey;
    internal static ConfigEntry<KeyboardShortcut> PlankShorterKey;
    internal static ConfigEntry<KeyboardShortcut> PlankWiderKey;
    internal static ConfigEntry<KeyboardShortcut> PlankNarrowerKey;
    internal static ConfigEntry<KeyboardShortcut> PlankThickerKey;
    internal static ConfigEntry<KeyboardShortcut> PlankThinnerKey;
    internal static ConfigEntry<bool> ShowRodWeight;
    internal static ConfigEntry<int> HammerTime;
    internal static ConfigEntry<PlankCount> PlanksNeeded;
    internal static ConfigEntry<float> PlankRepairPercent;
    internal static ConfigEntry<WaterSpeed> WaterDamageSpeedOption;
    internal static ConfigEntry<DryingSpeedChoice> DryingSpeedOption;
    internal static ConfigEntry<int> LanternCoverOption;
    internal static ConfigEntry<bool> WetOutlineOption;
    internal static ConfigEntry<bool> DryingOutlineOption;
    internal static ConfigEntry<bool> VisibleTraders;

    /// <summary>
    /// Each fallback matches the default passed to Bind, so code running before Bind sees the same
    /// values as a fresh config. FixedPlanks is false then, matching the FeeEquivalent default.
    /// </summary>
    internal static bool FragileEnabled { get { return FragileCargo?.Value ?? true; } }
    internal static bool CoverHintEnabled { get { return CoverHint?.Value ?? false; } }
    internal static bool CargoDamageHintEnabled { get { return CargoDamageHint?.Value ?? true; } }
    internal static bool RodWeightShown { get { return ShowRodWeight?.Value ?? false; } }
    internal static float HammerSeconds { get { return HammerTime?.Value ?? 20; } }
    internal static bool FixedPlanks { get { return PlanksNeeded != null && PlanksNeeded.Value == PlankCount.FixedHalfPercent; } }

    /// <summary>
    /// Toolbar index i is WaterSpeed value i.
    /// </summary>
    private static readonly string[] WaterSpeedNames =
      new string[] { "0.25x", "0.5x", "0.75x", "1x" };

    /// <summary>
    /// Toolbar index i is DryingSpeedChoice value i + 1. AsWaterDamage has no label here because it
    /// is a separate toggle.
    /// </summary>
    private static readonly string[] DryingSpeedNames =
      new string[] { "1x", "1.5x", "2x", "2.5x", "3x" };

    /// <summary>
    /// Holds the previous TarpWear value for TarpCloth.Rebase, which returns the value to keep for
    /// the next change.
    /// </summary>
    private static bool tarpWearWas = true;

    internal static double FixedRepairPercent
    {
      // The 0.5 fallback matches the bound default.
      get { return Rules.PlankRepairPercent(PlankRepairPercent?.Value ?? 0.5f); }
    }

    /// <summary>
    /// Draws a full-width fee button, then a fixed button beside a 0.5 to 10 slider. A moved slider
    /// wins and also switches to fixed mode. Otherwise the fixed button selects fixed, and
    /// otherwise the fee button selects fee. Clicking the already lit button returns false, so one
    /// mode always stays selected.
    /// </summary>
    private static void PlankCountButtons(ConfigEntryBase entry)
    {
      bool fixedMode = FixedPlanks;
      float percent = (float)FixedRepairPercent;
      GUILayout.BeginVertical();
      bool fee = GUILayout.Toggle(!fixedMode, "Fixing fee equivalent", "Button",
        GUILayout.ExpandWidth(true));
      GUILayout.BeginHorizontal();
      bool fixedToggle = GUILayout.Toggle(fixedMode, "Fixed " +
        Rules.PercentText(percent) + "% per plank", "Button", GUILayout.Width(160f));
      // The slider value goes through the same Rules.PlankRepairPercent as percent, so the
      // comparison below compares like with like.
      float newPercent = (float)Rules.PlankRepairPercent(
        GUILayout.HorizontalSlider(percent, 0.5f, 10f, GUILayout.ExpandWidth(true)));
      GUILayout.EndHorizontal();
      GUILayout.EndVertical();
      if (newPercent != percent)
      {
        PlankRepairPercent.Value = newPercent;
        PlanksNeeded.Value = PlankCount.FixedHalfPercent;
      }
      else if (fixedToggle && !fixedMode)
        PlanksNeeded.Value = PlankCount.FixedHalfPercent;
      else if (fee && fixedMode)
        PlanksNeeded.Value = PlankCount.FeeEquivalent;
    }

    /// <summary>
    /// With no entry, index 3 (Normal) is used.
    /// </summary>
    internal static double WaterDamageSpeed
    {
      get { return Rules.WaterDamageSpeed(WaterDamageSpeedOption != null ? (int)WaterDamageSpeedOption.Value : 3); }
    }
    internal static double DryingSpeed
    {
      // Drying speed also receives the water damage speed; index 0 is AsWaterDamage.
      get { return Rules.DryingSpeed(DryingSpeedOption != null ? (int)DryingSpeedOption.Value : 0, WaterDamageSpeed); }
    }
    /// <summary>
    /// The 70 fallback matches the bound default. The 20 to 90 range is enforced only on the entry.
    /// </summary>
    internal static int LanternCover { get { return LanternCoverOption?.Value ?? 70; } }

    /// <summary>
    /// The drawers and Rules calls use these enums as int indices, so reordering members changes
    /// which option each button and speed maps to.
    /// </summary>
    internal enum WaterSpeed { Quarter, Half, ThreeQuarters, Normal }
    internal enum DryingSpeedChoice
    { AsWaterDamage, Normal, OneAndHalf, Double, TwoAndHalf, Triple }
    internal enum PlankCount { FeeEquivalent, FixedHalfPercent }

    private static void WaterSpeedButtons(ConfigEntryBase entry)
    {
      int current = (int)WaterDamageSpeedOption.Value;
      // Writes only when the pick differs, so SettingChanged fires only for a real change.
      int picked = GUILayout.Toolbar(current, WaterSpeedNames,
        GUILayout.ExpandWidth(true));
      if (picked != current)
        WaterDamageSpeedOption.Value = (WaterSpeed)picked;
    }

    private static void DryingSpeedButtons(ConfigEntryBase entry)
    {
      int current = (int)DryingSpeedOption.Value;
      GUILayout.BeginVertical();
      // For example, current 0 lights the toggle and gives the toolbar -1, so no toolbar button is
      // shown as picked. Current 3 (Double) highlights index 2, "2x". Picking "3x", index 4,
      // stores Triple.
      bool toggle = GUILayout.Toggle(current == 0, "As water damage speed", "Button",
        GUILayout.ExpandWidth(true));
      int picked = GUILayout.Toolbar(current == 0 ? -1 : current - 1, DryingSpeedNames,
        GUILayout.ExpandWidth(true));
      GUILayout.EndVertical();
      // The toggle is checked first. Clicking it while already lit returns false and changes
      // nothing.
      if (toggle && current != 0)
        DryingSpeedOption.Value = DryingSpeedChoice.AsWaterDamage;
      else if (picked >= 0 && picked != current - 1)
        DryingSpeedOption.Value = (DryingSpeedChoice)(picked + 1);
    }
    internal static bool WaterEnabled { get { return WaterDamage?.Value ?? true; } }
    internal static bool TarpWearing { get { return TarpWear?.Value ?? true; } }
    internal static bool WaterHintEnabled { get { return WaterDamageHint?.Value ?? true; } }
    internal static bool WetOutlineEnabled { get { return WetOutlineOption?.Value ?? true; } }
    internal static bool DryingOutlineEnabled { get { return DryingOutlineOption?.Value ?? true; } }
    internal static bool VisibleTradersEnabled { get { return VisibleTraders?.Value ?? true; } }

    /// <summary>
    /// Each handler is attached after its entry is bound. Custom drawers are passed in here, so the
    /// settings window can only draw them after this runs.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
      WaterDamage = config.Bind("Cargo", "Enable water damage", true,
        "Cargo gets wet and loses value. Off: damage pauses, cargo at full value.");
      WaterDamageHint = config.Bind("Cargo", "Show water damage percentage", true,
        "Show cargo's water condition (100% to 0%) in its hint.");
      WaterDamageSpeedOption = config.Bind("Cargo", "Water damage speed",
        WaterSpeed.Normal, new ConfigDescription(
          "How fast cargo takes water damage.", null,
          new ConfigurationManagerAttributes { CustomDrawer = WaterSpeedButtons }));
      DryingSpeedOption = config.Bind("Cargo", "Drying speed",
        DryingSpeedChoice.AsWaterDamage, new ConfigDescription(
          "How fast wet cargo dries.", null,
          new ConfigurationManagerAttributes { CustomDrawer = DryingSpeedButtons }));
      LanternCoverOption = config.Bind("Cargo", "Lantern drying as % covered", 70,
        new ConfigDescription(
          "Near a lit lantern, cargo dries as if this % covered. Big lantern: 20% less.",
          new AcceptableValueRange<int>(20, 90)));
      // Lanterns.Changed is called on every change of the lantern percentage.
      LanternCoverOption.SettingChanged += (s, e) => Lanterns.Changed();
      CoverHint = config.Bind("Cargo", "Show cover percentage", false,
        "Show how much of the cargo's top is covered, in its hint.");
      // The cover and damage percentage switches only rebuild each active cargo's hint text.
      CoverHint.SettingChanged += (s, e) =>
      { foreach (CargoCondition c in CargoCondition.Active) c.RefreshHint(); };
      CargoDamageHint = config.Bind("Cargo", "Show cargo damage percentage", true,
        "Show fragile cargo's damage (0% to 100%) in its hint.");
      CargoDamageHint.SettingChanged += (s, e) =>
      { foreach (CargoCondition c in CargoCondition.Active) c.RefreshHint(); };
      WetOutlineOption = config.Bind("Cargo", "Deep blue outline on wet cargo", true,
        "Outline cargo deep blue while it is getting wet.");
      DryingOutlineOption = config.Bind("Cargo", "Yellow outline for drying cargo", true,
        "Outline cargo yellow while it is drying.");
      FragileCargo = config.Bind("Cargo", "Enable fragile cargo", true,
        "Hull impacts damage fragile cargo; fragile missions pay x2 if intact. Off: damage pauses, taken missions lose the x2.");
      // Missions.DropFragile runs before each active cargo refreshes its hint and appearance.
      FragileCargo.SettingChanged += (s, e) =>
      {
        Missions.DropFragile();
        foreach (CargoCondition c in CargoCondition.Active)
        {
          c.RefreshHint();
          c.RefreshAppearance();
        }
      };

      // Binds a shortcut with a display name and an Order for ConfigurationManager sorting. Pole
      // and plank entries share key names such as "Longer key" but stay distinct because their
      // sections differ.
      ConfigEntry<KeyboardShortcut> Key(string section, string key, KeyCode code,
        string shown, int order, string tip)
      {
        return config.Bind(section, key, new KeyboardShortcut(code),
          new ConfigDescription(tip, null, new ConfigurationManagerAttributes
          { DispName = shown, Order = order }));
      }

      BraceKey = Key("Wood pole", "Brace key", KeyCode.H, "Brace key", 6,
        "Brace a held pole; with the pick-up key it pushes boats, docks or the sea bed.");
      PoleLongerKey = Key("Wood pole", "Longer key", KeyCode.Q, "Increase length", 5,
        "Lengthen a held or attached (not nailed) pole by 0.1 m. With the mouse wheel: lean it.");
      PoleShorterKey = Key("Wood pole", "Shorter key", KeyCode.E, "Decrease length", 4,
        "Shorten a held or attached (not nailed) pole by 0.1 m.");
      PoleThickerKey = Key("Wood pole", "Thicker key", KeyCode.O, "Increase thickness", 3,
        "Thicken a held or attached (not nailed) pole.");
      PoleThinnerKey = Key("Wood pole", "Thinner key", KeyCode.L, "Decrease thickness", 2,
        "Thin a held or attached (not nailed) pole.");
      PlankLongerKey = Key("Wood plank", "Longer key", KeyCode.Q, "Increase length", 6,
        "Lengthen a plank being placed or attached (not nailed) by 0.1 m.");
      PlankShorterKey = Key("Wood plank", "Shorter key", KeyCode.E, "Decrease length", 5,
        "Shorten a plank being placed or attached (not nailed) by 0.1 m.");
      PlankWiderKey = Key("Wood plank", "Wider key", KeyCode.O, "Increase width", 4,
        "Widen a plank being placed or attached (not nailed) by 0.05 m.");
      PlankNarrowerKey = Key("Wood plank", "Narrower key", KeyCode.L, "Decrease width", 3,
        "Narrow a plank being placed or attached (not nailed) by 0.05 m.");
      PlankThickerKey = Key("Wood plank", "Thicker key", KeyCode.I, "Increase thickness", 2,
        "Thicken a plank being placed or attached (not nailed) by 0.05 m.");
      PlankThinnerKey = Key("Wood plank", "Thinner key", KeyCode.K, "Decrease thickness", 1,
        "Thin a plank being placed or attached (not nailed) by 0.05 m.");
      ShowRodWeight = config.Bind("Wood pole", "Show pole and plank weight", false,
        "Show a held pole's or plank's weight.");
      HammerTime = config.Bind("Wood plank", "Hammering time", 20, new ConfigDescription(
        "Seconds to hammer in one plank. Halved on a caulked hull.",
        new AcceptableValueRange<int>(0, 20)));
      PlanksNeeded = config.Bind("Wood plank", "Planks needed", PlankCount.FeeEquivalent,
        new ConfigDescription(
          "Planks per 1% of hull: as the shipyard's fee, or a fixed % per plank.", null,
          new ConfigurationManagerAttributes { CustomDrawer = PlankCountButtons }));
      // Hidden from the settings window; it is edited through the slider in PlankCountButtons,
      // whose 0.5 to 10 range matches this one.
      PlankRepairPercent = config.Bind("Wood plank", "Hull repaired per plank", 0.5f,
        new ConfigDescription("Hull % one plank repairs on Fixed.",
          new AcceptableValueRange<float>(0.5f, 10f),
          new ConfigurationManagerAttributes { Browsable = false }));
      TarpWear = config.Bind("Canvas", "Tarp wearing", true,
        "Tied tarps lose 10 health a day and tear at 0. Off: wear pauses.");

      // Turning water damage on or off calls RefreshSettings on active cargo, not just
      // RefreshHint.
      WaterDamage.SettingChanged += (s, e) =>
      { foreach (CargoCondition c in CargoCondition.Active) c.RefreshSettings(); };
      WaterDamageHint.SettingChanged += (s, e) =>
      { foreach (CargoCondition c in CargoCondition.Active) c.RefreshHint(); };
      TarpWear.SettingChanged += (s, e) =>
      { tarpWearWas = TarpCloth.Rebase(tarpWearWas); };
      // Seeded from the loaded value after the handler is attached, so the first change hands
      // Rebase the correct previous state.
      tarpWearWas = TarpWear.Value;
      TarpColour = config.Bind("Canvas", "Tarp colour", "Default gray",
        new ConfigDescription(
          "Color new tarps are tied in. R on a tarp's knot gives it this color, then the next.",
          null,
          new ConfigurationManagerAttributes
          {
            DispName = "Tarp color",
            CustomDrawer = TarpColours.Draw
          }));
      // Hidden from the settings window. Both colour entries are bound before TarpColours.ReadOld
      // is called.
      TarpColourCode = config.Bind("Canvas", "Tarp colour code", "#FFFFFF",
        new ConfigDescription("Custom Color as #RRGGBB.", null,
          new ConfigurationManagerAttributes
          {
            DispName = "Tarp color code",
            Browsable = false
          }));
      TarpColours.ReadOld();
      VisibleTraders = config.Bind("Traders", "Visible traders", true,
        "Show trader ships within 3 km. Off: they trade unseen.");
      // The full namespace is needed because the VisibleTraders field shadows the VisibleTraders
      // class inside Settings.
      VisibleTraders.SettingChanged += (s, e) =>
        EconomyOverhaul.VisibleTraders.SettingChanged();
      // This entry is kept in no field and its empty value is never read here. It exists to show
      // Uninstall.Draw, with the default button hidden.
      config.Bind("Uninstall", "Prepare to uninstall", "",
        new ConfigDescription(
          "Removes the mod's items, ends a rental, charges open loans. Then save, quit and remove the mod. Click twice.",
          null, new ConfigurationManagerAttributes
          { CustomDrawer = Uninstall.Draw, HideDefaultButton = true }));
    }
  }
}
