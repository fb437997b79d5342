// The stand-in world's shipyards and the game's own boats (the rest of the world is in StandInWorld.cs and
// StandInWorld.Scene.cs): each region's shipyard on its capital's island, under the name the plug-in knows it by,
// with the region's sails (from the directory's sail prefabs) and colours, the game's lists as the plug-in keeps
// them; and one of the game's NPC boats, sailing round off the hub with her helmsman at the wheel.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EconomyOverhaul;
using UnityEngine;

public static partial class StandInWorld
{
    static void Yards(List<string[]> ports)
    {
        var kept = typeof(Plugin).Assembly.GetType("EconomyOverhaul.WharfSpots");
        int[][] List(string name) => (int[][])kept.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        int[][] sails = List("Sails"), colours = List("Colours");
        var directory = PrefabsDirectory.instance.sails;
        for (int region = 0; region < Rules.YardSources.Length; region++)
        {
            var capital = Port.ports[int.Parse(ports.First(p => int.Parse(p[3]) == region && p[6] == "capital")[0])];
            var go = new GameObject(Rules.YardSources[region]);
            // The yard wakes once its lists are set.
            go.SetActive(false);
            go.transform.SetParent(capital.transform.parent, false);
            go.transform.localPosition = new Vector3(-20, 0, -40);
            var yard = go.AddComponent<Shipyard>();
            yard.region = region;
            yard.sailPrefabs = sails[region].Where(i => i < directory.Length && directory[i]).Select(i => directory[i]).ToArray();
            yard.availableSailColors = (int[])colours[region].Clone();
            go.SetActive(true);
        }
        NpcBoat();
    }

    /// <summary>An NPC boat of the game's, listed with the save manager: her hull, sailing round a circle of some 230 m
    /// north of the hub, and her helmsman (his model, with his painted skin on the one bone it hangs from).</summary>
    static void NpcBoat()
    {
        var boat = new GameObject("npc boat");
        boat.transform.SetParent(Refs.shiftingWorld, false);
        boat.transform.localPosition = new Vector3(0, 0, 800);
        boat.transform.localRotation = Quaternion.Euler(0, 90, 0);
        var crew = boat.AddComponent<NPCBoatController>();
        crew.speed = 4;
        crew.turnRate = 1;
        Part("hull", boat.transform).transform.localScale = new Vector3(3, 1, 10);
        var model = Part("helmsman", boat.transform);
        model.transform.localPosition = new Vector3(0, 1.5f, -4);
        model.AddComponent<NPCAnimations>();
        var skin = new GameObject("body").AddComponent<SkinnedMeshRenderer>();
        skin.transform.SetParent(model.transform, false);
        skin.sharedMesh = model.GetComponent<MeshFilter>().sharedMesh;
        skin.sharedMaterial = Paint();
        skin.bones = new[] { model.transform };
        Set(SaveLoadManager.instance, "npcBoats", new[] { crew });
    }
}
