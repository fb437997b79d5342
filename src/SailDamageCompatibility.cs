/*
 * Finds the Sail Damage plugin once through the BepInEx chainloader and binds its damage model's
 * members by reflection, then uses them to price and mend a rental boat's installed sails. Model
 * does the one-time lookup and returns the live model instance or null. RepairFee and Mend both
 * call Model first and do nothing when it returns null. A failure during the lookup or in any
 * later invoke goes through Warn, which logs only the first reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
/// <summary>
/// Prices and mends a rental's sail damage through the Sail Damage mod. It has no API, so the
/// members used are reached by name; naming wrong makes this a no-op instead of a failure.
/// </summary>
internal static class SailDamageCompatibility
{
    internal const string Guid = "kap.saildamage";
    internal const string PatchSails = "1000";
    /// <summary>
    /// looked gates the one-time lookup, and warned keeps Warn to a single log line.
    /// </summary>
    private static bool looked, warned;
    private static FieldInfo model, share;
    private static MethodInfo boatSails, holeArea, damage, patched, marks, mend, fullArea;

    private static object Model()
    {
        if (!looked)
        {
            // Set before anything else, so a missing plugin, a failed lookup or a thrown exception
            // is never retried. A plugin that appears after the first call stays unseen.
            looked = true;
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || !info.Instance)
                    return null;
                var assembly = info.Instance.GetType().Assembly;
                var damageModel = assembly.GetType("SailDamage.DamageModel");
                var studdingCompat = assembly.GetType("SailDamage.StuddingCompat");
                var plugin = assembly.GetType("SailDamage.Plugin");
                model = damageModel == null ? null : AccessTools.Field(damageModel, "Instance");
                share = plugin == null ? null : AccessTools.Field(plugin, "ShipyardRepairShare");
                boatSails = damageModel == null ? null : AccessTools.Method(damageModel, "BoatSails", new[] { typeof(Transform) });
                holeArea = damageModel == null ? null : AccessTools.Method(damageModel, "HoleArea", new[] { typeof(Sail) });
                damage = damageModel == null ? null : AccessTools.Method(damageModel, "GetDamage", new[] { typeof(Sail) });
                patched = damageModel == null ? null : AccessTools.Method(damageModel, "GetPatched", new[] { typeof(Sail) });
                marks = damageModel == null ? null : AccessTools.Method(damageModel, "HasStuddingMarks", new[] { typeof(Sail) });
                mend = damageModel == null ? null : AccessTools.Method(damageModel, "Mend", new[] { typeof(Sail) });
                fullArea = studdingCompat == null ? null : AccessTools.Method(studdingCompat, "FullArea", new[] { typeof(Sail) });
                // Every member must resolve, and share must be a static ConfigEntry<float>. Only
                // model is cleared here, and its being null is what makes later calls return null,
                // even though other fields may still be set.
                if (model == null || !model.IsStatic || share == null || !share.IsStatic
                    || share.FieldType != typeof(ConfigEntry<float>) || boatSails == null || holeArea == null
                    || damage == null || patched == null || marks == null || mend == null || fullArea == null)
                {
                    model = null;
                    Warn("its DamageModel, StuddingCompat or ShipyardRepairShare changed");
                    return null;
                }
                Plugin.Log.LogInfo("Sail Damage: a rented ship's sails may be patched at a shipyard; returned torn, they cost double the yard's price.");
            }
            catch (Exception e) { model = null; Warn(e.Message); return null; }
        }
        // Unity's overloaded bool treats a destroyed object as false, so a destroyed instance
        // comes back as a real null.
        var instance = model?.GetValue(null) as UnityEngine.Object;
        return instance ? instance : null;
    }

    private static void Warn(string why)
    {
        if (warned) return;
        warned = true;
        Plugin.Log.LogWarning($"Sail Damage rental compatibility unavailable: {why}.");
    }

    internal static bool Present => Content.ModLoaded(Guid);

    /// <summary>
    /// Returns an empty array for a missing boat or when BoatSails returns null. Otherwise it keeps
    /// only live sails whose IsInstalled is true.
    /// </summary>
    private static Sail[] Installed(PurchasableBoat b)
        => b ? (((Sail[])boatSails.Invoke(null, new object[] { b.transform })) ?? new Sail[0])
              .Where(s => s && s.IsInstalled()).ToArray() : new Sail[0];

    /// <summary>What patching a rental's sails costs;
    /// <paramref name="torn"/> is whether any installed sail has a hole.</summary>
    internal static int RepairFee(PurchasableBoat b, float rate, out bool torn)
    {
        // Cleared first so that the early return and the catch both report an untorn boat with a
        // zero fee.
        torn = false;
        var model = Model();
        if (model == null || !b) return 0;
        try
        {
            var sails = new List<Rules.SailHoles>();
            foreach (var s in Installed(b))
            {
                var hole = (float)holeArea.Invoke(model, new object[] { s });
                if (hole > 0f) torn = true;
                // Each sail's price, hole area, sail area and full area are collected for
                // Rules.SailRepairFee.
                sails.Add(new Rules.SailHoles { Price = s.GetSailPrice(), Hole = hole, Area = s.sailArea, Full = (float)fullArea.Invoke(null, new object[] { s }) });
            }
            // The share setting is read at every call, so a changed config value applies to the
            // next fee.
            return Rules.SailRepairFee(sails, rate, ((ConfigEntry<float>)share.GetValue(null)).Value);
        }
        catch (Exception e) { Warn((e.InnerException ?? e).Message); torn = false; return 0; }
    }

    /// <summary>Mends every installed sail that Sail Damage reports as damaged, patched or
    /// marked.</summary>
    internal static void Mend(PurchasableBoat b)
    {
        var model = Model();
        if (model == null || !b) return;
        try
        {
            // The conditions short-circuit, so a sail with damage skips the patched and marks
            // calls. An exception stops the loop, and the sails after it are left unmended.
            foreach (var s in Installed(b))
                if ((float)damage.Invoke(model, new object[] { s }) > 0f
                    || (float)patched.Invoke(model, new object[] { s }) > 0f
                    || (bool)marks.Invoke(model, new object[] { s }))
                    mend.Invoke(model, new object[] { s });
        }
        catch (Exception e) { Warn((e.InnerException ?? e).Message); }
    }
}
}
