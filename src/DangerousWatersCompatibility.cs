using HarmonyLib;
using System;
using System.Linq;

namespace EconomyOverhaul
{
    /// <summary>Dangerous Waters plunder takes the sunken ship's own cargo, including goods whose sale
    /// the bank financed. In that bracket a sinking ship without a player is a loss for the
    /// bank, not a repayment. Any other sinking is unchanged, as is the player's share.</summary>
    internal static class DangerousWatersCompatibility
    {
        internal const string Guid = "com.roy.dangerouswaters";

        internal static void Install(Harmony harmony)
        {
            // Found by name among the loaded assemblies, so no reference to that mod is needed;
            // without it nothing is patched.
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("DangerousWaters.Plunder", false))
                .FirstOrDefault(t => t != null);
            if (type == null) return;
            // The overload taking a single int.
            var method = AccessTools.Method(type, "TakeCargo", new[] { typeof(int) });
            if (method == null)
            {
                Plugin.Log?.LogWarning("Dangerous Waters plunder compatibility unavailable: Plunder.TakeCargo changed.");
                return;
            }
            harmony.Patch(method,
                prefix: new HarmonyMethod(typeof(DangerousWatersCompatibility), nameof(Begin)),
                finalizer: new HarmonyMethod(typeof(DangerousWatersCompatibility), nameof(End)));
            Plugin.Log?.LogInfo("Dangerous Waters: financed cargo a boarding party takes counts as lost with a sinking.");
        }

        private static void Begin() => Loans.BeginPlunder();
        /// <summary>
        /// A finalizer runs even when TakeCargo throws, so EndPlunder always pairs with
        /// BeginPlunder. Returning the exception rethrows it; null means none was thrown.
        /// </summary>
        private static Exception? End(Exception? __exception)
        {
            Loans.EndPlunder();
            return __exception;
        }
    }
}
