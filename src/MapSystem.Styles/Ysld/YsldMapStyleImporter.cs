using MapSystem.Core.Domain;
using YamlDotNet.Serialization;

namespace MapSystem.Styles.Ysld;

/// <summary>Imports a useful subset of the GeoServer YSLD styling language.</summary>
public static class YsldMapStyleImporter
{
    /// <summary>Scale denominator at zoom 0 for 256px web-mercator tiles.</summary>
    private const double Zoom0ScaleDenominator = 5.59082264e8;

    public static MapStyle Import(string ysldText)
    {
        var deserializer = new DeserializerBuilder().Build();
        // Deserializing to object yields nested IDictionary<object, object> and IList<object>
        // nodes; a root that is a bare scalar or a list fails the cast and raises
        // ArgumentException.
        var doc = deserializer.Deserialize<object>(ysldText) as IDictionary<object, object>
            ?? throw new ArgumentException("YSLD root must be a mapping.");

        var style = new MapStyle
        {
            Name = Str(doc, "name"),
            Rules = new List<StyleRule>()      // always rule-based; YSLD is rule-ordered
        };

        // YSLD root keys: feature-styles, raster-styles, point-styles, label-styles, rule-styles.
        // Only feature-styles are imported.
        foreach (var fsItem in AsList(doc, "feature-styles"))
        {
            // List entries that are not mappings are ignored without any warning.
            if (fsItem is not IDictionary<object, object> fs) continue;

            foreach (var ruleItem in AsList(fs, "rules"))
            {
                if (ruleItem is not IDictionary<object, object> ruleMap) continue;

                // The rule title takes name first and falls back to title; the filter loses any
                // ${...} wrapper.
                var rule = new StyleRule
                {
                    Title = Str(ruleMap, "name") ?? Str(ruleMap, "title"),
                    Filter = ConvertFilter(Str(ruleMap, "filter"))
                };
                (rule.MinZoom, rule.MaxZoom) = ConvertScale(ruleMap);

                foreach (var symItem in AsList(ruleMap, "symbolizers"))
                {
                    if (symItem is not IDictionary<object, object> symbolizers) continue;

                    // Each key in a symbolizer map names its kind, and each case assigns its rule
                    // property outright, so a later entry of the same kind replaces an earlier one
                    // within the rule.
                    foreach (var entry in symbolizers)
                    {
                        string? kind = entry.Key?.ToString();
                        if (entry.Value is not IDictionary<object, object> props) continue;
                        switch (kind)
                        {
                            case "polygon":
                                rule.Fill = new FillSymbolizer
                                {
                                    Color = Str(props, "fill-color") ?? "#3388ff",
                                    Opacity = Num(props, "fill-opacity") ?? 0.6
                                };
                                // A polygon gets an outline only when stroke-color is given, and
                                // that outline occupies rule.Line, so it and a line symbolizer in
                                // the same rule overwrite each other in input order.
                                if (Str(props, "stroke-color") is { } polyStroke)
                                    rule.Line = new LineSymbolizer
                                    {
                                        Color = polyStroke,
                                        Width = Num(props, "stroke-width") ?? 1
                                    };
                                break;

                            case "line":
                                rule.Line = new LineSymbolizer
                                {
                                    Color = Str(props, "stroke-color") ?? "#3388ff",
                                    Width = Num(props, "stroke-width") ?? 1,
                                    Dash = Dash(Str(props, "stroke-dasharray"))
                                };
                                break;

                            case "point":
                                rule.Point = ReadPoint(props);
                                break;

                            case "text":
                                // The label goes through the filter unwrapping, so "${NAME}"
                                // yields the field "NAME"; a blank or missing label produces no
                                // LabelSymbolizer.
                                string? labelField = ConvertFilter(Str(props, "label"));
                                if (!string.IsNullOrWhiteSpace(labelField))
                                    rule.Label = new LabelSymbolizer
                                    {
                                        Field = labelField,
                                        Color = Str(props, "fill-color") ?? "#1e293b",
                                        Size = Num(props, "font-size") ?? 12
                                    };
                                break;
                        }
                    }
                }

                // Keep only rules that actually drew something.
                if (rule.Fill is not null || rule.Line is not null || rule.Point is not null || rule.Label is not null)
                    style.Rules.Add(rule);
            }
        }

        // Degrade to a single ruleless MapStyle only if no rules survived at all.
        if (style.Rules.Count == 0)
        {
            // Rules is cleared to null rather than left empty, and the three default symbolizers
            // replace it.
            style.Rules = null;
            style.Fill  = new FillSymbolizer();
            style.Line  = new LineSymbolizer();
            style.Point = new PointSymbolizer();
        }

        return style;
    }

    // ---------------------------------------------------------------------
    //  helpers
    // ---------------------------------------------------------------------

    /// <summary>
    /// Maps a YSLD <c>point</c> symbolizer props map onto a <see cref="PointSymbolizer"/>.
    /// The YSLD <c>symbols</c> list is polymorphic (mark / external-graphic) — only mark
    /// is mapped; the marker shape name is normalized to the supported set
    /// (circle / square / triangle / star / cross / x; anything else falls back to circle).
    /// </summary>
    private static PointSymbolizer ReadPoint(IDictionary<object, object> props)
    {
        // With no size the diameter is 6, which becomes a radius of 3 below.
        double size = Num(props, "size") ?? 6;       // YSLD `size` is the marker diameter

        string color = "#3388ff";
        string shape = "circle";
        if (props.TryGetValue("symbols", out object? symsNode)
            && symsNode is IList<object> symbols)
        {
            // Only the first entry holding a mark map is used because of the break; entries
            // without a mark are skipped, and if none exists the blue circle defaults remain.
            foreach (var item in symbols)
            {
                if (item is not IDictionary<object, object> symbol) continue;
                if (!symbol.TryGetValue("mark", out object? markNode)) continue;
                if (markNode is not IDictionary<object, object> mark) continue;

                shape = MapShape(Str(mark, "shape"));
                if (Str(mark, "fill-color") is { } fill) color = fill;
                break;
            }
        }

        return new PointSymbolizer
        {
            Color  = color,
            Radius = size / 2,   // YSLD diameter -> renderer radius
            Shape  = shape
        };
    }

    /// <summary>YSLD well-known marker name -> renderer shape token (default circle).</summary>
    private static string MapShape(string? wkn) => wkn?.Trim().ToLowerInvariant() switch
    {
        "square"   => "square",
        "triangle" => "triangle",
        "star"     => "star",
        "cross"    => "cross",
        "x"        => "x",
        _          => "circle"
    };

    /// <summary>
    /// GeoServer wraps CQL filters in ${...}; strip the wrapper.
    /// </summary>
    private static string? ConvertFilter(string? expr)
    {
        if (string.IsNullOrWhiteSpace(expr)) return null;

        string t = expr.Trim();
        // For example "${ POP > 1000 }" becomes "POP > 1000", while "${}" trims to empty and
        // returns null.
        if (t.StartsWith("${") && t.EndsWith("}"))
            t = t[2..^1].Trim();

        return t.Length == 0 ? null : t;
    }

    /// <summary>Converts YSLD scale [lo, hi] (SCALE DENOMINATOR; null/inf = open) to min/max zoom.</summary>
    private static (int? MinZoom, int? MaxZoom) ConvertScale(IDictionary<object, object> ruleMap)
    {
        // The scale must be a list with at least two entries; anything else leaves both zoom
        // limits open.
        if (!ruleMap.TryGetValue("scale", out object? node) || node is not IList<object> arr || arr.Count < 2)
            return (null, null);

        double? lo = ToDouble(arr[0]);                                   // scale denominator (lower)
        double? hi = ToDouble(arr[1]);                                   // scale denominator (upper)
        // The larger (upper) denominator means further out, so it sets the minimum zoom: a
        // denominator of 5.59082264e8 / 1024, about 545979, gives log2(1024) = 10. Infinity, zero,
        // negatives and non-numeric values leave it open.
        int? minZoom = hi is > 0 and not double.PositiveInfinity ? ZoomFor(hi.Value) : null;
        // The lower denominator sets the maximum zoom; a value of zero or one that does not parse
        // leaves it open.
        int? maxZoom = lo is > 0 ? ZoomFor(lo.Value) : null;
        return (minZoom, maxZoom);
    }

    /// <summary>Scale denominator -> nearest web-mercator zoom level.</summary>
    private static int ZoomFor(double scaleDenom)
        => (int)Math.Round(Math.Log2(Zoom0ScaleDenominator / scaleDenom));

    private static double[]? Dash(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Spaces and commas both separate values, so "4 2" and "4,2" each give [4, 2]; tokens that
        // fail invariant-culture parsing are dropped, and null is returned when none parse.
        var parts = s.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
        var nums = new List<double>();
        foreach (var p in parts)
            if (double.TryParse(p, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double d)) nums.Add(d);
        return nums.Count > 0 ? nums.ToArray() : null;
    }

    /// <summary>
    /// Any non-null scalar comes back through ToString, so numeric YAML values are returned as
    /// text.
    /// </summary>
    private static string? Str(IDictionary<object, object> map, string key)
        => map.TryGetValue(key, out var v) && v is not null ? v.ToString() : null;

    private static double? Num(IDictionary<object, object> map, string key)
        => map.TryGetValue(key, out var v) ? ToDouble(v) : null;

    /// <summary>
    /// Values are parsed from their text form with the invariant culture, so "0.5" gives 0.5 and
    /// "abc" gives null.
    /// </summary>
    private static double? ToDouble(object? v)
    {
        if (v is null) return null;
        return double.TryParse(v.ToString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : null;
    }

    /// <summary>
    /// A missing key, or one whose value is not a list, yields an empty sequence, so the caller's
    /// loop simply does not run.
    /// </summary>
    private static IEnumerable<object> AsList(IDictionary<object, object> map, string key)
        => map.TryGetValue(key, out var v) && v is IList<object> list ? list : Enumerable.Empty<object>();
}
