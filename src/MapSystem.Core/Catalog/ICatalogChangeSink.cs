namespace MapSystem.Core.Catalog;

/// <summary>
/// Receives change notifications from the cross-node propagation channel.
/// Implemented by the generic catalog so that the Redis cache adapter and all
/// API nodes stay in sync.
/// </summary>
public interface ICatalogChangeSink
{
    /// <summary>
    /// Implementations receive only changes that came from other nodes; RedisCatalogCache drops its
    /// own node's messages.
    /// </summary>
    Task OnCatalogChangedAsync(CatalogChange change, CancellationToken ct = default);
}
