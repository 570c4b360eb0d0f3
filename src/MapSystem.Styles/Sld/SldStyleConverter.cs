/*
 * Converts between SLD XML and MapLibre style JSON in both directions. SldToStyleJson walks every
 * Rule and turns its filter and scale bounds into settings shared by that rule's layers. Each
 * symbolizer becomes one layer through Polygon, Line, Point or Text, which read values via Param
 * and ParseDouble. Elements are matched by local name, so SLD 1.0 and SE 1.1 namespaces are both
 * accepted. StyleJsonToSld maps each layer type back to one symbolizer in its own Rule, reading
 * paint with Str and Num and writing with Svg. Both directions use the same default colors and
 * sizes, and the class keeps no mutable state.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace MapSystem.Styles.Sld;

/// <summary>
/// Converts SLD rules into MapLibre style layers for vector based sources, and style layers back into SLD.
/// Handles PropertyIsEqualTo/NotEqualTo/GreaterThan(OrEqualTo)/LessThan(OrEqualTo) filters and MinScale/MaxScale
/// denominators (converted to zoom levels with zoom 0 = 1:559,082,264).
/// </summary>
public sealed class SldStyleConverter : IStyleConverter
{
    /// <summary>
    /// Sld holds the root, NamedLayer and UserStyle elements written by StyleJsonToSld, and Se
    /// holds the elements inside them. Parsing ignores namespaces entirely.
    /// </summary>
    private static readonly XNamespace Sld = "http://www.opengis.net/sld";
    private static readonly XNamespace Se = "http://www.opengis.net/se";
    private static readonly XNamespace Ogc = "http://www.opengis.net/ogc";

    /// <summary>
    /// Scale denominator at zoom 0. Each zoom step halves the denominator, which is why
    /// ConvertScales takes log2 of the ratio.
    /// </summary>
    private const double Zoom0ScaleDenominator = 559082264.0;

    public string SldToStyleJson(string sld, string sourceName, string sourceLayer)
    {
        var document = XDocument.Parse(sld);
        var layers = new JsonArray();
        var index = 0;
        // Rules are found at any depth and in document order, so rules from all NamedLayers and
        // FeatureTypeStyles end up in one flat layer list.
        foreach (var rule in document.Descendants().Where(e => e.Name.LocalName == "Rule"))
        {
            // The filter and zoom range are computed once per rule and applied to every layer that
            // rule yields.
            var filter = ConvertFilter(rule);
            var (minzoom, maxzoom) = ConvertScales(rule);
            foreach (var symbolizer in rule.Elements().Where(e => e.Name.LocalName.EndsWith("Symbolizer")))
            {
                // The counter advances before the type check and runs across all rules.
                // Unsupported symbolizers and label-less text symbolizers therefore still use up a
                // number: ids are like "roads-0" and "roads-2" with a gap.
                var id = $"{sourceLayer}-{index++}";
                JsonObject? layer = symbolizer.Name.LocalName switch
                {
                    "PolygonSymbolizer" => Polygon(symbolizer, id, sourceName, sourceLayer),
                    "LineSymbolizer" => Line(symbolizer, id, sourceName, sourceLayer),
                    "PointSymbolizer" => Point(symbolizer, id, sourceName, sourceLayer),
                    "TextSymbolizer" => Text(symbolizer, id, sourceName, sourceLayer),
                    _ => null
                };
                if (layer is null) continue;
                // A JsonNode can have only one parent, so each layer gets its own deep copy of the
                // shared filter; attaching the same node twice would throw.
                if (filter is not null) layer["filter"] = filter.DeepClone();
                if (minzoom.HasValue) layer["minzoom"] = minzoom.Value;
                if (maxzoom.HasValue) layer["maxzoom"] = maxzoom.Value;
                layers.Add(layer);
            }
        }
        // Version 8 is the MapLibre style spec version. The layers reference sourceName but no
        // "sources" entry is emitted here.
        var root = new JsonObject { ["version"] = 8, ["name"] = sourceLayer, ["layers"] = layers };
        return root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    // ---------------- SLD → filter and scale extraction ----------------

    private static JsonNode? ConvertFilter(XElement rule)
    {
        // Only the rule's direct Filter child is read, and only its first element. Logical
        // And/Or/Not or any other operator yields no filter, so that rule's layers apply to all
        // features.
        var filter = rule.Elements().FirstOrDefault(e => e.Name.LocalName == "Filter");
        var comparison = filter?.Elements().FirstOrDefault();
        if (comparison is null) return null;
        // Only the first PropertyName and Literal are used. If either is missing, no filter is
        // produced.
        var property = comparison.Elements().FirstOrDefault(e => e.Name.LocalName == "PropertyName")?.Value;
        var literal = comparison.Elements().FirstOrDefault(e => e.Name.LocalName == "Literal")?.Value;
        if (property is null || literal is null) return null;
        var op = comparison.Name.LocalName switch
        {
            "PropertyIsEqualTo" => "==",
            "PropertyIsNotEqualTo" => "!=",
            "PropertyIsGreaterThan" => ">",
            "PropertyIsGreaterThanOrEqualTo" => ">=",
            "PropertyIsLessThan" => "<",
            "PropertyIsLessThanOrEqualTo" => "<=",
            _ => null
        };
        if (op is null) return null;
        // Literals that parse as numbers become JSON numbers so numeric comparisons work: "5"
        // becomes 5, while "river" stays a string. NumberStyles.Any also accepts a value such as
        // "1,000" as 1000.
        JsonNode value = double.TryParse(literal, NumberStyles.Any, CultureInfo.InvariantCulture, out var n)
            ? JsonValue.Create(n)!
            : JsonValue.Create(literal)!;
        // Produces a MapLibre expression such as ["==", ["get", "type"], "river"].
        return new JsonArray(op, new JsonArray("get", property), value);
    }

    /// <summary>
    /// A larger denominator means more zoomed out, so MaxScaleDenominator sets minzoom and
    /// MinScaleDenominator sets maxzoom. Missing, zero, negative or unparseable values leave that
    /// bound null.
    /// </summary>
    private static (int? minzoom, int? maxzoom) ConvertScales(XElement rule)
    {
        int? minzoom = null;
        int? maxzoom = null;
        var max = ParseDouble(rule.Elements().FirstOrDefault(e => e.Name.LocalName == "MaxScaleDenominator")?.Value);
        // Example: a max of 100000 gives 559082264 / 100000 ≈ 5590.8, log2 ≈ 12.45, which rounds
        // to minzoom 12. Results are clamped to 0–28.
        if (max is > 0) minzoom = Math.Clamp((int)Math.Round(Math.Log2(Zoom0ScaleDenominator / max.Value)), 0, 28);
        var min = ParseDouble(rule.Elements().FirstOrDefault(e => e.Name.LocalName == "MinScaleDenominator")?.Value);
        // Example: a min of 5000 gives ≈ 111816, log2 ≈ 16.77, which rounds to maxzoom 17.
        if (min is > 0) maxzoom = Math.Clamp((int)Math.Round(Math.Log2(Zoom0ScaleDenominator / min.Value)), 0, 28);
        return (minzoom, maxzoom);
    }

    /// <summary>
    /// Param searches all descendants, so the first "fill" parameter is taken wherever it sits. A
    /// missing color falls back to "#3388ff" and a missing opacity to 0.6.
    /// </summary>
    private JsonObject Polygon(XElement sym, string id, string source, string sourceLayer) => new()
    {
        ["id"] = id, ["type"] = "fill", ["source"] = source, ["source-layer"] = sourceLayer,
        ["paint"] = new JsonObject
        {
            ["fill-color"] = Param(sym, "fill") ?? "#3388ff",
            ["fill-opacity"] = ParseDouble(Param(sym, "fill-opacity")) ?? 0.6
        }
    };

    private JsonObject Line(XElement sym, string id, string source, string sourceLayer)
    {
        var paint = new JsonObject
        {
            ["line-color"] = Param(sym, "stroke") ?? "#3388ff",
            ["line-width"] = ParseDouble(Param(sym, "stroke-width")) ?? 1.0,
            ["line-opacity"] = ParseDouble(Param(sym, "stroke-opacity")) ?? 1.0
        };
        // The dash string is split on spaces and commas, and tokens that are not numbers are
        // dropped: "4 2" becomes [4, 2], and "4,x" becomes [4]. If every token fails, an empty
        // array is still written.
        var dash = Param(sym, "stroke-dasharray");
        if (!string.IsNullOrEmpty(dash))
        {
            var values = dash.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
                .Select(ParseDouble)
                .Where(v => v.HasValue)
                .Select(v => (JsonNode)JsonValue.Create(v!.Value)!);
            paint["line-dasharray"] = new JsonArray(values.ToArray());
        }
        return new JsonObject
        {
            ["id"] = id, ["type"] = "line", ["source"] = source, ["source-layer"] = sourceLayer, ["paint"] = paint
        };
    }

    private JsonObject Point(XElement sym, string id, string source, string sourceLayer)
    {
        // Size is taken from any descendant and halved into a radius, because SLD size is a
        // diameter; the default 6 gives radius 3.
        var size = ParseDouble(sym.Descendants().FirstOrDefault(e => e.Name.LocalName == "Size")?.Value) ?? 6.0;
        return new JsonObject
        {
            ["id"] = id, ["type"] = "circle", ["source"] = source, ["source-layer"] = sourceLayer,
            ["paint"] = new JsonObject
            {
                ["circle-color"] = Param(sym, "fill") ?? "#3388ff",
                ["circle-radius"] = size / 2.0
            }
        };
    }

    private JsonObject? Text(XElement sym, string id, string source, string sourceLayer)
    {
        var labelNode = sym.Elements().FirstOrDefault(e => e.Name.LocalName == "Label");
        // The label comes from a PropertyName if present. Otherwise the trimmed literal label text
        // is itself treated as the property name for the "get" expression.
        var property = labelNode?.Descendants().FirstOrDefault(e => e.Name.LocalName == "PropertyName")?.Value
                       ?? labelNode?.Value.Trim();
        // Without a usable label, no layer is made and the symbolizer is skipped by the caller.
        if (string.IsNullOrEmpty(property)) return null;
        // The text color below is read only from a direct Fill child, so that a "fill" parameter
        // under a Halo is not mistaken for it.
        var size = ParseDouble(Param(sym, "font-size")) ?? 12.0;
        return new JsonObject
        {
            ["id"] = id, ["type"] = "symbol", ["source"] = source, ["source-layer"] = sourceLayer,
            ["layout"] = new JsonObject
            {
                ["text-field"] = new JsonArray("get", property), ["text-size"] = size
            },
            ["paint"] = new JsonObject
            {
                ["text-color"] = (sym.Elements().FirstOrDefault(e => e.Name.LocalName == "Fill") is { } fill
                    ? Param(fill, "fill")
                    : null) ?? "#1e293b"
            }
        };
    }

    // ---------------- style.json → SLD ----------------

    public string StyleJsonToSld(string styleJson)
    {
        var root = JsonNode.Parse(styleJson);
        // A style without a "name" is written as "style", and that name is used for both the
        // NamedLayer and the UserStyle.
        var name = root?["name"]?.GetValue<string>() ?? "style";
        var featureTypeStyle = new XElement(Se + "FeatureTypeStyle");
        // Each layer becomes at most one Rule holding one symbolizer. Layer filters, minzoom and
        // maxzoom are not written back, so they do not survive a round trip.
        foreach (var node in root?["layers"]?.AsArray() ?? [])
        {
            var layer = node!.AsObject();
            var paint = layer["paint"]?.AsObject();
            // Only literal paint values are read back; Str and Num return null for expressions, so
            // the shared defaults apply then. A circle radius r becomes Size 2r, which mirrors
            // Point: with no radius, it writes 6.
            var rule = layer["type"]?.GetValue<string>() switch
            {
                "fill" => new XElement(Se + "PolygonSymbolizer", new XElement(Se + "Fill",
                    Svg("fill", Str(paint, "fill-color") ?? "#3388ff"),
                    Svg("fill-opacity", Num(paint, "fill-opacity") ?? "0.6"))),
                "line" => new XElement(Se + "LineSymbolizer", new XElement(Se + "Stroke",
                    Svg("stroke", Str(paint, "line-color") ?? "#3388ff"),
                    Svg("stroke-width", Num(paint, "line-width") ?? "1"),
                    Svg("stroke-opacity", Num(paint, "line-opacity") ?? "1"),
                    DashToSld(paint))),
                "circle" => new XElement(Se + "PointSymbolizer", new XElement(Se + "Graphic",
                    new XElement(Se + "Mark",
                        new XElement(Se + "WellKnownName", "circle"),
                        new XElement(Se + "Fill", Svg("fill", Str(paint, "circle-color") ?? "#3388ff"))),
                    new XElement(Se + "Size", (2.0 * (ParseDouble(Num(paint, "circle-radius")) ?? 3.0))
                        .ToString(CultureInfo.InvariantCulture)))),
                "symbol" => TextToSld(layer, paint),
                _ => null
            };
            // Layer types without a mapping, such as background or raster, contribute no Rule.
            if (rule is not null)
                featureTypeStyle.Add(new XElement(Se + "Rule", rule));
        }
        // The ogc prefix is declared at the root because TextToSld writes ogc:PropertyName.
        var sld = new XElement(Sld + "StyledLayerDescriptor",
            new XAttribute("version", "1.1.0"),
            new XAttribute(XNamespace.Xmlns + "se", Se),
            new XAttribute(XNamespace.Xmlns + "ogc", Ogc),
            new XElement(Sld + "NamedLayer",
                new XElement(Se + "Name", name),
                new XElement(Sld + "UserStyle",
                    new XElement(Se + "Name", name),
                    featureTypeStyle)));
        return new XDocument(sld).ToString();
    }

    private static XElement? TextToSld(JsonObject layer, JsonObject? paint)
    {
        var field = layer["layout"]?["text-field"] as JsonArray;
        // Only the plain ["get", property] form can be expressed as an SLD label. Any other
        // text-field gives null, and the layer is dropped.
        if (field?.Count != 2 || field[0]?.GetValue<string>() != "get") return null;
        var property = field[1]?.GetValue<string>();
        if (property is null) return null;
        // text-size is not carried back, so the font size reverts to 12 when this SLD is converted
        // again.
        return new XElement(Se + "TextSymbolizer",
            new XElement(Se + "Label", new XElement(Ogc + "PropertyName", property)),
            new XElement(Se + "Fill", Svg("fill", Str(paint, "text-color") ?? "#1e293b")));
    }

    private static XElement? DashToSld(JsonObject? paint)
    {
        // Null is returned when there is no dash array; LINQ to XML ignores null content, so the
        // Stroke simply gets no dash parameter.
        if (paint?["line-dasharray"] is not JsonArray dash || dash.Count == 0) return null;
        // Non-numeric entries are skipped, and the rest are joined with spaces: [4, 2] becomes "4
        // 2".
        var values = dash.OfType<JsonValue>()
            .Where(v => v.TryGetValue<double>(out _))
            .Select(v => v.GetValue<double>().ToString(CultureInfo.InvariantCulture));
        return Svg("stroke-dasharray", string.Join(' ', values));
    }

    private static XElement Svg(string name, string value) =>
        new(Se + "SvgParameter", new XAttribute("name", name), value);

    /// <summary>
    /// Only a JSON string value counts: a color written as an expression array yields null.
    /// </summary>
    private static string? Str(JsonObject? paint, string key) =>
        paint?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Numbers are formatted with the invariant culture, so the decimal separator is always a dot,
    /// as SLD expects.
    /// </summary>
    private static string? Num(JsonObject? paint, string key) =>
        paint?[key] is JsonValue v && v.TryGetValue<double>(out var d)
            ? d.ToString(CultureInfo.InvariantCulture)
            : null;

    /// <summary>
    /// Accepts both CssParameter and SvgParameter at any depth and returns the first whose name
    /// matches.
    /// </summary>
    private static string? Param(XElement symbolizer, string name) =>
        symbolizer.Descendants()
            .Where(e => e.Name.LocalName is "CssParameter" or "SvgParameter")
            .FirstOrDefault(e => (string?)e.Attribute("name") == name)?.Value;

    /// <summary>
    /// Null input and unparseable text both give null, so the callers' "??" defaults cover both
    /// cases.
    /// </summary>
    private static double? ParseDouble(string? s) =>
        double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : null;
}
