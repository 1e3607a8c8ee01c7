/*
 * Registers the admin index services for dependency injection: one scoped service per source type,
 * a resolver keyed by type name, the IndexService built on it, and one background queue shared by
 * the whole server.
 */
using Obrevik.DataServer.Admin.IndexServices;
using Microsoft.Extensions.DependencyInjection;

namespace Obrevik.DataServer.Admin
{
    public static class AdminServiceCollectionExtension
    {
        public static void AddObrevikAdminServices(this IServiceCollection services)
        {
            services.AddScoped<JsonIndexService>();
            services.AddScoped<CsvIndexService>();
            services.AddScoped<DatabaseIndexService>();

            // The resolver reads from the provider that builds it, so it hands back that scope's
            // instances, and an unknown key gives null.
            services.AddTransient<IndexServiceResolver>(serviceProvider => key =>
            {
                switch(key){
                    case "json":
                        return serviceProvider.GetService<JsonIndexService>();
                    case "csv":
                        return serviceProvider.GetService<CsvIndexService>();
                    case "database":
                        return serviceProvider.GetService<DatabaseIndexService>();
                    default:
                        return null;
                }
            });

            services.AddScoped<IndexService>();

            // One queue for the whole server, emptied by the hosted service.
            services.AddSingleton<IBackgroundTaskQueue, BackgroundTaskQueue>();
            services.AddHostedService<QueuedHostedService>();
        }
    }
}
