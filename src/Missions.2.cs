/*
 * Harmony patches route the game's mission flow through Missions and Reputations. Acceptance is
 * gated by a per-port limit, and the same limit replaces the region lookup in the mission details
 * text. While Good.Deliver runs, Missions.Delivering holds the good, so the price and reputation
 * postfixes can tell whether a query concerns that good's mission. Transpilers redirect reward and
 * penalty calls, and SpawnGoods is replaced to place crates in the port market.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    // Once PlayerMissions.missions exists, acceptance is capped by the limit of the mission's origin port.
    [HarmonyPatch(typeof(PlayerMissions), nameof(PlayerMissions.AcceptMission))]
    static class AcceptMissionPatch
    {
        /// <summary>
        /// Returning false skips the game's AcceptMission; the Postfix still runs, but records
        /// nothing then.
        /// </summary>
        static bool Prefix(Mission mission)
        {
            // A null mission, or one that already has a non-negative missionIndex, is skipped.
            if (mission == null || mission.missionIndex >= 0) return false;
            // With no mission list yet, acceptance is always allowed. Otherwise, with a limit of 3
            // and 3 missions carried, 3 < 3 fails and the mission is refused.
            return PlayerMissions.missions == null
                || PlayerMissions.GetMissionCount() < Reputations.MaxMissions(mission.originPort);
        }

        static void Postfix(Mission mission, bool __runOriginal)
        {
            // __runOriginal is also false when some other prefix skipped the method.
            if (__runOriginal && mission != null) Missions.Accepted(mission);
        }
    }

    // Remembers the good being delivered so the price and reputation hooks know which mission it belongs to.
    [HarmonyPatch(typeof(Good), nameof(Good.Deliver))]
    static class DeliveryContextPatch
    {
        static bool Prefix(Good __instance, out Good __state)
        {
            // The previous value is kept in __state so the finalizer can put it back.
            __state = Missions.Delivering;
            // Goods without a mission skip the game's Deliver entirely.
            if (__instance.GetAssignedMission() == null) return false;
            // HashSet.Add returns false for an instanceId already recorded, so each saved item is
            // paid out only once.
            if (!Missions.DeliveredItems.Add(__instance.GetComponent<SaveablePrefab>().instanceId))
                return false; // already delivered
            Missions.Delivering = __instance;
            return true;
        }

        /// <summary>
        /// A finalizer runs whether Deliver returns or throws, so Delivering never stays pointing
        /// at a finished good. The exception is passed on unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception, Good __state)
        {
            Missions.Delivering = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Mission), nameof(Mission.GetDeliveryPrice))]
    static class MissionGoldPatch
    {
        static void Postfix(Mission __instance, ref int __result)
        {
            // Zero or negative prices are left as the game computed them.
            if (__result <= 0) return;
            // Queries from outside a delivery, or about a different mission, keep the game's
            // price.
            if (!Missions.Delivering || Missions.Delivering.GetAssignedMission() != __instance) return;
            __result = Missions.DeliveryGold(__instance, __result, Missions.Delivering.GetComponent<ShipItem>());
        }
    }

    // Runs last and after the postal expansion's own patch of this method.
    [HarmonyPatch(typeof(Mission), nameof(Mission.GetDeliveryRep))]
    static class MissionRepPatch
    {
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("com.examplemodder.postalexpansion")]
        static void Postfix(Mission __instance, ref int __result)
        {
            bool mine = Missions.Delivering && Missions.Delivering.GetAssignedMission() == __instance;
            // Reputation is always recomputed. When the query does not come from this mission's
            // own delivery, the ShipItem passed is null.
            __result = Missions.DeliveryReputation(__instance, __result,
                mine ? Missions.Delivering.GetComponent<ShipItem>() : null);
        }
    }

    [HarmonyPatch(typeof(Mission), nameof(Mission.DeliverGood))]
    static class MissionDeliveredPatch
    {
        /// <summary>
        /// Missions.Delivered runs after each DeliverGood, including deliveries the reputation
        /// transpilers below have redirected.
        /// </summary>
        static void Postfix(Mission __instance) => Missions.Delivered(__instance);
    }

    // DeliverGood calls ChangeReputation twice: the first goes through Reputations.DeliveryReward,
    // the second through Reputations.SkipDuplicateReward.
    [HarmonyPatch(typeof(Mission), nameof(Mission.DeliverGood))]
    static class MissionAccountRewardPatch
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int seen = 0;
            foreach (CodeInstruction c in instructions)
            {
                if (c.Calls(AccessTools.Method(typeof(PlayerReputation), nameof(PlayerReputation.ChangeReputation))))
                {
                    if (seen++ == 0)
                    {
                        // In the instance method DeliverGood, ldarg.0 is the Mission, so
                        // DeliveryReward receives it after ChangeReputation's own arguments.
                        var arg = new CodeInstruction(OpCodes.Ldarg_0);
                        // Labels move to the inserted load so that branches which targeted the
                        // call still run the load first.
                        arg.MoveLabelsFrom(c);
                        yield return arg;
                        c.operand = AccessTools.Method(typeof(Reputations), nameof(Reputations.DeliveryReward));
                    }
                    else c.operand = AccessTools.Method(typeof(Reputations), nameof(Reputations.SkipDuplicateReward));
                }
                yield return c;
            }
            // The check runs after every instruction has been yielded. Throwing makes the patch
            // fail instead of rewriting an unexpected method body.
            if (seen != 2) throw new InvalidOperationException("Mission reputation reward hook changed");
        }
    }

    // EndMission's reputation penalty goes through Reputations.MissionPenalty.
    [HarmonyPatch(typeof(Mission), nameof(Mission.EndMission))]
    static class MissionAccountPenaltyPatch
    {
        /// <summary>
        /// Same rewrite as the reward hook: the Mission is loaded ahead of the one ChangeReputation
        /// call, which is redirected to MissionPenalty.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int delay = 0;
            foreach (CodeInstruction c in instructions)
            {
                if (c.Calls(AccessTools.Method(typeof(PlayerReputation), nameof(PlayerReputation.ChangeReputation))))
                {
                    var arg = new CodeInstruction(OpCodes.Ldarg_0);
                    arg.MoveLabelsFrom(c);
                    yield return arg;
                    c.operand = AccessTools.Method(typeof(Reputations), nameof(Reputations.MissionPenalty));
                    delay++;
                }
                yield return c;
            }
            if (delay != 1) throw new InvalidOperationException("Mission reputation penalty hook changed");
        }
    }

    // "You are already carrying the maximum number of missions" reads maxMissions[port.region].
    // The region lookup is replaced with a call to Reputations.MaxMissions for the port.
    [HarmonyPatch(typeof(MissionDetailsUI), nameof(MissionDetailsUI.UpdateTexts))]
    static class MissionAccountLimitPatch
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            int masked = 0;
            for (int i = 0; i + 5 < code.Count; i++)
            {
                // This matches a load of maxMissions, then three instructions, then a load of
                // Port.region, then the int element read that indexes the array.
                if (code[i].LoadsField(AccessTools.Field(typeof(PlayerReputation), nameof(PlayerReputation.maxMissions)))
                    && code[i + 4].LoadsField(AccessTools.Field(typeof(Port), nameof(Port.region)))
                    && code[i + 5].opcode == OpCodes.Ldelem_I4)
                {
                    // Turning the array load and the region load into Nop leaves the value
                    // computed by the three instructions in between on the stack.
                    code[i].opcode = OpCodes.Nop; code[i].operand = null;
                    code[i + 4].opcode = OpCodes.Nop; code[i + 4].operand = null;
                    // The element read becomes the MaxMissions call, which consumes that value and
                    // pushes the limit in its place.
                    code[i + 5].opcode = OpCodes.Call;
                    code[i + 5].operand = AccessTools.Method(typeof(Reputations), nameof(Reputations.MaxMissions));
                    masked++;
                }
            }
            // Exactly one match is required; any other count aborts the patch.
            if (masked != 1) throw new InvalidOperationException("Mission acceptance limit hook changed");
            return code;
        }
    }

    // Spawns the mission's goods and places them in the port's market;
    // whatever doesn't fit stays at the game's spots.
    [HarmonyPatch(typeof(Port), nameof(Port.SpawnGoods))]
    static class MissionSpawnPatch
    {
        static bool Prefix(Port __instance, Mission mission)
        {
            IslandMarket m = World.Ready ? World.Market(__instance.portIndex) : null;
            // When there is no ready market or nothing to spawn, the game's own SpawnGoods runs.
            if (!m || mission == null || !mission.goodPrefab || mission.goodCount <= 0) return true;

            Transform t = __instance.transform;
            var goods = new List<Good>();
            var offset = Vector3.zero;
            int seen = 0;
            for (int i = 0; i < mission.goodCount; i++)
            {
                // Crates are placed one t.forward apart.
                GameObject goodInstance = UnityEngine.Object.Instantiate(mission.goodPrefab, t.position + offset, t.rotation);
                // Each crate is registered with the mission before placement, so delivery can find
                // it even if placement fails.
                mission.RegisterGood(goodInstance);
                offset += t.forward;
                // After every seventh crate, the offset rises by 1 and moves back 7 along world z,
                // then the count restarts. So crate 7 lands at 7·forward + (0, 1, -7).
                if (++seen > 6) { offset += new Vector3(0f, 1f, -seen); seen = 0; }
                Good good = goodInstance.GetComponent<Good>();
                if (good) goods.Add(good);
            }
            try
            {
                // Place reports through placed how many crates fit. Crates it could not place keep
                // their spawn positions.
                if (!CargoPlacement.Place(m, goods, out int placed)) Plugin.Log?.LogInfo($"Mission crates at port {__instance.portIndex}: room for {placed} of {goods.Count}; left at the game's spots.");
            }
            catch (Exception e) { Plugin.Log?.LogWarning($"Mission crates at port {__instance.portIndex}: placement failed, left at the game's spots. {e.Message}"); }
            // Returning false here means the game's SpawnGoods never runs once crates exist, even
            // if placement failed or threw, so they are never spawned twice.
            return false;
        }
    }
}
