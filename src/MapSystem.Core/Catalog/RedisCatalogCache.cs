/*
 * Keeps a cross-node copy of each workspace in Redis and broadcasts catalogue changes over a
 * Pub/Sub channel. Workspaces and changes travel as JSON produced with CatalogJson.Options, and
 * every key and the channel name start with RedisKeyPrefix, so nodes that share that prefix share
 * one copy. Writes and publishes let Redis errors reach the caller, while reads, listing and
 * message handling log the error and return an empty result. SubscribeAsync hands each incoming
 * change to the caller's handler, except changes that carry this node's own NodeId.
 */
using System.Text.Json;
using MapSystem.Core.Configuration;
using MapSystem.Core.Domain;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

namespace MapSystem.Core.Catalog;

/// <summary>
/// Redis-backed <see cref="ICatalogCache"/>.
/// • Hot copy: one string key per workspace (<c>{prefix}:catalog:ws:{id}</c>).
/// • Invalidation: a Pub/Sub channel (<c>{prefix}:catalog:changes</c>).
/// Implementation sits here; swapping DB/cache later only means a new adapter.
/// </summary>
public sealed class RedisCatalogCache : ICatalogCache
{
    private readonly IConnectionMultiplexer _redis;
    private readonly MapSystemCoreOptions _options;
    private readonly ILogger<RedisCatalogCache> _logger;

    public RedisCatalogCache(IConnectionMultiplexer redis, IOptions<MapSystemCoreOptions> options, ILogger<RedisCatalogCache> logger)
    {
        _redis = redis;
        _options = options.Value;
        _logger = logger;
    }

    private string WorkspaceKey(string id) => $"{_options.RedisKeyPrefix}:catalog:ws:{id}";
    /// <summary>
    /// Literal, so the name is matched exactly and never treated as a subscription pattern.
    /// </summary>
    private RedisChannel ChangeChannel => RedisChannel.Literal($"{_options.RedisKeyPrefix}:catalog:changes");

    public async Task PutWorkspaceAsync(Workspace workspace, CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        var json = JsonSerializer.Serialize(workspace, CatalogJson.Options);
        // No expiry is passed, so the copy stays until it is overwritten or RemoveWorkspaceAsync
        // deletes the key.
        await db.StringSetAsync(WorkspaceKey(workspace.Id), json);
    }

    public async Task RemoveWorkspaceAsync(string workspaceId, CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        await db.KeyDeleteAsync(WorkspaceKey(workspaceId));
    }

    public async Task<Workspace?> GetWorkspaceAsync(string workspaceId, CancellationToken ct = default)
    {
        try
        {
            var db = _redis.GetDatabase();
            var json = await db.StringGetAsync(WorkspaceKey(workspaceId));
            // A missing key and a failed deserialization both end as null, so callers cannot tell
            // a miss from a broken entry.
            return json.IsNullOrEmpty ? null : JsonSerializer.Deserialize<Workspace>((string)json!, CatalogJson.Options);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Catalog hot-copy read failed for workspace {Ws}.", workspaceId);
            return null;
        }
    }

    public async Task<IReadOnlyList<string>> ListWorkspaceIdsAsync(CancellationToken ct = default)
    {
        var ids = new List<string>();
        try
        {
            var prefix = $"{_options.RedisKeyPrefix}:catalog:ws:";
            foreach (var endpoint in _redis.GetEndPoints())
            {
                var server = _redis.GetServer(endpoint);
                // Replicas and disconnected servers are skipped, so the scan reads a connected
                // primary.
                if (!server.IsConnected || server.IsReplica) continue;
                foreach (var key in server.Keys(pattern: $"{prefix}*", pageSize: 250))
                {
                    // The prefix is cut off to leave the id; for example, with prefix "ms" the key
                    // "ms:catalog:ws:roads" gives "roads".
                    var id = key.ToString()[prefix.Length..];
                    // Case-insensitive check, so ids that differ only in case are listed once.
                    if (id.Length > 0 && !ids.Contains(id, StringComparer.OrdinalIgnoreCase)) ids.Add(id);
                }
                break;   // one primary endpoint is enough for a small hot-copy index
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Catalog hot-copy listing failed.");
        }
        // If listing fails partway, the ids gathered so far are still returned.
        return ids;
    }

    public async Task PublishChangeAsync(CatalogChange change, CancellationToken ct = default)
    {
        var sub = _redis.GetSubscriber();
        var json = JsonSerializer.Serialize(change, CatalogJson.Options);
        await sub.PublishAsync(ChangeChannel, json);
    }

    public async Task SubscribeAsync(Func<CatalogChange, Task> handler, CancellationToken ct = default)
    {
        var sub = _redis.GetSubscriber();
        // The returned task is discarded, so HandleAsync catches its own errors and none escape
        // the subscriber callback.
        await sub.SubscribeAsync(ChangeChannel, (channel, value) => _ = HandleAsync(value, handler));
        _logger.LogInformation("Subscribed to catalog change channel.");
    }

    private async Task HandleAsync(RedisValue value, Func<CatalogChange, Task> handler)
    {
        try
        {
            var change = JsonSerializer.Deserialize<CatalogChange>((string)value!, CatalogJson.Options);
            if (change is null) return;
            // Own messages were already applied locally.
            if (string.Equals(change.OriginNodeId, _options.NodeId, StringComparison.Ordinal)) return;
            await handler(change);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to process catalog change message.");
        }
    }
}
