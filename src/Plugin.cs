/*
 * Exposes the trade office's fleet and goods to other code, builds the office scenery near owned
 * boats, and sells items that appear at the office. OfficeFleetApi wraps fleet calls so that
 * errors come back as strings or -1 instead of exceptions, and it writes a boat's rig out as a
 * line-based text plan. OfficeItems joins fixed catalogues with goods from mods that are loaded,
 * prices them in the office's coin, and spawns a bought item at the house's drop pose. OfficeSpots
 * reads those poses from Content once and caches them, and OfficeSites.Poll uses them each frame
 * to build, sync and tear down one OfficeSite per house, based on camera distance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
namespace EconomyOverhaul
{
    /// <summary>
    /// Every member catches exceptions: string results return the message and int results return
    /// -1, so a fleet failure never reaches the caller as a throw.
    /// </summary>
    public static class OfficeFleetApi
    {
        /// <summary>
        /// A throwing check is returned as its message, so the caller sees it as a refusal rather
        /// than an error.
        /// </summary>
        public static string Refusal(int region, int hull)
        {
            try
            {
                return OfficeFleet.Refusal(region, hull);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }
        /// <summary>
        /// Always passes save index 0; AddKept is the path that carries a real save index.
        /// </summary>
        public static int Add(int region, int hull, string name, string rig)
        {
            try
            {
                return OfficeFleet.Add(region, hull, name, rig, 0);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Trade office: a ship not added to the fleet: " + e.Message);
                return -1;
            }
        }
        /// <summary>
        /// A save index below 1 returns -1 without calling OfficeFleet, so 0 and negative values
        /// are kept out of this path.
        /// </summary>
        public static int AddKept(int region, int hull, string name, string rig, int saveIndex)
        {
            try
            {
                return saveIndex < 1 ? -1 : OfficeFleet.Add(region, hull, name, rig, saveIndex);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Trade office: a ship not added to the fleet: " + e.Message);
                return -1;
            }
        }
        /// <summary>
        /// The exception text is dropped here, unlike Refusal; the caller only sees -1.
        /// </summary>
        public static int Kept(int saveIndex)
        {
            try
            {
                return OfficeFleet.Kept(saveIndex);
            }
            catch (Exception)
            {
                return -1;
            }
        }
        /// <summary>
        /// Returns null when nothing blocks the boat, including when the boat is missing or
        /// destroyed. The first child Sail, inactive ones included, whose name
        /// Rules.FleetSailRefused accepts gives the fixed message.
        /// </summary>
        public static string SailRefusal(GameObject boat)
        {
            try
            {
                if (!boat) return null;
                foreach (var sail in boat.GetComponentsInChildren<Sail>(true))
                    if (sail && Rules.FleetSailRefused(sail.sailName)) return "Fisherman's sails can't\njoin the trade fleet.";
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }
        /// <summary>
        /// Writes a text plan: a header, an optional "needs" line, an optional "colors" line, then
        /// for each saved sail an optional mod-sail line, a "sail" line and optional texture, angle
        /// and flipped lines. Returns null if the boat has no customization data, or if anything
        /// throws; the throw is logged.
        /// </summary>
        public static string RigOf(GameObject boat)
        {
            try
            {
                var custom = boat ? boat.GetComponent<SaveableBoatCustomization>() : null;
                var rig = custom ? custom.GetData() : null;
                if (rig == null) return null;
                var refs = boat.GetComponent<BoatRefs>();
                var save = boat.GetComponent<SaveableObject>();
                // Invariant culture keeps '.' as the decimal mark, so the spaces and commas used
                // as separators stay unambiguous in any locale.
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // A missing SaveableObject writes scene index 0 and a null option list writes an
                // empty field; for example, scene 7 with options 2, 0 and 5 gives "plan fleet 7
                // 2,0,5 -".
                var text = new System.Text.StringBuilder("plan fleet ").Append(save ? save.sceneIndex : 0).Append(' ')
                    .Append(string.Join(",", (rig.partActiveOptions ?? new System.Collections.Generic.List<int>()).Select(o => o.ToString(inv)).ToArray())).Append(" -\n");
                // When this is true the plan gets a "needs" line, and the sail heights below are
                // written without the mast correction.
                var extended = VisibleTraderEntry.TraderRigs.ShipyardExpansionChanged(boat.GetComponent<BoatCustomParts>());
                if (extended) text.Append("needs ").Append("com.nandbrew.shipyardexpansion").Append('\n');
                // Only written when there are at least five colors, and only the first five are
                // kept.
                if (rig.customColors != null && rig.customColors.Length >= 5)
                    text.Append("colors ").Append(string.Join(" ", rig.customColors.Take(5).Select(c => c.ToString(inv)).ToArray())).Append('\n');
                var masts = new System.Collections.Generic.Dictionary<int, int>();
                var modded = new System.Collections.Generic.HashSet<int>();
                foreach (var sail in rig.sails ?? new System.Collections.Generic.List<SaveSailData>())
                {
                    // Prefab indices of 131 and up take the mod-sail path. HashSet.Add returns
                    // false on a repeat, so each such index writes its line once, just before the
                    // first sail that uses it.
                    if (sail.prefabIndex >= 131 && modded.Add(sail.prefabIndex))
                    {
                        var line = VisibleTraderEntry.TraderRigs.ModSailLine(sail.prefabIndex);
                        if (line != null) text.Append(line).Append('\n');
                    }
                    // The correction needs a valid mast index and BoatRefs. For example, an
                    // install height of 4.5 with MastAdded giving 1.5 is written as 3; otherwise
                    // the saved height is kept.
                    var height = sail.installHeight - (!extended && refs && sail.mastIndex >= 0 && sail.mastIndex < refs.masts.Length
                        ? VisibleTraderEntry.TraderRigs.MastAdded(refs.masts[sail.mastIndex]) : 0f);
                    // The "R" format writes each float so it parses back to the same value. The
                    // fields are prefab, mast, height, min angle, max angle, color, scale Y and
                    // scale Z.
                    text.Append("sail ").Append(sail.prefabIndex.ToString(inv)).Append(' ').Append(sail.mastIndex.ToString(inv)).Append(' ')
                        .Append(height.ToString("R", inv)).Append(' ').Append(sail.minAngle.ToString("R", inv)).Append(' ')
                        .Append(sail.maxAngle.ToString("R", inv)).Append(' ').Append(sail.sailColor.ToString(inv)).Append(' ')
                        .Append(sail.scaleY.ToString("R", inv)).Append(' ').Append(sail.scaleZ.ToString("R", inv)).Append('\n');
                    // onMast counts the earlier sails on the same mast, so SailOf gets each sail's
                    // position on its mast; the third sail listed on mast 2 gets 2.
                    var onMast = masts.TryGetValue(sail.mastIndex, out var count) ? count : 0;
                    masts[sail.mastIndex] = onMast + 1;
                    var built = VisibleTraderEntry.FleetCompat.SailOf(refs, sail.mastIndex, onMast, sail.prefabIndex);
                    var texture = VisibleTraderEntry.FleetCompat.SailTexture(built, sail.prefabIndex);
                    if (texture != null) text.Append("texture ").Append(texture).Append('\n');
                    // A NaN angle means no angle line; the flipped flag writes a bare "flipped"
                    // line.
                    VisibleTraderEntry.FleetCompat.SailShape(built, out var angle, out var flipped);
                    if (!float.IsNaN(angle)) text.Append("angle ").Append(angle.ToString("R", inv)).Append('\n');
                    if (flipped) text.Append("flipped\n");
                }
                return text.ToString();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Trade office: a ship's rig not read: " + e.Message);
                return null;
            }
        }
    }
    /// <summary>
    /// Catalogue and shop logic for goods the office sells: fixed vanilla lists, entries from
    /// loaded mods, pricing, refusal checks and the purchase itself.
    /// </summary>
    internal static class OfficeItems
    {
        /// <summary>
        /// Region stays -1 for goods that are not regional, and Mod is set only on entries built by
        /// ModdedList.
        /// </summary>
        internal sealed class Entry
        {
            internal int Prefab;
            internal string Label;
            internal string Sellers;
            internal int Region = -1;
            internal string Mod;
        }
        /// <summary>
        /// Builds an entry with no region, keeping the label as given.
        /// </summary>
        private static Entry U(int p, string label, string sellers)
        { return new Entry { Prefab = p, Label = label, Sellers = sellers }; }
        /// <summary>
        /// Adds the region name in brackets to the label, so the three regional variants of one
        /// good can be told apart in the list.
        /// </summary>
        private static Entry R(int p, int region, string label, string sellers)
        {
            return new Entry { Prefab = p, Region = region, Label = label + " (" + BookUI.RegionName(region) + ")", Sellers = sellers };
        }
        /// <summary>
        /// The house argument is not used. ToList copies the array into a new list, though the
        /// Entry objects in it are shared with the static arrays.
        /// </summary>
        internal static System.Collections.Generic.List<Entry> List(int house, bool regional)
        {
            return regional ? Regional.ToList() : Unique.ToList();
        }
        /// <summary>
        /// Each row holds a prefab index, a display label and a text of seller ports, which is
        /// stored for display only.
        /// </summary>
        internal static readonly Entry[] Unique =
        {
            U(96, "Energy elixir", "Alchemist's Island, Sanctuary, Fire Fish Town, Sen'na"),
            U(97, "Snake oil", "Alchemist's Island, Sen'na"),
            U(98, "Whimsy water", "Sen'na"),
            U(40, "Bottle of 10 sips (empty)", "Al'Nilem"),
            U(160, "Big spyglass", "Sunspire"),
            U(133, "Big lantern", "Firefly Grotto"),
            U(163, "Sun totem", "Turtle Island"),
            U(164, "Rain totem", "On'na"),
            U(190, "Potted plant 1", "Saffron Island"),
            U(191, "Potted plant 2", "Saffron Island"),
            U(192, "Potted plant 3", "Saffron Island"),
            U(193, "Potted plant 4", "Saffron Island"),
            U(194, "Small potted plant 1", "Saffron Island"),
            U(195, "Small potted plant 2", "Saffron Island"),
            U(196, "Big potted plant", "Saffron Island"),
            U(134, "Blue lantern", "Kicia Bay, Fire Fish Town"),
            U(137, "Big ship model", "Kicia Bay"),
            U(138, "Small ship model", "Kicia Bay"),
            U(112, "Red lantern", "Dragon Cliffs"),
            U(113, "Green lantern", "Dragon Cliffs, Sage Hills, Sen'na"),
        };
        /// <summary>
        /// Most goods here come as three prefabs, one for each of the regions 0 to 2, and each
        /// keeps its own prefab index.
        /// </summary>
        internal static readonly Entry[] Regional =
        {
            R(93, 1, "Chip log", "Dragon Cliffs, Gold Rock City"),
            R(92, 2, "Chip log", "Fort Aestrin, Chronos"),
            R(83, 0, "Chronocompass", "Gold Rock City"),
            R(84, 1, "Chronocompass", "Dragon Cliffs"),
            R(85, 2, "Chronocompass", "Fort Aestrin"),
            R(170, 0, "Chronometer", "Gold Rock City"),
            R(171, 1, "Chronometer", "Dragon Cliffs"),
            R(172, 2, "Chronometer", "Fort Aestrin, Chronos"),
            R(80, 0, "Compass", "Gold Rock City, Neverdin, Oasis"),
            R(81, 1, "Compass", "Dragon Cliffs, Crab Beach, New Port, Turtle Island, Dead Cove"),
            R(82, 2, "Compass", "Fort Aestrin, Siren Song, Chronos"),
            R(60, 0, "Bed", "Gold Rock City"),
            R(61, 1, "Bed", "Dragon Cliffs, Kicia Bay"),
            R(62, 2, "Bed", "Fort Aestrin"),
            R(63, 2, "Bed with curtains", "Fort Aestrin"),
            R(66, 0, "Small table", "Gold Rock City, Neverdin"),
            R(67, 0, "Large table", "Gold Rock City"),
            R(68, 1, "Small table", "Dragon Cliffs"),
            R(69, 1, "Large table", "Dragon Cliffs, Kicia Bay"),
            R(64, 2, "Small table", "Fort Aestrin"),
            R(65, 2, "Large table", "Fort Aestrin"),
            R(78, 0, "Chair", "Gold Rock City"),
            R(77, 1, "Chair", "Dragon Cliffs, Kicia Bay"),
            R(74, 2, "Small chair", "Fort Aestrin"),
            R(75, 2, "Large chair", "Fort Aestrin"),
            R(76, 2, "Large chair 2", "Fort Aestrin"),
            R(185, 0, "Wall shelf", "Gold Rock City"),
            R(186, 1, "Wall shelf", "Dragon Cliffs"),
            R(187, 2, "Wall shelf", "Fort Aestrin"),
            R(107, 0, "Stove", "Gold Rock City"),
            R(106, 1, "Stove", "Dragon Cliffs, Kicia Bay"),
            R(105, 2, "Stove", "Fort Aestrin"),
            R(377, 0, "Smoker", "Gold Rock City"),
            R(378, 1, "Smoker", "Dragon Cliffs, Kicia Bay"),
            R(379, 2, "Smoker", "Fort Aestrin"),
            R(374, 0, "Drying rack", "Gold Rock City"),
            R(375, 1, "Drying rack", "Dragon Cliffs, Kicia Bay"),
            R(376, 2, "Drying rack", "Fort Aestrin"),
            R(110, 0, "Lantern", "many ports"),
            R(111, 1, "Yellow lantern", "many ports"),
            R(114, 2, "Oil lantern", "many ports"),
            R(300, 0, "Pipe", "many ports"),
            R(301, 1, "Pipe", "many ports"),
            R(302, 2, "Pipe", "many ports"),
            R(370, 0, "Slicing knife", "many ports"),
            R(371, 1, "Slicing knife", "many ports"),
            R(372, 2, "Slicing knife", "many ports"),
            R(382, 0, "Kettle", "many ports"),
            R(383, 1, "Kettle", "many ports"),
            R(384, 2, "Kettle", "many ports"),
        };
        /// <summary>
        /// One claim per mod GUID and seller group. Where, when set, replaces Sellers in the label;
        /// Labels match Prefabs by position; Mult scales the price.
        /// </summary>
        private sealed class Modded
        {
            internal string Guid;
            internal string Sellers;
            internal string Where;
            internal int[] Prefabs;
            internal string[] Labels;
            /// <summary>Goods whose id the finding mod keeps in a static field.</summary>
            internal Func<GameObject> Find;
            internal float Mult = 1f;
        }
        /// <summary>
        /// Where stays null, so labels show the seller list itself.
        /// </summary>
        private static Modded M(string guid, string sellers, params int[] prefabs)
        { return new Modded { Guid = guid, Sellers = sellers, Prefabs = prefabs }; }
        /// <summary>
        /// Sets Where to "several ports", so the label stays short when the seller list is long.
        /// </summary>
        private static Modded S(string guid, string sellers, params int[] prefabs)
        { return new Modded { Guid = guid, Sellers = sellers, Where = "several ports", Prefabs = prefabs }; }
        /// <summary>
        /// For goods that a mod exposes only as a static GameObject field. Prefabs starts empty,
        /// and ModdedList fills it in from Find at list time.
        /// </summary>
        private static Modded Found(string guid, string sellers, string type, string field)
        {
            return new Modded
            {
                Guid = guid, Sellers = sellers, Where = "several ports", Prefabs = new int[0],
                Find = () =>
                {
                    PluginInfo info;
                    // Returns null while the plugin is not loaded or has no instance.
                    if (!Chainloader.PluginInfos.TryGetValue(guid, out info) || info?.Instance == null) return null;
                    // Looks the type up in the plugin's own assembly and reads a public or
                    // non-public static field. A value that is not a GameObject becomes null
                    // through the "as" cast.
                    return info.Instance.GetType().Assembly.GetType(type)?.GetField(field,
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic)?.GetValue(null) as UnityEngine.GameObject;
                },
            };
        }

        /// <summary>
        /// Builds entries only for claims whose plugin is loaded, and returns an empty list while
        /// the prefab directory is missing.
        /// </summary>
        internal static List<Entry> ModdedList()
        {
            var list = new List<Entry>();
            var dir = PrefabsDirectory.instance ? PrefabsDirectory.instance.directory : null;
            if (dir == null) return list;
            foreach (var claim in modded)
            {
                PluginInfo info;
                if (!Chainloader.PluginInfos.TryGetValue(claim.Guid, out info)) continue;
                // Falls back to the GUID when the plugin has no metadata name.
                var name = info?.Metadata?.Name ?? claim.Guid;
                var prefabs = claim.Prefabs;
                if (claim.Find != null)
                {
                    GameObject found = null;
                    // A throwing Find is logged and treated as nothing found.
                    try { found = claim.Find(); }
                    catch (Exception e) { Plugin.Log.LogWarning("Trade office: " + name + "'s item not found: " + e.Message); }
                    var saver = found ? found.GetComponent<SaveablePrefab>() : null;
                    // The found object counts only if its SaveablePrefab index points back to the
                    // same object in the directory; otherwise the claim has no prefabs.
                    prefabs = saver && saver.prefabIndex >= 0 && saver.prefabIndex < dir.Length && dir[saver.prefabIndex] == found
                        ? new[] { saver.prefabIndex } : new int[0];
                }
                for (var i = 0; i < prefabs.Length; i++)
                {
                    var prefab = prefabs[i];
                    var go = prefab >= 0 && prefab < dir.Length ? dir[prefab] : null;
                    var saver = go ? go.GetComponent<SaveablePrefab>() : null;
                    var item = go ? go.GetComponent<ShipItem>() : null;
                    // Skips slots that are out of range, empty, registered under another index, or
                    // that have no ShipItem.
                    if (!saver || saver.prefabIndex != prefab || !item) continue;
                    // This fills shopMult as a side effect, so Price applies a mod's multiplier
                    // only after ModdedList has run; before that the multiplier is 1.
                    shopMult[prefab] = claim.Mult;
                    // Labels fall back to the GameObject name. For example, prefab 440 with its
                    // own label and seller "Fort Aestrin" becomes "Leveled Table 1 (Fort
                    // Aestrin)".
                    var label = claim.Labels != null && i < claim.Labels.Length ? claim.Labels[i] : item.name;
                    list.Add(new Entry { Prefab = prefab, Label = label + " (" + (claim.Where ?? claim.Sellers) + ")", Sellers = claim.Sellers, Mod = name });
                }
            }
            // Sorts by mod display name, ignoring case. OrderBy is stable, so within one mod the
            // claims and prefabs keep the order of the table.
            return list.OrderBy(e => e.Mod, System.StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Several claims share a GUID, one for each seller group. A prefab listed in two claims
        /// would get two entries, and the later claim's Mult would win.
        /// </summary>
        private static readonly Modded[] modded =
        {
            M("com.nandbrew.Windicators", "Gold Rock City", 507, 510, 509, 503, 505, 520),
            M("com.nandbrew.Windicators", "Dragon Cliffs", 501, 502, 504, 515, 523, 518, 517),
            M("com.nandbrew.Windicators", "Fort Aestrin", 506, 511, 508, 516, 519, 524, 514),
            S("com.nandbrew.Windicators", Cities, 512),
            M("com.kemy.kemyfurniture", "Gold Rock City", 460, 462, 461, 463, 464, 476, 465, 468, 484, 487, 479, 480, 485, 486),
            M("com.kemy.kemyfurniture", "Dragon Cliffs", 469, 470, 471, 472, 473, 482, 474, 475, 478, 477),
            M("com.kemy.kemyfurniture", "Fort Aestrin", 455, 458, 459, 452, 453, 481, 451, 467, 483, 466),
            S("com.kemy.kemyfurniture", Cities, 454, 456, 457),
            M("DogEggz.Cigar", "Sage Hills", 610),
            M("DogEggz.Cigar", "Neverdin", 615),
            M("DogEggz.Cigar", "Siren Song", 616),
            M("DogEggz.Cigar", "Crab Beach", 617),
            M("DogEggz.Cigar", "Gold Rock City", 618, 627, 630),
            M("DogEggz.Cigar", "Fort Aestrin", 619, 625, 626, 629),
            M("DogEggz.Cigar", "Dragon Cliffs", 620, 628, 631),
            M("DogEggz.Cigar", "Eastwind", 621),
            M("DogEggz.Cigar", "island 39", 622),
            M("DogEggz.Cigar", "Oasis", 623),
            M("DogEggz.Cigar", "Chronos", 624),
            S("DogEggz.Cigar", Cities, 614),
            M("DogEggz.JetPump", "Al'Ankh Academy", 604, 605, 606),
            M("DogEggz.PowerfulOar", "Kicia Bay", 603),
            S("DogEggz.PowerfulOar", Cities, 602),
            new Modded { Guid = "com.nandbrew.bettertables", Sellers = "Fort Aestrin", Prefabs = new[] { 440, 441 }, Labels = new[] { "Leveled Table 1", "Leveled Table 2" } },
            M("com.dixiecapt.sailwind.tinystove", "Fort Aestrin", 32701),
            M("com.raddude.betterfishing", "Gold Rock City", 803, 806),
            M("com.raddude.betterfishing", "Dragon Cliffs", 804, 807),
            M("com.raddude.betterfishing", "Fort Aestrin", 805, 808),
            S("com.raddude.betterfishing", "Gold Rock City, Fort Aestrin, Dragon Cliffs, Fire Fish Town, Oasis, Happy Bay", 800, 802),
            M("com.kingcam16.realisticskies", "Kicia Bay", 705),
            new Modded { Guid = "com.kingcam16.realisticskies", Sellers = "Kicia Bay", Prefabs = new[] { 706 }, Mult = 0.8f },
            new Modded { Guid = "com.kingcam16.realisticskies", Sellers = "Gold Rock City, Dragon Cliffs, Fort Aestrin, Kicia Bay", Where = "several ports", Prefabs = new[] { 701, 702 }, Mult = 0.8f },
            S("com.kingcam16.realisticskies", Cities, 703),
            S("com.raddude.climate", Cities, 820, 821, 822, 823, 824, 825),
            S("com.larsonlogistics.sailwind.navsuite", Cities, 830, 831, 832),
            Found("fluffyjesus.sailwind.hanginghammock", Cities, "HangingHammock.HammockFactory", "Prefab"),
            Found("kap.saildamage", "Fort Aestrin, Gold Rock City, Dragon Cliffs, Kicia Bay, Siren Song, Neverdin, Dead Cove, New Port, Crab Beach, Al'Nilem, Sunspire", "SailDamage.Sailcloth", "Template"),
        };

        /// <summary>
        /// Maps a prefab index to its price multiplier; it is filled only by ModdedList.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, float> shopMult = new System.Collections.Generic.Dictionary<int, float>();

        /// <summary>
        /// Returns -1 for a missing item, otherwise the ceiling of shop value × multiplier × 1.1 ×
        /// the office coin's smooth rate, and at least 1. For example, value 100 at rate 1 is
        /// 110.00000000000001 in double; subtracting 1e-9 first makes the ceiling 110, not 111.
        /// </summary>
        internal static int Price(int house, Entry e)
        {
            var item = Item(e.Prefab);
            if (item == null) return -1;
            float mult;
            var multiplier = shopMult.TryGetValue(e.Prefab, out mult) ? mult : 1f;
            return Math.Max(1, (int)Math.Ceiling(ShopValue(e.Prefab, item.value) * multiplier * 1.1 * MarketEntry.Fx.State.smooth[Office.Coin(house)] - 1e-9));
        }

        /// <summary>
        /// Overrides base values only while Content reports that mod as loaded: prefabs 60–63
        /// become 950; 64–69, 72, 73, 440 and 441 become 650; 74–78 become 480; 185–187 become 450.
        /// </summary>
        internal static int ShopValue(int prefab, int value)
        {
            if (!Content.ModLoaded("com.kemy.kemyfurniture")) return value;
            if (prefab >= 60 && prefab <= 63) return 950;
            if (prefab >= 64 && prefab <= 69 || prefab == 72 || prefab == 73 || prefab == 440 || prefab == 441) return 650;
            if (prefab >= 74 && prefab <= 78) return 480;
            if (prefab >= 185 && prefab <= 187) return 450;
            return value;
        }

        /// <summary>
        /// A const, so the S claims in the static table can use it whatever the order of field
        /// initialisation.
        /// </summary>
        private const string Cities = "Gold Rock City, Dragon Cliffs, Fort Aestrin";

        /// <summary>
        /// Gives the item's local axis that should end up pointing at world up. Entries in ups come
        /// first; then prefabs 60–78 and 374–376 use forward, and all others use up.
        /// </summary>
        internal static Vector3 Up(int prefab)
        {
            Vector3 up;
            return ups.TryGetValue(prefab, out up) ? up
                : (prefab >= 60 && prefab <= 78 || prefab >= 374 && prefab <= 376 ? Vector3.forward : Vector3.up);
        }
        private static readonly System.Collections.Generic.Dictionary<int, Vector3> ups = new System.Collections.Generic.Dictionary<int, Vector3>();

        /// <summary>
        /// The right-hand rotation acts first, tipping the item's up axis onto world up, then yaw
        /// turns it about world Y; for prefab 60, forward is stood upright and then faced to the
        /// yaw.
        /// </summary>
        internal static Quaternion Pose(int prefab, float yaw)
        {
            return Quaternion.Euler(0f, yaw, 0f) * Quaternion.FromToRotation(Up(prefab), Vector3.up);
        }

        /// <summary>
        /// Returns null when the directory is missing, the index is out of range, the slot is empty
        /// or it has no ShipItem.
        /// </summary>
        private static ShipItem Item(int prefab)
        {
            var dir = PrefabsDirectory.instance ? PrefabsDirectory.instance.directory : null;
            return dir != null && prefab >= 0 && prefab < dir.Length && dir[prefab] ? dir[prefab].GetComponent<ShipItem>() : null;
        }

        /// <summary>
        /// The checks run in this order: the items upgrade must be working, the item must exist, no
        /// clerk wages may be owed, and the player must hold enough of the office's coin. Null
        /// means the purchase is allowed.
        /// </summary>
        internal static string Refusal(int house, Entry e)
        {
            if (!Office.Working(house, OfficeUpgrade.Items)) return "Not available";
            if (e == null || Item(e.Prefab) == null) return "Not sold here";
            if (Office.Wages(house) > 0) return "Pay the clerk's wages first";
            var price = Price(house, e);
            var coin = Office.Coin(house);
            return PlayerGold.currency[coin] < price ? "Not enough " + PlayerGold.GetCurrencyName(coin) : null;
        }

        /// <summary>
        /// Shows the refusal and returns null if any check fails; otherwise it takes the money and
        /// spawns the item at the house's drop pose.
        /// </summary>
        internal static ShipItem Buy(int house, Entry e)
        {
            var note = Refusal(house, e);
            if (note != null) { Notice.Show(note); return null; }
            var root = Office.IslandRoot(house);
            OfficePose pose;
            // Checked before payment, so a missing island or drop pose costs the player nothing.
            if (!root || !OfficeSpots.TryGet(house, OfficePart.Drop, out pose)) { Notice.Show("Not available"); return null; }
            var price = Price(house, e);
            var coin = Office.Coin(house);
            PlayerGold.currency[coin] -= price;
            if (DayLogs.instance) DayLogs.instance.dayLogs[coin].LogTransaction(-price, TransactionCategory.Buying);
            // One unit above the drop point, so the item starts above the surface there.
            var feet = root.TransformPoint(pose.Position) + Vector3.up;
            // The item's facing is the world yaw of the island rotation combined with the pose's
            // own turn.
            var face = (root.rotation * pose.Turn).eulerAngles.y;
            // The new item goes under the floating-origin transform and is stood upright by Pose.
            var go = UnityEngine.Object.Instantiate(PrefabsDirectory.instance.directory[e.Prefab], feet, Pose(e.Prefab, face), FloatingOriginManager.instance.transform);
            var bought = go.GetComponent<ShipItem>();
            bought.sold = true;
            // Registers the new object through its own SaveablePrefab once it is marked as sold.
            go.GetComponent<SaveablePrefab>().RegisterToSave();
            if (UISoundPlayer.instance) UISoundPlayer.instance.PlayGoldSound();
            Plugin.Log.LogInfo("Trade office: " + e.Label + " (prefab " + e.Prefab + ") bought at the " +
                LoanEntry.Pledges.Name(house) + " for " + price + " " + PlayerGold.GetCurrencyName(coin) + ".");
            return bought;
        }
    }

    /// <summary>
    /// In LateUpdate, after the frame's movement, it copies the main camera's position; rotation is
    /// left alone, and nothing moves while there is no main camera.
    /// </summary>
    public sealed class CarrierAtCamera : MonoBehaviour
    {
        private void LateUpdate()
        {
            var cam = Camera.main;
            if (cam) transform.position = cam.transform.position;
        }
    }

    internal static class OfficeSpots
    {
        /// <summary>
        /// Built on first use from Content and then reused.
        /// </summary>
        private static Dictionary<int, OfficePose[]> poses;
        /// <summary>
        /// Each place's Part text is parsed as an OfficePart, where an unknown name throws. V holds
        /// position 0–2, quaternion x, y, z, w at 3–6 and scale 7–9. A repeated house row replaces
        /// the earlier one.
        /// </summary>
        private static Dictionary<int, OfficePose[]> Poses()
        {
            if (poses != null) return poses;
            var all = new Dictionary<int, OfficePose[]>();
            foreach (var row in Content.Houses())
                all[row.House] = row.Places.Select(p => new OfficePose
                {
                    Part = (OfficePart)Enum.Parse(typeof(OfficePart), p.Part),
                    Position = new Vector3(p.V[0], p.V[1], p.V[2]),
                    Turn = new Quaternion(p.V[3], p.V[4], p.V[5], p.V[6]),
                    Scale = new Vector3(p.V[7], p.V[8], p.V[9]),
                }).ToArray();
            // Assigned only after every row is parsed, so a throw leaves the cache null and the
            // next call tries again.
            return poses = all;
        }
        /// <summary>
        /// Gives the first pose with the wanted part. It returns false with a default pose when the
        /// house or the part is absent.
        /// </summary>
        internal static bool TryGet(int house, OfficePart part, out OfficePose pose)
        {
            pose = default(OfficePose);
            OfficePose[] all;
            if (!Poses().TryGetValue(house, out all)) return false;
            foreach (var p in all) if (p.Part == part) { pose = p; return true; }
            return false;
        }

        /// <summary>
        /// Returns -1 when Content has no row for the house.
        /// </summary>
        internal static int TablePrefab(int house)
        {
            var row = Content.House(house);
            return row == null ? -1 : row.Table;
        }

        internal static void Place(Transform t, Transform island, OfficePose pose)
        {
            Place(t, island, pose.Position, pose.Turn, pose.Scale);
        }

        /// <summary>Under the island's scale the built tree would come out stretched or squashed, so each axis is divided back out.</summary>
        internal static void Place(Transform t, Transform island, Vector3 position, Quaternion turn, Vector3 scale)
        {
            // Passing false keeps the given position and rotation as island-local values instead
            // of preserving the world pose.
            t.SetParent(island, false);
            t.localPosition = position;
            t.localRotation = turn;
            var lossy = island.lossyScale;
            // For example, an island with lossy X scale 2 and a wanted scale of 1 gets a local X
            // of 0.5, so the world size comes out at 1.
            t.localScale = new Vector3(scale.x / lossy.x, scale.y / lossy.y, scale.z / lossy.z);
        }
    }

    internal static class OfficeSites
    {
        /// <summary>
        /// Sites are built inside 450 and removed beyond 650. Between the two, a site that exists
        /// is kept and none is built, so a camera near one limit does not rebuild it every second;
        /// at 500 nothing changes.
        /// </summary>
        private const float BuildRange = 450f;
        private const float DropRange = 650f;
        /// <summary>
        /// Can hold destroyed Unity objects; Site and Remove both check for that.
        /// </summary>
        private static readonly Dictionary<int, OfficeSite> sites = new Dictionary<int, OfficeSite>();
        /// <summary>
        /// Seconds left until the next full pass.
        /// </summary>
        private static float poll;

        internal static OfficeSite Site(int house)
        {
            OfficeSite site;
            return sites.TryGetValue(house, out site) && site ? site : null;
        }

        /// <summary>
        /// The clerk ticks and the early wharf build run every frame; the rest runs at most once a
        /// second.
        /// </summary>
        internal static void Poll()
        {
            ClerkPlacer.Tick();
            ClerkLook.Tick();
            if (World.Ready && !Uninstall.Prepared && (GameState.currentlyLoading || GameState.justStarted))
                OfficeWharves.BuildEarly();
            // Unscaled time keeps the countdown running when the time scale changes.
            if ((poll -= Time.unscaledDeltaTime) > 0f) return;
            poll = 1f;
            // When the world is not ready or uninstall is prepared, everything is cleared. While
            // loading, or when not playing and Startup does not block gameplay, it only skips
            // without clearing.
            if (!World.Ready || Uninstall.Prepared || GameState.currentlyLoading || !GameState.playing && !Startup.BlocksGameplay)
            {
                if (!World.Ready || Uninstall.Prepared) Clear();
                return;
            }
            OfficeCarts.Apply();
            var cam = Camera.main;
            if (!cam) return;
            Office.CheckHouses();
            foreach (var house in Office.Houses)
            {
                var boat = Office.HouseBoat(house);
                if (!boat) continue;
                OfficeCarts.CheckScene(house);
                var distance = (boat.transform.position - cam.transform.position).magnitude;
                var site = Site(house);
                // A house whose boat is no longer owned, or is past DropRange, loses its site.
                if (!LoanEntry.Pledges.Owned(boat) || distance > DropRange)
                {
                    if (site) Remove(house);
                    continue;
                }
                // Make can return null; the house is tried again on the next pass.
                if (!site && distance < BuildRange) site = Make(house, boat);
                if (site) site.Sync();
            }
            OfficeWharves.Poll();
        }

        /// <summary>
        /// If Init fails the new GameObject is destroyed and nothing is stored, so no half-built
        /// site is left behind.
        /// </summary>
        private static OfficeSite Make(int house, PurchasableBoat b)
        {
            var go = new GameObject("trade office " + house);
            var site = go.AddComponent<OfficeSite>();
            if (!site.Init(house, b)) { UnityEngine.Object.Destroy(go); return null; }
            sites[house] = site;
            return site;
        }

        /// <summary>
        /// The key is removed even when the site's object is already destroyed.
        /// </summary>
        private static void Remove(int house)
        {
            OfficeSite site;
            if (!sites.TryGetValue(house, out site)) return;
            if (site) site.Destroy();
            sites.Remove(house);
        }

        /// <summary>
        /// Setting poll to 0 makes the next Poll do a full pass instead of waiting up to a second.
        /// </summary>
        internal static void Refresh(int house)
        {
            var site = Site(house);
            if (site) site.Sync();
            poll = 0f;
        }

        internal static void Clear()
        {
            // The keys are copied first because Remove changes the dictionary during the loop.
            foreach (var house in sites.Keys.ToList()) Remove(house);
            OfficeWharves.DropBuilt();
            OfficePanel.Close();
        }
    }
}
