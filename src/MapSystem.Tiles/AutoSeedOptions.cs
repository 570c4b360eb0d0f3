/*
 * Auto-seed settings nested in TilesOptions.AutoSeed; seeding stays off unless Enabled is set.
 */
namespace MapSystem.Tiles;

public sealed class AutoSeedOptions
{
    public bool Enabled { get; set; }
    public int MaxZoom { get; set; } = 8;
    public List<string> Formats { get; set; } = new();
    public int DebounceSeconds { get; set; } = 60;
}
