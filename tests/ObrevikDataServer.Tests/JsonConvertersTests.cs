/*
 * Checks the JSON converters that map requests and responses to and from the wire, using the
 * shared Web serializer options. Requests are read into nested Filter, LogicFilter and member
 * values. Responses are written with their nulls left out and with NaN written as null. The last
 * test queries the SalesApi fixture with requests that differ only in their filter or limit, and
 * checks that each request gets its own result rather than a cached one.
 */
using System.Text.Json;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.Models;
using Obrevik.DataServer.Core.Models.Members;
using Obrevik.DataServer.Core.Models.Select;
using static ObrevikDataServer.Tests.CoreServices;

namespace ObrevikDataServer.Tests;

public class JsonConvertersTests
{
    [Fact]
    public void ASelectRequestReadsIntoFiltersGroupsMembersAndValues()
    {
        // The top-level filter is a bare array, which is read as an "and" group holding a member
        // filter and a nested "or" group.
        var request = JsonSerializer.Deserialize<SelectRequest>("""
            {"type": "select", "index": "sales", "page": 1, "query": {
              "fields": [{"uniqueName": "City", "type": "string"}],
              "filter": [
                {"field": {"uniqueName": "Country"}, "include": [
                  {"member": "Canada", "filter": {"field": {"uniqueName": "City"}, "exclude": [{"member": "Ottawa"}]}},
                  {"member": null}]},
                {"type": "or", "value": [
                  {"field": {"uniqueName": "Price"}, "query": {"between": [5, 10]}},
                  {"field": {"uniqueName": "Country"}, "query": {"top": 2}, "value": {"field": {"uniqueName": "Price"}, "func": "sum"}}]}]}}
            """, Web);

        Assert.Equal(RequestType.Select, request.Type);
        Assert.Equal(ColumnType.StringType, request.Query.Fields[0].Type);
        var filter = request.Query.Filter;
        Assert.Equal("and", filter.Type);

        var country = Assert.IsType<Filter>(filter.Value[0]);
        Assert.Equal("Canada", country.Include[0].Member.StringValue);
        Assert.Equal("Ottawa", country.Include[0].Filter.Exclude[0].Member.StringValue);
        var nullMember = country.Include[1].Member;
        // A null member sets none of the four value slots, so every typed view reads as null.
        Assert.True(nullMember.StringValue == null && nullMember.NumberValue == null && nullMember.ListStringValue == null && nullMember.ListNumberValue == null);

        var group = Assert.IsType<LogicFilter>(filter.Value[1]);
        Assert.Equal("or", group.Type);
        // Between reads as a list of numbers, so the integers 5 and 10 come back as doubles.
        Assert.Equal([5.0, 10.0], Assert.IsType<Filter>(group.Value[0]).Query["between"].ListNumberValue);
        var valueFilter = Assert.IsType<Filter>(group.Value[1]);
        // Top reads as a single number, and the value part carries the field and function to rank
        // by.
        Assert.Equal(2, valueFilter.Query["top"].NumberValue);
        Assert.Equal("Price", valueFilter.Value.Field.UniqueName);
        Assert.Equal("sum", valueFilter.Value.Func);
    }

    [Fact]
    public void ResponsesWriteTheWireShape()
    {
        var members = new MembersResponse { Members = ["Canada", 12.5, null], PageTotal = 1 };
        // Each member is wrapped in an object with a value key, and the unset sorted and page are
        // still written as false and 0.
        Assert.Equal("""{"members":[{"value":"Canada"},{"value":12.5},{"value":null}],"sorted":false,"page":0,"pageTotal":1}""",
            JsonSerializer.Serialize(members, Web));

        var select = new SelectResponse
        {
            Fields = [new Field { UniqueName = "Country", Type = ColumnType.StringType }],
            Hits = [["Canada", 12.5, null]],
            Aggs =
            [
                new SelectResponseAggregation
                {
                    Values = new() { ["Price"] = new() { ["sum"] = 30, ["count"] = 2 } },
                    Keys = new() { ["Country"] = "Canada" }
                },
                new SelectResponseAggregation { Values = new() { ["Price"] = new() { ["average"] = double.NaN } } }
            ],
            PageTotal = 1
        };
        // The field is written with its uniqueName only. The NaN average is written as null, and
        // the second cell, which has no keys, leaves the keys property out.
        Assert.Equal("""{"fields":[{"uniqueName":"Country"}],"hits":[["Canada",12.5,null]],"aggs":[{"values":{"Price":{"sum":30,"count":2}},"keys":{"Country":"Canada"}},{"values":{"Price":{"average":null}}}],"page":0,"pageTotal":1}""",
            JsonSerializer.Serialize(select, Web));
        // A response with no fields, hits or aggs writes only the paging numbers.
        Assert.Equal("""{"page":2,"pageTotal":3}""", JsonSerializer.Serialize(new SelectResponse { Page = 2, PageTotal = 3 }, Web));
    }

    [Fact]
    public async Task RequestsThatDifferOnlyInTheirFilterAreCachedApart()
    {
        var api = SalesApi();
        // The members are joined in the order they are returned, so the expected strings also
        // check the ordering.
        async Task<string> Cities(string filter)
        {
            var members = await api.GetMembersAsync("sales", Field("City"), 0, JsonSerializer.Deserialize<LogicFilter>(filter, Web));
            return string.Join(",", members.Members);
        }

        Assert.Equal("Toronto,Ottawa", await Cities("""[{"field": {"uniqueName": "Country"}, "include": [{"member": "Canada"}]}]"""));
        Assert.Equal("Boston,NYC", await Cities("""[{"field": {"uniqueName": "Country"}, "include": [{"member": "USA"}]}]"""));
        // This request and the next differ only in a member nested inside the Canada filter, so a
        // cache keyed on the outer filter alone would return the same city twice.
        Assert.Equal("Ottawa", await Cities("""[{"field": {"uniqueName": "Country"}, "include": [{"member": "Canada", "filter": {"field": {"uniqueName": "City"}, "include": [{"member": "Ottawa"}]}}]}]"""));
        Assert.Equal("Toronto", await Cities("""[{"field": {"uniqueName": "Country"}, "include": [{"member": "Canada", "filter": {"field": {"uniqueName": "City"}, "include": [{"member": "Toronto"}]}}]}]"""));
        Assert.Equal("Ottawa", await Cities("""[{"field": {"uniqueName": "Price"}, "query": {"between": [5, 7]}}]"""));
        Assert.Equal("Toronto,Ottawa,Boston", await Cities("""[{"field": {"uniqueName": "Price"}, "query": {"between": [5, 10]}}]"""));
        // The object form with an explicit "or" type is read like the array form, and the two
        // ranges pick different cities.
        Assert.Equal("Toronto", await Cities("""{"type": "or", "value": [{"field": {"uniqueName": "Price"}, "query": {"greater": 15}}]}"""));
        Assert.Equal("Toronto,Ottawa,Boston,Paris", await Cities("""{"type": "or", "value": [{"field": {"uniqueName": "Price"}, "query": {"less": 15}}]}"""));

        // The same Query object is changed and sent again, so a larger limit must still return
        // three rows and not the cached single row.
        var select = new Query { Fields = [Field("City")], Limit = 1 };
        Assert.Equal("Toronto", (await api.GetAggregatedDataAsync("sales", select, 0)).Hits.Single()[0]);
        select.Limit = 3;
        Assert.Equal(3, (await api.GetAggregatedDataAsync("sales", select, 0)).Hits.Count);
    }
}
