using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.DataStores.Abstractions;
using MapSystem.DataStores.Files.Raster;

namespace MapSystem.Ogc;

/// <summary>
/// WGS 84 bounds of a collection ("workspace:layer") for the map screens: the catalogue extent when
/// it is set, else what the layer's source reports.
/// </summary>
public sealed class LayerBoundsService
{
    private readonly ICatalog _catalog;
    private readonly IDataStoreFactory _stores;

    /// <summary>Reads layers from the catalog and opens their sources through the factory.</summary>
    public LayerBoundsService(ICatalog catalog, IDataStoreFactory stores)
    {
        _catalog = catalog;
        _stores = stores;
    }

    /// <summary>The bounds [minX, minY, maxX, maxY] of one collection, or null when unknown.</summary>
    public async Task<double[]?> GetAsync(string collectionId, CancellationToken ct = default)
    {
        var ids = OgcShared.ParseCollectionId(collectionId);
        var r = ids is null ? null : _catalog.ResolveLayer(ids.Value.WorkspaceId, ids.Value.LayerId);
        if (r is null) return null;
        if (r.Layer.Extent is { IsValid: true } known) return [known.MinX, known.MinY, known.MaxX, known.MaxY];

        await using var store = _stores.Open(r.DataStore);
        var extent = store is IExtentSource source
            ? await source.GetExtentWgs84Async(r.Layer, ct)
            : (store as IRasterDataStore)?.GetWgs84Extent(r.Layer);
        return extent is { } e ? [e.MinX, e.MinY, e.MaxX, e.MaxY] : null;
    }

    /// <summary>The box around the bounds of every collection given; null when none has bounds.</summary>
    public async Task<double[]?> UnionAsync(IEnumerable<string> collectionIds, CancellationToken ct = default)
    {
        double[]? union = null;
        foreach (var id in collectionIds)
        {
            if (await GetAsync(id, ct) is not { } b) continue;
            union = union is null ? b : [Math.Min(union[0], b[0]), Math.Min(union[1], b[1]), Math.Max(union[2], b[2]), Math.Max(union[3], b[3])];
        }

        return union;
    }
}
