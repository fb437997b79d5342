// Stand-in for the game's GPButtonPortMissions: the button at a port that opens its market's trade book.
using System.Runtime.CompilerServices;

public class GPButtonPortMissions : GoPointerButton
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnActivate()
    {
        IslandMarket market = GetComponentInParent<IslandMarket>();
        if (market && EconomyUI.instance) EconomyUI.instance.OpenUI(market);
    }
}
