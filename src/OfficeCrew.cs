/*
 * Offers an office's crewmen for hire through the Virtual Crew plugin, reached only by reflection.
 * Find resolves the plugin's types once and leaves make null if anything is missing; Available,
 * Candidates and, through Refusal, Hire all stop there. Candidates seeds its random numbers from
 * the house and the week, so the same five names, roles and stats come back every day of that
 * week. Which of them were hired is kept as a per-office bitmask in the saved office state, which
 * Hire sets after adding the crewman to the plugin's crew list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    // Virtual Crew (a soft dependency): the office offers its crewmen for hire, found by reflection.
    //
    // The roles are drawn with the hub's odds out of 200; a First Officer five times out of a hundred.
    internal static class OfficeCrew
    {
        /// <summary>
        /// The plugin id, checked against BepInEx's loaded plugins before any reflection is tried.
        /// </summary>
        internal const string Guid = "com.zorkinian.virtualcrew";
        internal static readonly string[] RoleNames = {
            "Deckhand", "Navigator", "Pilot", "First Officer", "Chef", "Quartermaster", "Supercargo", "Lookout", "Steward",
        };

        /// <summary>
        /// Enum member names parsed into the plugin's ShipRole, in the same order as RoleNames and
        /// HubOdds, so one index serves all three.
        /// </summary>
        static readonly string[] RoleKeys = {
            "Deckhand", "Navigator", "Pilot", "ChiefOfficer", "Chef", "Quartermaster", "Supercargo", "Lookout", "Steward",
        };
        // The hub's odds out of 200, one for each role.
        static readonly int[] HubOdds = { 100, 20, 20, 10, 10, 10, 10, 10, 10 };
        /// <summary>
        /// Used only when the plugin exposes no CrewNamePool string array.
        /// </summary>
        static readonly string[] SpareNames =
            { "Abel", "Bram", "Cato", "Dirk", "Elias", "Fenn", "Gideon", "Hale", "Ivo", "Jory", "Kesh", "Lorne" };

        /// <summary>
        /// Set on the first call, so the lookup and any warning happen once; a failed lookup is
        /// never retried.
        /// </summary>
        static bool tried;
        static Type manager, crewman, role;
        static ConstructorInfo make;
        static string[] names;

        internal static bool Available { get { Find(); return make != null; } }

        static void Find()
        {
            if (tried) return;
            tried = true;
            if (!Chainloader.PluginInfos.ContainsKey(Guid)) return;

            manager = FleetCompat.TypeOf("SailwindVirtualCrew.VirtualCrewManager");
            crewman = FleetCompat.TypeOf("SailwindVirtualCrew.Crewman");
            role = FleetCompat.TypeOf("SailwindVirtualCrew.ShipRole");
            if (manager == null || crewman == null || role == null)
            {
                Plugin.Log.LogWarning("Trade office: Virtual Crew is loaded, but its classes aren't as expected; no crew at the office.");
                return;
            }
            // The constructor taking a name, a role and a Random; if it is missing, make stays
            // null.
            make = crewman.GetConstructor(new[] { typeof(string), role, typeof(System.Random) });
            names = AccessTools.Field(manager, "CrewNamePool")?.GetValue(null) as string[] ?? SpareNames;
            // Manager and Hire read Instance and Crew with no null check, so both are verified
            // here and make is cleared if either is absent.
            if (make == null || AccessTools.Property(manager, "Instance") == null || AccessTools.Property(manager, "Crew") == null)
            {
                make = null;
                Plugin.Log.LogWarning("Trade office: Virtual Crew's crewman or crew list isn't as expected; no crew at the office.");
            }
        }

        static object Manager { get { return AccessTools.Property(manager, "Instance").GetValue(null, null); } }

        /// <summary>
        /// The week number: days 0 to 6 give 0 and day 14 gives 2; negative days count as day 0.
        /// </summary>
        internal static int Period { get { return Math.Max(0, GameState.day) / 7; } }

        internal sealed class Candidate
        {
            internal int Slot, Role;            // index into RoleNames
            internal string Name, Stats;
            internal object Crewman;            // a Virtual Crew Crewman
            internal bool Hired;                // hired this week
        }

        // Five candidates, the same each day all week.
        internal static List<Candidate> Candidates(int house)
        {
            var list = new List<Candidate>();
            Find();
            if (make == null) return list;

            int period = Period, slot = Office.Slot(house);
            OfficeState s = World.State == null ? null : World.State.office;
            // Bitmask of this week's hired candidates; if the stored week differs, nobody counts
            // as hired.
            int taken = s?.crewHired != null && s.crewPeriod != null && slot >= 0 && s.crewPeriod[slot] == period
                ? s.crewHired[slot] : 0;
            // Seeded from house and week only; for house 2 in week 3 the seed is 2*1000003 +
            // 3*7919 + 17 = 2023780.
            var r = new System.Random(house * 1000003 + period * 7919 + 17);

            for (int i = 0; i < 5; i++)
            {
                string name = names[r.Next(names.Length)];
                int draw = r.Next(200), roll = 0;
                // Walks the cumulative odds: a draw of 0–99 is Deckhand, 100–119 Navigator,
                // 120–139 Pilot, 140–149 First Officer, and so on up to 190–199 Steward; roll
                // never passes the last index.
                for (int odds = HubOdds[0]; draw >= odds && roll < HubOdds.Length - 1; roll++) odds += HubOdds[roll + 1];
                // Each crewman gets its own Random seeded from r, so its stats also stay fixed for
                // the week.
                object c = make.Invoke(new object[] { name, Enum.Parse(role, RoleKeys[roll]), new System.Random(r.Next()) });
                list.Add(new Candidate { Slot = i, Role = roll, Name = name, Crewman = c, Hired = (taken & (1 << i)) != 0, Stats = Stats(c) });
            }
            return list;
        }

        // The abilities, in their own terms.
        static string Stats(object c)
        {
            var words = new List<string>();
            foreach (string a in new[] { "Strength", "Dexterity", "Constitution", "Intelligence", "Wisdom", "Charisma" })
            {
                // Reads property or field "Adv" plus the ability; missing ones are skipped, and a
                // found one shows as, say, "Str 3".
                MemberInfo member = (MemberInfo)AccessTools.Property(crewman, "Adv" + a) ?? AccessTools.Field(crewman, "Adv" + a);
                object v = member is PropertyInfo p ? p.GetValue(c, null) : (member as FieldInfo)?.GetValue(c);
                if (v != null) words.Add(a.Substring(0, 3) + " " + v);
            }
            return string.Join(" · ", words.ToArray());
        }

        // Does the office refuse this candidate?
        internal static string Refusal(int house, Candidate c)
        {
            if (!Available) return "Needs the Virtual Crew mod";
            if (c == null) return "Choose a candidate";
            if (c.Hired) return "Hired";
            // Role 3 is First Officer; the plugin's count is taken as 0 if it has no
            // FirstOfficerCount property.
            if (c.Role == 3 && FirstOfficers() >= 2) return "At most 2 First Officers";
            return null;
        }

        static int FirstOfficers()
        {
            PropertyInfo p = AccessTools.Property(manager, "FirstOfficerCount");
            return p == null ? 0 : (int)p.GetValue(Manager, null);
        }

        // Adds the candidate to the crew and marks them hired for the week.
        internal static bool Hire(int house, Candidate c)
        {
            string why = Refusal(house, c);
            if (why != null) { Loans.Notify(why); return false; }
            try
            {
                // The crewman is added before anything is marked, so a failed Add leaves the
                // week's mask untouched.
                IList crew = AccessTools.Property(manager, "Crew").GetValue(Manager, null) as IList;
                if (crew == null) { Loans.Notify("Virtual Crew's crew isn't ready"); return false; }
                crew.Add(c.Crewman);

                OfficeState s = Office.State;
                int slot = Office.Slot(house);
                // Sized for six offices; an array saved with another length is replaced, losing
                // its entries.
                if (s.crewHired == null || s.crewHired.Length != 6) s.crewHired = new int[6];
                if (s.crewPeriod == null || s.crewPeriod.Length != 6) s.crewPeriod = new int[6];
                // A new week clears the office's mask before this candidate's bit is set.
                if (s.crewPeriod[slot] != Period) { s.crewPeriod[slot] = Period; s.crewHired[slot] = 0; }
                s.crewHired[slot] |= 1 << c.Slot;
                c.Hired = true;

                if ((UnityEngine.Object)UISoundPlayer.instance) UISoundPlayer.instance.PlayUIClickSound();
                Loans.Notify(c.Name + " hired as " + RoleNames[c.Role]);
                Plugin.Log.LogInfo("Trade office: " + c.Name + " (" + RoleNames[c.Role] + ") hired at the " + Pledges.Name(house) + ".");
                return true;
            }
            catch (Exception e)
            {
                // Reflection wraps the plugin's exceptions, so the inner message is the one
                // logged.
                Plugin.Log.LogWarning("Trade office: the hire failed: " + (e.InnerException ?? e).Message);
                Loans.Notify("The hire failed");
                return false;
            }
        }
    }
}
