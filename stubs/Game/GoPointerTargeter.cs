// Stand-in for the game's GoPointerTargeter: the placement preview the pointer shows for a held item.
using UnityEngine;

public class GoPointerTargeter : MonoBehaviour
{
    private bool targeterActive;
    private Material targeterMaterial;
    private Vector3 targeterPosition;
    private Quaternion targeterRotation;
    private Mesh targeterMesh;

    public void DisplayTargeter(Vector3 position, Quaternion rotation, Mesh mesh)
    {
        targeterActive = true;
        targeterPosition = position;
        targeterRotation = rotation;
        targeterMesh = mesh;
    }
}
