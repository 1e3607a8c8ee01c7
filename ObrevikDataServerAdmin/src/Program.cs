using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Obrevik.DataServer.Admin;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.DataStorages;

var builder = WebApplication.CreateBuilder(args);
builder.Services.Configure<DataStorageOptions>(builder.Configuration.GetSection(nameof(DataStorageOptions)));
builder.Services.Configure<ObrevikReportSharingOptions>(builder.Configuration.GetSection(nameof(ObrevikReportSharingOptions)));
builder.Services.Configure<DatasourceOptions>(options =>
{
    // Each entry of DataSources is bound as the options class of its Type, keyed by index name.
    foreach (var index in builder.Configuration.GetSection("DataSources").GetChildren())
    {
        options.Indexes.Add(index.Key, index["Type"] switch
        {
            "json" => index.Get<JsonIndexOptions>(),
            "csv" => index.Get<CsvIndexOptions>(),
            "database" => index.Get<DatabaseIndexOptions>(),
            _ => index.Get<IndexOptions>()
        });
    }
});
builder.Services.AddObrevikCoreServices();
builder.Services.AddObrevikAdminServices();
builder.Services.AddControllers();

var app = builder.Build();
app.MapControllers();
await app.Services.GetRequiredService<IPrepopulatingService>().Prepopulate();
app.Run();
