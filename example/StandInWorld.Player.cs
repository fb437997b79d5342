// The stand-in world's player, sea and weather (the rest of the world is in StandInWorld.cs and StandInWorld.Scene.cs):
// the player with his body, his eyes (the main camera with its outline effect) and the pointer he holds and aims items
// with, standing where a new game puts him, on the start ship; the sea a metre under the quays; and the weather of the
// regions with a storm out at sea.
using UnityEngine;

public static partial class StandInWorld
{
    /// <summary>The sea's level: a metre under the quays, whose tops stand at 0.</summary>
    public const float SeaLevel = -1;

    /// <summary>The start ship's deck, above her origin, where a new game puts the player.</summary>
    const float Deck = 1.1f;

    /// <summary>The player as the game's scene holds him: his body (the character controller, tagged Player, two
    /// metres tall from his feet at its origin) with his crouch (on Ctrl) and the embarker that boards him onto decks; the
    /// observer mirror where he stands; his eyes, the camera rig with the main camera, which draws the outlines; and
    /// under it his pointer with its placement preview, drawn in its own paint. Each starter set is the spot on its
    /// start ship's deck that a new game moves him to. Then the sea, and the weather with its regions and its
    /// storms.</summary>
    static void PlayerAndWeather(StarterSet[] sets, int regions)
    {
        var body = new GameObject("player") { tag = "Player" };
        var controller = body.AddComponent<CharacterController>();
        controller.center = Vector3.up;
        Refs.charController = controller;
        Set(body.AddComponent<PlayerCrouching>(), "crouchInput", InputName.CROUCH);
        GameInput.keyCodes[InputName.CROUCH] = new[] { KeyCode.LeftControl, KeyCode.RightControl };
        body.AddComponent<PlayerEmbarkerNew>();
        Refs.observerMirror = new GameObject("observer mirror");
        Refs.observerMirror.transform.SetParent(body.transform, false);
        Refs.ovrCameraRig = new GameObject("camera rig").transform;
        Refs.ovrCameraRig.SetParent(body.transform, false);
        Refs.ovrCameraRig.localPosition = new Vector3(0, 1.7f, 0);
        var eyes = new GameObject("main camera") { tag = "MainCamera" };
        eyes.transform.SetParent(Refs.ovrCameraRig, false);
        eyes.AddComponent<Camera>();
        eyes.AddComponent<cakeslice.OutlineEffect>();
        var pointer = new GameObject("pointer").AddComponent<GoPointer>();
        pointer.transform.SetParent(eyes.transform, false);
        var targeter = new GameObject("targeter").AddComponent<GoPointerTargeter>();
        targeter.transform.SetParent(pointer.transform, false);
        Set(targeter, "targeterMaterial", Paint());
        foreach (var set in sets) set.transform.position = set.starterBoat.TransformPoint(0, Deck, 0);

        new GameObject("ocean").AddComponent<Crest.OceanRenderer>().transform.position = Vector3.up * SeaLevel;
        // The weather of the region the player is in (the start's), the storms reaching their range past their radius.
        var weather = new GameObject("weather").AddComponent<Weather>();
        for (int region = 0; region < regions; region++)
        {
            var settings = new GameObject("weather region " + region).AddComponent<WeatherRegion>();
            settings.transform.SetParent(weather.transform, false);
            settings.stormRange = 1500;
            if (region == GameState.newGameRegion) weather.currentRegion = settings;
        }
        // A wandering storm out at sea north of the hub, clear of the islands.
        var storm = new GameObject("wandering storm").AddComponent<WanderingStorm>();
        storm.transform.SetParent(Refs.shiftingWorld, false);
        storm.transform.localPosition = new Vector3(0, 0, 4000);
        storm.active = true;
        Set(weather.gameObject.AddComponent<WeatherStorms>(), "storms", new[] { storm });
    }
}
