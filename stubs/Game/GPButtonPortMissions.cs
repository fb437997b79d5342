// Stand-in for the game's GPButtonPortMissions: the button at a port that opens its market's trade book.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GPButtonPortMissions : GoPointerButton
{
    // The market the button was set up for; a copy placed elsewhere (the office's book) keeps it.
    [SerializeField] private IslandMarket market;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnActivate()
    {
        if (!market) market = GetComponentInParent<IslandMarket>();
        if (market && EconomyUI.instance) EconomyUI.instance.OpenUI(market);
    }
}
