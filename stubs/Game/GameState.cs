// Stand-in for the game's GameState: the global state of the running game (day, loading, the player's boat, mod save data).
using System.Collections.Generic;
using UnityEngine;

public static class GameState
{
    public static int day;
    public static bool playing;
    public static bool currentlyLoading;
    public static int loadingScenes;
    public static bool justStarted;
    public static bool justWokeUp;
    public static bool recovering;
    public static bool sleeping;
    public static bool inCursorMenu;
    public static Transform currentBoat;
    public static Transform currentHouse;
    public static Shipyard currentShipyard;
    public static int currentCurrency;
    public static float distanceToLand;
    public static int newGameRegion;
    public static Dictionary<string, string> modData = new Dictionary<string, string>();
}
