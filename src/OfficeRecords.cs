/*
 * Keeps a ledger of treasury entries in the save's office state as five arrays of equal length.
 * Add either folds an entry into a row from the same day or appends a new row, then trims that
 * region. Of reads one region with the newest entry first, and Clear drops one region or every
 * region. Each change reads the arrays into Record objects through List and writes new arrays back
 * through Store.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EconomyOverhaul
{
    // What the treasury has recorded about itself, kept by the save: the day, the treasury,
    // the kind, the coin and the amount of each entry. Past the newest 40 entries of a region
    // the oldest are dropped as more are made. The rows are stored as parallel arrays,
    // replaced whole.

    internal static class OfficeRecords
    {
        /// <summary>
        /// Limit applies per region as given by Office.Region, not per treasury.
        /// </summary>
        internal const int PerRegion = 40;

        internal static readonly string[] Names =
        {
            "Deposit", "Withdrawal", "Clerk's wages", "Wages paid", "Maintenance fees",
            "Trip shares", "Ship dismissed", "Removed: mod missing"
        };

        // Wages, fees and trip shares of the same day, treasury and coin fold into one row;
        // the other kinds read one row apiece.
        private static bool Merges(RecordKind k)
        {
            return k == RecordKind.Wages || k == RecordKind.Fees || k == RecordKind.Trip;
        }

        internal static void Add(int house, RecordKind kind, int coin, long amount)
        {
            OfficeState s = World.State?.office;
            // Without office state, or for a zero amount, nothing is recorded.
            if (s == null || amount == 0)
            {
                return;
            }

            int day = GameState.day;
            int n = s.recDay?.Length ?? 0;
            // Arrays that are null or of unequal length are wiped, so the ledger starts again from
            // empty.
            if (s.recHouse == null || s.recKind == null || s.recCoin == null || s.recAmount == null
                || s.recHouse.Length != n || s.recKind.Length != n || s.recCoin.Length != n
                || s.recAmount.Length != n)
            {
                Clear(s);
                n = 0;
            }

            if (Merges(kind))
            {
                // Scans back from the end only while rows are from today. With days [5, 6, 6] and
                // today 6, it checks the last two rows and stops at the day-5 row.
                for (int i = n - 1; i >= 0 && s.recDay[i] == day; i--)
                {
                    if (s.recHouse[i] == house && s.recKind[i] == (int)kind && s.recCoin[i] == coin)
                    {
                        // Sums saturate instead of wrapping, so 2,000,000,000 plus 500,000,000
                        // stays at int.MaxValue.
                        s.recAmount[i] = Clamp((long)s.recAmount[i] + amount);
                        return;
                    }
                }
            }

            List<Record> l = List(s);
            l.Add(new Record
            {
                Day = day,
                House = house,
                Kind = (int)kind,
                Coin = coin,
                Amount = Clamp(amount),
            });

            int region = Office.Region(house);
            int count = l.Count(r => Office.Region(r.House) == region);
            // Removes this region's rows from the front, which holds the oldest, until only 40 are
            // left. With 41, only the first matching row goes. The i-- keeps the index on the row
            // that moved into the removed slot, and rows of other regions are never touched.
            for (int i = 0; i < l.Count && count > PerRegion; i++)
            {
                if (Office.Region(l[i].House) == region)
                {
                    l.RemoveAt(i--);
                    count--;
                }
            }

            Store(s, l);
        }

        internal static List<Record> Of(int region)
        {
            // Rows are stored oldest first, so Reverse puts the newest first.
            return World.State?.office is OfficeState s
                ? List(s).Where(r => Office.Region(r.House) == region).Reverse().ToList()
                : new List<Record>();
        }

        // Drops the entries of one region, or of all regions when the region is negative.
        internal static void Clear(int region)
        {
            OfficeState s = World.State?.office;
            if (s == null)
            {
                return;
            }

            // With a negative region the filter keeps no rows, so every row is dropped.
            Store(s, List(s).Where(r => region >= 0 && Office.Region(r.House) != region).ToList());
        }

        private static int Clamp(long v)
        {
            return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, v));
        }

        private static void Clear(OfficeState s)
        {
            s.recDay = new int[0];
            s.recHouse = new int[0];
            s.recKind = new int[0];
            s.recCoin = new int[0];
            s.recAmount = new int[0];
        }

        private static List<Record> List(OfficeState s)
        {
            var l = new List<Record>();
            int n = s.recDay?.Length ?? 0;
            // A null array gives a null length, which never equals n, so any mismatch yields an
            // empty list.
            if (s.recHouse?.Length != n || s.recKind?.Length != n || s.recCoin?.Length != n
                || s.recAmount?.Length != n)
            {
                return l;
            }
            for (int i = 0; i < n; i++)
            {
                l.Add(new Record { Day = s.recDay[i], House = s.recHouse[i], Kind = s.recKind[i],
                    Coin = s.recCoin[i], Amount = s.recAmount[i] });
            }
            return l;
        }

        private static void Store(OfficeState s, List<Record> l)
        {
            // New arrays are built from the same list, so their lengths always match.
            s.recDay = l.Select(r => r.Day).ToArray();
            s.recHouse = l.Select(r => r.House).ToArray();
            s.recKind = l.Select(r => r.Kind).ToArray();
            s.recCoin = l.Select(r => r.Coin).ToArray();
            s.recAmount = l.Select(r => r.Amount).ToArray();
        }

        internal sealed class Record
        {
            internal int Day;
            internal int House;
            /// <summary>
            /// Holds RecordKind as its int value, as Add writes it.
            /// </summary>
            internal int Kind;
            internal int Coin;
            internal int Amount;
        }
    }

}
