/*
 * Plain render pipeline settings, with SectionName giving their configuration section key;
 * GpuDisabled is the only derived value.
 */
namespace MapSystem.Rendering;

/// <summary>
/// Render pipeline settings.
/// </summary>
public sealed class RenderOptions
{
    public const string SectionName = "MapSystem:Render";

    /// <summary>
    /// GPU mode — "off" disables GPU rendering.
    /// </summary>
    public string Gpu { get; set; } = "auto";

    /// <summary>
    /// Only "off", in any letter case, disables the GPU; "auto", any other text or null leaves it
    /// enabled.
    /// </summary>
    public bool GpuDisabled =>
        string.Equals(Gpu, "off", StringComparison.OrdinalIgnoreCase);

    public int MetaTileSize { get; set; } = 4;
    public int MetaTileSizeHighZoom { get; set; } = 4;
    public int HighZoomThreshold { get; set; } = 9;
    public int PointPullChunksPerAxis { get; set; } = 2;
    public bool DbSidePointDecimation { get; set; } = true;
    public bool UseOverview { get; set; } = true;
    public int OverviewMinZoom { get; set; } = 4;
    public int OverviewMaxZoom { get; set; } = 10;
    public double OverviewDecimatePx { get; set; } = 2.0;
    public double PointPullMinWidthM { get; set; } = 400_000;
    /// <summary>
    /// It has no initializer, so it defaults to 0.
    /// </summary>
    public int OverviewTtlSeconds { get; set; }
    /// <summary>PNG tile quality.</summary>
    public int TilePngQuality { get; set; } = 30;
}
