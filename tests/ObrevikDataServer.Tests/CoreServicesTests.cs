/*
 * Checks the core services directly, on providers built per test. The tests cover field types
 * detected from JSON and CSV, a failed load, prepopulating, and data structures placed in the
 * storage cache. They also cover response caches that outlive a removed index, and report sharing
 * with its hashed file names and folder limit.
 */
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.DataStorages;
using Obrevik.DataServer.Core.Exceptions;
using Obrevik.DataServer.Core.Models.Data;
using Obrevik.DataServer.Core.Models.Select;
using Obrevik.DataServer.Core.Options;
using static ObrevikDataServer.Tests.CoreServices;

namespace ObrevikDataServer.Tests;

public class CoreServicesTests
{
    [Fact]
    public async Task FieldsOfJsonAndCsvIndexesHaveTheirDetectedOrMappedTypes()
    {
        var json = TempFile("""
            [{"Country": "Canada", "Price": 10.5, "Date": "2020-01-05T00:00:00", "Paid": true},
             {"Country": "USA", "Price": 2, "Date": "2021-02-05T00:00:00", "Paid": false}]
            """, ".json");
        // A row that ends with a delimiter has one field more than the header.
        var csv = new CsvIndexOptions(TempFile("Country;Price;Code\nCanada;10,5;001\nUSA;2;002;\n"), ';', ',', ' ')
        {
            Mapping = new() { ["Code"] = new MappingObject { Type = DataType.String } }
        };
        var api = Build(new() { ["json"] = new JsonIndexOptions(json), ["csv"] = csv }).GetRequiredService<IApiService>();

        var jsonFields = (await api.GetFieldsAsync("json")).Fields;
        Assert.Equal(["Country", "Price", "Date", "Paid"], jsonFields.Select(field => field.UniqueName));
        // The boolean Paid column is typed as a string, and its members read "True" and "False".
        Assert.Equal([ColumnType.StringType, ColumnType.DoubleType, ColumnType.DateType, ColumnType.StringType], jsonFields.Select(field => field.Type));
        Assert.Equal(["True", "False"], (await api.GetMembersAsync("json", Field("Paid"), 0, null)).Members);
        var csvFields = (await api.GetFieldsAsync("csv")).Fields;
        Assert.Equal(["Country", "Price", "Code"], csvFields.Select(field => field.UniqueName));
        // The mapping makes Code a string, so its values keep their leading zeros, as the hits
        // show.
        Assert.Equal([ColumnType.StringType, ColumnType.DoubleType, ColumnType.StringType], csvFields.Select(field => field.Type));

        var hits = (await api.GetAggregatedDataAsync("csv", new Query { Fields = [Field("Price"), Field("Code")] }, 0)).Hits;
        // With ',' as the second separator argument, "10,5" is read as 10.5.
        Assert.Equal([[10.5, "001"], [2.0, "002"]], hits);
    }

    [Fact]
    public async Task AMissingFileFailsTheLoadAndTheIndexThenAnswersUnavailable()
    {
        var services = Build(new() { ["missing"] = new CsvIndexOptions("/nonexistent/data.csv") });

        // The load itself throws a server-side exception for the missing file.
        await Assert.ThrowsAsync<ObrevikServerApiException>(() => services.GetRequiredService<IDataStorage>().GetOrAddAsync("missing"));
        var options = services.GetRequiredService<Microsoft.Extensions.Options.IOptionsMonitor<DatasourceOptions>>().CurrentValue;
        // The failure is recorded on the options entry as LoadingStatus Failed.
        Assert.Equal(LoadingStatus.Failed, options.Indexes["missing"].LoadingStatus);
        var error = await Assert.ThrowsAsync<ObrevikApiException>(() => services.GetRequiredService<IApiService>().GetFieldsAsync("missing"));
        // After that, the query API reports the index as unavailable.
        Assert.Contains("unavailable", error.Message);
    }

    [Fact]
    public async Task PrepopulateLoadsTheEnabledIndexesOnly()
    {
        var indexes = new Dictionary<string, IndexOptions>
        {
            ["csv"] = new CsvIndexOptions(TempFile(Sales)),
            ["json"] = new JsonIndexOptions(TempFile("""[{"a": 1}]""", ".json")),
            ["off"] = new CsvIndexOptions(TempFile(Sales)) { Status = Status.Disabled }
        };
        // Prepopulate sets LoadingStatus on the very IndexOptions objects given to Build.
        await Build(indexes).GetRequiredService<IPrepopulatingService>().Prepopulate();

        Assert.Equal(LoadingStatus.Loaded, indexes["csv"].LoadingStatus);
        Assert.Equal(LoadingStatus.Loaded, indexes["json"].LoadingStatus);
        // The disabled index is skipped and stays Notloaded.
        Assert.Equal(LoadingStatus.Notloaded, indexes["off"].LoadingStatus);
    }

    [Fact]
    public async Task AParkedCopyIsServedWhileTheIndexIsOutOfMemoryAndGoesWithIt()
    {
        var services = Build(new() { ["sales"] = new CsvIndexOptions("/nonexistent/data.csv") });
        var parked = new ColumnListDataStructure();
        // A structure is placed straight into the storage cache under the index name.
        services.GetRequiredService<IDataStorageCache>().AddToCache("sales", parked);

        var storage = services.GetRequiredService<IDataStorage>();
        // The cached structure itself comes back, so the missing file is never read.
        Assert.Same(parked, await storage.GetOrAddAsync("sales"));

        // Removing the index drops the parked copy too, so the next request loads from the source.
        storage.Remove("sales");
        // With the cached copy gone, the load reaches the missing file and fails.
        await Assert.ThrowsAsync<ObrevikServerApiException>(() => storage.GetOrAddAsync("sales"));
    }

    [Fact]
    public async Task AStorageWithoutALoggerLoadsAndARequestKeepsTheResponseCacheItHolds()
    {
        var services = Build(new() { ["sales"] = new CsvIndexOptions(TempFile(Sales)) });
        // The storage is built by hand with no logger argument, and it still loads.
        var storage = new DataStorage(services, services.GetRequiredService<IDataStorageMediator>(), services.GetRequiredService<IDataStorageCache>());
        // Six rows, counting the Paris row with its empty Country.
        Assert.Equal(6, (await storage.GetOrAddAsync("sales")).GetColumn<string>("City").Count());

        // A data update while a request holds the index's response cache.
        var held = services.GetRequiredService<ICacheManager>().GetOrAddResponseCache("sales");
        storage.Remove("sales");
        // The held cache still answers after Remove; the entry gets a size because a MemoryCache
        // with a size limit refuses entries without one.
        Assert.Equal(1, held.GetOrCreate("key", entry => { entry.SetSize(1); return 1; }));
    }

    [Fact]
    public void AnEmptyFolderSettingIsTheCurrentDirectoryAndALimitOf2048MegabytesHolds()
    {
        var reports = Build(new(), services => services.Configure<ObrevikReportSharingOptions>(options =>
        {
            options.PathToFolder = "";
            options.MaxSizeOfFolder = 2048;
        })).GetRequiredService<IReportSharingService>();

        var hash = reports.Save(JsonSerializer.SerializeToElement(new { name = Guid.NewGuid() }));
        // An empty PathToFolder puts reports in the current directory, named report_ plus the
        // hash.
        Assert.True(File.Exists("report_" + hash));
        Assert.NotNull(reports.Load(hash));
        // Removes the file this test left in the working directory.
        File.Delete("report_" + hash);
    }

    [Fact]
    public void ReportsAreSavedUnderTheirContentHashAndTheOldestGoesWhenTheFolderIsFull()
    {
        // A fresh folder per run keeps earlier reports from counting toward the limit.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        var reports = Build(new(), services => services.Configure<ObrevikReportSharingOptions>(options =>
        {
            options.PathToFolder = folder;
            // A limit of one megabyte, with automatic deleting turned on.
            options.MaxSizeOfFolder = 1;
            options.AutoDeletingEnabled = true;
        })).GetRequiredService<IReportSharingService>();
        // Each report takes about 600 KB, so two of them fill the 1 MB folder.
        JsonElement Report(string name, int creationDate) =>
            JsonSerializer.SerializeToElement(new { name, creationDate, body = new string('x', 600_000) });

        var first = reports.Save(Report("first", 1));
        Assert.Equal("first", reports.Load(first)?.GetProperty("name").GetString());
        // A report that differs only in creationDate gets the same hash as the first one.
        Assert.Equal(first, reports.Save(Report("first", 2)));
        // An unknown hash loads as null.
        Assert.Null(reports.Load("0123456789abcdef0123456789abcdef"));

        var second = reports.Save(Report("second", 1));
        var third = reports.Save(Report("third", 1));
        // The third save takes the folder past one megabyte, and the oldest report, first, is
        // deleted.
        Assert.Null(reports.Load(first));
        Assert.NotNull(reports.Load(second));
        Assert.NotNull(reports.Load(third));
    }
}
