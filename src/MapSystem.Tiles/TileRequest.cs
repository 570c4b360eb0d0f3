namespace MapSystem.Tiles;

/// <summary>
/// Tile address within a layer. Z/X/Y are integers.
/// </summary>
public readonly record struct TileRequest(
    string WorkspaceId,
    string LayerId,
    int Z,
    int X,
    int Y,
    string? Filter = null)
{
    /// <summary>
    /// Only a null Filter omits the "|f=" suffix, giving e.g. "ws/roads/3/4/5".
    /// </summary>
    public override string ToString() =>
        Filter is null
            ? $"{WorkspaceId}/{LayerId}/{Z}/{X}/{Y}"
            : $"{WorkspaceId}/{LayerId}/{Z}/{X}/{Y}|f={Filter}";
}
