/*
 * Declares an asynchronous queue for adding and taking seed jobs.
 */
namespace MapSystem.Tiles.Seeding;

/// <summary>Queue of seed jobs.</summary>
public interface ISeedQueue
{
    Task EnqueueAsync(SeedJob job, CancellationToken ct = default);
    Task<SeedJob?> DequeueAsync(CancellationToken ct = default);
}
