// Stand-in for the game's BoatLadder: a ladder that, clicked, lifts the player to its top.
using System.Runtime.CompilerServices;
using UnityEngine;

public class BoatLadder : GoPointerButton
{
    public float height;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnActivate()
    {
        GameObject player = GameObject.FindWithTag("PlayerController");
        if (player) player.transform.position = transform.position + transform.up * height;
    }
}
