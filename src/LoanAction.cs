using System;
using UnityEngine;

namespace EconomyOverhaul
{
  /// <summary>A button on the loan prop. Activating it calls the action unless it
  /// is unclickable.</summary>
  public sealed class LoanAction : GoPointerButton
  {
    internal System.Action action;
    internal Material ownedMaterial;
    internal Mesh ownedMesh;

    /// <summary>
    /// Does nothing when there is no material or it has no _Color property.
    /// </summary>
    internal void SetTint(Color tint)
    {
      if (ownedMaterial && ownedMaterial.HasProperty("_Color")) ownedMaterial.color = tint;
    }

    public override void OnActivate()
    {
      if (!unclickable) action?.Invoke();
    }

    /// <summary>
    /// This button owns the material and mesh, so they are destroyed together with it.
    /// </summary>
    private void OnDestroy()
    {
      if (ownedMaterial) Destroy(ownedMaterial);
      if (ownedMesh) Destroy(ownedMesh);
    }
  }
}
