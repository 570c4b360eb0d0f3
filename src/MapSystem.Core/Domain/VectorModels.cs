using System.Text.Json;

namespace MapSystem.Core.Domain;

/// <summary>A simple attribute field exposed by a layer.</summary>
public sealed class AttributeField
{
    /// <summary>Attribute name.</summary>
    public required string Name { get; set; }

    /// <summary>Display title.</summary>
    public LocalizedText Alias { get; set; } = new();

    /// <summary>SQL/GeoPackage type name, e.g. "string", "integer", "double", "geometry".</summary>
    public string DataType { get; set; } = "string";

    /// <summary>True when this is the geometry column.</summary>
    public bool IsGeometry { get; set; }

    /// <summary>True when this field is the feature identifier.</summary>
    public bool IsIdentifier { get; set; }
}

/// <summary>Per-layer catalog listing built from a published layer.</summary>
public sealed class CatalogTemplateConfig
{
    /// <summary>Stable template id.</summary>
    public required string Id { get; set; }

    /// <summary>Operator-visible title.</summary>
    public string Title { get; set; } = "";

    /// <summary>Backing layer id.</summary>
    public string LayerId { get; set; } = "";

    /// <summary>Optional non-spatial predicate.</summary>
    public string? Filter { get; set; }

    /// <summary>Maximum records in this listing.</summary>
    public int MaxRecords { get; set; } = 1000;

    /// <summary>Whether this template is published.</summary>
    public bool Published { get; set; } = true;

    /// <summary>Optional grouping attribute.</summary>
    public string? GroupBy { get; set; }

    /// <summary>Publicly addressable fields, in their emitted order.</summary>
    public List<CatalogFieldConfig> Fields { get; set; } = new();

    /// <summary>When this template last changed.</summary>
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>A public field exposed by a catalog template.</summary>
public sealed class CatalogFieldConfig
{
    /// <summary>Public field name; unique within its template.</summary>
    public string Name { get; set; } = "";

    /// <summary>Underlying source column.</summary>
    public string? Column { get; set; }

    /// <summary>Role in the public catalog record.</summary>
    public CatalogFieldRole Role { get; set; } = CatalogFieldRole.Subject;

    /// <summary>Static value used instead of a column.</summary>
    public string? Text { get; set; }
}

/// <summary>
/// One configured data store. Layers attach to a store through
/// <see cref="LayerConfig.DataStoreId"/>.
/// </summary>
public sealed class DataStoreConfig
{
    /// <summary>Stable store identifier.</summary>
    public required string Id { get; set; }

    /// <summary>Operator-visible title.</summary>
    public LocalizedText Title { get; set; } = new();

    /// <summary>Store kind — determines how the connection string is interpreted.</summary>
    public DataStoreKind Kind { get; set; }

    /// <summary>Connection value, interpreted according to <see cref="Kind"/>.</summary>
    public string ConnectionString { get; set; } = string.Empty;

    /// <summary>Store-specific options.</summary>
    public Dictionary<string, string> Options { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Last health-check timestamp.</summary>
    public DateTimeOffset? LastTestedUtc { get; set; }
}
