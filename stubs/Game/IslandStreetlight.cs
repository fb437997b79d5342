// Stand-in for the game's IslandStreetlight: a street lamp of an island, lit or dark by its manager, whose lamps it joins on its start.
using UnityEngine;

public class IslandStreetlight : MonoBehaviour
{
    public Material offMat;
    [SerializeField] private Material onMat;
    public IslandStreetlightsManager streetlightManager;

    private void Start()
    {
        if (streetlightManager) streetlightManager.streetlights.Add(this);
    }

    public void SetLight(bool on)
    {
        Renderer renderer = GetComponent<Renderer>();
        if (renderer) renderer.sharedMaterial = on ? onMat : offMat;
    }
}
