/*
 * Satisfies the cross-node cache contract for a single node without Redis: every write, publish
 * and subscribe completes at once and does nothing, and every read reports that nothing is cached.
 */
namespace MapSystem.Core.Catalog;

/// <summary>
/// No-op cache for single-node deployments without Redis.
/// </summary>
public sealed class NullCatalogCache : ICatalogCache
{
    public Task PutWorkspaceAsync(Domain.Workspace workspace, CancellationToken ct = default) => Task.CompletedTask;
    public Task RemoveWorkspaceAsync(string workspaceId, CancellationToken ct = default) => Task.CompletedTask;
    public Task PublishChangeAsync(CatalogChange change, CancellationToken ct = default) => Task.CompletedTask;
    public Task SubscribeAsync(Func<CatalogChange, Task> handler, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Always null, the same answer a Redis miss gives, so a caller never finds a newer hot copy
    /// here.
    /// </summary>
    public Task<Domain.Workspace?> GetWorkspaceAsync(string workspaceId, CancellationToken ct = default) =>
        Task.FromResult<Domain.Workspace?>(null);

    public Task<IReadOnlyList<string>> ListWorkspaceIdsAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<string>>([]);
}
