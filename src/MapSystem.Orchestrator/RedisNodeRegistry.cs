/*
 * Tracks live nodes in Redis with one JSON key per node. Each heartbeat rewrites that key with an
 * expiry. Listing scans keys by pattern on a single master and keeps nodes whose reported
 * heartbeat time falls inside the liveness window. A node therefore drops out on whichever comes
 * first: key expiry or a stale timestamp.
 */
using System.Text.Json;
using MapSystem.Core.Configuration;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

namespace MapSystem.Orchestrator;

/// <summary>Redis keyspace registry: each node owns one short-lived key.</summary>
public sealed class RedisNodeRegistry : INodeRegistry
{
    private readonly IConnectionMultiplexer _redis;
    private readonly string _prefix;
    private readonly TimeSpan _liveness;

    public RedisNodeRegistry(
        IConnectionMultiplexer redis, IOptions<MapSystemCoreOptions> options,
        IOptions<OrchestratorOptions> orchestrator)
    {
        _redis = redis;
        _prefix = options.Value.RedisKeyPrefix;
        // Enforces a floor of 10 seconds, so a configured 3 becomes 10.
        _liveness = TimeSpan.FromSeconds(Math.Max(10, orchestrator.Value.LivenessSeconds));
    }

    private string Key(string id) => $"{_prefix}:node:{id}";
    private string Pattern => $"{_prefix}:node:*";

    public async Task HeartbeatAsync(
        Models.NodeInfo node, TimeSpan ttl, CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        var json = JsonSerializer.Serialize(node);
        // LastHeartbeatUtc is stored exactly as the caller set it; the liveness check below reads
        // that value.
        await db.StringSetAsync(Key(node.NodeId), json, ttl);
    }

    public async Task<IReadOnlyList<Models.NodeInfo>> GetLiveNodesAsync(CancellationToken ct = default)
    {
        var result = new List<Models.NodeInfo>();

        // Scan the first connected master endpoint only.
        foreach (var endpoint in _redis.GetEndPoints())
        {
            var server = _redis.GetServer(endpoint);
            if (!server.IsConnected || server.IsReplica)
                continue;

            // Pages through matching keys 250 at a time and reads each value separately. A key
            // that expires between the scan and the read has no value and is skipped.
            foreach (var key in server.Keys(pattern: Pattern, pageSize: 250))
            {
                var value = await _redis.GetDatabase().StringGetAsync(key);
                if (!value.HasValue) continue;

                var info = JsonSerializer.Deserialize<Models.NodeInfo>((string)value!);
                if (info is null) continue;

                // With a 10-second window, a heartbeat 12 seconds old is dropped even if its key
                // still exists.
                if (DateTimeOffset.UtcNow - info.LastHeartbeatUtc > _liveness)
                    continue;

                result.Add(info);
            }

            // Stops after the first connected master, so other endpoints are never scanned.
            break;
        }

        return result;
    }
}
