using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// The other mods that decorate a boat: the shipyard's resource additions have a postfix to each
    /// finished boat's Adder, which fits them to the part it just dressed - here, to a clone's half-fitted
    /// rig; the shipyard's sail settings load from one file, every boat, so this class takes them back and
    /// answers for its own; and Fisherman's Stay puts poles on a boat it has registered, so this class
    /// keeps the fleet's clones out of its registry - or Stay could pole on a boat of the player's, under its own name.
    /// </summary>
    internal static class FleetCompat
    {
        /// <summary>
        /// Each pair is a type's full name, with '+' before a nested type, and a method name. An
        /// entry whose type or method is not found is skipped without a warning.
        /// </summary>
        static readonly string[][] Hooks = new[]
        {
            new[] { "ShipyardExpansion.Patches.Patch+PartsPatch", "Adder" },
            new[] { "ShipyardExpansion.SailDataManager", "LoadSailConfig" },
            new[] { "ShipyardExpansion.SailDataManager", "SaveSailConfig" },
            new[] { "MoreSailwindSails.Stays.FishermansStay.FishermansStayRegistry", "Register" },
        };

        /// <summary>The hooks found on the other types - a skip only, where they show for a clone.</summary>
        internal static readonly List<string> Hooked = new List<string>();

        /// <summary>
        /// Fields that list the boats the game keeps - a clone is taken off one before it is dropped,
        /// so the game never holds a boat with no scene behind it.
        /// </summary>
        static readonly string[][] Lists = new[]
        {
            new[] { "NANDTweaks.Patches.BoatListCreator", "boatList" },
        };

        static bool done;
        static List<FieldInfo> lists;
        static bool texLooked;
        static Type texType;   // ShipyardExpansion.Scripts.SailTextureChanger
        static Type scalerType; // ShipyardExpansion.SailScaler
        static FieldInfo texName;   // the mast's sail texture - on the changer
        static FieldInfo texAll;    // its textures, their names as keys
        static MethodInfo texSet;   // SetTexture(string) - put the texture on, and remember it
        static MethodInfo angleGet; // the sail's angle - on the scaler
        static MethodInfo angleSet;
        static MethodInfo flippedGet;
        static MethodInfo flipSet;

        /// <summary>The skips, set up once, when a clone is found to be where one is patched.</summary>
        internal static void Ensure()
        {
            // This is set before patching, so Ensure patches at most once even if a patch throws.
            // A hooked type loaded after this call is never patched.
            if (done) return;
            done = true;
            var harmony = new Harmony("BriviLin.EconomyOverhaul.fleetclone");
            foreach (var hook in Hooks)
            {
                try
                {
                    var type = TypeOf(hook[0]);
                    var method = type != null ? AccessTools.Method(type, hook[1]) : null;
                    if (method == null) continue;
                    // A prefix returning false skips the original, so the hooked method does
                    // nothing for a clone. A method with a return value then gives its type's
                    // default.
                    harmony.Patch(method, prefix: new HarmonyMethod(typeof(FleetCompat), nameof(Skip)));
                    Hooked.Add(hook[0] + "." + hook[1]);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("Visible traders: " + hook[0] + "." + hook[1]
                        + " not skipped for the fleet's clones (" + ex.Message + "); a fleet ship may be drawn on its stock rig.");
                }
            }
            Plugin.Log?.LogInfo("Visible traders: the fleet's clones skip "
                + (Hooked.Count > 0 ? string.Join(", ", Hooked.ToArray()) : "no other mod's hook (none loaded)") + ".");
        }

        /// <summary>Skipped for a fleet clone; run as usual for the player's boat.</summary>
        static bool Skip(object[] __args)
        {
            // Only the first argument decides. With no arguments, or a first argument that is not
            // a Component, the original always runs.
            if (__args != null && __args.Length > 0 && __args[0] is Component a) return !FleetCopies.IsFleetClone(a);
            return true;
        }

        /// <summary>The game's own lists of its boats, as they stand - empty if none are (an old game).</summary>
        static List<FieldInfo> ListFields()
        {
            // The list is cached on the first call, so a list type loaded later is never seen.
            // Fields that are not static or not an IList are dropped, since they are read with a
            // null target and trimmed with RemoveAt.
            if (lists != null) return lists;
            lists = new List<FieldInfo>();
            foreach (var entry in Lists)
            {
                var type = TypeOf(entry[0]);
                var field = type != null ? AccessTools.Field(type, entry[1]) : null;
                if (field != null && field.IsStatic && typeof(IList).IsAssignableFrom(field.FieldType)) lists.Add(field);
            }
            return lists;
        }

        /// <summary>The first loaded type with the name - as written (A.B+C), all assemblies - or null.</summary>
        internal static Type TypeOf(string name)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // An assembly whose GetType throws is skipped so the search goes on. The first
                // match in load order wins.
                try { var t = asm.GetType(name, false); if (t != null) return t; }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>Takes every boat the game keeps that is the fleet's clone off their lists, before it is dropped.</summary>
        internal static void Forget(GameObject clone)
        {
            if (!clone) return;
            foreach (var field in ListFields())
            {
                try
                {
                    if (!(field.GetValue(null) is IList list)) continue;
                    // This walks backwards so RemoveAt never shifts an entry not yet visited.
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        var boat = list[i] as Component;
                        // The plain null test guards the cast, and the Unity test skips destroyed
                        // boats, whose transform would throw. IsChildOf is also true for the
                        // clone's own transform, so a boat on the clone root is removed too.
                        if (boat != null && boat && boat.transform.IsChildOf(clone.transform)) list.RemoveAt(i);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("Visible traders: a fleet clone not taken off "
                        + (field.DeclaringType?.FullName + "." + field.Name) + " (" + ex.Message + ").");
                }
            }
        }

        /// <summary>How many of the game's boats lists hold this clone, as they stand - for the report.</summary>
        internal static int Listed(GameObject clone)
        {
            int n = 0;
            if (!clone) return 0;
            foreach (var field in ListFields())
            {
                if (!(field.GetValue(null) is IList list)) continue;
                foreach (var item in list)
                {
                    var boat = item as Component;
                    if (boat != null && boat && boat.transform.IsChildOf(clone.transform)) n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Shipyard Expansion's texture-and-angle settings, by its types and names; false off no
        /// Shipyard Expansion or a game it does not match.
        /// </summary>
        static bool Textures()
        {
            if (!texLooked)
            {
                // This is set first, so the lookup runs once even if it throws.
                texLooked = true;
                if (TraderRigs.HasPlugin("com.nandbrew.shipyardexpansion"))
                {
                    try
                    {
                        texType = TypeOf("ShipyardExpansion.Scripts.SailTextureChanger");
                        if (texType != null)
                        {
                            texName = AccessTools.Field(texType, "textureIndex");
                            texAll = AccessTools.Field(texType, "textures");
                            texSet = AccessTools.Method(texType, "SetTexture", new[] { typeof(string) });
                        }
                        scalerType = TypeOf("ShipyardExpansion.SailScaler");
                        if (scalerType != null)
                        {
                            angleGet = AccessTools.PropertyGetter(scalerType, "Angle");
                            flippedGet = AccessTools.PropertyGetter(scalerType, "Flipped");
                            angleSet = AccessTools.Method(scalerType, "SetAngle", new[] { typeof(float) });
                            flipSet = AccessTools.Method(scalerType, "FlipJib", new[] { typeof(bool) });
                        }
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log?.LogWarning("Visible traders: Shipyard Expansion's sail settings not read (" + ex.Message + "); fleet ships show their sails' own.");
                    }
                }
            }
            // Only the texture members are needed here, so textures can still be put on where
            // Scalers is false.
            return texType != null && texName != null && texSet != null;
        }

        /// <summary>The mast's sail scaler's types and names - their behaviour comes from Shipyard Expansion.</summary>
        static bool Scalers()
        {
            return Textures() && scalerType != null && angleGet != null && flippedGet != null
                && angleSet != null && flipSet != null;
        }

        /// <summary>A sail's own setting: its angle (NaN - none) and jib side (false - the stock one).</summary>
        internal static void SailShape(GameObject sail, out float angle, out bool flipped)
        {
            angle = float.NaN; flipped = false;
            if (!sail || !Scalers()) return;
            var scaler = sail.GetComponent(scalerType);
            if (!scaler) return;
            // This wraps into [0, 360): -90 gives 270 and 360 gives 0. A getter that does not
            // return a float counts as 0, so the angle stays NaN.
            float a = Mathf.Repeat(angleGet.Invoke(scaler, null) is float f ? f : 0f, 360f);
            // the angle, as the scaler turns the sail to it, only off its unturned one
            if (a > 0.01f && a < 359.99f) angle = a;
            // Anything but a boolean true reads as the stock side.
            flipped = (flippedGet.Invoke(scaler, null) is bool b) && b;
        }

        /// <summary>The sail a finished clone's rig put at a port - or null (its scripts not run yet, or gone).</summary>
        internal static GameObject SailOf(BoatRefs refs, int mast, int k, int prefab)
        {
            var m = refs && refs.masts != null && mast >= 0 && mast < refs.masts.Length ? refs.masts[mast] : null;
            var host = m && m.sails != null && k >= 0 && k < m.sails.Count ? m.sails[k] : null;
            var s = host ? host.GetComponent<Sail>() : null;
            // A sail of another prefab at this port gives null, so a setting never lands on a sail
            // of a different kind.
            return s && s.prefabIndex == prefab ? host : null;
        }

        /// <summary>
        /// The texture a sail's own setting is - or null for the stock one of its kind (the same as its
        /// prefab's changer's).
        /// </summary>
        internal static string SailTexture(GameObject sail, int prefab)
        {
            if (!sail || !Textures()) return null;
            var changer = sail.GetComponent(texType);
            var tex = changer ? texName.GetValue(changer) as string : null;
            // An empty name, or one holding a newline, counts as the stock texture.
            if (string.IsNullOrEmpty(tex) || tex.IndexOf('\n') >= 0) return null;
            var dir = PrefabsDirectory.instance ? PrefabsDirectory.instance.sails : null;
            var pre = dir != null && prefab >= 0 && prefab < dir.Length && dir[prefab] ? dir[prefab].GetComponent(texType) : null;
            // This returns null when the texture matches the prefab's changer, so only textures
            // that differ are kept. With no prefab, or no changer on it, the texture is returned
            // as is.
            return pre && (texName.GetValue(pre) as string) == tex ? null : tex;
        }

        /// <summary>
        /// Puts the sails' own settings - each one's texture and angle - on a finished clone's rig; returns
        /// what was put on (null for nothing), and gives what could not be in missed.
        /// </summary>
        internal static string PutSails(BoatRefs refs, RigPlan p, out string missed)
        {
            int tex = 0, angle = 0, jib = 0;
            var lost = new List<string>();
            var port = new Dictionary<int, int>();
            foreach (var sl in p.Sails)
            {
                // The counter advances for every planned sail, kept or skipped, so the k-th plan
                // entry on a mast always looks at the k-th sail that mast holds. Moving a continue
                // above this line would shift every later sail on that mast.
                int i = port.TryGetValue(sl.Mast, out var n) ? n : 0; port[sl.Mast] = i + 1;
                bool shape = !float.IsNaN(sl.Angle) || sl.Flipped;
                if (string.IsNullOrEmpty(sl.Texture) && !shape) continue;
                var what = "sail " + sl.Prefab + " on mast " + sl.Mast;
                // Scalers also requires Textures, so without the texture members an angle or jib
                // side cannot be put on either.
                if (!Textures()) { lost.Add(what + " (Shipyard Expansion not loaded)"); continue; }
                var host = SailOf(refs, sl.Mast, i, sl.Prefab);
                if (!host) { lost.Add(what + " (not found)"); continue; }
                if (shape)
                {
                    var scaler = Scalers() ? host.GetComponent(scalerType) : null;
                    if (!scaler) lost.Add(what + "'s angle and jib side (no SailScaler)");
                    else try
                    {
                        if (!float.IsNaN(sl.Angle)) { angleSet.Invoke(scaler, new object[] { sl.Angle }); angle++; }
                        if (sl.Flipped) { flipSet.Invoke(scaler, new object[] { true }); jib++; }
                    }
                    catch (Exception ex) { lost.Add(what + "'s angle or jib side (" + (ex.InnerException ?? ex).Message + ")"); }
                }
                if (string.IsNullOrEmpty(sl.Texture)) continue;
                var changer = host.GetComponent(texType);
                if (!changer) { lost.Add(what + "'s texture " + sl.Texture + " (no texture changer)"); continue; }
                // only a texture it holds, the way Shipyard Expansion keeps its own to them
                var all = texAll?.GetValue(null) as IDictionary;
                if (all != null && !all.Contains(sl.Texture)) { lost.Add(what + "'s texture " + sl.Texture + " (not among its textures)"); continue; }
                try { texSet.Invoke(changer, new object[] { sl.Texture }); tex++; }
                catch (Exception ex) { lost.Add(what + "'s texture " + sl.Texture + " (" + (ex.InnerException ?? ex).Message + ")"); }
            }
            missed = lost.Count > 0 ? string.Join(", ", lost.ToArray()) : null;
            // This local hides the static done flag, so Ensure's flag is untouched here.
            var done = new List<string>();
            if (tex > 0) done.Add(tex + (tex == 1 ? " texture" : " textures"));
            if (angle > 0) done.Add(angle + (angle == 1 ? " angle" : " angles"));
            if (jib > 0) done.Add(jib + (jib == 1 ? " jib side" : " jib sides"));
            return done.Count > 0 ? string.Join(", ", done.ToArray()) : null;
        }
    }

    /// <summary>
    /// Custom Ship Paint repaints a boat's hulls, sails and flags through a map from each texture to the
    /// one it put on. The visible traders are told of its scans and put the game's paint back.
    /// </summary>
    internal static class CustomShipPaintCompat
    {
        internal const string Guid = "local.customshippaint";

        /// <summary>Its scan maps, for a boat it said it has painted.</summary>
        internal static Dictionary<UnityEngine.Texture, UnityEngine.Texture> Swapped;
        /// <summary>Its record of a boat's materials, by renderer, from before its first swap.</summary>
        internal static Dictionary<UnityEngine.Renderer, UnityEngine.Material[]> Before;

        /// <summary>
        /// Once Custom Ship Paint is found loaded: gets its maps and is told of its scans - each
        /// returning whether it scanned.
        /// </summary>
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            BepInEx.PluginInfo info;
            // Only a loaded plugin with a live instance qualifies, since its fields are read off
            // that instance.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out info)
                || info?.Instance == null) return;
            var type = info.Instance.GetType();
            var scan = AccessTools.Method(type, "Scan");
            var restore = AccessTools.Method(type, "ScanOverrides");
            // its maps and record, to read
            var swapped = AccessTools.Field(type, "_origOf")?.GetValue(info.Instance)
                as Dictionary<UnityEngine.Texture, UnityEngine.Texture>;
            var before = AccessTools.Field(type, "_origMats")?.GetValue(info.Instance)
                as Dictionary<UnityEngine.Renderer, UnityEngine.Material[]>;
            // A null method also fails this test. Both methods must return bool because Scanned
            // reads __result as one. On any mismatch nothing is patched and Swapped stays null, so
            // Unswap does nothing.
            if (scan?.ReturnType != typeof(bool) || restore?.ReturnType != typeof(bool)
                || swapped == null || before == null)
            {
                Plugin.Log?.LogWarning("Custom Ship Paint compatibility unavailable: its scans or maps changed; the visible traders show its paint.");
                return;
            }
            Swapped = swapped;
            Before = before;
            var told = new HarmonyMethod(typeof(CustomShipPaintCompat), nameof(Scanned));
            harmony.Patch(scan, postfix: told);
            harmony.Patch(restore, postfix: told);
            Plugin.Log?.LogInfo("Custom Ship Paint compatibility: the visible traders keep the game's paint, the trade fleet's ships its own.");
        }

        /// <summary>After a scan that painted - put the visible traders' paint back.</summary>
        static void Scanned(bool __result)
        {
            if (!__result) return;
            // The exception is caught here so a failure never passes through the postfix into the
            // other mod's scan.
            try { HullStrip.Unpaint(); }
            catch (Exception ex) { Plugin.Log?.LogWarning("Custom Ship Paint compatibility: the visible traders' paint not put back (" + ex.Message + ")."); }
        }

        /// <summary>Puts any of Custom Ship Paint's replacements on a model's materials back to the game's.</summary>
        internal static void Unswap(UnityEngine.GameObject root)
        {
            if (Swapped == null || Swapped.Count == 0 || !root) return;
            // A material shared by several renderers is unswapped only once.
            var done = new HashSet<UnityEngine.Material>();
            // Inactive children are included, so hidden parts are put back too.
            foreach (var r in root.GetComponentsInChildren<UnityEngine.Renderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m && done.Add(m)) Unswap(m);
        }

        /// <summary>On one of them.</summary>
        internal static void Unswap(UnityEngine.Material m)
        {
            // This expects a live material; the root overload filters out null ones.
            if (Swapped == null || Swapped.Count == 0) return;
            foreach (var name in m.GetTexturePropertyNames())
            {
                var now = m.GetTexture(name);
                UnityEngine.Texture orig;
                // This edits the shared material, so every renderer using it gets the game's
                // texture back. A texture not in the map, or whose original is destroyed, is left
                // as is.
                if (now && Swapped.TryGetValue(now, out orig) && orig) m.SetTexture(name, orig);
            }
        }
    }
}
