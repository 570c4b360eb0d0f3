namespace MapSystem.Rendering;

/// <summary>
/// Summary of one raster tile pyramid file: its (workspace, layer, grid set, format, style) key,
/// tile count, size on disk with sidecars, file path and tile count per zoom level.
/// </summary>
public sealed record RasterCachePyramid(
    string WorkspaceId,
    string LayerId,
    string GridSet,
    string Format,
    string? StyleId,
    long TileCount,
    long SizeBytes,
    string FilePath,
    IReadOnlyDictionary<int, long> Levels);
