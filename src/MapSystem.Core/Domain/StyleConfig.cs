namespace MapSystem.Core.Domain;

/// <summary>A stored style: its native definition, the SLD it came from and its INSPIRE role.</summary>
public sealed class StyleConfig
{
    /// <summary>Stable style identifier.</summary>
    public required string Id { get; set; }

    /// <summary>Display title.</summary>
    public LocalizedText Title { get; set; } = new();

    /// <summary>Native style document (<see cref="MapStyle"/> JSON).</summary>
    public string? Definition { get; set; }

    /// <summary>SLD source text, when the style was imported from or exported to SLD.</summary>
    public string? Sld { get; set; }

    /// <summary>Style JSON converted from the SLD, for older previews.</summary>
    public string? LegacyStyleJson { get; set; }

    /// <summary>True when this is the INSPIRE default style of its theme.</summary>
    public bool IsInspireDefault { get; set; }

    /// <summary>INSPIRE theme the style portrays.</summary>
    public string? InspireTheme { get; set; }

    /// <summary>Last change.</summary>
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}
