namespace MapSystem.Tiles;

public sealed class TilesOptions
{
    public const string SectionName = "MapSystem:Tiles";

    /// <summary>Directory for the sqlite cache. Null = in-memory (dev / tests).</summary>
    public string? CacheDirectory { get; set; }

    /// <summary>Buffer each tile's query window around its nominal bounds (anti-clipping).</summary>
    public double EdgeBufferRatio { get; set; } = 0.05;

    /// <summary>Safety cap on features encoded per tile.</summary>
    public int MaxFeaturesPerTile { get; set; } = 250_000;

    /// <summary>Drop sub-pixel geometry at low zoom.</summary>
    public bool SimplifyAtLowZoom { get; set; } = true;

    /// <summary>
    /// Tile coordinate space in MVT units. It also scales simplification and the size of the
    /// decimation cells.
    /// </summary>
    public uint Extent { get; set; } = 4096;

    /// <summary>Cache durability: "sqlite" (disk) or "hybrid" (+Redis L2).</summary>
    public string CacheProvider { get; set; } = "sqlite";

    /// <summary>In-process tile cache (L1) capacity — the warm-tile fast path.</summary>
    public int L1Capacity { get; set; } = 10_000;

    /// <summary>Tile subdomains ("{s}").</summary>
    public List<string> TileDomains { get; set; } = new();

    public AutoSeedOptions AutoSeed { get; set; } = new();
}
