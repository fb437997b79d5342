// Stand-in for the game's Currency: which of the player's currencies is meant (an index into PlayerGold.currency).
public enum Currency
{
    Coppers
}
