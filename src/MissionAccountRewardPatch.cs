/*
 * Rewrites the IL of three game methods so that reputation handling goes through
 * MarketEntry.Reputations. In Mission.DeliverGood, the first ChangeReputation call becomes
 * DeliveryReward and the second becomes SkipDuplicateReward. In Mission.EndMission, the single
 * call becomes MissionPenalty. In MissionDetailsUI.UpdateTexts, a maxMissions array lookup indexed
 * by region becomes a MaxMissions call. Each transpiler counts its matches and throws when the
 * count differs, so Harmony fails the patch rather than applying a partial rewrite.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;

namespace EconomyOverhaul;

[HarmonyPatch(typeof(Mission), nameof(Mission.DeliverGood))]
internal static class MissionAccountRewardPatch
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        int count = 0;
        foreach (CodeInstruction c in instructions)
        {
            if (c.Calls(AccessTools.Method(typeof(PlayerReputation), "ChangeReputation")))
            {
                if (count++ == 0)
                {
                    // Argument 0 is pushed after the call's own arguments, so DeliveryReward takes
                    // those arguments followed by it. Moving the labels makes branches that
                    // targeted the call land on the push instead.
                    CodeInstruction arg = new CodeInstruction(OpCodes.Ldarg_0);
                    arg.MoveLabelsFrom(c);
                    yield return arg;
                    c.operand = AccessTools.Method(typeof(MarketEntry.Reputations), "DeliveryReward");
                }
                else
                {
                    // The second call keeps its arguments; only its target changes.
                    c.operand = AccessTools.Method(typeof(MarketEntry.Reputations), "SkipDuplicateReward");
                }
            }
            yield return c;
        }
        // The transpiler is an iterator, so this check runs only after Harmony has read every
        // instruction.
        if (count != 2)
        {
            throw new System.InvalidOperationException("Mission reputation reward hook changed");
        }
    }
}

[HarmonyPatch(typeof(Mission), nameof(Mission.EndMission))]
internal static class MissionAccountPenaltyPatch
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        int count = 0;
        foreach (CodeInstruction c in instructions)
        {
            if (c.Calls(AccessTools.Method(typeof(PlayerReputation), "ChangeReputation")))
            {
                CodeInstruction arg = new CodeInstruction(OpCodes.Ldarg_0);
                arg.MoveLabelsFrom(c);
                yield return arg;
                c.operand = AccessTools.Method(typeof(MarketEntry.Reputations), "MissionPenalty");
                ++count;
            }
            yield return c;
        }
        if (count != 1)
        {
            throw new System.InvalidOperationException("Mission reputation penalty hook changed");
        }
    }
}

[HarmonyPatch(typeof(MissionDetailsUI), "UpdateTexts")]
internal static class MissionAccountLimitPatch
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> list = instructions.ToList();
        int count = 0;
        // Matches a field load at i, a Port.region load at i+4 and ldelem.i4 at i+5; the bound
        // keeps i+5 inside the list.
        for (int i = 0; i + 5 < list.Count; i++)
        {
            if (!list[i].LoadsField(AccessTools.Field(typeof(PlayerReputation), "maxMissions"))
                || !list[i + 4].LoadsField(AccessTools.Field(typeof(Port), nameof(Port.region)))
                || list[i + 5].opcode != OpCodes.Ldelem_I4)
            {
                continue;
            }

            // The nops keep the instruction count and any labels. The three instructions between
            // them still run, so MaxMissions receives what remains on the stack, including the
            // Port whose region was being read, instead of an array element.
            list[i].opcode = OpCodes.Nop;
            list[i].operand = null;
            list[i + 4].opcode = OpCodes.Nop;
            list[i + 4].operand = null;
            list[i + 5].opcode = OpCodes.Call;
            list[i + 5].operand = AccessTools.Method(typeof(MarketEntry.Reputations), "MaxMissions");
            ++count;
        }

        if (count != 1)
        {
            throw new System.InvalidOperationException("Mission acceptance limit hook changed");
        }

        return list;
    }
}
