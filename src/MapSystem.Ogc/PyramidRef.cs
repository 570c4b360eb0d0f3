namespace MapSystem.Ogc;

/// <summary>
/// Identifies a single tile-pyramid: the published layer, TMS, storage content
/// format, and texture style. One pyramid serves many timestamps of that layer.
/// </summary>
/// <remarks>
/// <para>
/// <paramref name="Style"/> is the texture style variant (null or empty selects
/// the store's default). It is derived from the out-of-protocol
/// <c>Style</c> dimension on <c>GetTile</c>: the published layer is given its own
/// <c>&lt;Style&gt;</c> children in GetCapabilities, so clients select the style
/// by their normal WMTS <c>&amp;Style=</c> parameter (or the <c>{Style}</c> URI
/// placeholder). <c>GetLayer</c> ignores
/// it — the Style does not change the tile's shape or timestamp identities, so
/// layer/coverage lookups answer without consulting the store.
/// </para>
/// </remarks>
public sealed record PyramidRef(string Workspace, string Layer, string GridSet, string Format, string? Style)
{
    /// <summary>Short human-readable label for logs and diagnostics.</summary>
    public string Describe() =>
        $"{Workspace}/{Layer} {GridSet} {Format}{(Style == null ? "" : " s:" + Style)}";
}

/// <summary>
/// One pyramid as reported by <see cref="TilePyramidTransfer.Inventory"/> for
/// the <c>/admin/observability/tiles</c> surface: its identity plus cheap
/// on-disk accounting.
/// </summary>
public sealed record PyramidInventoryItem(
    string Workspace,
    string Layer,
    string GridSet,
    string Format,
    string? Style,
    long TileCount,
    long SizeBytes);
