// Stand-in for the game's Currency: which of the player's currencies is meant (an index into PlayerGold.currency),
// named by its coin.
public enum Currency
{
    Crowns,
    Shells,
    Marks,
    Gold
}
