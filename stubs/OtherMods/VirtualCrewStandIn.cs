// Stand-in for the Virtual Crew mod's classes that the office's crew recruitment finds by name (Office.2.cs OfficeCrew): its manager with the crew, its crewman and his role.
using System.Collections.Generic;

namespace SailwindVirtualCrew
{
    public enum ShipRole { Deckhand, Navigator, Pilot, ChiefOfficer, Chef, Quartermaster, Supercargo, Lookout, Steward }

    public class Crewman
    {
        public string Name;
        public ShipRole Role;
        public int AdvStrength;

        public Crewman(string name, ShipRole role, System.Random random)
        {
            Name = name;
            Role = role;
            AdvStrength = random.Next(1, 10);
        }
    }

    public class VirtualCrewManager
    {
        public static string[] CrewNamePool = { "Anna", "Bo", "Cid" };
        public static VirtualCrewManager Instance { get; } = new VirtualCrewManager();
        public List<Crewman> Crew { get; } = new List<Crewman>();
        public int FirstOfficerCount => Crew.FindAll(c => c.Role == ShipRole.ChiefOfficer).Count;
    }
}
