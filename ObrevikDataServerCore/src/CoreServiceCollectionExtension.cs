using System;
using System.IO;
using Obrevik.DataServer.Core.DataLoaders;
using Obrevik.DataServer.Core.DataStorages;
using Obrevik.DataServer.Core.Logger;
using Obrevik.DataServer.Core.Parsers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Obrevik.DataServer.Core
{
    public static class CoreServiceCollectionExtension
    {
        /// <summary>
        /// Registers the Core's services. The caller configures DatasourceOptions,
        /// DataStorageOptions and ObrevikReportSharingOptions, and adds logging.
        /// </summary>
        public static void AddObrevikCoreServices(this IServiceCollection services)
        {
            services.AddOptions();

            // Shared by the whole server: the loaded data, its caches and the report throttle.
            services.AddSingleton<IDataStorage, DataStorage>();
            services.AddSingleton<IDataStorageCache, DataStorageCache>();
            services.AddSingleton<IDataStorageMediator, DataStorageMediator>();
            services.AddSingleton<ICacheManager, MemoryCacheManager>();
            services.AddSingleton<ITemporaryResponseCache, TemporaryResponseCache>();
            services.AddSingleton<RecentLogManager>();
            services.AddSingleton<ITimerService, ReportTimerService>();
            services.AddSingleton<IReportSharingService>(serviceProvider => new ObrevikReportSharingService(
                serviceProvider.GetRequiredService<ITimerService>(),
                serviceProvider.GetRequiredService<IOptions<ObrevikReportSharingOptions>>(),
                // Used when ObrevikReportSharingOptions.PathToFolder is unset.
                Path.Combine(serviceProvider.GetService<IHostEnvironment>()?.ContentRootPath ?? AppContext.BaseDirectory, "reports"),
                serviceProvider.GetRequiredService<IObrevikLogger<ObrevikReportSharingService>>()));
            services.AddSingleton(typeof(IObrevikLogger<>), typeof(ObrevikLogger<>));

            // ValidationService and the parsers keep per-call state, so each use gets new ones.
            services.AddTransient<IApiService, ObrevikApiServices>();
            services.AddTransient<IValidationService, ValidationService>();
            services.AddTransient<IDataLoader, DataLoader>();
            services.AddTransient<IParser, JSONParser>();
            services.AddTransient<IParser, CSVParser>();
            services.AddTransient<IParser, DatabaseParser>();
            services.AddTransient<IPrepopulatingService, PrepopulatingService>();
        }
    }
}
