namespace MapSystem.Tiles.Seeding;

/// <summary>Decides whether an automatic seed job may be queued.</summary>
public interface IAutoSeedGate
{
    /// <summary>
    /// When false, automatic seed jobs are not queued.
    /// </summary>
    bool MayQueue { get; }
}
