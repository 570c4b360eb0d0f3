/*
 * Parses SLD XML text into a MapStyle. Import takes every Rule element at any depth and builds a
 * StyleRule with a title, a predicate string from ConvertFilter and zoom bounds from the scale
 * denominators. It then reads each direct Symbolizer child of the rule into line, fill, point or
 * label settings. ConvertFilter walks the filter tree recursively through Emit, EmitGroup and
 * EmitCmp, and any unsupported node makes the whole filter null. Parameters are found by the name
 * attribute on CssParameter or SvgParameter elements, and numbers are parsed with the invariant
 * culture.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using MapSystem.Core.Domain;

namespace MapSystem.Styles.Sld;

/// <summary>
/// Converts OGC SLD XML into a portable <see cref="MapStyle"/>. Reads the UserStyle name and
/// the ordered Rule elements with their title, filter, Min/MaxScaleDenominator and
/// Line/Polygon/Point/Text symbolizers (CssParameter or SvgParameter props).
/// </summary>
public static class SldMapStyleImporter
{
    /// <summary>
    /// Best-effort conversion of an OGC SLD document into a portable <see cref="MapStyle"/>.
    /// Keeps the UserStyle name, rule ordering, filters and scale banding; falls back to default
    /// fill, line and point symbolizers when no rule yields a symbolizer.
    /// </summary>
    public static MapStyle Import(string sldXml)
    {
        // XDocument.Parse throws on malformed XML, and nothing here catches it. Every later lookup
        // compares LocalName only, so SLD and OGC namespace prefixes make no difference.
        var doc = XDocument.Parse(sldXml);
        var style = new MapStyle
        {
            Name = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "UserStyle")
                              ?.Elements().FirstOrDefault(e => e.Name.LocalName is "Name" or "Title")?.Value.Trim(),
            Rules = []
        };

        // Descendants finds Rule elements under every UserStyle and FeatureTypeStyle, so all rules
        // merge into one list in document order.
        foreach (var rule in doc.Descendants().Where(e => e.Name.LocalName == "Rule"))
        {
            var r = new StyleRule
            {
                Title = rule.Elements().FirstOrDefault(e => e.Name.LocalName is "Title" or "Name")?.Value.Trim(),
                Filter = ConvertFilter(rule.Elements().FirstOrDefault(e => e.Name.LocalName == "Filter"))
            };
            (r.MinZoom, r.MaxZoom) = ConvertScales(rule);

            // Only direct children are read. Unknown kinds such as RasterSymbolizer fall through
            // the switch, and a later symbolizer of the same kind replaces an earlier one.
            foreach (var sym in rule.Elements().Where(e => e.Name.LocalName.EndsWith("Symbolizer")))
            {
                switch (sym.Name.LocalName)
                {
                    case "LineSymbolizer":
                        r.Line = ReadLine(sym);
                        break;
                    case "PolygonSymbolizer":
                        r.Fill = ReadFill(sym);
                        // A polygon outline is kept only when a direct Stroke child has a "stroke"
                        // parameter. ReadLine then reads the width and dash from the whole
                        // symbolizer, and the result replaces any LineSymbolizer already read for
                        // this rule.
                        if (sym.Elements().FirstOrDefault(e => e.Name.LocalName == "Stroke") is { } outline
                            && Param(outline, "stroke") is not null && ReadLine(sym) is { } strokeOnPolygon)
                            r.Line = strokeOnPolygon;
                        break;
                    case "PointSymbolizer":
                        r.Point = ReadPoint(sym);
                        break;
                    case "TextSymbolizer":
                        r.Label = ReadText(sym);
                        break;
                }
            }

            // A rule that yields no symbolizer is dropped, even when it has a filter or a scale
            // range.
            if (r.Fill is not null || r.Line is not null || r.Point is not null || r.Label is not null)
                style.Rules.Add(r);
        }

        // When no rule survives, Rules becomes null and the style falls back to default fill, line
        // and point symbolizers.
        if (style.Rules.Count == 0)
        {
            style.Rules = null;
            style.Fill = new FillSymbolizer();
            style.Line = new LineSymbolizer();
            style.Point = new PointSymbolizer();
        }

        return style;
    }

    static LineSymbolizer? ReadLine(XElement sym)
    {
        // The Stroke element may sit at any depth, but without one the symbolizer produces no
        // line.
        if (sym.Descendants().FirstOrDefault(e => e.Name.LocalName == "Stroke") is null)
            return null;

        var line = new LineSymbolizer
        {
            Color = Param(sym, "stroke") ?? "#3388ff",
            Width = ParseDouble(Param(sym, "stroke-width")) ?? 1
        };

        // The dash array may be separated by spaces or commas, and tokens that do not parse are
        // skipped, so "5, x 3" gives [5, 3]. If no token parses, Dash stays unset.
        var dash = Param(sym, "stroke-dasharray");
        if (dash is { Length: > 0 })
        {
            var parts = dash.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
                .Select(ParseDouble).Where(v => v.HasValue).Select(v => v!.Value).ToArray();
            if (parts.Length > 0)
                line.Dash = parts;
        }

        return line;
    }

    static FillSymbolizer? ReadFill(XElement sym)
    {
        // The Fill element must be a direct child. The colour and opacity default to #3388ff and
        // 0.6.
        var fill = sym.Elements().FirstOrDefault(e => e.Name.LocalName == "Fill");
        if (fill is null)
            return null;

        var f = new FillSymbolizer
        {
            Color = Param(sym, "fill") ?? "#3388ff",
            Opacity = ParseDouble(Param(sym, "fill-opacity")) ?? 0.6
        };

        var gf = fill.Elements().FirstOrDefault(e => e.Name.LocalName == "GraphicFill");
        if (gf is not null)
        {
            var shape = gf.Descendants().FirstOrDefault(e => e.Name.LocalName == "WellKnownName")?.Value?.Trim().ToLowerInvariant();
            if (shape is not null)
            {
                if (shape.StartsWith("shape://"))
                    shape = shape["shape://".Length..];
                string? mapped = shape switch
                {
                    "vertline" => "vertline",
                    "horline" => "horline",
                    "slash" or "forwardslash" => "slash",
                    "backslash" => "backslash",
                    "plus" or "grid" => "plus",
                    "times" or "cross" => "times",
                    "dots" or "dot" or "circle" => "dots",
                    _ => null
                };
                if (mapped is not null)
                {
                    f.Pattern = mapped;
                    var mark = gf.Descendants().FirstOrDefault(e => e.Name.LocalName == "Mark");
                    // The mark's stroke is preferred over its fill as the pattern colour. If
                    // neither exists, the colour read above is kept.
                    var stroke = mark is null ? null : CssParam(mark, "stroke") ?? CssParam(mark, "fill");
                    if (stroke is not null)
                        f.Color = stroke;
                    // Only a positive Size becomes the pattern spacing. Zero, negative or
                    // unparsable sizes leave the default.
                    var size = ParseDouble(gf.Descendants().FirstOrDefault(e => e.Name.LocalName == "Size")?.Value);
                    if (size is > 0)
                        f.PatternSpacing = size.Value;
                }
            }
        }

        return f;
    }

    /// <summary>
    /// CssParam works like Param but trims the value it returns.
    /// </summary>
    static string? CssParam(XElement el, string name) =>
        el.Descendants()
          .FirstOrDefault(e => (e.Name.LocalName is "CssParameter" or "SvgParameter")
                               && (string?)e.Attribute("name") == name)
          ?.Value?.Trim();

    static PointSymbolizer? ReadPoint(XElement sym)
    {
        // Size is searched at any depth and defaults to 6. It is halved into a radius, so a Size
        // of 10 gives Radius 5.
        var size = ParseDouble(sym.Descendants().FirstOrDefault(e => e.Name.LocalName == "Size")?.Value) ?? 6;
        var wkn = sym.Descendants().FirstOrDefault(e => e.Name.LocalName == "WellKnownName")?.Value?.Trim().ToLowerInvariant();
        // A missing or unlisted WellKnownName becomes circle, so this method never returns null.
        var shape = wkn switch
        {
            "square" => "square",
            "triangle" => "triangle",
            "star" => "star",
            "cross" => "cross",
            "x" => "x",
            _ => "circle"
        };
        return new PointSymbolizer
        {
            Color = Param(sym, "fill") ?? "#3388ff",
            Radius = size / 2.0,
            Shape = shape
        };
    }

    static LabelSymbolizer? ReadText(XElement sym)
    {
        var label = sym.Elements().FirstOrDefault(e => e.Name.LocalName == "Label");
        // A PropertyName inside Label wins, and its text is used untrimmed. Otherwise the Label's
        // trimmed text is used. No Label, or empty text, means no label for the rule.
        var field = label?.Descendants().FirstOrDefault(e => e.Name.LocalName == "PropertyName")?.Value
                    ?? label?.Value.Trim();
        if (string.IsNullOrEmpty(field))
            return null;

        // Halo stays null without a Halo element. With one, its fill parameter or white is used.
        // HaloWidth defaults to 2 even when there is no halo.
        var halo = sym.Elements().FirstOrDefault(e => e.Name.LocalName == "Halo");
        return new LabelSymbolizer
        {
            Field = field,
            Color = (sym.Elements().FirstOrDefault(e => e.Name.LocalName == "Fill") is { } textFill ? Param(textFill, "fill") : null) ?? "#1e293b",
            Size = ParseDouble(Param(sym, "font-size")) ?? 12,
            Halo = halo is null
                ? null
                : halo.Descendants().Where(e => e.Name.LocalName is "CssParameter" or "SvgParameter")
                      .FirstOrDefault(e => (string?)e.Attribute("name") == "fill")?.Value ?? "#ffffff",
            HaloWidth = ParseDouble(halo?.Descendants().FirstOrDefault(e => e.Name.LocalName == "Radius")?.Value) ?? 2
        };
    }

    /// <summary>
    /// Render an SLD <c>ogc:Filter</c> element as a predicate string supporting =, &lt;&gt;,
    /// &gt;, &gt;=, &lt;, &lt;=, LIKE, IS NULL, BETWEEN and AND/OR/NOT. Returns null for
    /// unrecognised operators or missing operand elements.
    /// </summary>
    public static string? ConvertFilter(XElement? filter)
    {
        // Only the first child of Filter is converted, and any siblings are ignored.
        var expr = filter?.Elements().FirstOrDefault();
        if (expr is null) return null;
        var sb = new StringBuilder();
        // Emit may already have appended partial text before it fails. That text is discarded by
        // returning null.
        return Emit(expr, sb) ? sb.ToString() : null;
    }

    static bool Emit(XElement e, StringBuilder sb)
    {
        // Each case appends its fragment and reports success. For example, And holding
        // PropertyIsEqualTo(type, road) and PropertyIsGreaterThan(lanes, 2) becomes (type = 'road'
        // AND lanes > 2).
        switch (e.Name.LocalName)
        {
            case "And":
                return EmitGroup(e, sb, " AND ");
            case "Or":
                return EmitGroup(e, sb, " OR ");
            case "Not":
            {
                var inner = e.Elements().FirstOrDefault();
                if (inner is null) return false;
                sb.Append("NOT (");
                if (!Emit(inner, sb)) return false;
                sb.Append(')');
                return true;
            }
            case "PropertyIsEqualTo":
                return EmitCmp(e, sb, "=");
            case "PropertyIsNotEqualTo":
                return EmitCmp(e, sb, "<>");
            case "PropertyIsGreaterThan":
                return EmitCmp(e, sb, ">");
            case "PropertyIsGreaterThanOrEqualTo":
                return EmitCmp(e, sb, ">=");
            case "PropertyIsLessThan":
                return EmitCmp(e, sb, "<");
            case "PropertyIsLessThanOrEqualTo":
                return EmitCmp(e, sb, "<=");
            case "PropertyIsNull":
            {
                var prop = PropName(e);
                if (prop is null) return false;
                sb.Append(Ident(prop)).Append(" IS NULL");
                return true;
            }
            case "PropertyIsLike":
            {
                var prop = PropName(e);
                var val = Literal(e);
                if (prop is null || val is null) return false;
                // The wildcard is replaced before the single-character mark, using the defaults *
                // and ?. So the literal "Main*" becomes LIKE 'Main%'.
                string wild = (string?)e.Attribute("wildCard") ?? "*";
                string single = (string?)e.Attribute("singleChar") ?? "?";
                var like = val.Replace(wild, "%").Replace(single, "_");
                sb.Append(Ident(prop)).Append(" LIKE ").Append(Quote(like));
                return true;
            }
            case "PropertyIsBetween":
            {
                var prop = PropName(e);
                var lower = e.Elements().FirstOrDefault(x => x.Name.LocalName == "LowerBoundary")?.Value.Trim();
                var upper = e.Elements().FirstOrDefault(x => x.Name.LocalName == "UpperBoundary")?.Value.Trim();
                if (prop is null || lower is null || upper is null) return false;
                // BETWEEN becomes two inclusive comparisons. A pop range from 10 to 20 gives (pop
                // >= 10 AND pop <= 20).
                sb.Append('(').Append(Ident(prop)).Append(" >= ").Append(Value(lower))
                  .Append(" AND ").Append(Ident(prop)).Append(" <= ").Append(Value(upper)).Append(')');
                return true;
            }
            default:
                return false;
        }
    }

    static bool EmitGroup(XElement e, StringBuilder sb, string joiner)
    {
        // Every child element is an operand, and even a single operand is wrapped in parentheses.
        // A group with no children fails the whole filter.
        var ops = e.Elements().ToList();
        if (ops.Count == 0) return false;
        sb.Append('(');
        for (int i = 0; i < ops.Count; i++)
        {
            if (i > 0) sb.Append(joiner);
            if (!Emit(ops[i], sb)) return false;
        }
        sb.Append(')');
        return true;
    }

    static bool EmitCmp(XElement e, StringBuilder sb, string op)
    {
        var prop = PropName(e);
        var val = Literal(e);
        if (prop is null || val is null) return false;
        sb.Append(Ident(prop)).Append(' ').Append(op).Append(' ').Append(Value(val));
        return true;
    }

    static string? PropName(XElement e) =>
        e.Elements().FirstOrDefault(x => x.Name.LocalName == "PropertyName")?.Value.Trim();

    static string? Literal(XElement e) =>
        e.Elements().FirstOrDefault(x => x.Name.LocalName == "Literal")?.Value;

    /// <summary>
    /// Names made only of letters, digits and underscores are left bare. Any other name is
    /// double-quoted with inner quotes doubled, so road type becomes "road type".
    /// </summary>
    static string Ident(string name) =>
        name.All(c => char.IsLetterOrDigit(c) || c == '_') ? name : "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Text that double.TryParse accepts with NumberStyles.Any under the invariant culture is
    /// emitted trimmed and unquoted, so "42" gives 42. Everything else is quoted untrimmed, so road
    /// gives 'road'.
    /// </summary>
    static string Value(string literal) =>
        double.TryParse(literal, NumberStyles.Any, CultureInfo.InvariantCulture, out _)
            ? literal.Trim()
            : Quote(literal);

    /// <summary>
    /// Embedded single quotes are doubled, so O'Neil becomes 'O''Neil'.
    /// </summary>
    static string Quote(string s) => "'" + s.Replace("'", "''") + "'";

    /// <summary>
    /// Scale denominator that corresponds to zoom level 0; each zoom level halves it.
    /// </summary>
    const double Zoom0ScaleDenominator = 559_082_264.0;

    /// <summary>
    /// A larger scale denominator means zoomed further out. MaxScaleDenominator therefore sets the
    /// minimum zoom and MinScaleDenominator the maximum: zoom = round(log2(559082264 /
    /// denominator)), clamped to 0–28. For example, 34,942,641.5 gives 16 and so zoom 4, and
    /// 1,091,957.5 gives 512 and so zoom 9. A missing or non-positive value leaves that bound null.
    /// </summary>
    static (int? Min, int? Max) ConvertScales(XElement rule)
    {
        int? minZoom = null, maxZoom = null;
        var max = ParseDouble(rule.Elements().FirstOrDefault(e => e.Name.LocalName == "MaxScaleDenominator")?.Value);
        if (max is > 0)
            minZoom = Math.Clamp((int)Math.Round(Math.Log2(Zoom0ScaleDenominator / max.Value)), 0, 28);
        var min = ParseDouble(rule.Elements().FirstOrDefault(e => e.Name.LocalName == "MinScaleDenominator")?.Value);
        if (min is > 0)
            maxZoom = Math.Clamp((int)Math.Round(Math.Log2(Zoom0ScaleDenominator / min.Value)), 0, 28);
        return (minZoom, maxZoom);
    }

    /// <summary>
    /// Param returns the first matching parameter in document order among all descendants,
    /// including those nested in Graphic or Mark, and leaves its value untrimmed.
    /// </summary>
    static string? Param(XElement symbolizer, string name) =>
        symbolizer.Descendants()
          .Where(e => e.Name.LocalName is "CssParameter" or "SvgParameter")
          .FirstOrDefault(e => (string?)e.Attribute("name") == name)?.Value;

    /// <summary>
    /// Null or unparsable text yields null, which lets each caller supply its own default with ??.
    /// </summary>
    static double? ParseDouble(string? s) =>
        double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : null;
}
