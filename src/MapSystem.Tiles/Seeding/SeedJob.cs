using MapSystem.Core.Domain;

namespace MapSystem.Tiles.Seeding;

/// <summary>
/// Record equality compares Formats by list reference, so jobs with equal contents can still
/// differ.
/// </summary>
public sealed record SeedJob
{
    /// <summary>
    /// Each new job gets its own 32-hex-digit id without hyphens; a with-expression copy keeps the
    /// source's id unless one is set.
    /// </summary>
    public string JobId { get; init; } = Guid.NewGuid().ToString("N");

    public required string WorkspaceId { get; init; }

    public required string LayerId { get; init; }

    /// <summary>最小ズーム (TMS Z)</summary>
    public int MinZoom { get; init; }

    /// <summary>最大ズーム (TMS Z)</summary>
    public int MaxZoom { get; init; }

    /// <summary>事前計算済み Web Mercator BBOX。null の場合はレイヤーの BBOX を使用する。</summary>
    public Core.Domain.BoundingBox? Bbox { get; init; }

    /// <summary>
    /// グリッド定義 ID。<c>WebMercatorQuad</c>（デフォルト）が推奨。
    /// </summary>
    public string GridSetId { get; init; } = "WebMercatorQuad";

    /// <summary>
    /// 生成形式。<c>"mvt"</c>（デフォルト）または <c>"geojson"</c>。
    /// <para>複数形式を同時に生成できる。</para>
    /// </summary>
    public List<string> Formats { get; init; } = ["mvt"];

    /// <summary>
    /// MBTiles に埋め込むスタイル ID。<c>null</c> の場合はワークスペース既定スタイルの ID を使用する。
    /// </summary>
    public string? StyleId { get; init; }

    /// <summary>true = 既存タイルを削除してから生成する</summary>
    public bool Truncate { get; init; }
}
