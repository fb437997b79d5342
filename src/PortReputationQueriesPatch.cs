using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace EconomyOverhaul;

/// <summary>
/// The port dude reads the player's reputation by the port's game region,
/// PlayerReputation.GetSaveData()[(int)port.region]. Each such read becomes the points of the
/// port's account, so the mission list answers to the account Reputations keeps (the Chronos
/// account included, which the game's array has no slot for).
/// </summary>
internal static class PortReputationQueriesPatch
{
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        return Redirect(instructions, __originalMethod);
    }

    /// <summary>The points of the account a port belongs to.</summary>
    internal static int AccountPoints(Port port) => Reputations.Points(Reputations.Account(port));

    /// <summary>
    /// Finds each GetSaveData call followed, with no other such call between, by a Port.region
    /// load and ldelem.i4. The call and the region load become nops, so the Port stays on the
    /// stack, and the element load becomes a call to AccountPoints. No match at all throws, so a
    /// changed game method fails the patch instead of keeping the region lookup.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Redirect(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        List<CodeInstruction> code = instructions.ToList();
        MethodInfo saveData = AccessTools.Method(typeof(PlayerReputation), nameof(PlayerReputation.GetSaveData));
        FieldInfo region = AccessTools.Field(typeof(Port), nameof(Port.region));
        MethodInfo points = AccessTools.Method(typeof(PortReputationQueriesPatch), nameof(AccountPoints));
        int count = 0;
        for (int i = 0; i < code.Count; i++)
        {
            if (!code[i].Calls(saveData)) continue;
            for (int j = i + 1; j + 1 < code.Count && !code[j].Calls(saveData); j++)
            {
                if (!code[j].LoadsField(region) || code[j + 1].opcode != OpCodes.Ldelem_I4) continue;
                code[i].opcode = OpCodes.Nop;
                code[i].operand = null;
                code[j].opcode = OpCodes.Nop;
                code[j].operand = null;
                code[j + 1].opcode = OpCodes.Call;
                code[j + 1].operand = points;
                count++;
                break;
            }
        }
        if (count == 0)
            throw new InvalidOperationException("Reputation query hook does not match " + (original != null ? original.DeclaringType?.Name + "." + original.Name : "this game version"));
        return code;
    }
}
