namespace MapSystem.Rendering;

/// <summary>
/// Renderer-ready style rule — zoom range gating + optional attribute Filter
/// + per-rule overrides for fill/line/point/label.
/// </summary>
public sealed class RenderRule
{
    // ──────────── Parsed filter (set by RenderRule.From) ────────────

    public string? Title { get; set; }
    public MapSystem.Core.Domain.StyleFilter? Filter { get; set; }

    // Per-rule zoom range (null = unbounded). Negative zoom always matches.
    public int? MinZoom { get; set; }
    public int? MaxZoom { get; set; }

    /// <summary>True if this rule should paint fill/line/point at this zoom.</summary>
    public bool VisibleAt(int zoom)
    {
        // The same inclusive, negative-always-matches rule as RenderStyle.InRange.
        if (zoom < 0) return true;
        if (MinZoom is { } min && zoom < min) return false;
        if (MaxZoom is { } max && zoom > max) return false;
        return true;
    }

    // FillOn/LineOn/PointOn = the rule has its own fill/line/point block.
    public bool FillOn { get; set; }
    public bool LineOn { get; set; }
    public bool PointOn { get; set; }
    /// <summary>
    /// Stays default (transparent black) when the rule's fill colour fails to parse, unlike
    /// RenderStyle, which keeps its blue.
    /// </summary>
    public SkiaSharp.SKColor Fill { get; set; }
    /// <summary>
    /// Fill pattern key, lowercased. Null = none.
    /// </summary>
    public string? FillPattern { get; set; }

    /// <summary>Fill pattern scale (pt, 0.25..16).</summary>
    public float PatternSize { get; set; } = 1f;
    /// <summary>Fill pattern spacing (pt, 2..128).</summary>
    public float PatternSpacing { get; set; } = 8f;
    /// <summary>
    /// Likewise defaults to transparent when the line colour fails to parse.
    /// </summary>
    public SkiaSharp.SKColor Stroke { get; set; }
    public float StrokeWidth { get; set; } = 1.5f;
    public float[]? Dash { get; set; }
    public SkiaSharp.SKColor Point { get; set; }
    public float PointRadius { get; set; } = 3f;
    public string PointShape { get; set; } = "circle";
    /// <summary>Point icon id; null = none.</summary>
    public string? PointIconId { get; set; }
    public LabelRenderStyle? Label { get; set; }

    /// <summary>
    /// Builds one rule; each FillOn/LineOn/PointOn flag is set only when the matching block exists,
    /// so absent blocks leave the rule's values unused. Unlike the style-level conversion,
    /// per-symbolizer zoom ranges are not copied here.
    /// </summary>
    public static RenderRule From(MapSystem.Core.Domain.StyleRule rule)
    {
        // StyleFilter.Parse runs once here, so filters are not re-parsed per feature.
        var rr = new RenderRule
        {
            Title = rule.Title,
            Filter = MapSystem.Core.Domain.StyleFilter.Parse(rule.Filter),
            MinZoom = rule.MinZoom,
            MaxZoom = rule.MaxZoom,
        };
        if (rule.Fill is { } f)
        {
            rr.FillOn = true;
            if (SkiaSharp.SKColor.TryParse(f.Color, out var c))
                rr.Fill = RenderStyle.WithAlpha(c, f.Opacity);
            // Same normalisation as the style-level fill pattern.
            rr.FillPattern = string.IsNullOrWhiteSpace(f.Pattern)
                ? null : f.Pattern.Trim().ToLowerInvariant();
            // Same clamp ranges as RenderStyle.
            rr.PatternSize = (float)Math.Clamp(f.PatternSize, 0.25, 16);
            rr.PatternSpacing = (float)Math.Clamp(f.PatternSpacing, 2, 128);
        }
        if (rule.Line is { } l)
        {
            rr.LineOn = true;
            if (SkiaSharp.SKColor.TryParse(l.Color, out var c))
                rr.Stroke = c;
            rr.StrokeWidth = (float)l.Width;
            if (l.Dash is { Length: > 0 })
                rr.Dash = Array.ConvertAll(l.Dash, d => (float)d);
        }
        if (rule.Point is { } p)
        {
            rr.PointOn = true;
            if (SkiaSharp.SKColor.TryParse(p.Color, out var c))
                rr.Point = c;
            rr.PointRadius = (float)p.Radius;
            rr.PointShape = string.IsNullOrWhiteSpace(p.Shape) ? "circle" : p.Shape;
            rr.PointIconId = string.IsNullOrWhiteSpace(p.IconId) ? null : p.IconId;
        }
        // Null when the rule has no label or a blank label field.
        rr.Label = LabelRenderStyle.From(rule.Label);
        return rr;
    }
}
