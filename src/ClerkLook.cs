using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using PsychoticLab;
using UnityEngine;

namespace EconomyOverhaul;

// The clerk's and the wharfmaster's look, edited in the Player Model mod's own character screen.
// That mod is optional and not referenced, so every member used here is resolved by reflection;
// without it the NPCs keep their default look.
internal static class ClerkLook
{
    internal const string Guid = "com.example.playermodel";
    private static bool tried;
    private static Type model, appearance, screen, menu, body;
    private static PropertyInfo consumed;
    // The house whose look is being edited, 0 when none.
    private static int editingHouse;
    // Whether that edit is the wharfmaster's rather than the clerk's.
    private static bool editingKeeper;
    private static PropertyInfo isOpen;
    private static bool isOpenLooked;
    private static string Who(bool keeper) => keeper ? "the wharfmaster's" : "the clerk's";

    // Where a look is kept, one per slot — grown on first use.
    private static string[] Looks(OfficeState st, bool keeper)
        => keeper ? (st.keeperLook ?? (st.keeperLook = new string[Office.SlotCount(st)]))
                  : st.clerkLook ?? (st.clerkLook = new string[Office.SlotCount(st)]);

    private static bool Find()
    {
        // This resolves once; after that, the cached types answer, and a failed lookup stays
        // failed.
        if (tried) return model != null && appearance != null && screen != null;
        tried = true;
        if (!Content.ModLoaded(Guid)) return false;
        model = VisibleTraderEntry.FleetCompat.TypeOf("SailwindPlayerModel.PlayerModel");
        appearance = VisibleTraderEntry.FleetCompat.TypeOf("SailwindPlayerModel.PlayerAppearance");
        screen = VisibleTraderEntry.FleetCompat.TypeOf("SailwindPlayerModel.CharacterScreen");
        menu = VisibleTraderEntry.FleetCompat.TypeOf("SailwindPlayerModel.ModPauseMenu");
        body = VisibleTraderEntry.FleetCompat.TypeOf("SailwindPlayerModel.BodyTemplate");
        // Optional: it is not part of ok, and KeyTaken skips it when absent.
        if (screen != null) consumed = AccessTools.Property(screen, "ConsumedPauseKeyThisFrame");
        bool ok = model != null && appearance != null && screen != null
            && AccessTools.Property(model, "LocalAppearance") != null
            && AccessTools.Method(appearance, "Serialize") != null
            && AccessTools.Method(screen, "Open") != null;
        if (!ok)
        {
            Plugin.Log.LogWarning("Trade office: Player Model is loaded, but its members aren't as expected; the clerk's look can't be edited.");
            // Cleared so the cached check above also answers false.
            model = null;
        }
        return ok;
    }

    // Whether Player Model is in and its members resolved.
    internal static bool Available => Find();

    // The player's own look as Player Model holds it.
    private static object Local { get => AccessTools.Property(model, "LocalAppearance").GetValue(null, null);
                                  set => AccessTools.Property(model, "LocalAppearance").SetValue(null, value, null); }
    private static string Serialize(object a) => (string)AccessTools.Method(appearance, "Serialize").Invoke(a, null);
    private static object Deserialize(string s) => AccessTools.Method(appearance, "Deserialize", new[] { typeof(string) }).Invoke(null, new object[] { s });

    // Player Model's character screen is up right now.
    internal static bool ScreenOpen
    {
        get
        {
            if (!Find()) return false;
            if (!isOpenLooked) { isOpen = AccessTools.Property(screen, "IsOpen"); isOpenLooked = true; }
            return (bool)isOpen.GetValue(null, null);
        }
    }

    // The screen is up, or it took the pause key this frame.
    internal static bool KeyTaken => Find() && (ScreenOpen || (consumed != null && (bool)consumed.GetValue(null, null)));

    // Opens the character screen with this office's clerk's look in it; the player's own look is
    // held aside and put back by Tick once the screen closes.
    internal static string Edit(OfficeSite s)
    {
        if (!Find()) return "Needs the Player Model mod";
        if (editingHouse != 0) return "Already editing";
        if (s == null || s.Clerk == null) return "No clerk here";
        return Open(s.house, false);
    }

    // The same for the wharfmaster at this house's wharf.
    internal static string EditKeeper(int house)
    {
        if (!Find()) return "Needs the Player Model mod";
        if (editingHouse != 0) return "Already editing";
        if (!OfficeWharves.Standing(house)) return "No wharf here";
        return Open(house, true);
    }

    private static string Open(int house, bool keeper)
    {
        try
        {
            var st = Office.State;
            string held = Serialize(Local);
            st.playerLook = held; // before Local is taken, so Restore can put it back
            // With no look saved for this slot, editing starts from the player's own.
            Local = Deserialize(Looks(st, keeper)[Office.Slot(house)] ?? held);
            AccessTools.Method(screen, "Open").Invoke(null, null);
            // The player's look is put back and no edit is marked when the screen didn't come up.
            if (!ScreenOpen) { Restore(); return "Player Model's screen didn't open"; }
            // Set only once the screen is up, so Tick never reads back an edit that never opened.
            editingHouse = house;
            editingKeeper = keeper;
            Plugin.Log.LogInfo($"Trade office: {Who(keeper)} look opened in Player Model's screen.");
            return null;
        }
        catch (Exception e)
        {
            Restore();
            Plugin.Log.LogWarning("Trade office: Player Model's screen not opened: " + (e.InnerException ?? e).Message);
            return "Player Model's screen didn't open";
        }
    }

    internal static void Tick()
    {
        if (editingHouse == 0)
        {
            // A player look still held aside from an earlier session is put back.
            if (World.Ready && World.State?.office?.playerLook != null && Find())
                Restore();
            return;
        }
        if (ScreenOpen) return;
        int house = editingHouse;
        bool keeper = editingKeeper;
        // Cleared before reading back, so a failure isn't retried every frame.
        editingHouse = 0;
        try
        {
            // This must run before Restore, which replaces Local with the player's look.
            string edited = Serialize(Local);
            Restore();
            Looks(Office.State, keeper)[Office.Slot(house)] = edited;
            (menu != null ? AccessTools.Method(menu, "Hide") : null)?.Invoke(null, null);
            Plugin.Log.LogInfo($"Trade office: {Who(keeper)} look saved from Player Model's screen; the player's own look put back.");
        }
        catch (Exception e)
        {
            Restore();
            Plugin.Log.LogWarning($"Trade office: {Who(keeper)} look not read back: " + (e.InnerException ?? e).Message);
            // Nothing was saved, so he isn't remade.
            return;
        }
        // Made again wearing the saved look.
        try
        {
            // Kept apart so that a failed remake still leaves the look saved.
            if (keeper) WharfKeeper.RemakeKeeper(house);
            else { var s = OfficeSites.Site(house); if (s != null && s.Clerk) s.RemakeClerk(); }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Trade office: {Who(keeper)} look saved, but he wasn't made again wearing it: " + (e.InnerException ?? e).Message);
        }
    }

    // Puts the player's own look back, if one was held aside, and forgets it.
    private static void Restore()
    {
        var st = World.State?.office;
        if (st == null || st.playerLook == null || !Find()) return;
        // Cleared only after a successful put-back; on failure, Tick tries again each frame.
        try { Local = Deserialize(st.playerLook); st.playerLook = null; }
        catch (Exception e) { Plugin.Log.LogWarning("Trade office: the player's look not put back: " + (e.InnerException ?? e).Message); }
    }

    // Dresses an NPC's model in a saved look; false when Player Model or the look is missing.
    internal static bool Apply(Transform modelRoot, string look)
    {
        if (!Find() || string.IsNullOrEmpty(look) || !modelRoot) return false;
        var c = modelRoot.GetComponentInChildren<CharacterCustomizer>(true);
        if (!c) return false;
        try
        {
            // Ensure, BuildLists and SharedMaterial are optional; each is skipped when absent.
            var ensure = body != null ? AccessTools.Method(body, "Ensure") : null;
            if (ensure != null) ensure.Invoke(null, null);

            // The part lists rebuilt for the look being applied.
            try { AccessTools.Method(typeof(CharacterCustomizer), "BuildLists")?.Invoke(c, null); }
            catch (Exception e) { Plugin.Log.LogWarning("Trade office: the NPC's part lists not made again for Player Model's look: " + (e.InnerException ?? e).Message); }

            var m = body != null ? AccessTools.Property(body, "SharedMaterial")?.GetValue(null, null) as Material : null;
            // The NPC's own material stays when there is no shared one.
            if (m) c.mat = m;
            AccessTools.Method(appearance, "ApplyLive", new[] { typeof(CharacterCustomizer) }).Invoke(Deserialize(look), new object[] { c });
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Trade office: Player Model's look not put on the NPC: " + (e.InnerException ?? e).Message);
            return false;
        }
    }

    internal static void Release(GameObject clerk)
    {
        if (!clerk || !Find()) return;
        try
        {
            var m = AccessTools.Method(appearance, "ReleaseOwnedMaterial", new[] { typeof(GameObject) });
            // A missing method or a throw leaves the model as it is.
            if (m != null) m.Invoke(null, new object[] { clerk });
        }
        catch (Exception)
        {
        }
    }
}
