using System;
using System.Collections.Generic;
using System.Linq;

namespace EconomyOverhaul;

/// <summary>
/// Reputation kept per account rather than per game region. regions.csv and ports.csv map each
/// port to an account; the native accounts live in the game's own reputation array, and the
/// Chronos account (the ownrep row) is kept in the save as chronosReputation. Levels 0 to 10 follow
/// from the points, and the gates (missions, distance, credit, rentals, offices) follow from the
/// levels. The transpilers on Mission.DeliverGood, EndMission and MissionDetailsUI.UpdateTexts call
/// DeliveryReward, SkipDuplicateReward, MissionPenalty and MaxMissions by name, so those keep their
/// signatures.
/// </summary>
internal static class Reputations
{
    /// <summary>Points at which each level starts, level 0 to 10.</summary>
    private static readonly int[] Starts = { 0, 10, 30, 60, 100, 160, 250, 380, 560, 800, 1100 };
    internal const int MaxLevel = 10;
    /// <summary>The largest Chronos balance a save may hold.</summary>
    private const int ChronosMost = 999999;

    /// <summary>The ownrep row's account, or the one past the native regions when no row is tagged.</summary>
    internal static int Chronos => Content.OwnAccount >= 0 ? Content.OwnAccount : Content.PortRegions;

    internal static int Account(Port port)
    {
        return port ? Rules.Account(port.portIndex, (int)port.region) : 0;
    }

    internal static int Account(IslandMarket market)
    {
        return market ? Account(market.GetPort()) : 0;
    }

    internal static int Points(int account)
    {
        if (account == Chronos) return World.State != null ? World.State.chronosReputation : 0;
        int[] native = PlayerReputation.GetSaveData();
        return native != null && account >= 0 && account < native.Length ? native[account] : 0;
    }

    /// <summary>
    /// The points at which a level starts; levels below 0 start at 0 and levels past the top at
    /// the top level's start.
    /// </summary>
    internal static int Required(int account, int level)
    {
        return Starts[Math.Max(0, Math.Min(MaxLevel, level))];
    }

    internal static int Level(int account)
    {
        int points = Points(account);
        int level = 0;
        while (level < MaxLevel && points >= Required(account, level + 1)) level++;
        return level;
    }

    /// <summary>Each distinct account once, with its level now.</summary>
    internal static Dictionary<int, int> Levels(IEnumerable<int> regions)
    {
        var levels = new Dictionary<int, int>();
        foreach (int account in regions.Distinct()) levels[account] = Level(account);
        return levels;
    }

    /// <summary>
    /// A loss at sea drops each account SinkingLevels below the level it had before the loss, to
    /// the start of that level. An account already at or below it keeps its points.
    /// </summary>
    internal static void Sink(Dictionary<int, int> levels)
    {
        foreach (KeyValuePair<int, int> kv in levels)
        {
            int target = Required(kv.Key, Math.Max(0, kv.Value - Rules.SinkingLevels));
            int points = Points(kv.Key);
            if (points > target) Change(target - points, kv.Key);
        }
    }

    internal static int PortLevel(Port port) => Level(Account(port));

    /// <summary>The number of missions the player may hold when accepting at this port.</summary>
    internal static int MaxMissions(Port port) => Rules.MaxMissions(PortLevel(port));

    /// <summary>
    /// How far mission destinations may lie from a port of this account: 100 at level 0, 75 more
    /// per level, and no limit from level 8.
    /// </summary>
    internal static float MaxDistance(int account)
    {
        int level = Level(account);
        return level >= 8 ? float.PositiveInfinity : 100f + 75f * level;
    }

    /// <summary>
    /// Native accounts go through the game's own ChangeReputation; the Chronos balance stays within
    /// 0 and the most a save may hold.
    /// </summary>
    internal static void Change(int amount, int account)
    {
        if (amount == 0) return;
        if (account == Chronos)
        {
            if (World.State == null) return;
            long next = (long)World.State.chronosReputation + amount;
            World.State.chronosReputation = (int)Math.Max(0, Math.Min(ChronosMost, next));
            return;
        }
        if (account < 0 || account >= Content.PortRegions) return;
        PlayerReputation.ChangeReputation(amount, (PortRegion)account);
    }

    /// <summary>The delivery reward goes to the destination's account, not the region the game passes.</summary>
    internal static void DeliveryReward(int amount, PortRegion ignored, Mission mission)
    {
        Port port = mission != null ? mission.destinationPort : null;
        Change(amount, port ? Account(port) : (int)ignored);
    }

    /// <summary>
    /// DeliverGood's second ChangeReputation repeats the reward that DeliveryReward already booked
    /// to the account, so it is dropped.
    /// </summary>
    internal static void SkipDuplicateReward(int amount, PortRegion ignored)
    {
    }

    /// <summary>An abandoned mission costs the account of the port that gave it.</summary>
    internal static void MissionPenalty(int amount, PortRegion ignored, Mission mission)
    {
        Port port = mission != null ? (mission.originPort ? mission.originPort : mission.destinationPort) : null;
        Change(amount, port ? Account(port) : (int)ignored);
    }
}
