// Stand-in for the game's DayLogs: the player's account book, one log of transactions per currency.
using UnityEngine;

public class DayLogs : MonoBehaviour
{
    public static DayLogs instance;
    public DayLog[] dayLogs;

    private void Awake()
    {
        instance = this;
    }
}
