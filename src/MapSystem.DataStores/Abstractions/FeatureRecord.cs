/*
 * One feature returned by a store: an optional id and geometry, plus attributes whose names match
 * case-insensitively.
 */
using NetTopologySuite.Geometries;

namespace MapSystem.DataStores.Abstractions;

public sealed class FeatureRecord
{
    public string? Id { get; set; }
    public Geometry? Geometry { get; set; }
    public Dictionary<string, object?> Attributes { get; } = new(StringComparer.OrdinalIgnoreCase);
}
