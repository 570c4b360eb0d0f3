using MapSystem.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

namespace MapSystem.Tiles.Cache;

/// <summary>
/// Redis tile cache (L2 of the "hybrid" provider), shared by every node: one hash per layer
/// (<c>{prefix}:tiles:{ws}/{layer}</c>) whose fields are the tile keys, so a layer is dropped with
/// one delete. A Redis failure reads as a miss and skips the write.
/// </summary>
public sealed class RedisTileCache : ITileCache
{
    private readonly IConnectionMultiplexer _redis;
    private readonly string _prefix;
    private readonly ILogger<RedisTileCache>? _logger;

    /// <summary>Creates the cache over the shared Redis, its keys under the configured key prefix.</summary>
    public RedisTileCache(IConnectionMultiplexer redis, IOptions<MapSystemCoreOptions> options, ILogger<RedisTileCache>? logger = null)
    {
        _redis = redis;
        _prefix = options.Value.RedisKeyPrefix;
        _logger = logger;
    }

    private RedisKey Key(string workspaceId, string layerId) => $"{_prefix}:tiles:{workspaceId}/{layerId}";

    /// <inheritdoc />
    public async Task<byte[]?> GetAsync(TileRequest request, CancellationToken ct = default)
    {
        try
        {
            var value = await _redis.GetDatabase().HashGetAsync(Key(request.WorkspaceId, request.LayerId), request.ToString());
            return value.IsNull ? null : (byte[])value!;
        }
        catch (RedisException ex)
        {
            _logger?.LogDebug(ex, "redis tile cache read failed for {Tile}", request);
            return null;
        }
    }

    /// <inheritdoc />
    public async Task SetAsync(TileRequest request, byte[] content, CancellationToken ct = default)
    {
        try { await _redis.GetDatabase().HashSetAsync(Key(request.WorkspaceId, request.LayerId), request.ToString(), content); }
        catch (RedisException ex) { _logger?.LogDebug(ex, "redis tile cache write failed for {Tile}", request); }
    }

    /// <inheritdoc />
    public Task InvalidateLayerAsync(string workspaceId, string layerId, CancellationToken ct = default)
        => _redis.GetDatabase().KeyDeleteAsync(Key(workspaceId, layerId));
}
