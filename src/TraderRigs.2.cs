/*
 * Reads ship rig plans from an embedded text resource into a table keyed by plan name, then turns
 * a plan into the game's customization save data for one ship. Load or Parse must run before Of or
 * Plans return anything. Check validates a plan against a ship; MastParts indexes part options by
 * the plan's values without its own range check, so Check is where those are tested. MastParts
 * settles the options so each sail's mast is present and option requirements hold, and PutOn loads
 * the result, adding any mast height change Shipyard Expansion made.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    // The rigs that trading ships wear, from the embedded Data/trader_rigs.txt.
    internal static class TraderRigs
    {
        /// <summary>
        /// Check refuses any sail prefab index at or above this value, even if the prefab directory
        /// has one there.
        /// </summary>
        internal const int FirstModSail = 131;

        /// <summary>
        /// Filled by Parse and cleared at the start of each Parse, so a second Parse replaces every
        /// plan.
        /// </summary>
        private static readonly Dictionary<string, RigPlan> plans = new Dictionary<string, RigPlan>();
        private static Dictionary<Mast, float> seMastHeights;
        /// <summary>
        /// Set once the Shipyard Expansion lookup has been tried, so MastAdded reflects at most
        /// once; seMastHeights stays null if that attempt failed.
        /// </summary>
        private static bool seLooked;

        internal static IEnumerable<RigPlan> Plans { get { return plans.Values; } }
        /// <summary>
        /// Null for a null name or one no plan uses.
        /// </summary>
        internal static RigPlan Of(string name) { RigPlan p; return name != null && plans.TryGetValue(name, out p) ? p : null; }
        internal static bool Loaded { get; private set; }

        internal static void Load()
        {
            // Loaded is set by Parse, so Load reads the resource only the first time; calling
            // Parse directly also marks it loaded.
            if (Loaded) return;
            // The text is split on '\n' alone; the Trim in Parse removes any '\r' left at line
            // ends.
            using (StreamReader r = new StreamReader(typeof(TraderRigs).Assembly.GetManifestResourceStream(
                "EconomyOverhaul.Data.trader_rigs.txt"))) Parse(r.ReadToEnd().Split('\n'));
        }

        /// <summary>
        /// Invariant culture so '.' is the decimal point whatever the player's locale.
        /// </summary>
        private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        // Blank lines and '#' comments are skipped; a sail row needs all eight numbers.
        internal static void Parse(IEnumerable<string> lines)
        {
            plans.Clear();
            RigPlan plan = null;
            foreach (string raw in lines)
            {
                string l = raw.Trim();
                if (l.Length == 0 || l[0] == '#') continue;

                string[] w = l.Split(' ');
                // Format is plan, name, hull, then an optional comma list of part options and an
                // optional comma list of locked parts, where '-' means none; e.g. "plan a 20 0,2
                // 1" gives Options {0,2} and Locked {1}. A later plan with the same name replaces
                // the earlier one.
                if (w[0] == "plan" && w.Length >= 3)
                {
                    plan = new RigPlan
                    {
                        Name = w[1],
                        Hull = int.Parse(w[2]),
                        Options = w.Length > 3 && w[3].Length > 0 ? w[3].Split(',').Select(int.Parse).ToArray() : new int[0],
                        Locked = w.Length > 4 && w[4] != "-" ? w[4].Split(',').Select(int.Parse).ToArray() : new int[0],
                    };
                    plans[plan.Name] = plan;
                }
                else if (w[0] == "sail" && w.Length >= 9 && plan != null) plan.Sails.Add(new RigSail
                {
                    Prefab = int.Parse(w[1]),
                    Mast = int.Parse(w[2]),
                    Height = F(w[3]),
                    Min = F(w[4]),
                    Max = F(w[5]),
                    Color = int.Parse(w[6]),
                    ScaleY = F(w[7]),
                    ScaleZ = F(w[8]),
                });
            }
            Loaded = true;
        }

        // The plan must name a real part option for every part on the ship, a real mast for
        // each sail, and keep to the sails the game has - a mod sail in the file is not
        // supported.
        internal static string Check(RigPlan p, BoatCustomParts parts, BoatRefs refs)
        {
            // Returns null when the plan fits, otherwise the first problem found as a message; a
            // missing parts or refs component stops it at once.
            if (!parts || !refs) return "the ship has no parts or masts";
            // Fewer options than parts passes; only more is refused, and each given option must be
            // inside its part's option list.
            if (p.Options.Length > parts.availableParts.Count)
                return p.Options.Length + " part options for " + parts.availableParts.Count + " parts";
            for (int i = 0; i < p.Options.Length; i++)
                if (p.Options[i] < 0 || p.Options[i] >= parts.availableParts[i].partOptions.Count)
                    return "part " + i + " has no option " + p.Options[i];
            // With no PrefabsDirectory, any sail in the plan fails the check below.
            GameObject[] sails = PrefabsDirectory.instance ? PrefabsDirectory.instance.sails : null;
            foreach (RigSail s in p.Sails)
            {
                // A prefab passes only if it is below FirstModSail, inside the directory array,
                // not null and carries a Sail component.
                if (s.Prefab < 0 || s.Prefab >= FirstModSail || sails == null || s.Prefab >= sails.Length
                    || !sails[s.Prefab] || !sails[s.Prefab].GetComponent<Sail>())
                    return "sail " + s.Prefab + " is not a vanilla sail";
                // The mast index must point at a non-null entry of refs.masts.
                if (s.Mast < 0 || s.Mast >= refs.masts.Length || !refs.masts[s.Mast])
                    return "no mast " + s.Mast;
            }
            return null;
        }

        // Each part option is put to the mast its sails say, then every chosen option's
        // requirements are met; names lists what changed.
        internal static int[] MastParts(RigPlan p, BoatCustomParts parts, BoatRefs refs, out string names)
        {
            // Works on a copy, so the plan's own Options stay as read from the file.
            int[] options = p.Options.ToArray();
            List<string> said = new List<string>();
            // Locked parts, and those a sail's mast has set, are kept when a requirement asks otherwise.
            HashSet<int> moved = new HashSet<int>(p.Locked);
            // First pass: for each sail whose mast exists, every part with an option (or one of
            // that option's childOptions) holding the mast in its hierarchy is switched to that
            // option; the first such option in list order wins.
            foreach (RigSail s in p.Sails)
            {
                Mast mast = s.Mast >= 0 && s.Mast < refs.masts.Length ? refs.masts[s.Mast] : null;
                if (!mast) continue;
                for (int i = 0; i < parts.availableParts.Count && i < options.Length; i++)
                {
                    BoatPart part = parts.availableParts[i];
                    int found = -1;
                    for (int j = 0; j < part.partOptions.Count && found < 0; j++)
                    {
                        BoatPartOption o = part.partOptions[j];
                        if (o && mast.transform.IsChildOf(o.transform)) found = j;
                        else if (o && o.childOptions != null && o.childOptions.Any(c =>
                            c && mast.transform.IsChildOf(c.transform))) found = j;
                    }
                    if (found < 0) continue;
                    if (options[i] != found)
                    {
                        // When a part already in moved, locked or set by an earlier sail, is
                        // switched, the note also names the option it had before.
                        said.Add(i + ": " + part.partOptions[found].optionName
                            + (moved.Contains(i) ? " (the picture said " + part.partOptions[options[i]].optionName + ")" : ""));
                        options[i] = found;
                    }
                    // Marked even when unchanged, so later requirements cannot move a part that
                    // holds a sail's mast.
                    moved.Add(i);
                }
            }

            // Second pass repeats until a full sweep changes nothing; a part changed here joins
            // moved and cannot be changed again, so each part changes at most once and the loop
            // ends.
            bool moving = true;
            while (moving)
            {
                moving = false;
                for (int i = 0; i < parts.availableParts.Count && i < options.Length; i++)
                {
                    BoatPartOption chosen = parts.availableParts[i].partOptions[options[i]];
                    if (!chosen || chosen.requires == null) continue;
                    foreach (BoatPartOption r in chosen.requires)
                        for (int j = 0; j < parts.availableParts.Count && j < options.Length; j++)
                        {
                            // k is where the required option sits in part j; parts without it, or
                            // already on it, are skipped.
                            int k = parts.availableParts[j].partOptions.IndexOf(r);
                            if (k < 0 || options[j] == k) continue;
                            // Also skipped when part j's current option is another requirement of
                            // the same chosen option, so any one requirement from a part satisfies
                            // it.
                            if (parts.availableParts[j].partOptions.Any(o => o && chosen.requires.Contains(o)
                                && parts.availableParts[j].partOptions.IndexOf(o) == options[j])) continue;
                            // A locked or already placed part is left alone and the conflict is
                            // only noted, so the result can still leave a requirement unmet.
                            if (moved.Contains(j))
                                said.Add(i + ": " + chosen.optionName + " needs " + r.optionName
                                    + " (not changed: " + parts.availableParts[j].partOptions[options[j]].optionName + " kept)");
                            else
                            {
                                // E.g. if option 1 of part 2 requires option 3 of part 5 and part
                                // 5 is on 0 and not in moved, part 5 becomes 3, is marked and
                                // another sweep runs, since option 3 may itself require more.
                                options[j] = k;
                                moved.Add(j);
                                said.Add(j + ": " + r.optionName + " (required by " + chosen.optionName + ")");
                                moving = true;
                            }
                        }
                }
            }
            // Distinct drops the repeated notes each sweep adds again for a kept part; "none" when
            // nothing changed.
            names = said.Count > 0 ? string.Join(", ", said.Distinct().ToArray()) : "none";
            return options;
        }

        // The save data of a plan, as the game's LoadData takes it.
        internal static SaveBoatCustomizationData Data(RigPlan p) { return Data(p, p.Options); }
        internal static SaveBoatCustomizationData Data(RigPlan p, int[] options)
        {
            // The options are copied into a new list, so later changes to the array do not reach
            // the save data; every sail gets health 100.
            SaveBoatCustomizationData d = new SaveBoatCustomizationData { partActiveOptions = new List<int>(options) };
            foreach (RigSail s in p.Sails)
                d.sails.Add(new SaveSailData { prefabIndex = s.Prefab, mastIndex = s.Mast, installHeight = s.Height, minAngle = s.Min, maxAngle = s.Max, health = 100f, sailColor = s.Color, scaleY = s.ScaleY, scaleZ = s.ScaleZ });
            return d;
        }

        // Puts a plan on a ship: Shipyard Expansion's saved sails for it are dropped, and each
        // sail's height is raised by what that mod added to its mast.
        internal static void PutOn(SaveableBoatCustomization custom, RigPlan p, int[] options)
        {
            BoatRefs refs = custom.GetComponent<BoatRefs>();
            SaveableObject so = custom.GetComponent<SaveableObject>();
            // The key is "SEboatSails." plus the ship's scene index in the game's mod data; this
            // step is skipped with no SaveableObject or no mod data.
            if (so && GameState.modData != null) GameState.modData.Remove("SEboatSails." + so.sceneIndex);
            SaveBoatCustomizationData d = Data(p, options);
            // Sails whose mast index is out of range keep the plan's height; with no BoatRefs none
            // are adjusted.
            if (refs) foreach (SaveSailData s in d.sails)
                if (s.mastIndex >= 0 && s.mastIndex < refs.masts.Length) s.installHeight += MastAdded(refs.masts[s.mastIndex]);
            custom.LoadData(d);
        }
        /// <summary>
        /// Returns the mast's current mastHeight minus the height Shipyard Expansion recorded for
        /// it: a mast at 12 recorded as 10 adds 2.
        /// </summary>
        internal static float MastAdded(Mast m)
        {
            if (!m) return 0f;
            float was;
            if (!seLooked)
            {
                // Marked before trying, so a failed lookup is not retried and every later call
                // returns 0.
                seLooked = true;
                // Reads the static mastHeights field of ShipyardExpansion.Plugin by reflection; if
                // the value is not a Dictionary<Mast, float>, seMastHeights stays null.
                try { seMastHeights = HarmonyLib.AccessTools.Field(HarmonyLib.AccessTools.TypeByName("ShipyardExpansion.Plugin"), "mastHeights")?.GetValue(null) as Dictionary<Mast, float>; }
                catch (Exception e) { Plugin.Log?.LogWarning("Visible traders: Shipyard Expansion's mast heights not read (" + e.Message + "); the plans' heights as captured."); }
            }
            // A mast Shipyard Expansion has not scaled adds nothing.
            return seMastHeights != null && seMastHeights.TryGetValue(m, out was) ? m.mastHeight - was : 0f;
        }
        // A deep copy of a saved outfit.
        internal static SaveBoatCustomizationData Clone(SaveBoatCustomizationData d)
        {
            // A null option list in the source becomes an empty one in the copy.
            SaveBoatCustomizationData c = new SaveBoatCustomizationData { partActiveOptions = new List<int>(d.partActiveOptions ?? new List<int>()) };
            // The copy's masts array is grown when the source's is longer; when it is shorter,
            // entries past its length keep the values the new object started with.
            if (d.masts != null && d.masts.Length > c.masts.Length) c.masts = new bool[d.masts.Length];
            if (d.masts != null) Array.Copy(d.masts, c.masts, d.masts.Length);
            // Every sail is a new SaveSailData, so editing the clone's sails leaves the source's
            // untouched.
            foreach (SaveSailData s in d.sails ?? new List<SaveSailData>())
                c.sails.Add(new SaveSailData { prefabIndex = s.prefabIndex, mastIndex = s.mastIndex, installHeight = s.installHeight,
                    minAngle = s.minAngle, maxAngle = s.maxAngle, health = s.health, sailColor = s.sailColor, scaleY = s.scaleY, scaleZ = s.scaleZ });
            return c;
        }
    }
}
