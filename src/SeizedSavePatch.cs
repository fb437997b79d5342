using System;
using System.Collections.Generic;
using System.Linq;

namespace EconomyOverhaul
{
    /// <summary>
    /// Around each step of the game's save (Hooks, DoSaveGame's MoveNext): a seized pledge that
    /// still reads as the player's while its move is under way is written unowned, and given back
    /// afterwards so the move can finish. A seized pledge that reads as owned with no move running
    /// was bought back, and leaves the seized list.
    /// </summary>
    internal static class SeizedSavePatch
    {
        internal static void Prefix(out List<SaveableObject> __state)
        {
            __state = null;
            if (!World.Ready || World.State == null || World.State.seized.Count == 0) return;
            foreach (var s in World.State.seized.ToArray())
            {
                var b = Pledges.Find(s.pledge);
                if (!b || !Pledges.Owned(b)) continue;
                if (!ForcedMove.Busy)
                {
                    World.State.seized.Remove(s);
                    continue;
                }
                var saved = b.GetComponent<SaveableObject>();
                if (!saved || !saved.extraSetting) continue;
                saved.extraSetting = false;
                (__state ?? (__state = new List<SaveableObject>())).Add(saved);
            }
        }

        /// <summary>Gives the flags back whether or not the step threw; the exception passes on unchanged.</summary>
        internal static Exception Finalizer(Exception __exception, List<SaveableObject> __state)
        {
            if (__state != null)
                foreach (var saved in __state.Where(s => s)) saved.extraSetting = true;
            return __exception;
        }
    }
}
