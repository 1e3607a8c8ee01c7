using Obrevik.DataServer.Core.Models.Select;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrevik.DataServer.Core.Models.Data
{
    /// <summary>
    /// The rows of one index that a request works on: filters narrow DataColumnIndexes, and the
    /// aggregations are computed over the rows left.
    /// </summary>
    public class DataSlice
    {
        /// <summary>
        /// Dates are stored as Unix millisecond timestamps; date conditions compare whole days.
        /// </summary>
        private const double MILLISECONDS_PER_DAY = 86400000;

        private readonly Dictionary<string, ColumnType> _columnTypes;

        public IDataStructure Data { get; }

        /// <summary>
        /// Positions of the slice's rows in the data, in row order.
        /// </summary>
        public int[] DataColumnIndexes { get; private set; }

        public DataSlice(IDataStructure data)
        {
            Data = data;
            _columnTypes = data.GetNameAndTypes();
            string first = _columnTypes.Keys.FirstOrDefault();
            // Row count comes from the first column, so every column is taken to have as many
            // rows; with no columns the slice is empty.
            int rowCount = first == null ? 0 : _columnTypes[first] == ColumnType.StringType
                ? data.GetColumn<string>(first).Count() : data.GetColumn<double?>(first).Count();
            DataColumnIndexes = Enumerable.Range(0, rowCount).ToArray();
        }

        public void FilterData(BaseFilter filter)
        {
            // Each call narrows the rows already left, so several filters combine as "and".
            // ToArray keeps the lazy query from running again on each use.
            DataColumnIndexes = Apply(filter, DataColumnIndexes).ToArray();
        }

        public SelectResponseAggregation CalcValues(List<FieldFuncValue> values)
        {
            return new SelectResponseAggregation { Values = Calc(values, DataColumnIndexes) };
        }

        /// <summary>
        /// fields holds the row fields followed by the column fields cols. Adds a cell for every
        /// member combination of each prefix of the rows with each prefix of the columns, but not
        /// for two empty prefixes; each cell's Keys extend the enclosing group's keys.
        /// </summary>
        public void CalcByFields(List<Field> fields, List<Field> cols, List<FieldFuncValue> values,
            ref List<SelectResponseAggregation> cells, Dictionary<string, object> keys)
        {
            // A field also in cols groups only as a column. For rows [A, B] and cols [C], the
            // groupings are [C], [A], [A, C], [A, B] and [A, B, C].
            var rows = fields.Where(field => !cols.Any(col => col.UniqueName == field.UniqueName)).ToList();
            for (int rowDepth = 0; rowDepth <= rows.Count; rowDepth++)
            {
                for (int colDepth = 0; colDepth <= cols.Count; colDepth++)
                {
                    if (rowDepth + colDepth > 0)
                    {
                        // A null keys starts from an empty dictionary; the caller's dictionary is
                        // only copied, never changed.
                        AddCells(rows.Take(rowDepth).Concat(cols.Take(colDepth)).ToList(), 0, DataColumnIndexes,
                            keys ?? new Dictionary<string, object>(), values, cells);
                    }
                }
            }
        }

        private void AddCells(List<Field> fields, int depth, IEnumerable<int> rows, Dictionary<string, object> keys,
            List<FieldFuncValue> values, List<SelectResponseAggregation> cells)
        {
            if (depth == fields.Count)
            {
                cells.Add(new SelectResponseAggregation { Keys = keys, Values = Calc(values, rows) });
                return;
            }
            var column = Column(fields[depth].UniqueName);
            // Groups follow first appearance in rows; missing values form one group with a null
            // key. Boxed doubles group by value.
            foreach (var member in rows.GroupBy(row => column(row)))
            {
                // A copy per member, so sibling cells never share a keys dictionary.
                var memberKeys = new Dictionary<string, object>(keys) { [fields[depth].UniqueName] = member.Key };
                AddCells(fields, depth + 1, member, memberKeys, values, cells);
            }
        }

        private Dictionary<string, Dictionary<string, double>> Calc(List<FieldFuncValue> values, IEnumerable<int> rows)
        {
            var result = new Dictionary<string, Dictionary<string, double>>();
            foreach (var value in values)
            {
                // Several functions on one field share an inner dictionary; a repeated field and
                // function overwrites, so the last wins.
                if (!result.ContainsKey(value.Field.UniqueName))
                {
                    result.Add(value.Field.UniqueName, new Dictionary<string, double>());
                }
                result[value.Field.UniqueName][value.Func] = Calc(value, rows);
            }
            return result;
        }

        private double Calc(FieldFuncValue value, IEnumerable<int> rows)
        {
            var column = Column(value.Field.UniqueName);
            // Missing values are dropped before every function, so count and distinctcount skip
            // them too.
            var members = rows.Select(row => column(row)).Where(member => member != null).ToList();
            // Average, Min and Max throw on an empty sequence; the NaN default makes them return
            // NaN instead. For values [null, null]: sum 0, average NaN, count 0.
            var numbers = members.OfType<double>().DefaultIfEmpty(double.NaN);
            // Matched ignoring case, as ValidationService matches the function names.
            switch (value.Func.ToLower())
            {
                case "sum":
                    // Sum reads members, not numbers, so no numbers gives 0 rather than NaN.
                    return members.OfType<double>().Sum();
                case "average":
                    return numbers.Average();
                case "min":
                    return numbers.Min();
                case "max":
                    return numbers.Max();
                case "count":
                    return members.Count;
                case "distinctcount":
                    // Values compare with Equals, so 2.0 twice counts once and strings differing
                    // in case count twice.
                    return members.Distinct().Count();
                default:
                    return double.NaN;
            }
        }

        /// <summary>
        /// The values of a column by row: strings, or boxed doubles for numbers and dates, null
        /// where the value is missing.
        /// </summary>
        private Func<int, object> Column(string name)
        {
            // The name must be a data column, or the indexer throws KeyNotFoundException; Apply
            // checks first, the aggregation paths do not.
            if (_columnTypes[name] == ColumnType.StringType)
            {
                var strings = Data.GetColumn<string>(name);
                return row => strings[row];
            }
            var numbers = Data.GetColumn<double?>(name);
            return row => numbers[row];
        }

        private IEnumerable<int> Apply(BaseFilter baseFilter, IEnumerable<int> rows)
        {
            if (baseFilter is LogicFilter logicFilter)
            {
                // Only "or" is a union; any other Type, null included, combines the children as
                // "and".
                if (logicFilter.Type == "or")
                {
                    // Each child runs against the same input rows; the union keeps input order
                    // without duplicates. An "or" with no children passes no row.
                    var passing = new HashSet<int>(logicFilter.Value.SelectMany(child => Apply(child, rows)));
                    return rows.Where(passing.Contains).ToList();
                }
                // Each child narrows the previous child's output; an "and" with no children passes
                // every row.
                return logicFilter.Value.Aggregate(rows, (left, child) => Apply(child, left)).ToList();
            }

            var filter = (Filter)baseFilter;
            // A filter on a field the data lacks is skipped, as ValidationService skips it.
            if (!_columnTypes.ContainsKey(filter.Field.UniqueName))
            {
                return rows;
            }
            var type = _columnTypes[filter.Field.UniqueName];
            var column = Column(filter.Field.UniqueName);
            if (filter.Include != null)
            {
                var included = new HashSet<int>(filter.Include.SelectMany(include => MemberRows(include, column, rows)));
                rows = rows.Where(included.Contains).ToList();
            }
            if (filter.Exclude != null)
            {
                // Exclude runs on the rows left after Include.
                var excluded = new HashSet<int>(filter.Exclude.SelectMany(exclude => MemberRows(exclude, column, rows)));
                rows = rows.Where(row => !excluded.Contains(row)).ToList();
            }
            // With Value set, Query tests each member's aggregated result; otherwise every
            // condition must pass on the row's own value.
            if (filter.Query != null && filter.Value != null)
            {
                rows = ApplyValueFilter(filter, column, rows);
            }
            else if (filter.Query != null)
            {
                rows = rows.Where(row => filter.Query.All(condition => Passes(type, condition.Key, condition.Value, column(row)))).ToList();
            }
            return rows;
        }

        /// <summary>
        /// The rows of one member, narrowed by the member's own filter when it has one. An empty
        /// ValueObject stands for the null member.
        /// </summary>
        private IEnumerable<int> MemberRows(HierarchyObject hierarchyObject, Func<int, object> column, IEnumerable<int> rows)
        {
            // String value first, then number; an empty ValueObject gives null, which matches
            // missing values. A string member never equals a number column.
            object member = hierarchyObject.Member?.StringValue ?? (object)hierarchyObject.Member?.NumberValue;
            var memberRows = rows.Where(row => Equals(column(row), member)).ToList();
            return hierarchyObject.Filter == null ? memberRows : Apply(hierarchyObject.Filter, memberRows);
        }

        /// <summary>
        /// Computes Value.Func of Value.Field for each member of the filter's field, and keeps the
        /// rows of the members whose result passes: top and bottom N by result, or a comparison.
        /// </summary>
        private IEnumerable<int> ApplyValueFilter(Filter filter, Func<int, object> column, IEnumerable<int> rows)
        {
            var results = rows.GroupBy(row => column(row))
                .Select(member => (rows: member, result: Calc(filter.Value, member))).ToList();
            foreach (var condition in filter.Query)
            {
                // The count is truncated toward zero: 2.9 keeps 2 members, and no number keeps
                // none.
                int count = (int)(condition.Value.NumberValue ?? 0);
                if (condition.Key == "top")
                {
                    // Conditions apply in order, so top then greater differs from greater then
                    // top. NaN sorts below every number: last for top, first for bottom.
                    results = results.OrderByDescending(member => member.result).Take(count).ToList();
                }
                else if (condition.Key == "bottom")
                {
                    results = results.OrderBy(member => member.result).Take(count).ToList();
                }
                else
                {
                    // A NaN result counts as missing, so it passes only not_ conditions.
                    results = results.Where(member => Passes(ColumnType.DoubleType, condition.Key, condition.Value,
                        double.IsNaN(member.result) ? null : member.result)).ToList();
                }
            }
            var passing = new HashSet<int>(results.SelectMany(member => member.rows));
            return rows.Where(passing.Contains).ToList();
        }

        /// <summary>
        /// A missing value passes only the not_ conditions.
        /// </summary>
        private static bool Passes(ColumnType type, string condition, ValueObject operand, object value)
        {
            bool negated = condition.StartsWith("not_");
            if (value == null)
            {
                return negated;
            }
            // not_equal runs equal and flips the result.
            return Matches(type, negated ? condition.Substring(4) : condition, operand, value) != negated;
        }

        private static bool Matches(ColumnType type, string condition, ValueObject operand, object value)
        {
            if (type == ColumnType.StringType)
            {
                string text = (string)value;
                switch (condition)
                {
                    case "begin":
                        return text.StartsWith(operand.StringValue, StringComparison.OrdinalIgnoreCase);
                    case "end":
                        return text.EndsWith(operand.StringValue, StringComparison.OrdinalIgnoreCase);
                    case "contain":
                        return text.Contains(operand.StringValue, StringComparison.OrdinalIgnoreCase);
                    case "between":
                        // Both ends are inclusive: index 0 is the lower bound, index 1 the upper.
                        return string.Compare(text, operand.ListStringValue[0], StringComparison.OrdinalIgnoreCase) >= 0
                            && string.Compare(text, operand.ListStringValue[1], StringComparison.OrdinalIgnoreCase) <= 0;
                    default:
                        return Compares(condition, string.Compare(text, operand.StringValue, StringComparison.OrdinalIgnoreCase));
                }
            }

            // Dates are compared by the day they fall on.
            Func<double, double> scale = type == ColumnType.DateType
                ? timestamp => Math.Floor(timestamp / MILLISECONDS_PER_DAY)
                : number => number;
            // Timestamps become the UTC day index since the Unix epoch: 1700000000000 / 86400000 =
            // 19675.93, floored to 19675. A negative timestamp floors to the earlier day.
            double scaled = scale((double)value);
            if (condition == "between")
            {
                // Bounds are floored too, so a date between includes the whole first and last
                // days.
                return scale(operand.ListNumberValue[0].Value) <= scaled && scaled <= scale(operand.ListNumberValue[1].Value);
            }
            return Compares(condition, scaled.CompareTo(scale(operand.NumberValue.Value)));
        }

        private static bool Compares(string condition, int comparison)
        {
            switch (condition)
            {
                // Date and number names share results, after meaning greater. An unknown name
                // gives false, so its not_ form passes every row with a value.
                case "equal":
                    return comparison == 0;
                case "greater":
                case "after":
                    return comparison > 0;
                case "greater_equal":
                case "after_equal":
                    return comparison >= 0;
                case "less":
                case "before":
                    return comparison < 0;
                case "less_equal":
                case "before_equal":
                    return comparison <= 0;
                default:
                    return false;
            }
        }
    }
}
