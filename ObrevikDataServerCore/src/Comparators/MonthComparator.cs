using Obrevik.DataServer.Core.Models.Data;

namespace Obrevik.DataServer.Core.Comparators
{
    internal class MonthComparator<T> : System.Collections.Generic.Comparer<T>
    {
        /// <summary>
        /// Orders values by calendar month, full and short month names alike; other text follows
        /// in ordinal order, and nulls come last.
        /// </summary>
        public override int Compare(T x, T y)
        {
            // Each value has one rank, so the order is the same in both directions and an item
            // equals itself.
            int rank = Rank(x);
            int byRank = rank.CompareTo(Rank(y));
            return byRank == 0 && rank >= 12 ? string.CompareOrdinal(x?.ToString(), y?.ToString()) : byRank;
        }

        private static int Rank(T value)
        {
            if (value == null)
            {
                return 13;
            }

            // Enum.TryParse also accepts numeric strings, so "3" parses as a month value.
            if (System.Enum.TryParse(value.ToString(), out Month month))
            {
                return (int)month;
            }

            if (System.Enum.TryParse(value.ToString(), out ShortMonth shortMonth))
            {
                return (int)shortMonth;
            }

            return 12;
        }
    }
}
