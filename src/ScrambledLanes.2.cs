using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace EconomyOverhaul
{
    // Scrambled lanes: the lane map is built off the game's thread and taken
    // up again on the game's thread.

    internal static class ScrambledLanes
    {
        private static int generation;
        private static ScrambledMap finished, ready, last;
        private static string failure, asked;
        internal static bool Running { get; private set; }
        internal static float RequestedAt { get; private set; } = -1f;
        internal static float ReadyAt { get; private set; } = -1f;
        internal static string Failure => failure;

        internal static void Cancel()
        {
            // Bumping the generation makes any running build stop and keeps its result from being
            // published.
            Interlocked.Increment(ref generation);
            ready = null;
            failure = null;
            Running = false;
            ReadyAt = RequestedAt = -1f;
            asked = null;
        }

        internal static void Request(ScrambledInput input)
        {
            // A repeated request for the same input keeps the routes already
            // asked for, while they are running or ready.
            if (asked != null && asked == input.Key && (Running || ready != null))
            {
                Plugin.Log?.LogInfo("Scrambled lanes: asked again for the same islands' places: the routes asked for "
                    + (Time.realtimeSinceStartup - RequestedAt).ToString("F1")
                    + " s ago are kept.");
                return;
            }
            Cancel();
            asked = input.Key;
            RequestedAt = Time.realtimeSinceStartup;
            // Only maps taken up through Ready become the last map, so a build that was never read
            // is never reused.
            if (last != null && last.Key == input.Key)
            {
                // The islands lie as they did: the last map still stands.
                ready = last;
                ReadyAt = RequestedAt;
                Plugin.Log?.LogInfo("Scrambled lanes: the islands lie as in the last map made this session: its routes are taken again.");
                return;
            }
            // Read after Cancel, so this request owns the new generation.
            int gen = Volatile.Read(ref generation);
            Running = true;
            // Taken here on the game's thread, before the worker starts.
            var vanilla = VisibleTraderEntry.LaneMap.VanillaHarbours;
            new Thread(() => Run(input, vanilla, gen)) { IsBackground = true, Name = "EconomyOverhaul scrambled lanes", Priority = ThreadPriority.BelowNormal }.Start();
        }
        private static void Run(ScrambledInput input, IReadOnlyDictionary<int, TraderHarbour> vanilla, int gen)
        {
            try
            {
                // The builder polls this to stop early once a newer request or a cancel has come.
                var built = ScrambleBuilder.Build(input, vanilla, () => Volatile.Read(ref generation) != gen);
                // Stamped so Ready can tell a map of an older request from one of the current
                // request.
                built.Generation = gen;
                if (Volatile.Read(ref generation) == gen) Interlocked.Exchange(ref finished, built);
            }
            catch (OperationCanceledException) { /* a newer request */ }
            catch (Exception e)
            {
                if (Volatile.Read(ref generation) == gen) Interlocked.Exchange(ref failure, e.ToString());
            }
        }

        // Read on the game's thread; a finished map of the current request
        // becomes the ready one and is kept until the next cancel.
        internal static ScrambledMap Ready
        {
            get
            {
                // Exchange takes the finished map exactly once, even if the worker publishes at
                // the same moment.
                var f = Interlocked.Exchange(ref finished, null);
                if (f != null && f.Generation == Volatile.Read(ref generation))
                {
                    ready = last = f;
                    Running = false;
                    ReadyAt = Time.realtimeSinceStartup;
                    foreach (var line in f.Log) Plugin.Log?.LogInfo(line);
                }
                // A failed build stops Running, so the next Request starts over instead of waiting
                // on it.
                if (Running && failure != null) Running = false;
                return ready;
            }
        }
    }
}
