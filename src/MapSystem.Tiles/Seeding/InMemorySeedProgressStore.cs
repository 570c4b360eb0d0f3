/*
 * Keeps only the newest report per job id in a concurrent dictionary that all callers share; the
 * class has no removal, so entries stay for the process's lifetime.
 */
using System.Collections.Concurrent;

namespace MapSystem.Tiles.Seeding;

/// <summary>In-process store of the latest progress of each seed job.</summary>
public sealed class InMemorySeedProgressStore : ISeedProgressStore
{
    private readonly ConcurrentDictionary<string, SeedProgress> _jobs = new();

    /// <inheritdoc />
    public Task ReportAsync(SeedProgress progress, CancellationToken ct = default)
    {
        // The indexer adds or replaces, so the last report for a job id wins, and GetAsync gives
        // null for an id never reported.
        _jobs[progress.JobId] = progress;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<SeedProgress?> GetAsync(string jobId, CancellationToken ct = default)
        => Task.FromResult(_jobs.GetValueOrDefault(jobId));
}
