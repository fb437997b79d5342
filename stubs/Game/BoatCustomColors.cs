// Stand-in for the game's BoatCustomColors: a boat's paintable surfaces (renderers per area) and their plain and painted materials.
using UnityEngine;

public class BoatCustomColors : MonoBehaviour
{
    [SerializeField] private MeshRenderer[] trims;
    [SerializeField] private MeshRenderer[] mainHulls;
    [SerializeField] private MeshRenderer[] upperHulls;
    [SerializeField] private MeshRenderer[] roofs;
    [SerializeField] private MeshRenderer[] masts;
    [SerializeField] private MeshRenderer[] mainHullsExtra;
    [SerializeField] private Material initialTrimMat;
    [SerializeField] private Material initialMainHullMat;
    [SerializeField] private Material initialUpperHullMat;
    [SerializeField] private Material initialRoofMat;
    [SerializeField] private Material initialMastMat;
    [SerializeField] private Material initialMainHullExtraMat;
    [SerializeField] private Material paintedTrimMat;
    [SerializeField] private Material paintedMainHullMat;
    [SerializeField] private Material paintedUpperHullMat;
    [SerializeField] private Material paintedRoofMat;
    [SerializeField] private Material paintedMastMat;
    [SerializeField] private Material paintedMainHullExtraMat;
}
