/*
 * Turns the rig text embedded in the dll into RigPlan objects keyed by plan name, checks a plan
 * against a live boat, and turns it into customisation data. Load reads the resource once through
 * Parse, which fills the shared plans dictionary and sets Loaded; Lantern and Lanterns load on
 * demand, while Of and Plans read the dictionary as it stands. Check reports the first reason a
 * plan doesn't fit a boat. MastParts repairs part options so that the parts carrying sail masts
 * are chosen and option requirements hold. PutOn builds the data through Data and loads it,
 * raising sail heights by MastAdded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    // Rig plans for traders: part options, sails on masts, colours and lanterns, read from
    // trader_rigs.txt embedded in the dll.
    internal static class TraderRigs
    {
        internal const int FirstModSail = 131;   // sails from here on come from mods: vanilla sails end at 130
        internal const string ShipyardExpansionGuid = "com.nandbrew.shipyardexpansion";
        /// <summary>
        /// the shipyard plugin's mast height table, read once by MastAdded through reflection; it
        /// stays null when it couldn't be read.
        /// </summary>
        private static Dictionary<Mast, float> seMastHeights;
        /// <summary>
        /// set on the first MastAdded call, so the reflection lookup is tried only once, even when
        /// it fails.
        /// </summary>
        private static bool seLooked;

        /// <summary>
        /// empty until Load or Parse has run, because nothing here loads the file.
        /// </summary>
        internal static IEnumerable<RigPlan> Plans { get { return plans.Values; } }
        /// <summary>
        /// null for a null or unknown name; it doesn't load the file, so it finds nothing before
        /// Load or Parse.
        /// </summary>
        internal static RigPlan Of(string name) { RigPlan plan; return name != null && plans.TryGetValue(name, out plan) ? plan : null; }

        // the lantern a plan names; -1 when it names none or the plan is unknown
        internal static int Lantern(string plan) { if (!Loaded) Load(); return Of(plan)?.Lantern ?? -1; }
        /// <summary>
        /// only plans with a lantern of 0 or more; a lantern shared by several plans appears once
        /// per plan.
        /// </summary>
        internal static IEnumerable<int> Lanterns() { if (!Loaded) Load(); return plans.Values.Where(p => p.Lantern >= 0).Select(p => p.Lantern); }

        /// <summary>
        /// set only by Parse, so a direct Parse call also counts as loaded.
        /// </summary>
        internal static bool Loaded { get; private set; }
        internal static void Load()
        {
            // the resource is read at most once per run.
            if (Loaded) return;
            // the text is split on '\n' only; a '\r' left at a line end is removed by the Trim in
            // Read.
            using (var r = new StreamReader(typeof(TraderRigs).Assembly.GetManifestResourceStream("EconomyOverhaul.Data.trader_rigs.txt")))
                Parse(r.ReadToEnd().Split('\n'));
        }
        /// <summary>
        /// invariant culture, so a decimal point reads the same under any locale; a malformed
        /// number throws.
        /// </summary>
        private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>
        /// clears first, so plans from an earlier parse are dropped; a later plan with a repeated
        /// name replaces the earlier one.
        /// </summary>
        internal static void Parse(IEnumerable<string> lines) { plans.Clear(); foreach (var p in Read(lines)) plans[p.Name] = p; Loaded = true; }
        /// <summary>
        /// fills a list without touching the shared dictionary. A 'plan' line opens a plan, and the
        /// sail, needs, colors, texture, angle, flipped and modsail lines after it attach to the
        /// latest plan. Blank lines, '#' lines, unknown keywords, lines before the first plan and
        /// lines with too few words are skipped; a bad number throws out of Read.
        /// </summary>
        internal static List<RigPlan> Read(IEnumerable<string> lines)
        {
            var list = new List<RigPlan>(); RigPlan cur = null;
            foreach (var raw in lines)
            {
                var t = raw.Trim();
                if (t.Length == 0 || t[0] == '#') continue;
                // split on single spaces, so two spaces in a row give an empty word and shift the
                // positions read below.
                var w = t.Split(' ');
                if (w[0] == "plan" && w.Length >= 3)
                {
                    // the words are name, hull, comma-separated part options, comma-separated
                    // locked parts or '-', and a lantern. For example, options '0,2,1' give
                    // {0,2,1}, and locked '-' gives none. An empty options word gives no options,
                    // and a lantern that isn't a number gives -1.
                    list.Add(cur = new RigPlan { Name = w[1], Hull = Content.HullNumber(w[2], "trader_rigs.txt"),
                        Options = w.Length > 3 && w[3].Length > 0 ? w[3].Split(',').Select(int.Parse).ToArray() : new int[0],
                        Locked = w.Length > 4 && w[4] != "-" ? w[4].Split(',').Select(int.Parse).ToArray() : new int[0],
                        Lantern = w.Length > 5 && int.TryParse(w[5], out int lx) ? lx : -1 });
                }
                else if (w[0] == "sail" && w.Length >= 9 && cur != null)
                    cur.Sails.Add(new RigSail { Prefab = int.Parse(w[1]), Mast = int.Parse(w[2]), Height = F(w[3]),
                        Min = F(w[4]), Max = F(w[5]), Color = int.Parse(w[6]), ScaleY = F(w[7]), ScaleZ = F(w[8]) });
                else if (w[0] == "needs" && w.Length >= 2 && cur != null) cur.Needs.Add(w[1]);
                else if (w[0] == "colors" && w.Length >= 6 && cur != null) cur.Colors = w.Skip(1).Take(5).Select(int.Parse).ToArray();
                else if (w[0] == "texture" && w.Length >= 2 && cur != null && cur.Sails.Count > 0)
                    cur.Sails[cur.Sails.Count - 1].Texture = t.Substring("texture".Length).Trim();
                else if (w[0] == "angle" && w.Length >= 2 && cur != null && cur.Sails.Count > 0) cur.Sails[cur.Sails.Count - 1].Angle = F(w[1]);
                else if (w[0] == "flipped" && cur != null && cur.Sails.Count > 0) cur.Sails[cur.Sails.Count - 1].Flipped = true;
                else if (w[0] == "modsail" && w.Length >= 3 && cur != null)
                {
                    // the line is 'modsail <index> <name>|<object>'. The index runs to the first
                    // space, and the rest splits on '|' into a sail name and an object name, with
                    // an empty object when there is no '|'.
                    var rest = t.Substring("modsail".Length).Trim(); int sp = rest.IndexOf(' ');
                    var nm = rest.Substring(sp + 1).Split('|');
                    cur.ModSails.Add(new RigModSail { Index = int.Parse(rest.Substring(0, sp)),
                        SailName = nm[0].Trim(), Object = nm.Length > 1 ? nm[1].Trim() : "" });
                }
            }
            return list;
        }
        // the sail's index, name and object as a rigs file line; null for a vanilla or missing sail
        internal static string ModSailLine(int index)
        {
            // an index below FirstModSail gives null before the prefab list is consulted.
            if (index < FirstModSail) return null;
            var s = PrefabsDirectory.instance ? PrefabsDirectory.instance.sails : null;
            var go = s != null && index < s.Length ? s[index] : null;
            var sail = go ? go.GetComponent<Sail>() : null;
            // a '|' in the sail name becomes a space, so Read's split still finds the object. For
            // example, index 140, name 'A|B' and object X give 'modsail 140 A B|X'.
            return sail ? "modsail " + index.ToString(CultureInfo.InvariantCulture) + " "
                + (sail.sailName ?? "").Replace('|', ' ').Trim() + "|" + go.name : null;
        }
        /// <summary>
        /// null only when the prefab at the recorded index carries a Sail whose prefabIndex is that
        /// index and whose GameObject name equals the recorded object. Otherwise it returns a
        /// phrase naming the sail by name, or by index when the name is empty.
        /// </summary>
        internal static string ModSailMissing(RigModSail m)
        {
            var s = PrefabsDirectory.instance ? PrefabsDirectory.instance.sails : null;
            var go = s != null && m.Index >= 0 && m.Index < s.Length ? s[m.Index] : null;
            var sail = go ? go.GetComponent<Sail>() : null;
            return sail && sail.prefabIndex == m.Index && go.name == m.Object ? null
                : "the sail " + (string.IsNullOrEmpty(m.SailName) ? m.Index.ToString() : m.SailName);
        }
        /// <summary>
        /// looks the GUID up in BepInEx's table of loaded plugins.
        /// </summary>
        internal static bool HasPlugin(string guid) { return Chainloader.PluginInfos.ContainsKey(guid); }
        // the plugins and mod sails a rig's plans need that are not present
        internal static List<string> Missing(string rig)
        {
            var m = new List<string>();
            try { foreach (var p in Read((rig ?? "").Split('\n'))) { foreach (var n in p.Needs) if (!HasPlugin(n) && !m.Contains(n)) m.Add(n); foreach (var s in p.ModSails) { var no = ModSailMissing(s); if (no != null && !m.Contains(no)) m.Add(no); } } }
            catch (Exception e) { Plugin.Log?.LogWarning("Trade office: a fleet rig not read (" + e.Message + ")."); }
            return m;
        }
        // whether Shipyard Expansion lists this boat among the ones it changed; false without the plugin
        internal static bool ShipyardExpansionChanged(BoatCustomParts parts)
        {
            // a null parts object or an absent plugin answers false before any reflection.
            if (!parts || !HasPlugin(ShipyardExpansionGuid)) return false;
            try
            {
                var t = FleetCompat.TypeOf("ShipyardExpansion.Plugin");
                // reads the plugin's static moddedBoats field by reflection; a field that isn't
                // found or isn't a List<BoatCustomParts> gives false.
                return AccessTools.Field(t, "moddedBoats")?.GetValue(null) is List<BoatCustomParts> mb && mb.Contains(parts);
            }
            catch (Exception e) { Plugin.Log?.LogWarning("Trade office: Shipyard Expansion's ship list not read (" + e.Message + ")."); return false; }
        }
        // why the rig doesn't fit the actual boat; null when it fits. Mod sails only for the fleet.
        internal static string Check(RigPlan p, BoatCustomParts parts, BoatRefs refs, bool fleet = false)
        {
            if (!parts || !refs) return "the ship has no parts or masts";
            // fewer options than parts is allowed; only the parts covered are checked.
            if (p.Options.Length > parts.availableParts.Count) return p.Options.Length + " part options for " + parts.availableParts.Count + " parts";
            for (int i = 0; i < p.Options.Length; i++)
                if (p.Options[i] < 0 || p.Options[i] >= parts.availableParts[i].partOptions.Count)
                    return "part " + i + " has no option " + p.Options[i];
            var sailPrefabs = PrefabsDirectory.instance ? PrefabsDirectory.instance.sails : null;
            foreach (var s in p.Sails)
            {
                if (s.Prefab < 0 || sailPrefabs == null || s.Prefab >= sailPrefabs.Length || !sailPrefabs[s.Prefab] || !sailPrefabs[s.Prefab].GetComponent<Sail>())
                    return "sail " + s.Prefab + " is not in the game";
                if (s.Prefab >= FirstModSail && !fleet) return "sail " + s.Prefab + " is not a vanilla sail";
                if (s.Prefab >= FirstModSail && Rules.FleetSailRefused(sailPrefabs[s.Prefab].GetComponent<Sail>().sailName))
                    return "sail " + s.Prefab + " (" + sailPrefabs[s.Prefab].GetComponent<Sail>().sailName + ") can't be drawn on a trader";
                // the sail the plan was traced off must still be the sail at that index
                var req = s.Prefab >= FirstModSail ? p.ModSails.FirstOrDefault(m => m.Index == s.Prefab) : null;
                // only the first modsail line with this index is compared, and a mod sail without
                // one passes this test.
                if (req != null && ModSailMissing(req) != null) return "sail " + s.Prefab + " is not " + req.Object + " as when the ship joined";
                if (s.Mast < 0 || s.Mast >= refs.masts.Length || !refs.masts[s.Mast]) return "no mast " + s.Mast;
            }
            return null;
        }
        // the mast part options matching the masts the sails stand on, plus the repairs made (if any);
        // the option is found by where the mast lies
        internal static int[] MastParts(RigPlan p, BoatCustomParts parts, BoatRefs refs, out string names)
        {
            var options = p.Options.ToArray(); var log = new List<string>();
            var locked = new HashSet<int>(p.Locked);
            foreach (var s in p.Sails)
            {
                var mast = s.Mast >= 0 && s.Mast < refs.masts.Length ? refs.masts[s.Mast] : null;
                if (!mast) continue;
                for (int i = 0; i < parts.availableParts.Count && i < options.Length; i++)
                {
                    var part = parts.availableParts[i]; int opt = -1;
                    for (int j = 0; j < part.partOptions.Count && opt < 0; j++)
                    {
                        var o = part.partOptions[j];
                        if (!o) continue;
                        // a mast belongs to an option when its transform lies under the option's
                        // transform or under one of its child options.
                        if (!mast.transform.IsChildOf(o.transform) && (o.childOptions == null || !o.childOptions.Any(c => c && mast.transform.IsChildOf(c.transform)))) continue;
                        opt = j;
                    }
                    if (opt >= 0 && options[i] != opt)
                    {
                        // for a part the plan itself locked, the log also names the plan's option.
                        // For example, part 2 moved from A to B gives '2: B (the picture said A)'.
                        log.Add(i + ": " + part.partOptions[opt].optionName + (locked.Contains(i) ? " (the picture said " + part.partOptions[options[i]].optionName + ")" : ""));
                        options[i] = opt;
                    }
                    // a part a mast stands on is fixed
                    if (opt >= 0) locked.Add(i);
                }
            }
            // a chosen option may require options of other parts: those are swapped in and named,
            // unless the part is fixed, then the clash is named and the option kept
            int guard = 0;
            for (bool changed = true; changed; )
            {
                // a limit of the part count plus one passes stops chains that keep swapping. With
                // 4 parts, the sixth pass logs the clash after 5 passes and stops.
                if (++guard > parts.availableParts.Count + 1) { log.Add("requirements still changing after " + (guard - 1) + " passes (a clash): options kept as they are"); break; }
                changed = false;
                for (int i = 0; i < parts.availableParts.Count && i < options.Length; i++)
                {
                    var chosen = parts.availableParts[i].partOptions[options[i]];
                    if (!chosen || chosen.requires == null) continue;
                    foreach (var req in chosen.requires)
                    {
                        for (int d = 0; d < parts.availableParts.Count && d < options.Length; d++)
                        {
                            // each required option is searched for in every part; parts that don't
                            // hold it are skipped.
                            int opt = parts.availableParts[d].partOptions.IndexOf(req);
                            if (opt < 0 || options[d] == opt) continue;
                            // when several required options belong to this part, holding any one
                            // of them satisfies the requirement, so nothing is swapped.
                            if (parts.availableParts[d].partOptions.Any(o => o && chosen.requires.Contains(o) && parts.availableParts[d].partOptions.IndexOf(o) == options[d]))
                                continue;   // this part needs any of several options and has one of them: no clash
                            // a part locked by the plan or by a mast keeps its option, and the
                            // clash is only logged.
                            if (locked.Contains(d))
                            { log.Add(i + ": " + chosen.optionName + " needs " + req.optionName + " (not changed: " + parts.availableParts[d].partOptions[options[d]].optionName + " kept)"); continue; }
                            // another pass follows, because the option just swapped in may have
                            // requirements of its own.
                            options[d] = opt; changed = true;
                            log.Add(d + ": " + req.optionName + " (required by " + chosen.optionName + ")");
                        }
                    }
                }
            }
            // entries repeated by later passes are listed once; the result is 'none' when nothing
            // changed or clashed.
            names = log.Count > 0 ? string.Join(", ", log.Distinct().ToArray()) : "none";
            return options;
        }
        // all of a rig's customisation: the options, every sail on its mast at its picture's
        // position, the colours
        internal static SaveBoatCustomizationData Data(RigPlan p)
        {
            return Data(p, p.Options);
        }
        internal static SaveBoatCustomizationData Data(RigPlan p, int[] options)
        {
            // the colours are cloned, so the data doesn't share the plan's array, and each sail
            // gets health 100.
            var d = new SaveBoatCustomizationData { partActiveOptions = options.ToList(), customColors = p.Colors != null ? (int[])p.Colors.Clone() : null };
            foreach (var s in p.Sails)
                d.sails.Add(new SaveSailData { prefabIndex = s.Prefab, mastIndex = s.Mast, installHeight = s.Height,
                    minAngle = s.Min, maxAngle = s.Max, health = 100f, sailColor = s.Color, scaleY = s.ScaleY, scaleZ = s.ScaleZ });
            return d;
        }
        // applies a rig (a repaired options array and the plan's sails) to a boat
        internal static void PutOn(SaveableBoatCustomization custom, RigPlan p, int[] options, BoatRefs heights = null)
        {
            // when heights is given, its masts drive the height adjustment instead of the boat's
            // own BoatRefs.
            var refs = heights ? heights : custom.GetComponent<BoatRefs>();
            var so = custom.GetComponent<SaveableObject>();
            // removes any mod data entry keyed 'SEboatSails.' plus this boat's scene index before
            // the rig loads.
            if (so && GameState.modData != null) GameState.modData.Remove("SEboatSails." + so.sceneIndex);
            var data = Data(p, options);
            // plans that need the shipyard plugin keep their captured heights. Every other sail on
            // a mast inside refs is raised by MastAdded for that mast.
            if (refs && !p.Needs.Contains(ShipyardExpansionGuid))
                foreach (var s in data.sails)
                    if (s.mastIndex >= 0 && s.mastIndex < refs.masts.Length) s.installHeight += MastAdded(refs.masts[s.mastIndex]);
            custom.LoadData(data);
        }
        // how far Shipyard Expansion raised this mast (its height less the one the plugin recorded); 0 without the plugin
        internal static float MastAdded(Mast m)
        {
            if (!m) return 0f;
            // the reflection read is attempted once; if it fails, the table stays null and every
            // call returns 0.
            if (!seLooked)
            {
                seLooked = true;
                try { seMastHeights = AccessTools.Field(FleetCompat.TypeOf("ShipyardExpansion.Plugin"), "mastHeights")?.GetValue(null) as Dictionary<Mast, float>; }
                catch (Exception e) { Plugin.Log?.LogWarning("Visible traders: Shipyard Expansion's mast heights not read (" + e.Message + "); the plans' heights as captured."); }
            }
            // for example, a mast now 12 high that was recorded at 10 gives 2; a mast missing from
            // the table gives 0.
            return seMastHeights != null && seMastHeights.TryGetValue(m, out float was) ? m.mastHeight - was : 0f;
        }

        // a clone of customisation data; a longer masts array keeps its length
        internal static SaveBoatCustomizationData Clone(SaveBoatCustomizationData d)
        {
            // a null options list, sails list or masts array in the source is read as empty.
            var o = new SaveBoatCustomizationData { partActiveOptions = new List<int>(d.partActiveOptions ?? new List<int>()) };
            // Only a longer array replaces the one the constructor made; the flags are copied in.
            if (d.masts != null && d.masts.Length > o.masts.Length) o.masts = new bool[d.masts.Length];
            // when the source array is shorter, the remaining flags keep the values the
            // constructor gave them.
            if (d.masts != null) Array.Copy(d.masts, o.masts, d.masts.Length);
            // each sail is copied field by field, so changing the clone's sails leaves the source
            // alone.
            foreach (var s in d.sails ?? new List<SaveSailData>())
                o.sails.Add(new SaveSailData { prefabIndex = s.prefabIndex, mastIndex = s.mastIndex, installHeight = s.installHeight,
                    minAngle = s.minAngle, maxAngle = s.maxAngle, health = s.health, sailColor = s.sailColor, scaleY = s.scaleY, scaleZ = s.scaleZ });
            return o;
        }
        /// <summary>
        /// shared by every lookup, keyed by plan name, and filled only by Parse.
        /// </summary>
        private static readonly Dictionary<string, RigPlan> plans = new Dictionary<string, RigPlan>();
    }
}
