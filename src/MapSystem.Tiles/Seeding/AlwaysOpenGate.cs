using MapSystem.Core.Domain;

namespace MapSystem.Tiles.Seeding;

/// <summary>
/// Auto-seed gate that always allows queueing.
/// </summary>
public sealed class AlwaysOpenGate : IAutoSeedGate
{
    /// <summary>
    /// Shared stateless instance; MayQueue never returns false.
    /// </summary>
    public static readonly AlwaysOpenGate Instance = new();
    public bool MayQueue => true;
}
