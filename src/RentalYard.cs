using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// A rented ship at a shipyard: the yard may mend her, but the yard buttons that other mods add
    /// (storing, moving or selling a ship) refuse her, since she is not the player's to dispose of.
    /// </summary>
    internal static class RentalYard
    {
        /// <summary>
        /// Puts a refusing prefix on OnActivate of every pointer button that a loaded plug-in other
        /// than this one declares with "Yard" in its name.
        /// </summary>
        internal static void PatchOtherYardButtons(Harmony harmony)
        {
            var prefix = new HarmonyMethod(AccessTools.Method(typeof(RentalYard), nameof(Refuse)));
            var own = typeof(RentalYard).Assembly;
            var assemblies = Chainloader.PluginInfos.Values
                .Where(info => info != null && info.Instance)
                .Select(info => info.Instance.GetType().Assembly)
                .Where(a => a != own).Distinct();
            foreach (var assembly in assemblies)
                foreach (var type in AccessTools.GetTypesFromAssembly(assembly))
                {
                    if (!typeof(GoPointerButton).IsAssignableFrom(type) || type.Name.IndexOf("Yard", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var activate = AccessTools.DeclaredMethod(type, "OnActivate", Type.EmptyTypes);
                    if (activate == null || activate.IsAbstract) continue;
                    harmony.Patch(activate, prefix: prefix);
                    Plugin.Log?.LogInfo("Boat rental: " + type.FullName + " refuses a rented ship.");
                }
        }

        /// <summary>The rented ship, when she is the one in the yard the player uses now.</summary>
        internal static PurchasableBoat InYard()
        {
            var rental = Rentals.Current;
            var yard = GameState.currentShipyard;
            var ship = rental != null ? Pledges.Find(rental.ship) : null;
            return ship && yard && yard.GetCurrentBoat() == ship.gameObject ? ship : null;
        }

        private static bool Refuse(bool __runOriginal)
        {
            if (!__runOriginal) return false;
            var ship = InYard();
            if (!ship) return true;
            Notice.Show("The rented " + Rentals.Name(Pledges.Index(ship)) + " is not yours: the yard may only mend her");
            return false;
        }

        /// <summary>A rented ship that leaves a yard stays the player's to sail.</summary>
        internal static void Discharged(Shipyard yard)
        {
            if (Rentals.Current != null) Rentals.Keep();
        }
    }
}
