using System;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul;

// What a new game puts on the start ship: a worn canvas pack and the manual,
// both added to the starter set.

internal static class StartItems
{
    /// <summary>
    /// A spot in the start ship's local space, where deck is the local y the item rests on.
    /// </summary>
    internal struct Spot
    {
        internal float x;
        internal float z;
        internal float deck;

        internal Spot(float x, float z, float deck)
        {
            this.x = x;
            this.z = z;
            this.deck = deck;
        }
    }

    // By region, as the new game's region counts them; [0] the canvas pack, [1] the manual,
    // in the start ship's local space.
    internal static readonly Spot[][] Spots =
    {
        new[] { new Spot(-0.55f, -2.55f, 1.07f), new Spot(-0.45f, -3.55f, 1.16f) },
        new[] { new Spot( 0.55f,  1.00f, 1.10f), new Spot( 0.55f,  1.50f, 1.13f) },
        new[] { new Spot(-0.80f, -3.70f, 1.32f), new Spot(-0.80f, -3.10f, 1.32f) },
    };

    internal const float PackHealth = 20f;   // two days

    // a small clearance over the deck
    internal const float Lift = 0.005f;

    internal static void Add(StarterSet set)
    {
        // Spots is indexed by the region's enum value. A region outside it, or a set for another
        // region, adds nothing.
        int region = (int)GameState.newGameRegion;
        if (region < 0 || region >= Spots.Length || !set || set.region != GameState.newGameRegion)
        {
            return;
        }
        if (!set.starterBoat)
        {
            Plugin.Log?.LogWarning("Starting items: the starter set for " + GameState.newGameRegion + " has no start ship.");
            return;
        }

        Transform boat = set.starterBoat;
        // an inactive copy of the template, parented to the set and placed on the start ship
        GameObject Put(GameObject template, Spot spot, Quaternion turn, float bottom, string what)
        {
            if (!template)
            {
                return null;
            }
            // The copy is made beside the template and deactivated before it moves under the set,
            // so the move does not activate it.
            GameObject instance = UnityEngine.Object.Instantiate(template, template.transform.parent, false);
            instance.SetActive(false);
            instance.transform.SetParent(set.transform, false);
            instance.transform.rotation = boat.rotation * turn;
            // Subtracting bottom puts the collider's low face Lift above the deck. For example, a
            // manual without a collider sits at deck + 0.055 before the 15-unit rise.
            instance.transform.position = boat.TransformPoint(new Vector3(spot.x, spot.deck + Lift - bottom, spot.z)) + Vector3.up * 15f;
            Plugin.Log?.LogInfo($"Starting items: {what} in {set.name} at set-local {instance.transform.localPosition} (on {boat.name} at {spot.x}, {spot.deck}, {spot.z}).");
            return instance;
        }

        GameObject pack = WaterEntry.Tarps.PackTemplate;
        BoxCollider box = pack ? pack.GetComponent<BoxCollider>() : null;
        // the pack lies on the collider's thinnest axis; without a collider, on y
        int axis = !box ? 1
            : box.size.x <= box.size.y && box.size.x <= box.size.z ? 0
            : box.size.y <= box.size.z ? 1 : 2;
        // The thinnest axis is turned to the boat's up: z by Euler(270,0,0), x by Euler(0,0,90).
        // Ties favour x, then y.
        Quaternion packTurn = axis == 2
            ? Quaternion.Euler(270f, 0f, 0f)
            : axis == 0 ? Quaternion.Euler(0f, 0f, 90f) : Quaternion.identity;
        float packBottom = box ? box.center[axis] - box.size[axis] / 2f : 0f;
        GameObject canvas = Put(pack, Spots[region][0], packTurn, packBottom,
            $"canvas pack (health {PackHealth})");
        if (canvas)
        {
            // a worn pack
            canvas.GetComponent<ShipItem>().health = PackHealth;
        }

        // the manual lies flat; its bottom comes from the collider's z extent
        BoxCollider scroll = CargoManual.Template ? CargoManual.Template.GetComponent<BoxCollider>() : null;
        float scrollBottom = scroll ? scroll.center.z - scroll.size.z / 2f : -0.05f;
        Put(CargoManual.Template, Spots[region][1], Quaternion.Euler(270f, 0f, 0f), scrollBottom, "Cargo Damage Manual");
    }
}

[HarmonyPatch(typeof(StarterSet), nameof(StarterSet.InitiateStarterSet))]
internal static class StartItemsPatch
{
    /// <summary>
    /// Runs after the game builds the set. An exception is logged, and the game starts without the
    /// items.
    /// </summary>
    private static void Postfix(StarterSet __instance)
    {
        try
        {
            StartItems.Add(__instance);
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning("Starting items not added: " + e);
        }
    }
}
