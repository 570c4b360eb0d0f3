using System.Threading.Channels;

namespace MapSystem.Tiles.Seeding;

/// <summary>In-process seed queue: jobs are handed to the <see cref="SeedWorker"/> in the order they came.</summary>
public sealed class InMemorySeedQueue : ISeedQueue
{
    private readonly Channel<SeedJob> _jobs = Channel.CreateUnbounded<SeedJob>();

    /// <inheritdoc />
    public Task EnqueueAsync(SeedJob job, CancellationToken ct = default) => _jobs.Writer.WriteAsync(job, ct).AsTask();

    /// <summary>Waits until a job is queued; null only if the queue was completed.</summary>
    public async Task<SeedJob?> DequeueAsync(CancellationToken ct = default)
        => await _jobs.Reader.WaitToReadAsync(ct) && _jobs.Reader.TryRead(out var job) ? job : null;
}
