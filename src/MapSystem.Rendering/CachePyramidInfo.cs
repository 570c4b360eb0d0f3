/*
 * Holds metadata for one cached tile pyramid, including a map keyed by zoom level, and formats the
 * zoom span it covers for display.
 */
using System.Collections.Generic;
using System.Linq;

namespace MapSystem.Tiles.Cache;

/// <summary>
/// Lightweight metadata about a sqlite cache pyramid file.
/// </summary>
public sealed record CachePyramidInfo(
    string WorkspaceId,
    string LayerId,
    string GridSet,
    string Format,
    string StyleId,
    long TileCount,
    long SizeBytes,
    string FilePath,
    IReadOnlyDictionary<int, long> Levels)
{
    /// <summary>
    /// Yields "—" when Levels is empty, "z5" when the only key is 5, and "z3–z9" for keys 3 to 9.
    /// </summary>
    public string ZoomRange
        => Levels.Count == 0 ? "—" : Levels.Keys.Min() == Levels.Keys.Max() ? $"z{Levels.Keys.Min()}" : $"z{Levels.Keys.Min()}–z{Levels.Keys.Max()}";
}
