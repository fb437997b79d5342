using System;
using System.Linq;

namespace EconomyOverhaul;

/// <summary>
/// While an exchange box's openUI click runs, Location holds the port the box stands at, so the
/// booth opened by that click knows whose fee applies. The finalizer puts back what was there.
/// </summary>
internal static class FxBoothLocationPatch
{
    internal static int? Location;

    internal static void Prefix(CurrencyExchangeUIButton __instance, out int? __state)
    {
        __state = Location;
        if (Fields.Get<object>(__instance, "function").ToString() != "openUI") return;
        PortDude dude = __instance.GetComponentInParent<PortDude>();
        Port port = dude && Port.ports != null ? Port.ports.FirstOrDefault(p => p && p.GetDude() == dude) : null;
        if (!port) port = __instance.GetComponentInParent<Port>();
        // An office's treasury chest stands at its house's port.
        if (!port && OfficeBox.Opening) port = Office.PortOf(OfficeBox.HouseOf(OfficeBox.Opening));
        Location = port ? port.portIndex : (int?)null;
    }

    internal static Exception Finalizer(Exception __exception, int? __state)
    {
        Location = __state;
        return __exception;
    }
}
