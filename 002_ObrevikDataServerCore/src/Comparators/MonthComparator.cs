using Obrevik.DataServer.Core.Models.Data;

namespace Obrevik.DataServer.Core.Comparators
{
    internal class MonthComparator<T> : System.Collections.Generic.Comparer<T>
    {
        /// <summary>
        /// Orders values by calendar month when both parse as full or short month names.
        /// </summary>
        public override int Compare(T x, T y)
        {
            // Null or unparseable values always compare as -1, even against themselves, so the
            // order is not symmetric.
            if (x == null || y == null)
            {
                return -1;
            }

            // Enum.TryParse also accepts numeric strings, so "3" parses as a month value.
            if (System.Enum.TryParse(x.ToString(), out Month month) && System.Enum.TryParse(y.ToString(), out Month result))
            {
                return month.CompareTo(result);
            }

            if (System.Enum.TryParse(x.ToString(), out ShortMonth shortMonth) && System.Enum.TryParse(y.ToString(), out ShortMonth shortResult))
            {
                return shortMonth.CompareTo(shortResult);
            }

            return -1;
        }
    }
}
