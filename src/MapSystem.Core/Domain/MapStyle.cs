using System.Text.Json;

namespace MapSystem.Core.Domain;

/// <summary>
/// A named set of symbology rules for one layer: an unconditional baseline (any symbolizer
/// left null falls back to the built-in defaults) refined by optional zoom- and filter-scoped
/// rules, and optional built-in labels.
/// </summary>
public sealed class MapStyle
{
    /// <summary>Built-in default style with a fill, line and point symbolizer.</summary>
    public static MapStyle Default => new()
    {
        Fill = new FillSymbolizer(),
        Line = new LineSymbolizer(),
        Point = new PointSymbolizer(),
    };

    /// <summary>Human-readable style name.</summary>
    public string? Name { get; set; }

    /// <summary>Baseline fill; null keeps the default fill.</summary>
    public FillSymbolizer? Fill { get; set; }

    /// <summary>Baseline outline; null keeps the default line.</summary>
    public LineSymbolizer? Line { get; set; }

    /// <summary>Baseline point; null keeps the default dot.</summary>
    public PointSymbolizer? Point { get; set; }

    /// <summary>Built-in attribute label; null draws none.</summary>
    public LabelSymbolizer? Label { get; set; }

    /// <summary>Ordered zoom- and filter-scoped overrides.</summary>
    public List<StyleRule>? Rules { get; set; }

    /// <summary>Every attribute the style's labels and filters read, so queries fetch them.</summary>
    public IReadOnlyList<string> RequiredAttributes()
    {
        // Case-insensitive, so names that differ only in case are returned once.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (Label?.Field is { Length: > 0 } l)
        {
            names.Add(l);
        }

        // A null rule list is treated as empty.
        foreach (var rule in Rules ?? new())
        {
            if (rule.Label?.Field is { Length: > 0 } rl)
            {
                names.Add(rl);
            }

            // Attribute names referenced by the rule's filter are needed as well.
            var filter = StyleFilter.Parse(rule.Filter);
            if (filter is not null)
            {
                foreach (var name in filter.Fields)
                {
                    names.Add(name);
                }
            }
        }

        // Order of the returned names is not defined by the HashSet.
        return names.Count == 0 ? Array.Empty<string>() : names.ToArray();
    }
}

/// <summary>Zoom window shared by every scoped symbolizer and rule; null bounds are open.</summary>
public abstract class ZoomScoped
{
    /// <summary>Inclusive smallest zoom level the rule applies to.</summary>
    public int? MinZoom { get; set; }

    /// <summary>Inclusive largest zoom level the rule applies to.</summary>
    public int? MaxZoom { get; set; }
}

/// <summary>Polygon interior symbology.</summary>
public sealed class FillSymbolizer : ZoomScoped
{
    /// <summary>CSS colour.</summary>
    public string Color { get; set; } = "#0052cc";

    /// <summary>Opacity, 0–1.</summary>
    public double Opacity { get; set; } = 0.35;

    /// <summary>Built-in hatch name; null draws a solid fill.</summary>
    public string? Pattern { get; set; }

    /// <summary>Hatch line thickness in pixels.</summary>
    public double PatternSize { get; set; } = 1.0;

    /// <summary>Hatch gap between lines in pixels.</summary>
    public double PatternSpacing { get; set; } = 8.0;
}

/// <summary>Polygon outline / polyline symbology.</summary>
public sealed class LineSymbolizer : ZoomScoped
{
    /// <summary>CSS colour.</summary>
    public string Color { get; set; } = "#0052cc";

    /// <summary>Stroke width in pixels.</summary>
    public double Width { get; set; } = 1.5;

    /// <summary>Dash on/off pattern; null draws a solid line.</summary>
    public double[]? Dash { get; set; }
}

/// <summary>Point symbology: an image glyph when <see cref="IconId"/> is set, else a vector mark.</summary>
public sealed class PointSymbolizer : ZoomScoped
{
    /// <summary>Shape name for the built-in vector mark.</summary>
    public string Shape { get; set; } = "circle";

    /// <summary>CSS fill colour of the vector mark.</summary>
    public string Color { get; set; } = "#0052cc";

    /// <summary>Vector mark half-size in pixels.</summary>
    public double Radius { get; set; } = 3.0;

    /// <summary>Identifier of an uploaded icon in the style icon store; overrides the vector mark.</summary>
    public string? IconId { get; set; }
}

/// <summary>Built-in screen labels anchored on each feature.</summary>
public sealed class LabelSymbolizer : ZoomScoped
{
    /// <summary>Attribute whose value is drawn (a column of the layer's data view).</summary>
    public string? Field { get; set; }

    /// <summary>CSS text colour.</summary>
    public string Color { get; set; } = "#1e293b";

    /// <summary>Font size in pixels.</summary>
    public double Size { get; set; } = 12.0;

    /// <summary>CSS halo colour behind the text; null draws none.</summary>
    public string? Halo { get; set; } = "#ffffff";

    /// <summary>Halo width in pixels.</summary>
    public double HaloWidth { get; set; } = 2.0;
}

/// <summary>A zoom- and filter-scoped override of the baseline symbolizers.</summary>
public sealed class StyleRule : ZoomScoped
{
    /// <summary>Human-readable rule title.</summary>
    public string? Title { get; set; }

    /// <summary>Filter expression selecting the features the rule applies to; null matches all.</summary>
    public string? Filter { get; set; }

    /// <summary>Fill override.</summary>
    public FillSymbolizer? Fill { get; set; }

    /// <summary>Line override.</summary>
    public LineSymbolizer? Line { get; set; }

    /// <summary>Point override.</summary>
    public PointSymbolizer? Point { get; set; }

    /// <summary>Label override.</summary>
    public LabelSymbolizer? Label { get; set; }
}
