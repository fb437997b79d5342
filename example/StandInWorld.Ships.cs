// The stand-in world's ships' parts (the lots are in StandInWorld.cs): the game's sail prefabs in the prefabs
// directory, and each ship at her own berth by port 0, her hull her size (hulls.csv length, beam and draft) with the
// player's walk collider, the embark trigger that puts the player and items aboard and the "Boat"-tagged capsule that
// sounds when she is struck, her rig (her customization and her parts with their options, her mast carrying the sails
// she was saved with, made from the directory's prefabs), her mooring ropes tied to her berth's front and back cleats,
// her momentum kept across a world shift, her items (the hold that caches them when she sinks), and her deck with its
// hatch cover, rail posts and, on a cabin hull, the roof.
using System.Globalization;
using System.Linq;
using UnityEngine;

public static partial class StandInWorld
{
    /// <summary>The game's own sails, prefabs 0 to 130; the sails of mods follow them.</summary>
    const int GameSails = 131;

    /// <summary>The sail prefabs, each at its prefab index: a painted sheet with its sail, its area and price.</summary>
    static GameObject[] Sails(GameObject holder) => Enumerable.Range(0, GameSails).Select(index =>
    {
        var sheet = Part("sail " + index, holder.transform);
        sheet.transform.localScale = new Vector3(0.05f, 4, 3);
        Object.DestroyImmediate(sheet.GetComponent<Collider>());
        var sail = sheet.AddComponent<Sail>();
        sail.prefabIndex = index;
        sail.sailName = "sail " + index;
        sail.sailArea = 40;
        Set(sail, "price", 300);
        return sheet;
    }).ToArray();

    static void Ship(GameObject ship, int saveNumber)
    {
        var row = Table("hulls.csv").First(r => r[1] == saveNumber.ToString(CultureInfo.InvariantCulture));
        float length = float.Parse(row[12], CultureInfo.InvariantCulture), beam = float.Parse(row[13], CultureInfo.InvariantCulture), draft = float.Parse(row[14], CultureInfo.InvariantCulture);
        // Her berth along the quay east of the market, bow to the north; her hull from her keel to her deck, as high
        // above the water as below it.
        ship.transform.localPosition = new Vector3(10 + 30 * saveNumber, 0, 0);
        var hull = ship.transform.Find("hull");
        hull.localScale = new Vector3(beam, 2 * draft, length);
        // Her bilge water on her hull's floor, from stem to stern.
        var water = ship.transform.Find("damage water");
        water.localScale = new Vector3(beam / 10, 1, length / 10);
        water.localPosition = new Vector3(0, -draft, 0);
        // The player's walk collider in her own frame, her hull's shape under it; her embark trigger over her from keel
        // to a head's height above her deck, leading onto it.
        var walk = new GameObject("walk collider").transform;
        walk.SetParent(ship.transform, false);
        var floor = new GameObject("hull player collider");
        floor.transform.SetParent(walk, false);
        floor.transform.localScale = hull.localScale;
        floor.AddComponent<MeshCollider>().sharedMesh = hull.GetComponent<MeshFilter>().sharedMesh;
        floor.AddComponent<HullPlayerCollider>();
        var embark = new GameObject("embark collider") { tag = "EmbarkColPlayer" };
        embark.transform.SetParent(ship.transform, false);
        var trigger = embark.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.center = new Vector3(0, 1.5f, 0);
        trigger.size = new Vector3(beam, 2 * draft + 3, length);
        embark.AddComponent<BoatEmbarkCollider>().walkCollider = walk;
        var body = new GameObject("hull collider");
        body.tag = "Boat";
        body.transform.SetParent(ship.transform, false);
        var capsule = body.AddComponent<CapsuleCollider>();
        capsule.radius = beam / 2;
        capsule.height = length;
        capsule.direction = 2;
        body.AddComponent<BoatImpactSoundsCollider>();

        // Her rig: one part, the mast standing on her deck, and her saved sail on it.
        var refs = ship.GetComponent<BoatRefs>();
        var option = new GameObject("mast option").AddComponent<BoatPartOption>();
        option.optionName = "mast";
        option.transform.SetParent(ship.transform, false);
        option.transform.localPosition = new Vector3(0, draft, 0);
        refs.masts[0].transform.SetParent(option.transform, false);
        ship.AddComponent<BoatCustomParts>().availableParts.Add(new BoatPart { partOptions = { option } });
        ship.AddComponent<SaveableBoatCustomization>().LoadData(new SaveBoatCustomizationData
        {
            partActiveOptions = { 0 },
            sails = { new SaveSailData { prefabIndex = 0, mastIndex = 0, installHeight = 1, health = 100, minAngle = -60, maxAngle = 60, scaleY = 1, scaleZ = 1 } }
        });

        // Her ropes tied to her berth's cleats on the quay beside her bow and her stern.
        var ropes = ship.AddComponent<BoatMooringRopes>();
        ropes.ropes = new[] { 1, -1 }.Select(end =>
        {
            var at = new Vector3(beam / 2, draft, end * (length / 2 - 1));
            var cleat = Part(end > 0 ? "berth cleat (front)" : "berth cleat (back)", ship.transform.parent.parent).AddComponent<GPButtonDockMooring>();
            cleat.transform.position = ship.transform.TransformPoint(at + Vector3.right);
            cleat.spring = cleat.gameObject.AddComponent<SpringJoint>();
            if (end > 0) ropes.mooringFront = cleat.transform; else ropes.mooringBack = cleat.transform;
            var rope = new GameObject(end > 0 ? "mooring rope (front)" : "mooring rope (back)");
            rope.transform.SetParent(ship.transform, false);
            rope.transform.localPosition = at;
            var pickup = rope.AddComponent<PickupableBoatMooringRope>();
            rope.AddComponent<Rigidbody>();
            pickup.MoorTo(cleat);
            return pickup;
        }).ToArray();

        ship.AddComponent<ShiftingRigidbody>();
        ship.AddComponent<BoatLocalItems>();
        // Her deck over the hold, the hatch cover amidships, three rail posts a side standing from her deck to a cabin
        // roof's height (a tarp tied to them lies over the crates on her deck), and a cabin's roof aft.
        var deck = Part("deck", ship.transform).transform;
        deck.localPosition = new Vector3(0, draft, 0);
        deck.localScale = new Vector3(beam, 0.1f, length);
        var hatch = Part("hatch cover", ship.transform).transform;
        hatch.localPosition = new Vector3(0, draft + 0.1f, length / 5);
        hatch.localScale = new Vector3(beam / 2, 0.1f, length / 8);
        foreach (int side in new[] { -1, 1 })
            foreach (int place in new[] { -1, 0, 1 })
            {
                var post = Part("rail post", ship.transform).AddComponent<GoPointerButton>().transform;
                post.localPosition = new Vector3(side * (beam / 2 - 0.1f), draft + 1.15f, place * (length / 2 - 0.5f));
                post.localScale = new Vector3(0.1f, 2.2f, 0.1f);
            }
        if (row[11] != "cabin") return;
        var roof = Part("roof", ship.transform).transform;
        roof.localPosition = new Vector3(0, draft + 2.2f, -length / 3);
        roof.localScale = new Vector3(beam, 0.1f, length / 3);
    }
}
