using MapSystem.Core.Domain;

namespace MapSystem.Ogc.Metadata;

/// <summary>
/// A non-spatial tabular layer materialised as a record: one entry with its
/// role-assigned columns kept as free-form properties.
/// </summary>
/// <param name="Id">Record id.</param>
/// <param name="Fields">Property values, tagged with their role.</param>
/// <param name="Extent">Optional geographic extent.</param>
/// <param name="FeatureCount">Number of rows materialised.</param>
public sealed record TemplateRecord(
    string Id,
    IReadOnlyList<(string Name, CatalogFieldRole Role, string? Value)> Fields,
    BoundingBox? Extent,
    int FeatureCount)
{
    /// <summary>The value of the first field with the role, or <c>null</c>.</summary>
    public string? First(CatalogFieldRole role) =>
        Fields.FirstOrDefault(f => f.Role == role).Value;
}
