/*
 * Provides two node registries and two routing stores: one kept in process memory and one kept in
 * Redis. The local registry remembers only the node from the latest heartbeat. The local routing
 * store swaps in each published list. The Redis routing store keeps the whole placement table as
 * JSON under a single key, and reads return an empty list when there is nothing stored.
 */
using System.Text.Json;
using MapSystem.Core.Configuration;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using MapSystem.Orchestrator.Models;

namespace MapSystem.Orchestrator;

/// <summary>In-process node registry: this node only, no network dependency.</summary>
public sealed class LocalNodeRegistry : INodeRegistry
{
    private NodeInfo? _self;

    public Task HeartbeatAsync(NodeInfo node, TimeSpan ttl, CancellationToken ct = default)
    {
        // The with-expression stamps the current time on a copy. Each heartbeat replaces the
        // previous node, whatever its id.
        _self = node with { LastHeartbeatUtc = DateTimeOffset.UtcNow };
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns an empty list until the first heartbeat arrives, then a one-element list.
    /// </summary>
    public Task<IReadOnlyList<NodeInfo>> GetLiveNodesAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<NodeInfo>>(_self is null ? [] : [_self]);
}

/// <summary>Process-local routing: holds this node's current placement view.</summary>
public sealed class LocalRoutingStore : IRoutingStore
{
    /// <summary>
    /// Volatile so other threads read the newest list reference; publishing replaces the reference
    /// rather than editing the list.
    /// </summary>
    private volatile IReadOnlyList<LayerPlacement> _current = [];

    public Task PublishAsync(IReadOnlyList<LayerPlacement> placements, CancellationToken ct = default)
    {
        _current = placements;
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<LayerPlacement>> GetAsync(CancellationToken ct = default) =>
        Task.FromResult(_current);
}

/// <summary>Redis-backed routing: one key holding the placement table.</summary>
public sealed class RedisRoutingStore : IRoutingStore
{
    private readonly IConnectionMultiplexer _redis;
    private readonly string _key;

    public RedisRoutingStore(
        IConnectionMultiplexer redis, IOptions<MapSystemCoreOptions> options)
    {
        _redis = redis;
        // For example, prefix "maps" gives "maps:routing", so every store using the same prefix
        // shares one table.
        _key = $"{options.Value.RedisKeyPrefix}:routing";
    }

    public async Task PublishAsync(IReadOnlyList<LayerPlacement> placements, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(placements);
        // Overwrites the key with no expiry, so the last publisher wins.
        await _redis.GetDatabase().StringSetAsync(_key, json);
    }

    public async Task<IReadOnlyList<LayerPlacement>> GetAsync(CancellationToken ct = default)
    {
        var value = await _redis.GetDatabase().StringGetAsync(_key);
        // A missing key and a stored JSON null both yield an empty list.
        return value.HasValue
            ? JsonSerializer.Deserialize<List<LayerPlacement>>((string)value!) ?? []
            : [];
    }
}
