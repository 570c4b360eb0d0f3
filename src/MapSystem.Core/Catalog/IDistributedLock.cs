namespace MapSystem.Core.Catalog;

/// <summary>
/// Cross-node lock for serialising creation of server-side artefacts. NOT A
/// LEADER ELECTION -- every node still serves traffic; the lock only makes two
/// nodes not build the same derived read model at the same instant.
///
/// Losing the lock must cost nothing more than a rebuild: the artefacts are
/// criteria(hash)-keyed and convergent, so two winners rebuilding is merely
/// wasteful, never divergent. Every consumer therefore stays correct when this
/// returns null (standalone, no Redis).
/// </summary>
public interface IDistributedLock
{
    /// <summary>
    /// Waits up to <paramref name="wait"/> to take the lock. The returned handle
    /// renews itself while held and releases on dispose; a node that dies without
    /// releasing only delays the next builder by the remaining ttl. Null when the
    /// lock could not be taken in time (the caller should still proceed -- see
    /// the interface note on convergence).
    /// </summary>
    Task<ILockHandle?> AcquireAsync(string name, TimeSpan ttl, TimeSpan wait, CancellationToken ct = default);
}

/// <summary>
/// Must be disposed to release the lock early; otherwise it lasts until the ttl runs out.
/// </summary>
public interface ILockHandle : IAsyncDisposable
{
    /// <summary>Extends the lease. False once the lock has been lost.</summary>
    Task<bool> RenewAsync(TimeSpan ttl, CancellationToken ct = default);
}
