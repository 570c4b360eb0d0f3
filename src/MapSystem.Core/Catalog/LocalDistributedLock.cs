using System.Collections.Concurrent;

namespace MapSystem.Core.Catalog;

/// <summary>
/// In-process fallback for when there is no shared cache: the "cluster" is a single node, so a
/// per-name <see cref="SemaphoreSlim"/> is a correct lock.
/// </summary>
public sealed class LocalDistributedLock : IDistributedLock
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    public async Task<ILockHandle?> AcquireAsync(string name, TimeSpan ttl, TimeSpan wait, CancellationToken ct = default)
    {
        // One semaphore per lock name, created on first use and kept for the life of the instance.
        var sem = _locks.GetOrAdd(name, static _ => new SemaphoreSlim(1, 1));
        // Null means the wait ran out; ttl is ignored, so a held lock is kept until it is
        // disposed.
        if (!await sem.WaitAsync(wait, ct)) return null;
        return new Releaser(() => sem.Release());
    }

    private sealed class Releaser : ILockHandle
    {
        private readonly Action _release;
        public Releaser(Action release) => _release = release;
        /// <summary>
        /// There is no expiry to extend, so renewal always succeeds.
        /// </summary>
        public Task<bool> RenewAsync(TimeSpan ttl, CancellationToken ct = default) => Task.FromResult(true);
        public ValueTask DisposeAsync()
        {
            _release();
            return ValueTask.CompletedTask;
        }
    }
}
