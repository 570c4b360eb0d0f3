namespace MapSystem.Core.Domain;

/// <summary>Bilingual text. Keys are BCP-47 language tags (e.g. "tr", "en").</summary>
public sealed class LocalizedText : Dictionary<string, string>
{
    /// <summary>Creates an empty localized string.</summary>
    public LocalizedText()
        : base(System.StringComparer.OrdinalIgnoreCase)
    {
    }

    /// <summary>Creates a localized string from one or more translations.</summary>
    public LocalizedText(IDictionary<string, string> values)
        : base(values, StringComparer.OrdinalIgnoreCase)
    {
    }

    /// <summary>Creates single-language text.</summary>
    public static LocalizedText Of(string lang, string value) => new() { [lang] = value };

    /// <summary>
    /// Returns the translation for <paramref name="language"/>, falling back to the
    /// configured default and finally to any available language.
    /// </summary>
    public string Resolve(string language, string defaultLanguage = "tr")
    {
        // An empty translation counts as missing and falls through.
        if (!string.IsNullOrEmpty(language)
            && TryGetValue(language, out var exact)
            && !string.IsNullOrEmpty(exact))
        {
            return exact;
        }

        // A regional request "tr-TR" falls back to its primary subtag "tr".
        if (!string.IsNullOrEmpty(language))
        {
            var dash = language.IndexOf('-');
            // dash > 0 skips a leading dash, which has no primary subtag.
            if (dash > 0
                && TryGetValue(language[..dash], out var primary)
                && !string.IsNullOrEmpty(primary))
            {
                return primary;
            }
        }

        // The default language is tried after the primary subtag.
        if (TryGetValue(defaultLanguage, out var fallback) && !string.IsNullOrEmpty(fallback))
        {
            return fallback;
        }

        // Last resort: the first non-empty value in the dictionary's enumeration order.
        foreach (var value in Values)
        {
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }

        // Empty only when every translation is missing or empty.
        return string.Empty;
    }

    /// <summary>Required languages with no translation; the admin UI blocks publish on a non-empty result.</summary>
    public IEnumerable<string> MissingLanguages(IEnumerable<string> required)
        => required.Where(l => !TryGetValue(l, out var v) || string.IsNullOrWhiteSpace(v));
}

/// <summary>One published layer: its source, geometry, zoom range, styles and services.</summary>
public sealed class LayerConfig
{
    /// <summary>Stable layer identifier.</summary>
    public required string Id { get; set; }

    /// <summary>Identifier of the <see cref="DataStoreConfig"/> the layer reads from.</summary>
    public required string DataStoreId { get; set; }

    /// <summary>Layer kind.</summary>
    public LayerKind Kind { get; set; }

    /// <summary>Display title.</summary>
    public LocalizedText Title { get; set; } = new();

    /// <summary>Description.</summary>
    public LocalizedText Abstract { get; set; } = new();

    /// <summary>Source table, view or object name in the store.</summary>
    public string SourceObject { get; set; } = string.Empty;

    /// <summary>Optional SQL query used as the layer source.</summary>
    public string? SqlQuery { get; set; }

    /// <summary>Geometry column name.</summary>
    public string GeometryColumn { get; set; } = "geom";

    /// <summary>Geometry type name, when known.</summary>
    public string? GeometryType { get; set; }

    /// <summary>Native SRS.</summary>
    public int Srid { get; set; } = 4326;

    /// <summary>Attribute fields exposed by the layer.</summary>
    public List<AttributeField> Fields { get; set; } = new();

    /// <summary>Raster-specific settings.</summary>
    public RasterSettings? Raster { get; set; }

    /// <summary>Vector-specific settings.</summary>
    public VectorSettings? Vector { get; set; }

    /// <summary>Native bounding box. Null until computed.</summary>
    public BoundingBox? Extent { get; set; }

    /// <summary>Smallest zoom level served.</summary>
    public int MinZoom { get; set; }

    /// <summary>Largest zoom level served.</summary>
    public int MaxZoom { get; set; } = 28;

    /// <summary>Tile grid sets the layer is cached in.</summary>
    public List<string> GridSetIds { get; set; } = new();

    /// <summary>Cached output formats; empty caches every format.</summary>
    public List<string> CacheFormats { get; set; } = new();

    /// <summary>True when <paramref name="formatTag"/> is cached for this layer.</summary>
    public bool CachesFormat(string formatTag)
        => CacheFormats.Count == 0
            || CacheFormats.Any(f => string.Equals(f, formatTag, StringComparison.OrdinalIgnoreCase));

    /// <summary>Protocols the layer is published through.</summary>
    public ServiceProtocols Protocols { get; set; } = ServiceProtocols.DefaultVector;

    /// <summary>True when every protocol in <paramref name="p"/> is enabled.</summary>
    public bool HasProtocol(ServiceProtocols p) => (Protocols & p) == p;

    /// <summary>Styles available for the layer.</summary>
    public List<string> StyleIds { get; set; } = new();

    /// <summary>Style used when a request names none.</summary>
    public string? DefaultStyleId { get; set; }

    /// <summary>Path of a pre-built tile archive, if any.</summary>
    public string? TileArchivePath { get; set; }

    /// <summary>ISO 19115 / INSPIRE metadata.</summary>
    public MetadataConfig? Metadata { get; set; }

    /// <summary>Publication status.</summary>
    public LayerStatus Status { get; set; }

    /// <summary>Last change.</summary>
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}
