/*
 * Drives the admin index services end to end: creating CSV and JSON indexes, validating create and
 * update, and disabling, enabling, reloading, updating and deleting an index, checking each result
 * through the admin view and the query API.
 */
using Obrevik.DataServer.Admin.IndexServices;
using Obrevik.DataServer.Admin.Models;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.Exceptions;
using static ObrevikDataServer.Tests.CoreServices;

namespace ObrevikDataServer.Tests;

public class AdminServicesTests : AdminHost
{
    [Fact]
    public async Task ACreatedCsvIndexIsLoadedInTheBackgroundAndAnswersRequests()
    {
        // Create answers 200 at once; the index is usable only after WaitFor sees it enabled.
        Assert.Equal(200, CreateCsv("sales", TempFile(Sales)).StatusCode);
        Assert.Equal("csv", (await WaitFor("sales", "enabled")).Type);

        var fields = (await Api.GetFieldsAsync("sales")).Fields.Select(field => field.UniqueName);
        // Fields come back in the CSV header's order.
        Assert.Equal(["Country", "City", "Year", "Price", "Date", "Month"], fields);
        Assert.IsType<CsvIndexOptions>(Indexes.GetIndexByName("sales"));
        Assert.Null(Indexes.GetIndexByName("other"));
        var mapping = Indexes.GetDefaultMapping("sales");
        Assert.Equal([DataType.String, DataType.Number, DataType.Date], new[] { "City", "Price", "Date" }.Select(name => mapping[name].Type));
    }

    [Fact]
    public async Task AJsonIndexOverAFileThatIsNotJsonFailsWithItsError()
    {
        var model = new JsonIndexOptionModel { IndexName = "broken", Path = TempFile("not json", ".json") };
        Assert.Equal(200, Indexes.GetIndexService("json").Create(model).StatusCode);

        var index = await WaitFor("broken", "failed");
        // The parse error from loading is stored on the index and shown in its ErrorMessage.
        Assert.Contains("Please check file format", index.ErrorMessage);
    }

    [Fact]
    public void CreateAndUpdateRejectAMissingPathAndATakenName()
    {
        var missing = Assert.IsType<ErrorModel>(CreateCsv("sales", "/nonexistent/data.csv"));
        Assert.Equal(400, missing.StatusCode);
        // A path that does not exist is reported under the key "path".
        Assert.Contains("path", missing.Errors.Keys);

        CreateCsv("sales", TempFile(Sales));
        CreateCsv("other", TempFile(Sales));
        var taken = Assert.IsType<ErrorModel>(CreateCsv("sales", TempFile(Sales)));
        Assert.Equal(400, taken.StatusCode);
        Assert.Contains("indexName", taken.Errors.Keys);

        var renamedOntoOther = Indexes.GetIndexService("csv").Update("sales", new CsvIndexOptionModel { IndexName = "other", Path = TempFile(Sales) });
        Assert.Contains("indexName", Assert.IsType<ErrorModel>(renamedOntoOther).Errors.Keys);
        // Only sales and other exist, so neither the rejected creates nor the rejected rename
        // added an index.
        Assert.Equal(2, Indexes.GetAllIndexes().Count);
    }

    [Fact]
    public async Task DisableEnableReloadUpdateAndDeleteChangeTheIndex()
    {
        var path = TempFile(Sales);
        CreateCsv("sales", path);
        await WaitFor("sales", "enabled");

        Indexes.Disable("sales");
        await WaitFor("sales", "disabled");
        // The query API refuses a disabled index with an "unavailable" message.
        var error = await Assert.ThrowsAsync<ObrevikApiException>(() => Api.GetFieldsAsync("sales"));
        Assert.Contains("unavailable", error.Message);

        Indexes.Enable("sales");
        await WaitFor("sales", "enabled");
        // 45.5 = 10 + 20 + 5 + 7.5 + 3; the NYC row has no price.
        Assert.Equal(45.5, await PriceSum("sales"));

        File.WriteAllText(path, "Country,Price\nCanada,1\nUSA,2\n");
        Indexes.Reload("sales");
        await WaitFor("sales", "enabled");
        // Reload picks up the rewritten file, whose prices give 1 + 2 = 3.
        Assert.Equal(3, await PriceSum("sales"));

        var update = new CsvIndexOptionModel { IndexName = "renamed", Path = path, Delimiter = ';', RefreshTime = 5 };
        Assert.Equal(200, Indexes.GetIndexService("csv").Update("sales", update).StatusCode);
        var renamed = Assert.IsType<CsvIndexOptions>(Indexes.GetIndexByName("renamed"));
        // Update renames the index and changes its delimiter and refresh time, while it stays
        // Loaded.
        Assert.Equal((';', 5, LoadingStatus.Loaded), (renamed.Delimiter, renamed.RefreshTime, renamed.LoadingStatus));
        Assert.Null(Indexes.GetIndexByName("sales"));

        Indexes.Delete("renamed");
        // Delete removes the index from the admin list at once, with no wait.
        Assert.Empty(Indexes.GetAllIndexes());
    }
}
