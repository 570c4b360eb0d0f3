using MapSystem.Core.Domain;

namespace MapSystem.Core.Domain;

/// <summary>
/// Named bucket of multiple <see cref="LayerConfig"/>s served as a single composite. All child
/// layers share an SRS so the group can be served coherently.
/// </summary>
public sealed class LayerGroup
{
    /// <summary>Stable identifier of the group.</summary>
    public required string Id { get; set; }

    /// <summary>Operator heading (localized).</summary>
    public LocalizedText Title { get; set; } = new();

    /// <summary>Operator description (localized).</summary>
    public LocalizedText Abstract { get; set; } = new();

    /// <summary>Ordered child layer ids.</summary>
    public List<string> LayerIds { get; set; } = new();

    /// <summary>Shared native SRS.</summary>
    public int Srid { get; set; } = 4326;

    /// <summary>Publication status.</summary>
    public LayerStatus Status { get; set; } = LayerStatus.Published;

    /// <summary>Last change.</summary>
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Native bounding box. Null until computed.</summary>
    public BoundingBox? Extent { get; set; }
}
