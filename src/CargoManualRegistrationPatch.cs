/*
 * Harmony prefix on a PrefabsDirectory method that passes the directory to CargoManual.Register.
 */
namespace EconomyOverhaul;

internal static class CargoManualRegistrationPatch
{
    internal static void Prefix(PrefabsDirectory __instance) => CargoManual.Register(__instance);
}
