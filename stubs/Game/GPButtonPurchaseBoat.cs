// Stand-in for the game's GPButtonPurchaseBoat: the button on a boat's sale sign that buys it.
using UnityEngine;

public class GPButtonPurchaseBoat : GoPointerButton
{
    /// <summary>Buys the sign's boat or house for its price in gold, when the player has that much.</summary>
    public override void OnActivate()
    {
        base.OnActivate();
        PurchasableBoat boat = GetComponentInParent<PurchasableBoat>();
        if (!boat || boat.isPurchased() || PlayerGold.currency[(int)Currency.Gold] < boat.price) return;
        PlayerGold.currency[(int)Currency.Gold] -= boat.price;
        boat.Purchase();
    }
}
