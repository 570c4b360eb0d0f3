namespace MapSystem.Rendering;

/// <summary>
/// Renderer style built from a MapStyle or a legacy Mapbox style_json.
/// </summary>
public sealed class RenderStyle
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// Default fill is the stroke blue at alpha 0x59, about 0.35 of 255, matching the legacy
    /// fill-opacity fallback.
    /// </summary>
    public SkiaSharp.SKColor Fill { get; set; } =
        new(0x00, 0x52, 0xCC, 0x59); // #0052cc @ alpha 0.35
    /// <summary>Fill pattern scale (pt, 0.25..16).</summary>
    public float PatternSize { get; set; } = 1f;
    /// <summary>Fill pattern spacing (pt, 2..128).</summary>
    public float PatternSpacing { get; set; } = 8f;

    public SkiaSharp.SKColor Stroke { get; set; } = new(0x00, 0x52, 0xCC, 0xFF);
    public float StrokeWidth { get; set; } = 1.5f;
    public float[]? Dash { get; set; }

    public SkiaSharp.SKColor Point { get; set; } = new(0x00, 0x52, 0xCC);
    public float PointRadius { get; set; } = 3f;

    public string PointShape { get; set; } = "circle";
    /// <summary>Point icon id; null = none.</summary>
    public string? PointIconId { get; set; }

    public bool FillOn { get; set; } = true;
    public bool LineOn { get; set; } = true;
    public bool PointOn { get; set; } = true;

    /// <summary>
    /// Fill pattern key, lowercased. Null = solid.
    /// </summary>
    public string? FillPattern { get; set; }

    /// <summary>Per-symbolizer zoom ranges (null = unbounded).</summary>
    public int? FillMinZoom { get; set; }
    public int? FillMaxZoom { get; set; }
    public int? LineMinZoom { get; set; }
    public int? LineMaxZoom { get; set; }
    public int? PointMinZoom { get; set; }
    public int? PointMaxZoom { get; set; }

    /// <summary>True if zoom lies within [min, max]; negative zoom always matches.</summary>
    public static bool InRange(int zoom, int? min, int? max)
    {
        // A negative zoom means no zoom context, so every range matches.
        if (zoom < 0) return true;
        // Bounds are inclusive: min 5, max 10 accepts zoom 5 and zoom 10.
        if (min is { } lo && zoom < lo) return false;
        if (max is { } hi && zoom > hi) return false;
        return true;
    }

    public LabelRenderStyle? Label { get; set; }

    // ──────────── Multi-rule state ────────────

    /// <summary>
    /// Ordered list of style rules. Null when the style has no rules.
    /// </summary>
    public List<RenderRule>? Rules { get; set; }

    /// <summary>True when this style has multi-rule overrides to walk per feature.</summary>
    public bool HasRules => Rules is { Count: > 0 };

    /// <summary>
    /// Column names referenced by rule filters and label fields.
    /// Computed once at parse time.
    /// </summary>
    public string[] RequiredFields { get; set; } = Array.Empty<string>();

    /// <summary>True when the style references attribute columns.</summary>
    public bool NeedsAttributes => RequiredFields.Length > 0;

    /// <summary>Style with default settings.</summary>
    public static RenderStyle Default => new();

    // ──────────── Conversions ────────────

    /// <summary>
    /// Convert a MapSystem.Core.Domain.MapStyle into a renderer-ready RenderStyle.
    /// </summary>
    public static RenderStyle FromMapStyle(MapSystem.Core.Domain.MapStyle s)
    {
        var rs = new RenderStyle();
        if (s.Fill is { } f)
        {
            // An unparseable colour keeps the default fill rather than failing the whole style.
            if (SkiaSharp.SKColor.TryParse(f.Color, out var c))
                rs.Fill = WithAlpha(c, f.Opacity);
            // Trimmed and lowercased so pattern lookups are case-insensitive; blank means solid
            // fill.
            rs.FillPattern = string.IsNullOrWhiteSpace(f.Pattern)
                ? null : f.Pattern.Trim().ToLowerInvariant();
            // Clamps out-of-range input, e.g. PatternSize 40 becomes 16 and 0.1 becomes 0.25.
            rs.PatternSize = (float)Math.Clamp(f.PatternSize, 0.25, 16);
            rs.PatternSpacing = (float)Math.Clamp(f.PatternSpacing, 2, 128);
            rs.FillMinZoom = f.MinZoom;
            rs.FillMaxZoom = f.MaxZoom;
        }
        if (s.Line is { } l)
        {
            if (SkiaSharp.SKColor.TryParse(l.Color, out var c))
                rs.Stroke = c;
            // Width is taken as given, with no clamping.
            rs.StrokeWidth = (float)l.Width;
            // An empty dash array counts as no dash, so the line stays solid.
            if (l.Dash is { Length: > 0 })
                rs.Dash = Array.ConvertAll(l.Dash, d => (float)d);
            rs.LineMinZoom = l.MinZoom;
            rs.LineMaxZoom = l.MaxZoom;
        }
        if (s.Point is { } p)
        {
            if (SkiaSharp.SKColor.TryParse(p.Color, out var c))
                rs.Point = c;
            rs.PointRadius = (float)p.Radius;
            // A blank shape falls back to "circle".
            rs.PointShape = string.IsNullOrWhiteSpace(p.Shape) ? "circle" : p.Shape;
            rs.PointIconId = string.IsNullOrWhiteSpace(p.IconId) ? null : p.IconId;
            rs.PointMinZoom = p.MinZoom;
            rs.PointMaxZoom = p.MaxZoom;
        }
        rs.Label = LabelRenderStyle.From(s.Label);
        // RequiredFields = attribute columns the style references. Computed once.
        var fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Case-insensitive set, so "Name" and "name" request the column once.
        if (rs.Label is not null) fields.Add(rs.Label.Field);

        // With rules, style-level fill/line/point are on only when their block is present.
        if (s.Rules is { Count: > 0 })
        {
            // With rules, a missing style-level block turns that symbolizer off so only rule
            // blocks paint it; without rules all three stay on by default.
            rs.FillOn = s.Fill is not null;
            rs.LineOn = s.Line is not null;
            rs.PointOn = s.Point is not null;

            rs.Rules = new List<RenderRule>(s.Rules.Count);
            foreach (var sr in s.Rules)
            {
                var rr = RenderRule.From(sr);
                rs.Rules.Add(rr);
                // Filter columns must be fetched even when the rule has no label.
                if (rr.Filter is not null)
                    foreach (var fe in rr.Filter.Fields) fields.Add(fe);
                // Per-rule label field also read.
                if (rr.Label is not null) fields.Add(rr.Label.Field);
            }
        }
        // Shares the empty array when nothing is referenced, so NeedsAttributes is false.
        rs.RequiredFields = fields.Count == 0
            ? Array.Empty<string>()
            : new List<string>(fields).ToArray();

        return rs;
    }

    /// <summary>
    /// Parse the MapStyle JSON.
    /// Falls back to <see cref="Default"/> on parse failure.
    /// </summary>
    public static RenderStyle FromMapSystemJson(string? json)
    {
        // Null, empty or whitespace JSON yields the default style without parsing.
        if (string.IsNullOrWhiteSpace(json)) return Default;
        try
        {
            var s = System.Text.Json.JsonSerializer.Deserialize<MapSystem.Core.Domain.MapStyle>(json, JsonOpts);
            // A JSON literal null deserializes to null and also falls back to the default.
            return s is null ? Default : FromMapStyle(s);
        }
        catch (System.Text.Json.JsonException) { return Default; }
    }

    /// <summary>
    /// Parse a Mapbox GL style JSON into
    /// a flat fill/stroke/point color+radius. Falls back to defaults
    /// on missing/invalid input.
    /// </summary>
    public static RenderStyle FromLegacyStyle(string? styleJson)
    {
        var s = new RenderStyle();
        if (string.IsNullOrWhiteSpace(styleJson)) return s;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(styleJson);
            // A root without "layers" keeps all defaults; a non-array "layers" throws
            // InvalidOperationException from EnumerateArray, which is caught below and yields
            // the defaults.
            if (!doc.RootElement.TryGetProperty("layers", out var layers)) return s;

            foreach (System.Text.Json.JsonElement layer in layers.EnumerateArray())
            {
                // Layers lacking "type" or "paint" are skipped; later layers of the same type
                // overwrite earlier ones.
                if (!layer.TryGetProperty("type", out var t)) continue;
                if (!layer.TryGetProperty("paint", out var paint)) continue;
                switch (t.GetString())
                {
                    case "fill":
                        // The opacity defaults to 0.35 when fill-opacity is absent or not a
                        // number, including data-driven expressions.
                        if (TryColor(paint, "fill-color", out var fc))
                            s.Fill = WithAlpha(fc, GetNumber(paint, "fill-opacity", 0.35));
                        break;
                    case "line":
                        if (TryColor(paint, "line-color", out var lc)) s.Stroke = lc;
                        // Non-numeric widths, such as expressions, keep the current value.
                        s.StrokeWidth = (float)GetNumber(paint, "line-width", s.StrokeWidth);
                        break;
                    case "circle":
                        if (TryColor(paint, "circle-color", out var pc)) s.Point = pc;
                        s.PointRadius = (float)GetNumber(paint, "circle-radius", s.PointRadius);
                        break;
                }
            }
        }
        catch (System.Text.Json.JsonException) { /* invalid style_json keeps defaults */ }
        catch (InvalidOperationException) { return new RenderStyle(); /* wrong element kinds */ }
        return s;
    }

    private static bool TryColor(System.Text.Json.JsonElement paint, string key, out SkiaSharp.SKColor color)
    {
        color = default;
        // Only plain string colours are read; expression arrays are ignored and leave the colour
        // unchanged.
        if (paint.TryGetProperty(key, out var v)
            && v.ValueKind == System.Text.Json.JsonValueKind.String
            && SkiaSharp.SKColor.TryParse(v.GetString(), out color))
            return true;
        return false;
    }

    private static double GetNumber(System.Text.Json.JsonElement paint, string key, double fallback)
    {
        return paint.TryGetProperty(key, out var v)
            && v.ValueKind == System.Text.Json.JsonValueKind.Number
            ? v.GetDouble()
            : fallback;
    }

    /// <summary>
    /// Opacity is clamped to 0..1 before scaling: 0.5 gives alpha 127 after truncation, and 2.0
    /// gives 255.
    /// </summary>
    internal static SkiaSharp.SKColor WithAlpha(SkiaSharp.SKColor c, double opacity) =>
        c.WithAlpha((byte)Math.Clamp(opacity * 255, 0, 255));
}
