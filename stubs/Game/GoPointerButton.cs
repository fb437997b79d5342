// Stand-in for the game's GoPointerButton: anything the player's pointer can look at, click (OnActivate) or alt-click (OnAltActivate).
using System.Runtime.CompilerServices;
using UnityEngine;

public class GoPointerButton : MonoBehaviour
{
    public string description;
    public string lookText;
    public bool unclickable;
    public bool enableRedOutline;
    private bool lookedAt;
    private bool clicked;

    public bool IsLookedAt() { return lookedAt; }

    /// <summary>Set by the pointer while it rests on this button.</summary>
    public void SetLookedAt(bool looked) { lookedAt = looked; }

    public virtual void OnActivate()
    {
        clicked = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnAltActivate(GoPointer activatingPointer)
    {
    }

    public void Unclick()
    {
        clicked = false;
    }
}
