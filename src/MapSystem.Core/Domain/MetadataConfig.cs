namespace MapSystem.Core.Domain;

/// <summary>
/// ISO 19115 / INSPIRE metadata for one published layer. Free-text fields (title, abstract)
/// stay on <see cref="LayerConfig"/>.
/// </summary>
public sealed class MetadataConfig
{
    /// <summary>ISO 19115 MD_TopicCategoryCode (e.g. "boundaries", "imageryBaseMapsEarthCover").</summary>
    public string? TopicCategory { get; set; }

    /// <summary>Keyword list (free tags).</summary>
    public List<string> Keywords { get; set; } = new();

    /// <summary>Source / lineage statement.</summary>
    public string? Lineage { get; set; }

    /// <summary>Resource constraints (licence, attribution). Free-text.</summary>
    public string? UseConstraints { get; set; }

    /// <summary>Responsible organisation.</summary>
    public string? ContactOrganisation { get; set; }

    /// <summary>Responsible-organisation email.</summary>
    public string? ContactEmail { get; set; }

    /// <summary>Data origin date.</summary>
    public DateTimeOffset? CreatedUtc { get; set; }

    /// <summary>Last revision date.</summary>
    public DateTimeOffset? RevisedUtc { get; set; }

    /// <summary>Approximate representative scale denominator (1:N), or null when resolution is variable.</summary>
    public int? ScaleDenominator { get; set; }

    /// <summary><c>RS_Identifier.code</c> of the unique resource identifier per ISO 19139 / INSPIRE.</summary>
    public string? ResourceIdentifierCode { get; set; }

    /// <summary><c>RS_Identifier.codeSpace</c>; INSPIRE expects a URI here.</summary>
    public string? ResourceIdentifierNamespace { get; set; }

    /// <summary>Whether the record is discoverable.</summary>
    public bool Published { get; set; } = true;
}
