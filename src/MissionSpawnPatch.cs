/*
 * Replaces Port.SpawnGoods at ports where World has a market. It creates mission.goodCount crates
 * from the mission prefab, registers each crate with the mission, and then hands their Good
 * components to MarketEntry.CargoPlacement.Place. The original method runs instead when the world
 * isn't ready or has no market for the port, or when the mission has no prefab or no crates. When
 * placement fails or lacks room, the crates stay at their spawn offsets.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul;

[HarmonyPatch(typeof(Port), nameof(Port.SpawnGoods))]
internal static class MissionSpawnPatch
{
    private static bool Prefix(Port __instance, Mission mission)
    {
        IslandMarket market = World.Ready ? World.Market(__instance.portIndex) : null;
        if (!market || mission == null || !mission.goodPrefab || mission.goodCount <= 0)
        {
            return true;
        }

        Transform portTransform = __instance.transform;
        List<Good> made = new List<Good>();
        Vector3 offset = Vector3.zero;
        int inRow = 0;
        for (int i = 0; i < mission.goodCount; ++i)
        {
            GameObject crate = Object.Instantiate(mission.goodPrefab, portTransform.position + offset, portTransform.rotation);
            mission.RegisterGood(crate);
            offset += portTransform.forward;
            // Each crate steps one port-forward unit. After seven in a row the offset moves 1 up
            // and 7 back along world z, and the row count restarts.
            if (++inRow > 6)
            {
                offset += new Vector3(0f, 1f, -inRow);
                inRow = 0;
            }
            Good good = crate.GetComponent<Good>();
            if (good) made.Add(good);
        }
        try
        {
            if (!MarketEntry.CargoPlacement.Place(market, made, out int room))
            {
                Plugin.Log?.LogInfo($"Mission crates at port {__instance.portIndex}: room for {room} of {made.Count}; left at the game's spots.");
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log?.LogWarning($"Mission crates at port {__instance.portIndex}: placement failed, left at the game's spots. {e.Message}");
        }
        return false;
    }
}
