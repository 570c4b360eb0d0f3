/*
 * Mutable options a caller fills in before asking a store for features; the defaults are output
 * SRID 4326 and a 10000-row limit, and everything else starts off or zero.
 */
using MapSystem.Core.Domain;

namespace MapSystem.DataStores.Abstractions;

public sealed class FeatureQuery
{
    public BoundingBox? Bbox { get; set; }
    public int OutputSrid { get; set; } = 4326;
    /// <summary>
    /// Point probing sets this to 1, or to threshold+1, so the stream stops early.
    /// </summary>
    public int Limit { get; set; } = 10000;
    public double SimplifyTolerance { get; set; }
    public int Offset { get; set; }
    public bool AllAttributes { get; set; }
    public bool GeometryOnly { get; set; }
    public double DecimateGrid { get; set; }
    public bool IgnoreMaxFeatures { get; set; }
    public bool Sequential { get; set; }
    public int CommandTimeoutSeconds { get; set; }
    public string? AttributeFilter { get; set; }
    public bool GroupByAttributes { get; set; }
    public List<string> Properties { get; } = new();
}
