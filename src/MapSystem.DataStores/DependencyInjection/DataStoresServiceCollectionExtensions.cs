/*
 * Registers the data-store services in a dependency-injection container and returns the same
 * collection so calls can be chained. Three spatial SQL dialects are added under one interface, a
 * named "cascade" HttpClient is configured, and a singleton factory is added.
 */
using MapSystem.DataStores.Abstractions;
using MapSystem.DataStores.Sql;
using Microsoft.Extensions.DependencyInjection;

namespace MapSystem.DataStores.DependencyInjection;

public static class DataStoresServiceCollectionExtensions
{
    public static IServiceCollection AddMapSystemDataStores(this IServiceCollection services)
    {
        // All three dialects stay registered under the same interface, so resolving IEnumerable
        // gives all three, while resolving a single instance gives the last one, OracleDialect.
        services.AddSingleton<ISqlSpatialDialect, PostGisDialect>();
        services.AddSingleton<ISqlSpatialDialect, SqlServerDialect>();
        services.AddSingleton<ISqlSpatialDialect, OracleDialect>();

        // Cascade coğrafi sorguları için timeout'lu, UA'lı HttpClient.
        services.AddHttpClient("cascade", c =>
        {
            c.Timeout = TimeSpan.FromSeconds(30);
            c.DefaultRequestHeaders.UserAgent.ParseAdd("MapSystem-Cascade/1.0");
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
        });

        // Singleton lifetime, so every consumer shares one DataStoreRegistry for the container's
        // lifetime.
        services.AddSingleton<IDataStoreFactory, DataStoreRegistry>();
        return services;
    }
}
