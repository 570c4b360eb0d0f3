using MapSystem.Core.Domain;

namespace MapSystem.Core.Catalog;

/// <summary>
/// Sent over the change channel as part of CatalogChange; renaming a member may break messages from
/// nodes running other builds.
/// </summary>
public enum CatalogChangeKind
{
    WorkspaceUpserted,
    WorkspaceDeleted,
    LayerUpserted,
    LayerDeleted,
    DataStoreUpserted,
    DataStoreDeleted,
    StyleUpserted,
    StyleDeleted,
    LayerGroupUpserted,
    LayerGroupDeleted,
    /// <summary>Administrative instruction: truncate the transient rendition caches (tile, SQL). Neither the full catalogue nor the derived read models are touched.</summary>
    CacheTruncated
}


/// <summary>
/// Single entry point for configuration reads. Service adapters and handlers
/// resolve layers by workspace/name through this; all publication checks live here.
/// </summary>
public interface ICatalog
{
    /// <summary>
    /// Read by callers to tell whether the catalogue changed since they last looked.
    /// </summary>
    long Version { get; }
    IReadOnlyList<Workspace> Workspaces { get; }
    Workspace? GetWorkspace(string workspaceId);
    /// <summary>
    /// Returns null when the layer is missing or its publication checks fail.
    /// </summary>
    ResolvedLayer? ResolveLayer(string workspaceId, string layerId);
    IEnumerable<ResolvedLayer> LayersWithProtocol(ServiceProtocols protocol);
}
