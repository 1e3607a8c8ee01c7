/*
 * Starts the whole web application in memory and drives it over HTTP. The test creates a CSV index
 * through the admin route, polls the index list until it reports enabled, and then posts a select
 * with a grouped sum to the cube route. It also checks the plain-text bodies returned for an
 * unknown index and for a report over the size limit.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Obrevik.DataServer.Admin.Controllers;
using static ObrevikDataServer.Tests.CoreServices;

namespace ObrevikDataServer.Tests;

public class ServerStartTests
{
    [Fact]
    public async Task ACsvIndexCreatedOverHttpAnswersASelectWithAggregations()
    {
        using var factory = new WebApplicationFactory<CubeController>();
        var client = factory.CreateClient();

        var created = await client.PostAsJsonAsync("admin/indexes/csv", new { indexName = "sales", path = TempFile(Sales) });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        // A request without a path is refused with a 400, and the test then waits only for the
        // sales index.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("admin/indexes/csv", new { indexName = "noPath" })).StatusCode);
        // Polls up to 100 times at 100 ms, about ten seconds in all. A timeout does not fail here;
        // the select assertion below fails instead.
        for (var tries = 0; tries < 100 && !(await client.GetStringAsync("admin/indexes")).Contains("\"indexStatus\":\"enabled\""); tries++)
        {
            await Task.Delay(100);
        }

        // Three dollar signs make {{{index}}} the interpolation hole, so the single and double
        // braces stay literal JSON.
        StringContent Select(string index) => new($$$"""
            {"type": "select", "index": "{{{index}}}", "page": 0, "query": {"aggs": {
              "by": {"rows": [{"uniqueName": "Country"}]},
              "values": [{"field": {"uniqueName": "Price"}, "func": "sum"}]} } }
            """, Encoding.UTF8, "application/json");
        var response = await client.PostAsync("api/cube/select", Select("sales"));
        // The null-country row comes out as its own group, and the last cell, which has no keys,
        // holds the grand total 35 + 7.5 + 3 = 45.5.
        Assert.Equal("""{"aggs":[{"values":{"Price":{"sum":35}},"keys":{"Country":"Canada"}},{"values":{"Price":{"sum":7.5}},"keys":{"Country":"USA"}},{"values":{"Price":{"sum":3}},"keys":{"Country":null}},{"values":{"Price":{"sum":45.5}}}],"page":0,"pageTotal":1}""",
            await response.Content.ReadAsStringAsync());

        var unknown = await client.PostAsync("api/cube/select", Select("unknown"));
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Equal("Index with name \"unknown\" was not found.", await unknown.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AReportOverFiveMegabytesIsRefusedWithItsReason()
    {
        using var factory = new WebApplicationFactory<CubeController>();
        // The body alone is exactly 5 × 1024 × 1024 characters, so the request with its JSON
        // wrapper goes over five megabytes.
        var response = await factory.CreateClient().PostAsJsonAsync("api/reports", new { body = new string('x', 5 * 1024 * 1024) });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("Size of report is too big", await response.Content.ReadAsStringAsync());
    }
}
