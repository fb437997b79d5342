/*
 * Keeps at most one trading-office object per house in a dictionary and matches it against wharf
 * ownership and camera distance. Each Poll call ticks the clerk helpers and, while the game is
 * loading or has just started, builds wharves early. The full pass runs at most once per unscaled
 * second. Refresh syncs one site and forces the next pass. Clear removes every site, then drops
 * built wharves and closes the panel.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Keeps a trading office standing on each owned wharf near the camera, and removes it
    /// when the wharf is no longer owned or the camera has moved far away.
    /// </summary>
    internal static class OfficeSites
    {
        private static readonly Dictionary<int, OfficeSite> sites =
            new Dictionary<int, OfficeSite>();

        /// <summary>
        /// The build and drop distances differ so a camera near one threshold does not rebuild and
        /// remove an office on alternate passes. At 500 units, an existing site is kept and synced,
        /// but no new one is built.
        /// </summary>
        private const float BuildRange = 450f;
        private const float DropRange = 650f;
        private static float poll;

        internal static OfficeSite Site(int house)
        {
            OfficeSite site;
            // Unity's bool conversion is false for a destroyed object, so a stale dictionary entry
            // yields null.
            return sites.TryGetValue(house, out site) && site ? site : null;
        }

        internal static void Poll()
        {
            ClerkPlacer.Tick();
            ClerkLook.Tick();
            if (World.Ready && !Uninstall.Prepared
                && (GameState.currentlyLoading || GameState.justStarted))
                OfficeWharves.BuildEarly();
            // The countdown uses unscaled time, so it keeps running when the time scale is zero.
            // The full pass runs once per second.
            if ((poll -= Time.unscaledDeltaTime) > 0f) return;
            poll = 1f;

            if (!World.Ready || Uninstall.Prepared
                || GameState.currentlyLoading
                || (!GameState.playing && !Startup.BlocksGameplay))
            {
                // While loading or not playing, sites are kept as they are. Only an unready world
                // or a prepared uninstall tears them down.
                if (!World.Ready || Uninstall.Prepared) Clear();
                return;
            }
            OfficeCarts.Apply();

            Camera cam = Camera.main;
            if (!cam) return;
            foreach (int house in Office.Houses)
            {
                PurchasableBoat wharf = Pledges.Find(house);
                if (!wharf) continue;
                float range = (wharf.transform.position - cam.transform.position).magnitude;
                OfficeSite site = Site(house);

                if (!Pledges.Owned(wharf) || range > DropRange)
                {
                    if (site) Remove(house);
                    continue;
                }
                if (!site && range < BuildRange) site = Make(house, wharf);
                if (site) site.Sync();
            }
            OfficeWharves.Poll();
        }

        private static OfficeSite Make(int house, PurchasableBoat b)
        {
            GameObject go = new GameObject("trade office " + house);
            OfficeSite site = go.AddComponent<OfficeSite>();
            if (!site.Init(house, b)) { Object.Destroy(go); return null; }
            sites[house] = site;
            return site;
        }

        private static void Remove(int house)
        {
            OfficeSite site;
            if (sites.TryGetValue(house, out site))
            {
                if (site) site.Destroy();
                sites.Remove(house);
            }
        }

        internal static void Refresh(int house)
        {
            OfficeSite site = Site(house);
            if (site) site.Sync();
            // Zeroing the countdown makes the next Poll run the full pass.
            poll = 0f;
        }

        internal static void Clear()
        {
            // The keys are copied first because Remove changes the dictionary during the loop.
            foreach (int house in sites.Keys.ToList()) Remove(house);
            OfficeWharves.DropBuilt();
            OfficePanel.Close();
        }
    }
}
