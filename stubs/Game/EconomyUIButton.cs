// Stand-in for the game's EconomyUIButton: a button of the trade book (a good in the list, buy or sell) with its label and colour.
using UnityEngine;

public class EconomyUIButton : GoPointerButton
{
    public int index;
    private TextMesh text;

    public void SetButtonMaterial(Material material)
    {
        MeshRenderer renderer = GetComponent<MeshRenderer>();
        if (renderer) renderer.sharedMaterial = material;
    }
}
