using System;

namespace EconomyOverhaul
{
    /// <summary>
    /// Around the pointer's late update: a braced pole is no wall item, so its wall attachment is
    /// taken off while the game places the held item and aims it, and put back after, even when
    /// the update throws. After it, the braced pole is laid in its braced pose, or let go once the
    /// pointer no longer holds it.
    /// </summary>
    internal static class PoleBracePointerPatch
    {
        private static ShipItem unattached;

        internal static void Prefix(GoPointer __instance)
        {
            unattached = null;
            ShipItem pole = PoleBrace.Braced;
            if (!pole || !__instance || !ReferenceEquals(__instance.GetHeldItem(), pole) || !pole.wallAttachment) return;
            pole.wallAttachment = false;
            unattached = pole;
        }

        internal static void Postfix()
        {
            Restore();
            ShipItem pole = PoleBrace.Braced;
            if (ReferenceEquals(pole, null)) return;
            if (!pole || !pole.held) PoleBrace.Release();
            else PoleBrace.Laid();
        }

        internal static Exception Finalizer(Exception __exception)
        {
            Restore();
            return __exception;
        }

        private static void Restore()
        {
            if (unattached) unattached.wallAttachment = true;
            unattached = null;
        }
    }
}
