/*
 * Declares storage where seed-job progress is reported and later read back by job id.
 */
namespace MapSystem.Tiles.Seeding;

/// <summary>Stores and retrieves seed-job progress.</summary>
public interface ISeedProgressStore
{
    Task ReportAsync(SeedProgress progress, CancellationToken ct = default);
    Task<SeedProgress?> GetAsync(string jobId, CancellationToken ct = default);
}
