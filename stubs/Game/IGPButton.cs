// Stand-in for the game's IGPButton: something the pointer can activate.
public interface IGPButton
{
    void Activate();
}
