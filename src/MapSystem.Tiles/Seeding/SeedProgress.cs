namespace MapSystem.Tiles.Seeding;

/// <summary>
/// Reports the current progress of a seeding job.
/// </summary>
public sealed record SeedProgress(
    string JobId,
    long Done,
    long Total,
    bool Completed,
    string? Error = null)
{
    /// <summary>
    /// A zero total yields 0 instead of dividing by zero; 1 of 3 gives 33.3.
    /// </summary>
    public double Percent => Total > 0 ? Math.Round(100.0 * Done / Total, 1) : 0;
}
