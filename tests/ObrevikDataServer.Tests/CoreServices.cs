/*
 * Shared helpers for the tests: a sample sales CSV, temp files, and a service provider built from
 * given index options plus the core services. A shortcut filters the sample index and lists the
 * cities that pass.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.Models;
using Obrevik.DataServer.Core.Models.Select;

namespace ObrevikDataServer.Tests;

/// <summary>
/// The Core's services as the server joins them, over indexes in temp files.
/// </summary>
internal static class CoreServices
{
    /// <summary>
    /// Web defaults read camelCase names such as uniqueName and match property names without regard
    /// to case.
    /// </summary>
    public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Six rows: NYC has no Price, the Paris row has neither Country nor Date, and Month is out of
    /// calendar order, all of which the tests rely on.
    /// </summary>
    public const string Sales = """
        Country,City,Year,Price,Date,Month
        Canada,Toronto,2020,10,2020-01-05,March
        Canada,Toronto,2021,20,2021-02-05,January
        Canada,Ottawa,2020,5,2020-03-10,February
        USA,Boston,2021,7.5,2021-04-11,March
        USA,NYC,2020,,2020-05-12,December
        ,Paris,2021,3,,January

        """;

    public static string TempFile(string content, string extension = ".csv")
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
        File.WriteAllText(path, content);
        return path;
    }

    public static ServiceProvider Build(Dictionary<string, IndexOptions> indexes, Action<IServiceCollection> configure = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.Configure<DatasourceOptions>(options =>
        {
            foreach (var index in indexes)
            {
                // The caller's own IndexOptions objects go into the options, so a test can read
                // their LoadingStatus after a load.
                options.Indexes.Add(index.Key, index.Value);
            }
        });
        services.AddObrevikCoreServices();
        // Runs after the core registration, so a test's Configure calls run after the core's.
        configure?.Invoke(services);
        return services.BuildServiceProvider();
    }

    public static IApiService SalesApi() =>
        Build(new() { ["sales"] = new CsvIndexOptions(TempFile(Sales)) }).GetRequiredService<IApiService>();

    public static Field Field(string name) => new() { UniqueName = name };

    /// <summary>
    /// The City of every row that passes the filter, given in the wire format, in row order.
    /// </summary>
    public static async Task<string> Cities(this IApiService api, string filter)
    {
        var query = new Query { Fields = [Field("City")], Filter = JsonSerializer.Deserialize<LogicFilter>(filter, Web) };
        var response = await api.GetAggregatedDataAsync("sales", query, 0);
        // A row with no City joins as an empty string.
        return string.Join(",", response.Hits.Select(row => row[0]));
    }
}
