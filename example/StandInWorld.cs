// The least world the plug-in's jobs need, as the game would have loaded it.
public static class StandInWorld
{
    public static void Build()
    {
    }
}
