/*
 * Keeps the cargo records in step with destroyed ship items. A Harmony prefix captures the item's
 * instance id before the original runs, and the postfix marks it removed and prunes records that
 * no loan pledges.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul {

static class CargoRecords
{
	internal static CargoState Of(ShipItem item)
	{
		SaveablePrefab prefab = item ? item.GetComponent<SaveablePrefab>() : null;
		if (!prefab || !World.Cargo.TryGetValue(prefab.instanceId, out CargoState cargo)) return null;
		return cargo;
	}

	internal static void Destroyed(int id)
	{
		// Ids of 0 or below, including the prefix's 0 for skipped items, are ignored. Removed.Add
		// keeps each id once in removedCargo.
		if (id <= 0 || !World.Cargo.ContainsKey(id)) return;
		if (World.Removed.Add(id)) World.State.removedCargo.Add(id);
		Prune();
	}

	// Removed cargo leaves the record unless it still stands as a loan's pledge.
	internal static void Prune()
	{
		// ToArray snapshots the matches so that removing them does not disturb the enumeration.
		foreach (CargoState cargo in World.State.cargo.Where(c => World.Removed.Contains(c.id) && !c.loan).ToArray())
		{
			World.State.cargo.Remove(cargo);
			World.Cargo.Remove(cargo.id);
		}
	}
}

static class RetireCargoRecordPatch
{
	internal static void Prefix(ShipItem __instance, out int __state)
	{
		__state = 0;
		if (!World.Ready || World.Loading || GameState.currentlyLoading || World.SaveBlocked) return;
		SaveablePrefab prefab = __instance.GetComponent<SaveablePrefab>();
		if (prefab && prefab.GetParentObject() != -2 && prefab.GetParentObject() != -3)
			__state = prefab.instanceId;
	}

	internal static void Postfix(int __state, bool __runOriginal) { if (__runOriginal) CargoRecords.Destroyed(__state); }
}
}
