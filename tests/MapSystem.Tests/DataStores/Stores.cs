/*
 * Helpers that open data stores through the IDataStoreFactory of a single MapSystemFactory, build
 * a LayerConfig from a discovered layer, and drain a query's async stream into a list.
 */
using MapSystem.Core.Domain;
using MapSystem.DataStores.Abstractions;
using MapSystem.Tests.Support;
using Microsoft.Extensions.DependencyInjection;

namespace MapSystem.Tests.DataStores;

/// <summary>Opens data stores through the DataStoreRegistry of the started program (Program.cs
/// registers it with AddMapSystemDataStores), and collects query results.</summary>
internal static class Stores
{
    /// <summary>
    /// Built once on first use of Stores, and shared by every test that calls it.
    /// </summary>
    private static readonly MapSystemFactory Host = new();
    private static readonly IDataStoreFactory Factory = Host.Services.GetRequiredService<IDataStoreFactory>();

    public static IDataStore Open(DataStoreKind kind, string connection, string? schema = null)
    {
        // A random id for each call keeps opened stores apart; the schema goes into Options only
        // when one is given.
        var config = new DataStoreConfig { Id = "test-" + Guid.NewGuid().ToString("N"), Kind = kind, ConnectionString = connection };
        if (schema is not null) config.Options["schema"] = schema;
        return Factory.Open(config);
    }

    /// <summary>
    /// Srid falls back to 4326 when discovery found none.
    /// </summary>
    public static LayerConfig Layer(DiscoveredLayer d) => new()
    {
        Id = "l" + Guid.NewGuid().ToString("N"),
        DataStoreId = "test",
        SourceObject = d.Name,
        GeometryColumn = d.GeometryColumn,
        Srid = d.Srid ?? 4326,
    };

    public static async Task<List<FeatureRecord>> ListAsync(IDataStore store, LayerConfig layer, FeatureQuery query)
    {
        var list = new List<FeatureRecord>();
        await foreach (var f in store.QueryAsync(layer, query)) list.Add(f);
        return list;
    }
}
