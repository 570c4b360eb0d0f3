namespace MapSystem.Tiles;

/// <summary>Tile serving entry point.</summary>
public interface ITileService
{
    /// <summary>
    /// Every tile request goes through this single entry point.
    /// </summary>
    Task<TileResult> GetTileAsync(TileRequest request, CancellationToken ct = default);
}
