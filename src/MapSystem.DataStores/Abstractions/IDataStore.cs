using MapSystem.Core.Domain;

namespace MapSystem.DataStores.Abstractions;

/// <summary>
/// Uniform access across vector/raster/cascade sources.
/// </summary>
public interface IDataStore : IAsyncDisposable
{
    /// <summary>
    /// These flags show which optional features the store offers. The WMS store offers raster only.
    /// </summary>
    DataStoreCapabilities Capabilities { get; }

    /// <summary>
    /// The WMS store answers true only for a success status on GetCapabilities.
    /// </summary>
    Task<bool> TestConnectionAsync(CancellationToken ct = default);

    /// <summary>Enumerate spatial layers present on this source.</summary>
    Task<IReadOnlyList<DiscoveredLayer>> DiscoverLayersAsync(CancellationToken ct = default);

    /// <summary>
    /// A store without vector data yields an empty sequence, as the WMS store does.
    /// </summary>
    IAsyncEnumerable<FeatureRecord> QueryAsync(LayerConfig layer, FeatureQuery query, CancellationToken ct = default);

    /// <summary>Returns a native MVT protobuf tile, or null if this store can't.</summary>
    Task<byte[]?> TryGetNativeMvtAsync(LayerConfig layer, int z, int x, int y, IReadOnlyList<string>? styleFields = null, CancellationToken ct = default);

    /// <summary>Warms the store's metadata before a sweep. The default is a no-op.</summary>
    Task WarmAsync(LayerConfig layer, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>Enumerate the columns this dataset would yield (name + type) without pulling rows.
    /// The default returns an empty list.</summary>
    Task<IReadOnlyList<MapSystem.Core.Domain.AttributeField>> DescribeColumnsAsync(LayerConfig layer, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<MapSystem.Core.Domain.AttributeField>>(Array.Empty<MapSystem.Core.Domain.AttributeField>());
}
