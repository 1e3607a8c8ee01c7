/*
 * Queries the sample sales index through IApiService. The tests cover grouped aggregation, raw
 * hits, members of a field, and each kind of filter: string, number and date conditions, value
 * filters, and/or groups, per-member filters and server filters. Expected results are the sample's
 * cities in row order, traced by hand from its six rows.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.Models;
using Obrevik.DataServer.Core.Models.Select;
using static ObrevikDataServer.Tests.CoreServices;

namespace ObrevikDataServer.Tests;

public class DataSliceTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test builds its own provider over a fresh temp
    /// file.
    /// </summary>
    private readonly IApiService _api = SalesApi();

    /// <summary>
    /// A filter of one condition on one field, in the wire format.
    /// </summary>
    private static string On(string field, string query) => $$$"""[{"field":{"uniqueName":"{{{field}}}"},"query":{ {{{query}}} }}]""";

    [Fact]
    public async Task SelectByRowsAndColumnsGivesEveryPrefixCellAndTheTotalLast()
    {
        var query = new Query
        {
            Aggs = new Aggregation
            {
                By = new AggregationBy { Rows = [Field("Country"), Field("City")], Cols = [Field("Year")] },
                Values = [new FieldFuncValue { Field = Field("Price"), Func = "SUM" }, new FieldFuncValue { Field = Field("Date"), Func = "max" }]
            }
        };
        var aggs = (await _api.GetAggregatedDataAsync("sales", query, 0)).Aggs;

        // The function name keeps the case it was sent in as a key, so the sum is read under
        // "SUM".
        var cells = aggs.SkipLast(1).ToDictionary(
            cell => string.Join(",", cell.Keys.Select(key => $"{key.Key}={key.Value}")),
            cell => cell.Values["Price"]["SUM"]);
        // 21 cells: 3 countries, 5 country-city pairs and 6 country-city-year triples, 5
        // country-year pairs, and the 2 years alone.
        Assert.Equal(21, cells.Count);
        Assert.Equal(35, cells["Country=Canada"]);
        // The Paris row's missing Country forms a member that shows as an empty key; its sum is
        // Paris's 3.
        Assert.Equal(3, cells["Country="]);
        Assert.Equal(30, cells["Country=Canada,City=Toronto"]);
        // A group whose only price is missing sums to 0.
        Assert.Equal(0, cells["Country=USA,City=NYC"]);
        Assert.Equal(20, cells["Country=Canada,City=Toronto,Year=2021"]);
        // Canada in 2020: Toronto's 10 + Ottawa's 5.
        Assert.Equal(15, cells["Country=Canada,Year=2020"]);
        // 20 + 7.5 + 3 across the 2021 rows.
        Assert.Equal(30.5, cells["Year=2021"]);

        var total = aggs.Last();
        Assert.Null(total.Keys);
        // The grand total comes last with no keys, which is why SkipLast(1) leaves it out above.
        Assert.Equal(45.5, total.Values["Price"]["SUM"]);
        // The latest Date, Boston's 2021-04-11, comes back as milliseconds since 1970 at midnight
        // UTC.
        Assert.Equal(1618099200000, total.Values["Date"]["max"]);
    }

    [Fact]
    public async Task HitsFollowRowOrderAndStopAtTheLimit()
    {
        var query = new Query { Fields = [Field("City"), Field("Price")], Limit = 2 };
        var limited = await _api.GetAggregatedDataAsync("sales", query, 0);
        // Limit keeps the first two rows in file order.
        Assert.Equal([["Toronto", 10.0], ["Toronto", 20.0]], limited.Hits);

        var all = await _api.GetAggregatedDataAsync("sales", new Query { Fields = [Field("City"), Field("Price")] }, 0);
        Assert.Equal(6, all.Hits.Count);
        // NYC's missing Price comes back as null.
        Assert.Equal(["NYC", null], all.Hits[4]);
    }

    [Fact]
    public async Task MembersOfAFieldComeFromTheFilteredRows()
    {
        var filter = JsonSerializer.Deserialize<LogicFilter>("""[{"field":{"uniqueName":"Country"},"include":[{"member":"Canada"}]}]""", Web);
        var members = await _api.GetMembersAsync("sales", Field("City"), 0, filter);
        // Toronto appears once though two rows have it; members keep row order and are marked
        // unsorted.
        Assert.Equal(["Toronto", "Ottawa"], members.Members);
        Assert.False(members.Sorted);
    }

    [Fact]
    public async Task MonthNamesAreSortedByMonth()
    {
        var members = await _api.GetMembersAsync("sales", Field("Month"), 0, null);
        // Month names come in calendar order, not row order, and are marked sorted.
        Assert.Equal(["January", "February", "March", "December"], members.Members);
        Assert.True(members.Sorted);

        // Other text follows the months and a missing value comes last, whatever the row order.
        var api = Build(new() { ["months"] = new CsvIndexOptions(TempFile("City,Month\nA,March\nB,Unknown\nC,\nD,January\nE,Feb\n")) })
            .GetRequiredService<IApiService>();
        // Feb is placed as February, Unknown comes after the months, and the C row's missing Month
        // comes last as null.
        Assert.Equal(["January", "Feb", "March", "Unknown", null], (await api.GetMembersAsync("months", Field("Month"), 0, null)).Members);
    }

    [Fact]
    public async Task StringConditionsIgnoreCaseAndANullPassesOnlyTheNegatedOnes()
    {
        // Conditions compare without case, so "canada" matches Canada.
        Assert.Equal("Toronto,Toronto,Ottawa", await _api.Cities(On("Country", "\"equal\":\"canada\"")));
        Assert.Equal("Boston,NYC,Paris", await _api.Cities(On("Country", "\"not_equal\":\"CANADA\"")));
        Assert.Equal("Toronto,Toronto", await _api.Cities(On("City", "\"begin\":\"to\"")));
        // Paris's missing Country fails "begin" but passes its negation.
        Assert.Equal("Boston,NYC,Paris", await _api.Cities(On("Country", "\"not_begin\":\"ca\"")));
        // Canada and USA both end in a; the missing Country fails.
        Assert.Equal("Toronto,Toronto,Ottawa,Boston,NYC", await _api.Cities(On("Country", "\"end\":\"A\"")));
        Assert.Equal("Paris", await _api.Cities(On("Country", "\"not_end\":\"a\"")));
        Assert.Equal("Boston", await _api.Cities(On("City", "\"contain\":\"OS\"")));
        Assert.Equal("Toronto,Toronto,Ottawa,NYC,Paris", await _api.Cities(On("City", "\"not_contain\":\"os\"")));
        // Ordering is by text: "usa" comes after "d" and "canada" before it.
        Assert.Equal("Boston,NYC", await _api.Cities(On("Country", "\"greater\":\"d\"")));
        Assert.Equal("Boston,NYC", await _api.Cities(On("Country", "\"greater_equal\":\"usa\"")));
        Assert.Equal("Toronto,Toronto,Ottawa", await _api.Cities(On("Country", "\"less\":\"usa\"")));
        Assert.Equal("Toronto,Toronto,Ottawa", await _api.Cities(On("Country", "\"less_equal\":\"canada\"")));
        // Bounds are included: Boston equals the lower bound, NYC lies between, and Ottawa sorts
        // after "o".
        Assert.Equal("Boston,NYC", await _api.Cities(On("City", "\"between\":[\"boston\",\"o\"]")));
        Assert.Equal("Toronto,Toronto,Ottawa,Paris", await _api.Cities(On("City", "\"not_between\":[\"boston\",\"o\"]")));
    }

    [Fact]
    public async Task NumberConditionsIncludeTheirBounds()
    {
        Assert.Equal("Toronto", await _api.Cities(On("Price", "\"equal\":10")));
        // NYC's missing Price passes only the negated condition.
        Assert.Equal("Toronto,Ottawa,Boston,NYC,Paris", await _api.Cities(On("Price", "\"not_equal\":10")));
        Assert.Equal("Toronto,Toronto", await _api.Cities(On("Price", "\"greater\":7.5")));
        // greater_equal adds Boston's 7.5, which plain greater left out.
        Assert.Equal("Toronto,Toronto,Boston", await _api.Cities(On("Price", "\"greater_equal\":7.5")));
        Assert.Equal("Paris", await _api.Cities(On("Price", "\"less\":5")));
        Assert.Equal("Ottawa,Paris", await _api.Cities(On("Price", "\"less_equal\":5")));
        // Both bounds count: Ottawa's 5, Boston's 7.5 and the first Toronto row's 10 pass.
        Assert.Equal("Toronto,Ottawa,Boston", await _api.Cities(On("Price", "\"between\":[5,10]")));
        // Toronto's 20, NYC's missing price and Paris's 3.
        Assert.Equal("Toronto,NYC,Paris", await _api.Cities(On("Price", "\"not_between\":[5,10]")));
    }

    [Fact]
    public async Task DateConditionsCompareWholeDays()
    {
        // Noon of 2020-03-10 stands for the whole day; 2020-01-05 is 1578182400000.
        Assert.Equal("Ottawa", await _api.Cities(On("Date", "\"equal\":1583841600000")));
        // Paris, with no Date, passes only the negated conditions.
        Assert.Equal("Toronto,Toronto,Boston,NYC,Paris", await _api.Cities(On("Date", "\"not_equal\":1583841600000")));
        // The later days are the 2021 Toronto row, Boston and NYC; Ottawa's own day is not after
        // itself.
        Assert.Equal("Toronto,Boston,NYC", await _api.Cities(On("Date", "\"after\":1583841600000")));
        Assert.Equal("Toronto,Ottawa,Boston,NYC", await _api.Cities(On("Date", "\"after_equal\":1583841600000")));
        Assert.Equal("Toronto", await _api.Cities(On("Date", "\"before\":1583841600000")));
        Assert.Equal("Toronto,Ottawa", await _api.Cities(On("Date", "\"before_equal\":1583841600000")));
        // From 2020-01-05 to 2020-03-10 inclusive: the first Toronto row and Ottawa.
        Assert.Equal("Toronto,Ottawa", await _api.Cities(On("Date", "\"between\":[1578182400000,1583841600000]")));
        Assert.Equal("Toronto,Boston,NYC,Paris", await _api.Cities(On("Date", "\"not_between\":[1578182400000,1583841600000]")));
    }

    [Fact]
    public async Task ValueFiltersKeepTheMembersWhoseAggregatePasses()
    {
        // Sum of Price by Country: Canada 35, USA 7.5, no country 3.
        string ByPriceSum(string query) =>
            $$$"""[{"field":{"uniqueName":"Country"},"query":{ {{{query}}} },"value":{"field":{"uniqueName":"Price"},"func":"sum"}}]""";
        // top 1 keeps Canada, the member with the largest sum.
        Assert.Equal("Toronto,Toronto,Ottawa", await _api.Cities(ByPriceSum("\"top\":1")));
        // bottom 2 keeps USA with 7.5 and the member with no country with 3.
        Assert.Equal("Boston,NYC,Paris", await _api.Cities(ByPriceSum("\"bottom\":2")));
        // greater is strict, so the no-country member's 3 fails.
        Assert.Equal("Toronto,Toronto,Ottawa,Boston,NYC", await _api.Cities(ByPriceSum("\"greater\":3")));
        // Both bounds count, keeping 3 and 7.5.
        Assert.Equal("Boston,NYC,Paris", await _api.Cities(ByPriceSum("\"between\":[3,7.5]")));
        Assert.Equal("Toronto,Toronto,Ottawa", await _api.Cities(ByPriceSum("\"not_between\":[3,7.5]")));
    }

    [Fact]
    public async Task GroupsCombineTheirChildrenWithAndOrOr()
    {
        // The filter is a group object here rather than the array On builds; "or" passes the rows
        // that match either child.
        Assert.Equal("Boston,NYC,Paris", await _api.Cities("""
            {"type":"or","value":[
              {"field":{"uniqueName":"Country"},"include":[{"member":"USA"}]},
              {"field":{"uniqueName":"City"},"include":[{"member":"Paris"}]}]}
            """));
        // The one-child "or" acts as its child, so this keeps the Canadian rows of 2020.
        Assert.Equal("Toronto,Ottawa", await _api.Cities("""
            {"type":"and","value":[
              {"field":{"uniqueName":"Country"},"include":[{"member":"Canada"}]},
              {"type":"or","value":[{"field":{"uniqueName":"Year"},"include":[{"member":2020}]}]}]}
            """));
    }

    [Fact]
    public async Task MemberFiltersNarrowOnlyTheirOwnMember()
    {
        // Canada is narrowed to Ottawa while USA keeps all its rows; Paris belongs to neither
        // member.
        Assert.Equal("Ottawa,Boston,NYC", await _api.Cities("""
            [{"field":{"uniqueName":"Country"},"include":[
              {"member":"Canada","filter":{"field":{"uniqueName":"City"},"include":[{"member":"Ottawa"}]}},
              {"member":"USA"}]}]
            """));
        // Only the Canadian rows of 2020 are excluded, leaving Toronto's 2021 row.
        Assert.Equal("Toronto,Boston,NYC,Paris", await _api.Cities("""
            [{"field":{"uniqueName":"Country"},"exclude":[
              {"member":"Canada","filter":{"field":{"uniqueName":"Year"},"include":[{"member":2020}]}}]}]
            """));
        // A null member selects the rows with no Country.
        Assert.Equal("Paris", await _api.Cities("""[{"field":{"uniqueName":"Country"},"include":[{"member":null}]}]"""));
    }

    [Fact]
    public async Task AServerFilterKeepsOnlyItsMembers()
    {
        var request = new SelectRequest("sales", new Query { Fields = [Field("City")] }, 0);
        var serverFilter = new ServerFilter { Field = new Field { UniqueName = "Country", Type = ColumnType.StringType }, Include = ["USA"] };
        var response = await _api.GetAggregatedDataAsync(request, serverFilter);
        // Only the USA rows, Boston and NYC, are returned.
        Assert.Equal([["Boston"], ["NYC"]], response.Hits);

        // A client "or" group is narrowed by the server filter, not widened by it.
        var or = JsonSerializer.Deserialize<LogicFilter>("""
            {"type":"or","value":[
              {"field":{"uniqueName":"Year"},"include":[{"member":2020}]},
              {"field":{"uniqueName":"City"},"include":[{"member":"Boston"}]}]}
            """, Web);
        var narrowed = await _api.GetAggregatedDataAsync("sales", new Query { Fields = [Field("City")], Filter = or }, 0, [serverFilter]);
        // On its own the group passes Toronto 2020, Ottawa, Boston and NYC; the USA server filter
        // leaves Boston and NYC.
        Assert.Equal([["Boston"], ["NYC"]], narrowed.Hits);

        // A date given as text is read as a date.
        var byDate = new ServerFilter { Field = new Field { UniqueName = "Date", Type = ColumnType.DateType }, Include = ["2020-03-10"] };
        var dated = await _api.GetAggregatedDataAsync(new SelectRequest("sales", new Query { Fields = [Field("City")] }, 0), byDate);
        // Only Ottawa's row is dated 2020-03-10.
        Assert.Equal([["Ottawa"]], dated.Hits);
    }
}
