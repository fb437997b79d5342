/*
 * Keeps one sail-and-colour list per region, copied from the game's own shipyards and stored in a
 * text file in the BepInEx config folder. The file is read lazily on the first query, and it is
 * rewritten whole after each new copy. Seen inspects a game yard. When Rules accepts that yard as
 * its region's source and each of its sails is the directory prefab at its own index, Seen stores
 * the indices and colours and bumps the region's version. Current serves the copied list or falls
 * back to the WharfSpots tables, and Version lets a wharf yard tell that it was built from an
 * older list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace EconomyOverhaul
{
    // A region's own wharf-yard sail list (its sails and their colours), copied
    // from the game's own yard for that region; the built-in list is the
    // fallback for a region with none. Copied lists are kept in
    // EconomyOverhaul.WharfYards.txt in the config folder.
    internal static class WharfYardLists
    {
        internal const string StoreName = "EconomyOverhaul.WharfYards.txt";

        /// <summary>
        /// Set before the file is opened, so a missing or unreadable file is not tried again; the
        /// session keeps whatever was loaded, possibly nothing.
        /// </summary>
        private static bool read;

        private static string StorePath
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, StoreName); }
        }

        private sealed class Kept
        {
            internal string Name;
            internal int[] Sails;
            internal int[] Colours;
        }

        /// <summary>
        /// Region to its copied list; when the file holds two lines for one region, the later line
        /// wins.
        /// </summary>
        private static readonly Dictionary<int, Kept> kept = new Dictionary<int, Kept>();
        /// <summary>
        /// Changed only by Seen and never saved, so each session starts every region at 0,
        /// including regions whose list came from the file.
        /// </summary>
        private static readonly Dictionary<int, int> versions = new Dictionary<int, int>();
        /// <summary>
        /// Keys already logged by Tell. Keys carry the yard name or region, so a repeated check of
        /// the same yard logs nothing new.
        /// </summary>
        private static readonly HashSet<string> told = new HashSet<string>();
        /// <summary>
        /// Uses Unity's object equality for the sail comparison handed to Rules.SameSails.
        /// </summary>
        private static readonly Func<GameObject, GameObject, bool> same = (a, b) => a == b;

        // A wharf's yard is renewed when its region's list changed; version 0
        // is the list a region starts with.
        internal static int Version(int region)
        {
            return versions.TryGetValue(region, out int v) ? v : 0;
        }

        // Its region's copied list, else the built-in one; false when the
        // region has neither.
        internal static bool Current(int region, out int[] sails, out int[] colours)
        {
            Read();
            // The stored arrays themselves are handed out, so a caller must not change them.
            if (kept.TryGetValue(region, out Kept own))
            {
                sails = own.Sails; colours = own.Colours; return true;
            }
            // The built-in fallback needs the region inside both WharfSpots tables; for example,
            // region 5 against tables of 4 entries gives false and null arrays.
            bool ready = region >= 0 && region < WharfSpots.Sails.Length && region < WharfSpots.Colours.Length;
            sails = ready ? WharfSpots.Sails[region] : null;
            colours = ready ? WharfSpots.Colours[region] : null;
            return ready;
        }

        internal static string From(int region)
        {
            Read();
            return kept.TryGetValue(region, out Kept own) ? "copied from " + own.Name : "built in";
        }

        // A line logged once per key.
        private static void Tell(string key, string text)
        {
            // HashSet.Add returns false for a key already present, which silences the repeat.
            if (told.Add(key))
            {
                Plugin.Log.LogInfo("Trade office: " + text);
            }
        }

        // The file read once, on the first check.
        private static void Read()
        {
            if (read)
            {
                return;
            }
            read = true;
            try
            {
                string path = StorePath;
                if (!File.Exists(path))
                {
                    return;
                }
                foreach (string line in File.ReadAllLines(path))
                {
                    // A line Rules cannot parse is warned about only if it is not blank.
                    if (Rules.ReadYardLine(line, out int region, out string name, out int[] sails, out int[] colours))
                    {
                        kept[region] = new Kept { Name = name, Sails = sails, Colours = colours };
                    }
                    else if (line.Trim().Length > 0)
                    {
                        Plugin.Log.LogWarning("Trade office: a line of EconomyOverhaul.WharfYards.txt not read (its region keeps its other list): " + line);
                    }
                }
                Plugin.Log.LogInfo("Trade office: EconomyOverhaul.WharfYards.txt read: " + kept.Count + " region list(s).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Trade office: EconomyOverhaul.WharfYards.txt not read; the built-in yard lists are used: " + e.Message);
            }
        }

        // A copy stands for the session if its file cannot be kept.
        private static void Write()
        {
            try
            {
                // Lines are written in region order; a list for which YardLine gives null is left
                // out of the file but stays in memory.
                File.WriteAllLines(StorePath, kept.OrderBy(k => k.Key)
                    .Select(k => Rules.YardLine(k.Key, k.Value.Name, k.Value.Sails, k.Value.Colours))
                    .Where(l => l != null).ToArray());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Trade office: EconomyOverhaul.WharfYards.txt not written; the copied list holds until the game closes: " + e.Message);
            }
        }

        // A game yard seen: if it is its region's source and its sails are
        // all the game's own, its sails and colours become the region's list.
        internal static void Seen(Shipyard yard)
        {
            string id = yard.name;
            int region = yard.region;
            GameObject[] yardSails = yard.sailPrefabs;
            int[] cols = yard.availableSailColors;
            string skip = Rules.YardSkip(
                id,
                (yardSails == null ? 0 : yardSails.Length),
                (cols == null ? 0 : cols.Length));
            // This mod's own wharf yards are dropped before any logging, so building them never
            // triggers a copy.
            if (skip == "this mod's own wharf yard")
            {
                return;
            }
            string detail = "the yard " + id + " (region " + region + ")";
            if (skip != null || region < 0)
            {
                Tell("skip " + id, detail + " skipped: " + (skip ?? "no region") + ".");
                return;
            }
            Read();
            kept.TryGetValue(region, out Kept had);
            // The name copied earlier is passed along so that Rules can judge the yard against it.
            if (!Rules.YardSource(region, id, had != null ? had.Name : null))
            {
                Tell("other " + id, detail + " is not its region's source ("
                    + (region < Rules.YardSources.Length ? Rules.YardSources[region] : had != null ? had.Name : null)
                    + "); its lists not copied.");
                return;
            }
            GameObject[] directory = (PrefabsDirectory.instance == null) ? null : PrefabsDirectory.instance.sails;
            if (directory == null)
            {
                Tell("early " + id, detail + " skipped: the game's sail list not ready.");
                return;
            }
            int[] sails, colours;
            bool listed = Current(region, out sails, out colours);
            // A yard that already matches the current list, copied or built-in, stores nothing and
            // leaves the version alone, so no wharf yard is rebuilt.
            if (listed && Rules.SameSails(yardSails, directory, sails, same) && Rules.SameNumbers(cols, colours))
            {
                Tell("same " + region, detail + ": its sails and colours match the wharf's list (" + From(region) + ").");
                return;
            }
            int[] written = new int[yardSails.Length];
            for (int i = 0; i < yardSails.Length; i++)
            {
                GameObject sailPrefab = yardSails[i];
                Sail sail = sailPrefab ? sailPrefab.GetComponent<Sail>() : null;
                int prefab = sail ? sail.prefabIndex : -1;
                // Each sail must be the very directory object at its own prefabIndex. For example,
                // a sail with index 7 whose directory[7] is another object fails, and one failure
                // abandons the whole copy.
                if (prefab < 0 || prefab >= directory.Length || directory[prefab] != sailPrefab)
                {
                    Tell("own " + id, detail + " skipped: its sail " + i + " (" + (sailPrefab ? sailPrefab.name : "none") + ") is not the game's own; its lists not copied.");
                    return;
                }
                written[i] = prefab;
            }
            int[] copied = (int[])cols.Clone();
            kept[region] = new Kept { Name = id, Sails = written, Colours = copied };
            // A bump, say from 0 to 1, makes Stale true for every wharf yard of that region built
            // at 0.
            versions[region] = Version(region) + 1;
            Plugin.Log.LogInfo("Trade office: region " + region + "'s wharf yard list copied from " + id + ": "
                + Rules.YardChange(listed ? sails : null, written, listed ? colours : null, copied) + ".");
            // Memory is updated first, so a failed write still leaves the new list in force for
            // the session.
            Write();
        }
    }
}
