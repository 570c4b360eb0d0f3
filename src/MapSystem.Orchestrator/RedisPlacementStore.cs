/*
 * Stores one placement map per kind as JSON under a Redis key. Loading always returns a
 * case-insensitive dictionary. It is empty when the key is missing or empty, when the JSON is
 * null, or when reading or parsing throws; a throw is logged as a warning. Saving overwrites the
 * whole map, and a failure is only logged.
 */
using MapSystem.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using System.Text.Json;

namespace MapSystem.Orchestrator;

public sealed class RedisPlacementStore : IPlacementStore
{
    private readonly IConnectionMultiplexer _redis;
    private readonly MapSystemCoreOptions _options;
    private readonly ILogger<RedisPlacementStore> _logger;

    public RedisPlacementStore(
        IConnectionMultiplexer redis, IOptions<MapSystemCoreOptions> options,
        ILogger<RedisPlacementStore> logger)
    {
        _redis = redis; _options = options.Value; _logger = logger;
    }

    /// <summary>
    /// For example, prefix "maps" and kind "layers" give "maps:placement:layers".
    /// </summary>
    private string Key(string kind) => $"{_options.RedisKeyPrefix}:placement:{kind}";

    public async Task<Dictionary<string, string[]>> LoadAsync(string kind, CancellationToken ct = default)
    {
        try
        {
            var value = await _redis.GetDatabase().StringGetAsync(Key(kind));
            // Covers both a missing key and an empty stored string.
            if (value.IsNullOrEmpty)
                return new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            var map = JsonSerializer.Deserialize<Dictionary<string, string[]>>((string)value!);
            // The copy applies OrdinalIgnoreCase to lookups. Keys differing only in case make the
            // copy throw, which the catch turns into an empty map.
            return map is null
                ? new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string[]>(map, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Placement store read failed for {Kind}.", kind);
            return new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public async Task SaveAsync(
        string kind, IReadOnlyDictionary<string, string[]> map, CancellationToken ct = default)
    {
        try
        {
            // Replaces the entire map with no expiry, so the last writer wins.
            await _redis.GetDatabase().StringSetAsync(Key(kind), JsonSerializer.Serialize(map));
        }
        catch (Exception ex)
        {
            // The caller gets no signal of the failure; the method still completes normally.
            _logger.LogWarning(ex, "Placement store write failed for {Kind}.", kind);
        }
    }
}
