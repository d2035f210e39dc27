// Stand-in for Sailwind's money: PlayerGold (the purse, by currency; index 2 is Aestrin crowns), DayLogs and TransactionCategory.
using System.Collections.Generic;
using UnityEngine;

public static class PlayerGold
{
    public static int[] currency = new int[3];
    public static string[] currencyNames = { "Lions", "Dragons", "Crowns" };

    public static string GetCurrencyName(int index)
    {
        return index >= 0 && index < currencyNames.Length ? currencyNames[index] : "";
    }
}

public enum TransactionCategory
{
    other,
}

// The day's takings and spendings in one currency, by category.
public class DayLog
{
    public int day = -1;
    public readonly Dictionary<TransactionCategory, int> totals = new Dictionary<TransactionCategory, int>();

    public void LogTransaction(int amount, TransactionCategory category)
    {
        if (day != GameState.day)
        {
            day = GameState.day;
            totals.Clear();
        }
        totals.TryGetValue(category, out int sum);
        totals[category] = sum + amount;
    }
}

// A day log for each currency.
public class DayLogs : MonoBehaviour
{
    public static DayLogs instance;

    public DayLog[] dayLogs = { new DayLog(), new DayLog(), new DayLog() };

    private void Awake()
    {
        instance = this;
    }
}
