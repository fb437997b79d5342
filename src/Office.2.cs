/*
 * Runs the trade office's cart contract, its crew hiring and its cooperation book on top of the
 * game's market. OfficeCarts can add a cart carrier to an island that has none, and it zeroes the
 * carrier's transport and storage prices while the contract works, keeping the old multipliers so
 * they can be put back. OfficeCartLoadPatch makes those added carriers before stored items are
 * loaded into them. OfficeCrew reaches a crew mod by reflection to offer five weekly candidates
 * per house. The book patches pass the clicked house from the port button to the market screen,
 * where goods the office can supply are tinted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using WaterEntry;

namespace EconomyOverhaul
{
    // The office's cart contract. While it is working, the island's cart carrier charges
    // nothing for transport or storage; its own prices are put back when it is not.
    internal static class OfficeCarts
    {
        /// <summary>
        /// Houses whose cart setting is "add", built on first use and kept for the rest of the
        /// session.
        /// </summary>
        private static int[] adding;
        internal const string IslandApiGuid = "com.winter.customislandapi";
        internal static Dictionary<int, string> ModScenes;

        /// <summary>
        /// Each island's carrier prices from before the contract zeroed them: x is the transport
        /// multiplier and y is the storage multiplier. Only the first value is saved, so a repeated
        /// Apply does not save the zeros over it.
        /// </summary>
        private static readonly Dictionary<int, Vector2> original = new Dictionary<int, Vector2>();
        /// <summary>
        /// House to island index. Only found islands are stored, so a failed lookup is tried again
        /// on the next call.
        /// </summary>
        private static readonly Dictionary<int, int> islands = new Dictionary<int, int>();
        /// <summary>
        /// Carriers this class created, keyed by island index. Only these are ever destroyed by
        /// DropAdded.
        /// </summary>
        private static readonly Dictionary<int, CargoCarrier> added = new Dictionary<int, CargoCarrier>();
        /// <summary>
        /// Houses whose scene has already been checked, so each house is warned about at most once.
        /// </summary>
        private static readonly HashSet<int> sceneChecked = new HashSet<int>();

        /// <summary>
        /// Returns null, rather than throwing, for a missing carrier table or an index out of
        /// range, such as the -1 that IslandOf gives for an unknown island.
        /// </summary>
        internal static CargoCarrier Carrier(int index)
        {
            if (CargoCarrier.carriers == null || index < 0 || index >= CargoCarrier.carriers.Length)
            {
                return null;
            }
            return CargoCarrier.carriers[index];
        }

        internal static int[] Adding
        {
            get
            {
                if (adding == null)
                {
                    adding = Content.Houses().Where(h => h.Cart == "add").Select(h => h.House).ToArray();
                }
                return adding;
            }
        }

        /// <summary>
        /// Keeps the carrier while it holds any cargo, so stored goods are not destroyed with it.
        /// An entry whose carrier Unity has already destroyed compares equal to null; it is removed
        /// from the table without any further cleanup.
        /// </summary>
        internal static void DropAdded(int house)
        {
            int island = IslandOf(house);
            CargoCarrier carrier;
            if (!added.TryGetValue(island, out carrier) || carrier != null && carrier.cargo != null && carrier.cargo.Count > 0)
            {
                return;
            }
            added.Remove(island);
            if (carrier == null)
            {
                return;
            }
            // Detaches the carrier from the day event before it is destroyed, so the event keeps
            // no handler on a dead component.
            Sun.OnNewDay -= carrier.RegisterDayPassed;
            // Clears the game's slot only if it still points at this carrier, leaving any other
            // carrier there alone.
            if (Carrier(island) == carrier)
            {
                CargoCarrier.carriers[island] = null;
            }
            UnityEngine.Object.Destroy(carrier.gameObject);
            Plugin.Log.LogInfo("Trade office: " + Office.Name(house) + "'s added cart carrier removed (no cart contract there, nothing stored).");
        }

        /// <summary>
        /// Does nothing for an unknown island, for an island that already has a carrier (the game's
        /// own or an added one), or for a house that isn't live.
        /// </summary>
        internal static void EnsureAdded(int house)
        {
            int island = IslandOf(house);
            if (island < 0 || Carrier(island) != null || !Content.Live(Content.House(house)))
            {
                return;
            }
            GameObject holder = new GameObject("EconomyOverhaul cart carrier " + island);
            // The object stays inactive while its components are set up, so Awake and OnEnable of
            // the added components run only after port, currency and prices are in place.
            // DontDestroyOnLoad keeps the carrier across scene loads.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            CargoCarrier carrier = holder.AddComponent<CargoCarrier>();
            carrier.portIndex = island;
            carrier.currency = (Currency)Office.Coin(house);
            carrier.transportPriceMult = 2f;
            carrier.storagePriceMult = 1f;
            holder.AddComponent<CarrierAtCamera>();
            holder.SetActive(true);
            added[island] = carrier;
            Plugin.Log.LogInfo("Trade office: a cart carrier added for " + Office.Name(house) + " (island " + island + "), which has none.");
        }

        /// <summary>
        /// Makes the added carrier for each "add" house that stands on the given island. Used while
        /// loading, before that island's stored items arrive.
        /// </summary>
        internal static void EnsureAt(int island)
        {
            foreach (int house in Adding)
            {
                if (IslandOf(house) == island)
                {
                    EnsureAdded(house);
                }
            }
        }

        /// <summary>
        /// Finds the island through the house's port and the IslandHorizon above that port's island
        /// object. It returns -1 when the port, the island or the horizon is missing.
        /// </summary>
        internal static int IslandOf(int house)
        {
            int island;
            if (islands.TryGetValue(house, out island))
            {
                return island;
            }
            Port port = Office.PortOf(house);
            IslandHorizon horizon = port != null && port.island != null ? port.island.GetComponentInParent<IslandHorizon>() : null;
            if (horizon == null)
            {
                return -1;
            }
            return islands[house] = horizon.islandIndex;
        }

        /// <summary>
        /// Indexes from 1 up to the build count are build scenes. Higher indexes are looked up
        /// among the mod's scene paths. For example, with 40 build scenes index 12 is a build
        /// scene, and index 55 is found only if the mod lists it. Index 0 and unknown indexes give
        /// default(Scene), which is not a valid scene.
        /// </summary>
        internal static Scene IslandScene(int index)
        {
            int buildCount = SceneManager.sceneCountInBuildSettings;
            if (index > 0 && index < buildCount)
            {
                return SceneManager.GetSceneByBuildIndex(index);
            }
            string path = ModScene(index, buildCount, ModScenes);
            if (path == null)
            {
                return default(Scene);
            }
            return SceneManager.GetSceneByPath(path);
        }

        // The scenes a mod's island carries, as Custom Island API lists them.
        internal static void FindModScenes()
        {
            // Leaves ModScenes null if the plugin, its instance, the IslandManager type or its
            // public static sceneIndexes field is missing. Otherwise ModScenes holds that same
            // dictionary object, so scenes the mod adds to it later are seen here too.
            BepInEx.PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(IslandApiGuid, out info) || info?.Instance == null)
            {
                return;
            }
            ModScenes = info.Instance.GetType().Assembly.GetType("CustomIslandAPI.IslandManager", false)?.GetField("sceneIndexes", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as Dictionary<int, string>;
            if (ModScenes == null)
            {
                Plugin.Log?.LogWarning("Custom Island API's island scenes (IslandManager.sceneIndexes) not found: the trade office finds no scene of a mod's island.");
            }
        }

        /// <summary>
        /// Only indexes at or past the build count are looked up. With 40 build scenes, index 39
        /// gives null here even if the dictionary lists it, while index 40 is looked up.
        /// </summary>
        internal static string ModScene(int index, int buildCount, Dictionary<int, string> scenes)
        {
            string path;
            if (index <= 0 || index < buildCount || scenes == null || !scenes.TryGetValue(index, out path))
            {
                return null;
            }
            return path;
        }

        /// <summary>
        /// True for a build index from 1 to buildCount - 1, or for a higher index the mod lists.
        /// </summary>
        internal static bool SceneKnown(int index, int buildCount, Dictionary<int, string> scenes)
        {
            return index > 0 && index < buildCount || ModScene(index, buildCount, scenes) != null;
        }

        internal static void CheckScene(int house)
        {
            // The house is marked as checked before its island is resolved. A house whose island
            // is unknown on the first call is therefore not checked again.
            if (!sceneChecked.Add(house))
            {
                return;
            }
            int island = IslandOf(house);
            if (SceneKnown(island, SceneManager.sceneCountInBuildSettings, ModScenes))
            {
                return;
            }
            Plugin.Log.LogWarning("Trade office: the " + LoanEntry.Pledges.Name(house) + " stands " + (island < 0 ? "on no island the office knows" : "on island " + island + ", whose scene the office can't find") + ": the office there gets no wharf and no cart man.");
        }

        /// <summary>
        /// The first pass makes or drops added carriers according to whether the Cart upgrade is
        /// owned. It runs first so that the second pass finds carriers made this call. The second
        /// pass sets prices according to whether the contract is working. For example, a carrier at
        /// 2 and 1 is saved as (2, 1) and set to 0 and 0. Once the contract stops working it is set
        /// back to 2 and 1, and the saved entry is dropped. When two houses share an island, the
        /// one later in Office.Houses sets the final prices.
        /// </summary>
        internal static void Apply()
        {
            foreach (int house in Adding)
            {
                if (Office.Has(house, OfficeUpgrade.Cart))
                {
                    EnsureAdded(house);
                }
                else
                {
                    DropAdded(house);
                }
            }
            foreach (int house in Office.Houses)
            {
                int island = IslandOf(house);
                CargoCarrier carrier = Carrier(island);
                if (carrier != null)
                {
                    if (Office.Working(house, OfficeUpgrade.Cart))
                    {
                        if (!original.ContainsKey(island))
                        {
                            original[island] = new Vector2(carrier.transportPriceMult, carrier.storagePriceMult);
                        }
                        carrier.transportPriceMult = 0f;
                        carrier.storagePriceMult = 0f;
                    }
                    else
                    {
                        Vector2 prices;
                        if (original.TryGetValue(island, out prices))
                        {
                            carrier.transportPriceMult = prices.x;
                            carrier.storagePriceMult = prices.y;
                            original.Remove(island);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Puts back every saved price whose carrier still exists. The whole table is then cleared,
        /// including entries whose carrier has gone.
        /// </summary>
        internal static void Restore()
        {
            foreach (KeyValuePair<int, Vector2> entry in original)
            {
                CargoCarrier carrier = Carrier(entry.Key);
                if (carrier != null)
                {
                    carrier.transportPriceMult = entry.Value.x;
                    carrier.storagePriceMult = entry.Value.y;
                }
            }
            original.Clear();
        }

        /// <summary>
        /// Lays out the added carriers' cargo in front of the view: the observer mirror, or else
        /// the main camera. The first item goes 1 m ahead on the level plane and 0.3 m up. Each
        /// later item goes 0.6 m higher, at 0.9 m, then 1.5 m, and so on. With no view, items start
        /// at the world origin. Returns the number of items moved.
        /// </summary>
        internal static int EmptyAdded()
        {
            Transform view = Refs.observerMirror != null ? Refs.observerMirror.transform : Camera.main != null ? Camera.main.transform : null;
            Vector3 forward = view != null ? Vector3.ProjectOnPlane(view.forward, Vector3.up).normalized : Vector3.forward;
            Vector3 spot = view != null ? view.position + forward + Vector3.up * 0.3f : Vector3.zero;
            int total = 0;
            foreach (int house in Adding)
            {
                CargoCarrier carrier = Carrier(IslandOf(house));
                if (carrier != null && carrier.cargo != null && carrier.cargo.Count != 0)
                {
                    int taken = 0;
                    // Works through a copy, so the loop is not disturbed if withdrawing an item
                    // changes the cargo list.
                    foreach (ShipItem item in carrier.cargo.ToList())
                    {
                        if (item != null)
                        {
                            item.WithdrawFromCarrier();
                            item.GetItemRigidbody().ExitInventorySlot();
                            item.transform.localScale = Vector3.one;
                            item.transform.position = spot;
                            item.GetItemRigidbody().transform.position = spot;
                            spot += Vector3.up * 0.6f;
                            taken++;
                        }
                    }
                    // The list is cleared afterwards, which also drops any null entries that were
                    // skipped.
                    carrier.cargo.Clear();
                    if (taken > 0)
                    {
                        Plugin.Log.LogInfo("Prepared to uninstall: " + taken + " items taken out of " + Office.Name(house) + "'s added cart, 1 m in front of the player.");
                    }
                    total += taken;
                }
            }
            return total;
        }
    }

    internal static class OfficeCartLoadPatch
    {
        /// <summary>
        /// A stored slot of 100 or more stands for an island index plus 100, so slot 103 asks for
        /// island 3's carrier. Errors are only logged, so the load goes on without that carrier.
        /// </summary>
        internal static void Prefix(SavePrefabData data)
        {
            if (data != null && data.inventorySlot >= 100)
            {
                try
                {
                    OfficeCarts.EnsureAt(data.inventorySlot - 100);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Trade office: an added cart carrier not made for a stored item: " + e.Message);
                }
            }
        }
    }

    internal static class OfficeCrew
    {
        /// <summary>
        /// Reflection handles into the crew mod, filled once by Find. make stays null whenever
        /// anything is missing, and Available reports that.
        /// </summary>
        internal const string Guid = "com.zorkinian.virtualcrew";
        private static bool tried;
        private static Type manager;
        private static Type crewman;
        private static Type role;
        private static ConstructorInfo make;
        private static string[] names;

        /// <summary>
        /// RoleNames and RoleKeys run in parallel by role index. Index 3 is First Officer, which
        /// Refusal limits.
        /// </summary>
        internal static readonly string[] RoleNames = new string[] { "Deckhand", "Navigator", "Pilot", "First Officer", "Chef", "Quartermaster", "Supercargo", "Lookout", "Steward" };
        private static readonly string[] RoleKeys = new string[] { "Deckhand", "Navigator", "Pilot", "ChiefOfficer", "Chef", "Quartermaster", "Supercargo", "Lookout", "Steward" };
        /// <summary>
        /// Weights out of 200 for each role, in RoleKeys order. They sum to 200, so a Deckhand
        /// comes up half the time and each of the last six roles one time in twenty.
        /// </summary>
        private static readonly int[] HubOdds = new int[] { 100, 20, 20, 10, 10, 10, 10, 10, 10 };
        /// <summary>
        /// Names used when the crew mod has no CrewNamePool field.
        /// </summary>
        private static readonly string[] SpareNames = new string[] { "Abel", "Bram", "Cato", "Dirk", "Elias", "Fenn", "Gideon", "Hale", "Ivo", "Jory", "Kesh", "Lorne" };

        internal static bool Available
        {
            get
            {
                Find();
                return make != null;
            }
        }

        /// <summary>
        /// Runs at most once per session. tried is set first, so a failed lookup is never retried.
        /// </summary>
        private static void Find()
        {
            if (tried)
            {
                return;
            }
            tried = true;
            if (!Content.ModLoaded(Guid))
            {
                return;
            }
            manager = VisibleTraderEntry.FleetCompat.TypeOf("SailwindVirtualCrew.VirtualCrewManager");
            crewman = VisibleTraderEntry.FleetCompat.TypeOf("SailwindVirtualCrew.Crewman");
            role = VisibleTraderEntry.FleetCompat.TypeOf("SailwindVirtualCrew.ShipRole");
            if (manager == null || crewman == null || role == null)
            {
                Plugin.Log.LogWarning("Trade office: Virtual Crew is loaded, but its classes aren't as expected; no crew at the office.");
                return;
            }
            make = crewman.GetConstructor(new Type[] { typeof(string), role, typeof(System.Random) });
            names = AccessTools.Field(manager, "CrewNamePool")?.GetValue(null) as string[] ?? SpareNames;
            // Treats the mod as unusable when the constructor or the manager's Instance or Crew
            // property is missing.
            if (make == null || AccessTools.Property(manager, "Instance") == null || AccessTools.Property(manager, "Crew") == null)
            {
                make = null;
                Plugin.Log.LogWarning("Trade office: Virtual Crew's crewman or crew list isn't as expected; no crew at the office.");
            }
        }

        private static object Manager
        {
            get
            {
                return AccessTools.Property(manager, "Instance").GetValue(null, null);
            }
        }

        /// <summary>
        /// Week number used to rotate candidates, with negative days counted as 0; for example day
        /// 20 is period 2.
        /// </summary>
        internal static int Period
        {
            get
            {
                return Math.Max(0, GameState.day) / 7;
            }
        }

        /// <summary>
        /// The seed depends only on the house and the week, so the same five candidates come back
        /// each time within a week. The hired bitmask counts only if it was stored for this week;
        /// otherwise no one shows as hired.
        /// </summary>
        internal static List<Candidate> Candidates(int house)
        {
            List<Candidate> candidates = new List<Candidate>();
            Find();
            if (make == null)
            {
                return candidates;
            }
            int period = Period;
            int slot = Office.Slot(house);
            OfficeState state = World.State?.office;
            int hired = state?.crewHired != null && state.crewPeriod != null && slot >= 0 && state.crewPeriod[slot] == period ? state.crewHired[slot] : 0;
            System.Random random = new System.Random(house * 1000003 + period * 7919 + 17);
            for (int i = 0; i < 5; i++)
            {
                string name = names[random.Next(names.Length)];
                // Picks a role by walking the weights. For example, a roll of 130 passes 100
                // (Deckhand) and 120 (Navigator) and stops below 140, which gives Pilot.
                int roll = random.Next(200);
                int roleIndex = 0;
                int bound = HubOdds[0];
                while (roll >= bound && roleIndex < HubOdds.Length - 1)
                {
                    roleIndex++;
                    bound += HubOdds[roleIndex];
                }
                // Each crewman gets his own generator seeded from the shared one, so his stats
                // repeat along with the candidate.
                object man = make.Invoke(new object[] { name, Enum.Parse(role, RoleKeys[roleIndex]), new System.Random(random.Next()) });
                candidates.Add(new Candidate
                {
                    Slot = i,
                    Role = roleIndex,
                    Name = name,
                    Crewman = man,
                    Hired = (hired & 1 << i) != 0,
                    Stats = Stats(man)
                });
            }
            return candidates;
        }

        /// <summary>
        /// Reads AdvStrength and the other stats as a property or a field. Missing ones are
        /// skipped, giving text such as "Str 3 · Dex 1".
        /// </summary>
        private static string Stats(object c)
        {
            List<string> parts = new List<string>();
            foreach (string stat in new string[] { "Strength", "Dexterity", "Constitution", "Intelligence", "Wisdom", "Charisma" })
            {
                MemberInfo member = (MemberInfo)AccessTools.Property(crewman, "Adv" + stat) ?? AccessTools.Field(crewman, "Adv" + stat);
                object value;
                PropertyInfo property = member as PropertyInfo;
                if (property == null)
                {
                    FieldInfo field = member as FieldInfo;
                    value = field != null ? field.GetValue(c) : null;
                }
                else
                {
                    value = property.GetValue(c, null);
                }
                if (value != null)
                {
                    parts.Add(stat.Substring(0, 3) + " " + value);
                }
            }
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// Returns null when a hire may go ahead; otherwise it returns the reason shown to the
        /// player. Checks run in order, so a missing mod is reported before any other reason.
        /// </summary>
        internal static string Refusal(int house, Candidate c)
        {
            if (!Available)
            {
                return "Needs the Virtual Crew mod";
            }
            if (c == null)
            {
                return "Choose a candidate";
            }
            if (c.Hired)
            {
                return "Hired";
            }
            if (c.Role == 3 && FirstOfficers() >= 2)
            {
                return "At most 2 First Officers";
            }
            return null;
        }

        /// <summary>
        /// Counts as zero when the manager has no FirstOfficerCount property.
        /// </summary>
        private static int FirstOfficers()
        {
            PropertyInfo count = AccessTools.Property(manager, "FirstOfficerCount");
            if (count == null)
            {
                return 0;
            }
            return (int)count.GetValue(Manager, null);
        }

        /// <summary>
        /// Adds the crewman to the mod's crew list and then marks his bit in the house's weekly
        /// mask. Candidate slot 2, for example, sets bit 4.
        /// </summary>
        internal static bool Hire(int house, Candidate c)
        {
            string refusal = Refusal(house, c);
            if (refusal != null)
            {
                Notice.Show(refusal);
                return false;
            }
            try
            {
                IList crew = AccessTools.Property(manager, "Crew").GetValue(Manager, null) as IList;
                if (crew == null)
                {
                    Notice.Show("Virtual Crew's crew isn't ready");
                    return false;
                }
                crew.Add(c.Crewman);
                OfficeState state = Office.State;
                int slot = Office.Slot(house);
                Office.Fit(ref state.crewHired, Office.SlotCount(state));
                Office.Fit(ref state.crewPeriod, Office.SlotCount(state));
                // A mask from an earlier week is cleared before the new bit is set, so old hires
                // don't mark this week's candidates.
                if (state.crewPeriod[slot] != Period)
                {
                    state.crewPeriod[slot] = Period;
                    state.crewHired[slot] = 0;
                }
                state.crewHired[slot] |= 1 << c.Slot;
                c.Hired = true;
                if (UISoundPlayer.instance != null)
                {
                    UISoundPlayer.instance.PlayUIClickSound();
                }
                Notice.Show(c.Name + " hired as " + RoleNames[c.Role]);
                Plugin.Log.LogInfo("Trade office: " + c.Name + " (" + RoleNames[c.Role] + ") hired at the " + LoanEntry.Pledges.Name(house) + ".");
                return true;
            }
            catch (Exception e)
            {
                // Reflection errors come wrapped, so the inner message is logged when there is
                // one.
                Plugin.Log.LogWarning("Trade office: the hire failed: " + (e.InnerException ?? e).Message);
                Notice.Show("The hire failed");
                return false;
            }
        }

        internal sealed class Candidate
        {
            /// <summary>
            /// Position 0 to 4 in this week's list, which is also the candidate's bit in the hired
            /// mask.
            /// </summary>
            internal int Slot;
            internal int Role;
            internal string Name;
            internal string Stats;
            internal object Crewman;
            internal bool Hired;
        }
    }

    internal static class OfficeBook
    {
        /// <summary>
        /// A bought good that the market stocks costs 90% of its spread price. An absent good is
        /// priced at a supply of minus half the pricing cap, with no discount.
        /// </summary>
        internal const float Discount = 0.9f;
        internal const float AbsentSupply = -0.5f;
        /// <summary>
        /// Most goods a house may buy through the book per day.
        /// </summary>
        internal const int DailyLimit = 10;
        /// <summary>
        /// Opening holds the house whose button is being clicked, and only during that click.
        /// Current is the house whose book is open, or 0 when none is.
        /// </summary>
        internal static int Opening;
        internal static int Current;
        internal const string LeftColor = "#010432";

        /// <summary>
        /// True when the good's prefab has a crate holding a positive amount.
        /// </summary>
        internal static bool Unsealable(int g)
        {
            ShipItem good = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.GetGood(g) : null;
            ShipItemCrate crate = good != null ? good.GetComponent<ShipItemCrate>() : null;
            return crate != null && crate.amount > 0f;
        }

        internal static bool Offered(int g)
        {
            return Unsealable(g) || CargoCondition.LiquidCargo.Contains(g);
        }

        /// <summary>
        /// office is set to the active house even when the result is false, so callers get it in
        /// both cases.
        /// </summary>
        internal static bool FromOtherSources(EconomyUI ui, IslandMarket m, int g, out int office)
        {
            office = Active(ui);
            return office != 0 && m != null && g > 0 && !Rules.OfficeLeavesOut(g) && Absent(m, g) && Offered(g);
        }

        /// <summary>
        /// A good the market has is never absent. Otherwise the rule decides, using the market's
        /// production for that good, or 0 if the index is out of range.
        /// </summary>
        internal static bool Absent(IslandMarket m, int g)
        {
            if (!m.HasGood(g))
            {
                return Rules.OfficeAbsent(false, m.production != null && g >= 0 && g < m.production.Length ? m.production[g] : 0f);
            }
            return false;
        }

        /// <summary>
        /// Gives the open house only if the market screen shows that house's own port and its
        /// Cooperation upgrade is working; otherwise it gives 0.
        /// </summary>
        internal static int Active(EconomyUI ui)
        {
            if (Current == 0 || ui == null || !ui.uiActive || !World.Ready)
            {
                return 0;
            }
            IslandMarket market = Fields.Get<IslandMarket>(ui, "currentIsland");
            Port port = Office.PortOf(Current);
            if (market == null || port == null || market.GetPort() != port || !Office.Working(Current, OfficeUpgrade.Cooperation))
            {
                return 0;
            }
            return Current;
        }

        /// <summary>
        /// Resets to the full limit on a new day or when nothing is stored. For example, a count of
        /// 7 today leaves 3, and a count of 12 leaves 0.
        /// </summary>
        internal static int Left(int house)
        {
            OfficeState state = World.State?.office;
            int slot = Office.Slot(house);
            if (state?.coopDay == null || state.coopCount == null || slot < 0 || state.coopDay[slot] != GameState.day)
            {
                return DailyLimit;
            }
            return Math.Max(0, DailyLimit - state.coopCount[slot]);
        }

        /// <summary>
        /// A new day clears the count before n is added, so counts never carry over between days.
        /// </summary>
        internal static void Count(int house, int n)
        {
            OfficeState state = Office.State;
            int slot = Office.Slot(house);
            Office.Fit(ref state.coopDay, Office.SlotCount(state));
            Office.Fit(ref state.coopCount, Office.SlotCount(state));
            if (state.coopDay[slot] != GameState.day)
            {
                state.coopDay[slot] = GameState.day;
                state.coopCount[slot] = 0;
            }
            state.coopCount[slot] += n;
        }

        /// <summary>
        /// For example, if the price is 100 and Spread gives 0.2, the good costs 120 when absent,
        /// or round(108) = 108 when present.
        /// </summary>
        internal static int BuyRaw(IslandMarket m, int g, double stock, bool absent)
        {
            float price = absent ? m.GetGoodPriceAtSupply(g, AbsentSupply * MarketEntry.Economy.PricingCap(m, g)) : m.GetGoodPriceAtSupply(g, (float)stock);
            return Mathf.RoundToInt(price * (1f + (float)Rules.Spread(price)) * (absent ? 1f : Discount));
        }

        internal static bool Marked(Good good, IslandMarket m)
        {
            ShipItem item = good != null ? good.GetComponent<ShipItem>() : null;
            CargoState state = item != null ? CargoRecords.Of(item) : null;
            // The port is stored as its index plus one, so a stored 0 matches no port.
            return state != null && m != null && state.officePort == m.GetPortIndex() + 1;
        }
    }

    public sealed class OfficeBookMark : MonoBehaviour
    {
        internal int house;
    }

    /// <summary>
    /// The prefix takes the house from the button's mark, or 0 for a plain button. The finalizer
    /// clears it even if OnActivate throws, and passes any exception on unchanged, so Opening lasts
    /// only for the click.
    /// </summary>
    [HarmonyPatch(typeof(GPButtonPortMissions), "OnActivate")]
    internal static class OfficeBookClickPatch
    {
        private static void Prefix(GPButtonPortMissions __instance)
        {
            OfficeBookMark mark = __instance != null ? __instance.GetComponent<OfficeBookMark>() : null;
            OfficeBook.Opening = mark != null ? mark.house : 0;
        }

        private static Exception Finalizer(Exception __exception)
        {
            OfficeBook.Opening = 0;
            return __exception;
        }
    }

    internal static class OfficeBookOpenPatch
    {
        /// <summary>
        /// Copies the clicked house in as the book opens. A screen opened any other way gets 0.
        /// </summary>
        internal static void Prefix()
        {
            OfficeBook.Current = OfficeBook.Opening;
        }
    }

    internal static class OfficeBookClosePatch
    {
        /// <summary>
        /// Closing clears the open house, so Active gives 0 afterwards.
        /// </summary>
        internal static void Postfix()
        {
            OfficeBook.Current = 0;
        }
    }

    [HarmonyPatch(typeof(EconomyUI), "RefreshGoodsList")]
    internal static class OfficeBookListPatch
    {
        /// <summary>
        /// After the list is drawn, this tints the buttons of goods the player doesn't hold,
        /// skipping the selected good and index 0. Goods the wharf can sell get material 3. Failing
        /// that, goods the open office can supply, while it has buys left today, get material 0.
        /// </summary>
        private static void Postfix(EconomyUI __instance)
        {
            IslandMarket market = Fields.Get<IslandMarket>(__instance, "currentIsland");
            EconomyUIButton[] buttons = Fields.Get<EconomyUIButton[]>(__instance, "goodsListButtons");
            Material[] materials = Fields.Get<Material[]>(__instance, "buttonMaterials");
            if (market == null || buttons == null || materials == null || materials.Length == 0)
            {
                return;
            }
            bool officeOpen = OfficeBook.Active(__instance) != 0;
            // The wharf is looked at only when a fourth material exists to mark its goods with.
            List<Good> wharfGoods = materials.Length > 3 ? WharfGoods.AtPort(market).ToList() : new List<Good>();
            IslandMarketWarehouseArea warehouse = wharfGoods.Count > 0 ? market.GetWarehouseArea() : null;
            if (!officeOpen && warehouse == null)
            {
                return;
            }
            foreach (EconomyUIButton button in buttons)
            {
                if (button != null)
                {
                    int good = button.index;
                    if (good != __instance.currentSelectedGood && good > 0 && good < market.currentPlayerGoods.Length && market.currentPlayerGoods[good] <= 0)
                    {
                        if (warehouse != null && MarketEntry.BulkTrade.Sellable(wharfGoods, market, good, warehouse).Any())
                        {
                            button.SetButtonMaterial(materials[3]);
                        }
                        else
                        {
                            int office;
                            if (officeOpen && OfficeBook.FromOtherSources(__instance, market, good, out office) && OfficeBook.Left(office) > 0)
                            {
                                button.SetButtonMaterial(materials[0]);
                            }
                        }
                    }
                }
            }
        }
    }
}
