// Stand-in for the game's EconomyUIButton: a button of the trade book (a good in the list, buy or sell) with its label and colour.
using UnityEngine;

public class EconomyUIButton : GoPointerButton
{
    public int index;
    private TextMesh text;

    /// <summary>A good's row (its index the good's, from 1) shows that good's page in the open book.</summary>
    public override void OnActivate()
    {
        EconomyUI ui = GetComponentInParent<EconomyUI>();
        if (index <= 0 || !ui || !ui.uiActive) return;
        ui.currentSelectedGood = index;
        ui.RefreshPage();
    }

    public void SetButtonMaterial(Material material)
    {
        MeshRenderer renderer = GetComponent<MeshRenderer>();
        if (renderer) renderer.sharedMaterial = material;
    }
}
