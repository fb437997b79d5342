// Stand-in for the game's GPButtonPurchaseBoat: the button on a boat's sale sign that buys it.
public class GPButtonPurchaseBoat : GoPointerButton
{
}
