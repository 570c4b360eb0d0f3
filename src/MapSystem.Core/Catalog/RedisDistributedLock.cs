/*
 * Implements the named lock on Redis by storing a random per-acquire token under the prefix, lock
 * and name key with a set-if-absent and a TTL. It polls every 50 ms until the wait deadline. The
 * returned handle owns the token. Renew and release run Lua scripts that act only while the key
 * still holds that token, so each check-and-act is atomic on the server.
 */
using MapSystem.Core.Configuration;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

namespace MapSystem.Core.Catalog;

/// <summary>
/// Cluster-wide lock built on the shared store's atomic set-if-absent with a TTL. Release and
/// renew both check the holder's token first, so a node that was paused past its TTL and lost
/// the lock cannot clobber the node that now owns it.
/// </summary>
public sealed class RedisDistributedLock : IDistributedLock
{
    private readonly IConnectionMultiplexer _redis;
    private readonly string _prefix;

    public RedisDistributedLock(IConnectionMultiplexer redis, IOptions<MapSystemCoreOptions> options)
    {
        _redis = redis;
        _prefix = options.Value.RedisKeyPrefix;
    }

    public async Task<ILockHandle?> AcquireAsync(string name, TimeSpan ttl, TimeSpan wait, CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        var key = _prefix + ":lock:" + name;
        var token = Guid.NewGuid().ToString("N");
        var deadline = DateTimeOffset.UtcNow + wait;

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Succeeds only when no holder exists. For example, a 10-second wait gives roughly 200
            // attempts before null is returned.
            if (await db.StringSetAsync(key, token, ttl, When.NotExists))
                return new Releaser(db, key, token);
            if (DateTimeOffset.UtcNow >= deadline) return null;
            await Task.Delay(50, ct);
        }
    }

    private const string ReleaseScript = """
        if redis.call('get', KEYS[1]) == ARGV[1] then
            return redis.call('del', KEYS[1])
        else
            return 0
        end
        """;

    private const string RenewScript = """
        if redis.call('get', KEYS[1]) == ARGV[1] then
            return redis.call('pexpire', KEYS[1], ARGV[2])
        else
            return 0
        end
        """;

    private sealed class Releaser : ILockHandle
    {
        private readonly IDatabase _db;
        private readonly string _key;
        private readonly string _token;

        public Releaser(IDatabase db, string key, string token)
        {
            _db = db; _key = key; _token = token;
        }

        /// <summary>
        /// PEXPIRE returns 1 when the TTL was reset, so true means this handle still held the lock;
        /// a lost lock yields 0 and false.
        /// </summary>
        public async Task<bool> RenewAsync(TimeSpan ttl, CancellationToken ct = default) =>
            (long)await _db.ScriptEvaluateAsync(RenewScript, [_key], [_token, (long)ttl.TotalMilliseconds]) == 1;

        /// <summary>
        /// Deletes the key only if it still holds this handle's token.
        /// </summary>
        public async ValueTask DisposeAsync() =>
            await _db.ScriptEvaluateAsync(ReleaseScript, [_key], [_token]);
    }
}
