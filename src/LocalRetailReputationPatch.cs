using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace EconomyOverhaul;

/// <summary>
/// A shop's price reads the player's reputation by its port's game region; the read becomes the
/// points of the port's account, the same rewrite as the port dude's queries.
/// </summary>
internal static class LocalRetailReputationPatch
{
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        return PortReputationQueriesPatch.Redirect(instructions, __originalMethod);
    }
}
