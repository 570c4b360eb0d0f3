using MapSystem.Core.Domain;

namespace MapSystem.Core.Catalog;

/// <summary>
/// Write path for the publication model ("publication = authorization"). Only the
/// admin API writes catalog data; service/OGC nodes read in view mode.
/// </summary>
public interface ICatalogWriter
{
    /// <summary>
    /// Implementations are expected to persist to the store, refresh the hot copy and publish the
    /// change, in that order.
    /// </summary>
    Task UpsertWorkspaceAsync(Workspace workspace, CancellationToken ct = default);
    Task UpsertLayerAsync(string workspaceId, LayerConfig layer, CancellationToken ct = default);
    Task UpsertDataStoreAsync(string workspaceId, DataStoreConfig store, CancellationToken ct = default);
    Task UpsertStyleAsync(string workspaceId, StyleConfig style, CancellationToken ct = default);
    Task DeleteLayerAsync(string workspaceId, string layerId, CancellationToken ct = default);
    Task DeleteDataStoreAsync(string workspaceId, string dataStoreId, CancellationToken ct = default);
    Task DeleteWorkspaceAsync(string workspaceId, CancellationToken ct = default);
    Task DeleteStyleAsync(string workspaceId, string styleId, CancellationToken ct = default);
    Task UpsertLayerGroupAsync(string workspaceId, LayerGroup group, CancellationToken ct = default);
    Task DeleteLayerGroupAsync(string workspaceId, string groupId, CancellationToken ct = default);
    /// <summary>
    /// Reload-from-disk, for operator-added layers and out-of-band file copies.
    /// Returns only after every node has applied the new catalog: a reply that
    /// beats the invalidation to other nodes is how "my layer is missing"
    /// happens right after a successful import.
    /// </summary>
    Task ReloadAsync(CancellationToken ct = default);
}
