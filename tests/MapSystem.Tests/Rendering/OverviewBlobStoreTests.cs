/*
 * Saves two snapshots under one key at stamps 41 and 42. Loading at 42 must return the second
 * one's data and build time, and loading at 41 must find nothing. The test runs once on the Redis
 * store and once on the file store, chosen by whether MapSystem:Redis is set.
 */
using MapSystem.Rendering;
using MapSystem.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;
using Xunit;

namespace MapSystem.Tests.Rendering;

/// <summary>The overview snapshots the program stores: in Redis when MapSystem:Redis is set, else in files.</summary>
public sealed class OverviewBlobStoreTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Snapshot_loads_back_at_its_stamp_and_is_stale_at_another(bool redis)
    {
        // A fresh GUID prefix keeps this run's Redis keys apart from other runs.
        var prefix = "test-" + Guid.NewGuid().ToString("N") + ":";
        using var factory = new MapSystemFactory(redis
            ? new Dictionary<string, string?> { ["MapSystem:Redis"] = TestEnv.Redis, ["MapSystem:RedisKeyPrefix"] = prefix }
            : null);
        var store = factory.Services.GetRequiredService<IOverviewBlobStore>();
        Assert.Equal(redis ? typeof(RedisOverviewBlobStore) : typeof(FileOverviewBlobStore), store.GetType());
        var built = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        await store.SaveAsync("ws/layer", 41, [1, 2, 3], built, default);
        await store.SaveAsync("ws/layer", 42, [4, 5], built, default);

        var blob = await store.LoadAsync("ws/layer", 42, default);
        Assert.Equal([4, 5], blob!.Value.Data);
        Assert.Equal(built, blob.Value.BuiltUtc);
        // The save at 42 replaced the one at 41, so only a matching stamp loads.
        Assert.Null(await store.LoadAsync("ws/layer", 41, default));
        if (redis)
            await factory.Services.GetRequiredService<IConnectionMultiplexer>().GetDatabase()
                .KeyDeleteAsync([prefix + "ovr:ws_layer", prefix + "ovr:ws_layer:meta"]);
    }
}
