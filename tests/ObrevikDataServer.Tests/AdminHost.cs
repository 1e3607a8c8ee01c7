/*
 * Before each test, starts a real generic host with the core and admin services, and stops it
 * afterwards, so every test gets its own indexes and background queue. Admin calls go through
 * IndexService from a scope opened once the host is running, and queries go through IApiService
 * from the root provider. Tests poll with WaitFor because loading finishes after Create, Enable or
 * Reload have returned.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Obrevik.DataServer.Admin;
using Obrevik.DataServer.Admin.IndexServices;
using Obrevik.DataServer.Admin.Models;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.Models.Select;
using static ObrevikDataServer.Tests.CoreServices;

namespace ObrevikDataServer.Tests;

/// <summary>
/// The admin services in a started host, with the background queue loading the indexes.
/// </summary>
public abstract class AdminHost : IAsyncLifetime
{
    private IHost _host;
    private IServiceScope _scope;
    protected IndexService Indexes => _scope.ServiceProvider.GetRequiredService<IndexService>();
    protected IApiService Api => _host.Services.GetRequiredService<IApiService>();

    public async Task InitializeAsync()
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddObrevikCoreServices();
        builder.Services.AddObrevikAdminServices();
        _host = builder.Build();
        await _host.StartAsync();
        _scope = _host.Services.CreateScope();
    }

    public async Task DisposeAsync()
    {
        // The scope is disposed before the host, so its services go before the provider they came
        // from.
        _scope.Dispose();
        await _host.StopAsync();
        _host.Dispose();
    }

    protected async Task<IndexOptionModel> WaitFor(string name, string status)
    {
        // DataLoader marks an index failed before the queue's work item stores its error message.
        bool Reached(IndexOptionModel index) => index.Status == status && (status != "failed" || index.ErrorMessage != null);
        // Polls at most 100 times, 100 ms apart, which is about ten seconds; Single throws if no
        // index has the name, or if more than one does.
        for (var tries = 0; tries < 100 && !Reached(Indexes.GetAllIndexes().Single(index => index.Name == name)); tries++)
        {
            await Task.Delay(100);
        }
        var index = Indexes.GetAllIndexes().Single(index => index.Name == name);
        // If the status was never reached, this assertion fails and shows the status the index was
        // left with.
        Assert.Equal(status, index.Status);
        return index;
    }

    protected IResult CreateCsv(string name, string path) =>
        Indexes.GetIndexService("csv").Create(new CsvIndexOptionModel { IndexName = name, Path = path });

    protected async Task<double> PriceSum(string index)
    {
        var query = new Query { Aggs = new Aggregation { Values = [new FieldFuncValue { Field = Field("Price"), Func = "sum" }] } };
        // With no By, the single aggregate is the grand total; its values are keyed by field, then
        // by the function name as given.
        return (await Api.GetAggregatedDataAsync(index, query, 0)).Aggs.Single().Values["Price"]["sum"];
    }
}
