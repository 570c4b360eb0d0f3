using MapSystem.Core.Domain;

namespace MapSystem.Core.Catalog;

/// <summary>
/// Cross-node hot copy (Redis). No-op if Redis is absent.
/// </summary>
public interface ICatalogCache
{
    /// <summary>
    /// Every member must also work without Redis; NullCatalogCache does nothing in each case.
    /// </summary>
    Task PutWorkspaceAsync(Workspace workspace, CancellationToken ct = default);
    Task RemoveWorkspaceAsync(string workspaceId, CancellationToken ct = default);
    Task PublishChangeAsync(CatalogChange change, CancellationToken ct = default);
    Task SubscribeAsync(Func<CatalogChange, Task> handler, CancellationToken ct = default);

    /// <summary>Ids of all hot-copied workspaces (probe/diagnostic use; not a hot path).</summary>
    Task<IReadOnlyList<string>> ListWorkspaceIdsAsync(CancellationToken ct = default);

    /// <summary>
    /// The hot copy can hold a NEWER version than the local node: the write that
    /// produced it went to another node, and this node missed the invalidation
    /// (nodes that were down when it fired, or operation outside Redis).
    /// </summary>
    Task<Workspace?> GetWorkspaceAsync(string workspaceId, CancellationToken ct = default);
}
