// Stand-in for the game's log of one currency's transactions (an entry of DayLogs.dayLogs).
using System.Collections.Generic;

public class DayLog
{
    /// <summary>Each transaction: what it was for and the amount (negative when paid).</summary>
    public List<KeyValuePair<string, int>> transactions = new List<KeyValuePair<string, int>>();

    public void LogTransaction(int amount, TransactionCategory category)
    {
        transactions.Add(new KeyValuePair<string, int>(category.ToString(), amount));
    }

    public void LogTransaction(int amount, ShipItem item)
    {
        transactions.Add(new KeyValuePair<string, int>(item ? item.name : "", amount));
    }
}
