/*
 * Passes other mods' queries through to OfficeWharves and Office; Standing and Port consider only
 * houses whose wharf is standing.
 */
using System.Linq;
using BepInEx.Logging;
using cakeslice;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    // What other mods ask the office about its own wharves.
    public static class OfficeWharfApi
    {
        public static int[] Standing() => Office.Houses.Where(OfficeWharves.Standing).ToArray();

        public static int Port(int house)
        {
            var port = OfficeWharves.Standing(house) ? Office.PortOf(house) : null;
            // A house without a standing wharf, or without a port, gives -1.
            return port ? port.portIndex : -1;
        }

        public static GameObject Documents(int house) => OfficeWharves.Documents(house);
    }

}
