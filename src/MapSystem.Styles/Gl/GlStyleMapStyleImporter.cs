/*
 * Converts a GL style JSON document into a MapStyle that holds at most one fill, line, point and
 * label symbolizer. Import walks the layers array in order and, for each layer type, keeps only
 * the first matching layer. It reads that layer's paint and layout objects through small helpers,
 * which fall back to defaults when a key is absent or has the wrong JSON kind. A style that yields
 * no symbolizer gets default fill, line and point symbolizers instead.
 */
using System.Globalization;
using System.Text.Json;
using MapSystem.Core.Domain;

namespace MapSystem.Styles.Gl;

public static class GlStyleMapStyleImporter
{
    public static MapSystem.Core.Domain.MapStyle Import(string glJson)
    {
        using var doc = JsonDocument.Parse(glJson);
        var root = doc.RootElement;
        // The name is taken only when it is a JSON string; any other kind leaves it null.
        MapSystem.Core.Domain.MapStyle style = new() { Name = root.TryGetProperty("name", out JsonElement name) && name.ValueKind == JsonValueKind.String ? name.GetString() : null };
        // Without a layers array, the three default symbolizers are returned at once, with no
        // label.
        if (!root.TryGetProperty("layers", out JsonElement layers) || layers.ValueKind != JsonValueKind.Array)
        {
            style.Fill = new FillSymbolizer();
            style.Line = new LineSymbolizer();
            style.Point = new PointSymbolizer();
            return style;
        }

        foreach (JsonElement layer in layers.EnumerateArray())
        {
            string? type = Str(layer, "type");
            // A missing or non-object paint or layout becomes default(JsonElement), whose
            // ValueKind is Undefined. Every helper's Object check then fails, so its fallback is
            // used.
            JsonElement paint = layer.TryGetProperty("paint", out JsonElement p) && p.ValueKind == JsonValueKind.Object ? p : default;
            JsonElement layout = layer.TryGetProperty("layout", out JsonElement l) && l.ValueKind == JsonValueKind.Object ? l : default;
            switch (type)
            {
                case "fill":
                    // Opacity taken from an rgba() fill colour becomes the default when
                    // fill-opacity is absent. For example, "rgba(255,0,0,0.5)" with no
                    // fill-opacity gives #ff0000 at 0.5, while an explicit numeric fill-opacity
                    // still wins.
                    if (style.Fill == null) style.Fill = new FillSymbolizer { Color = Color(paint, "fill-color", out double? fillOpacity) ?? "#0052cc", Opacity = Number(paint, "fill-opacity", fillOpacity ?? 0.35) };
                    break;
                case "line":
                    if (style.Line == null) style.Line = new LineSymbolizer { Color = Color(paint, "line-color", out _) ?? "#0052cc", Width = Number(paint, "line-width", 1.5), Dash = Dash(paint, "line-dasharray") };
                    break;
                case "circle":
                    if (style.Point == null) style.Point = new PointSymbolizer { Color = Color(paint, "circle-color", out _) ?? "#0052cc", Radius = Number(paint, "circle-radius", 3) };
                    break;
                case "symbol":
                    if (style.Label == null)
                    {
                        string? field = TextField(layout, "text-field");
                        // A symbol layer without a resolvable text-field leaves Label null, so a
                        // later symbol layer can still supply the label.
                        if (field != null) style.Label = new LabelSymbolizer { Field = field, Size = Number(layout, "text-size", 12), Color = Color(paint, "text-color", out _) ?? "#1e293b", Halo = Color(paint, "text-halo-color", out _), HaloWidth = Number(paint, "text-halo-width", 1) };
                    }
                    break;
            }
        }

        // Reached when layers exist but none produced a symbolizer, for example only unlabelled
        // symbol layers or types not handled by the switch.
        if (style.Fill == null && style.Line == null && style.Point == null && style.Label == null)
        {
            style.Fill = new FillSymbolizer();
            style.Line = new LineSymbolizer();
            style.Point = new PointSymbolizer();
        }
        return style;
    }
    private static string? Str(JsonElement obj, string key) => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    private static double Number(JsonElement obj, string key, double fallback) => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out JsonElement e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : fallback;
    private static string? Color(JsonElement obj, string key, out double? opacity)
    {
        opacity = null;
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(key, out JsonElement e) || e.ValueKind != JsonValueKind.String) return null;
        string value = e.GetString()!.Trim();
        // Hex colours pass through as written, with no check of length or digits.
        if (value.StartsWith('#')) return value;
        if (value.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
        {
            // Takes the text between the parentheses and splits it on commas. For example,
            // "rgba(0, 82, 204, 0.4)" gives 0, 82, 204 and 0.4, which become "#0052cc" with
            // opacity 0.4.
            string[] parts = value[(value.IndexOf('(') + 1)..value.IndexOf(')')].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length >= 3 && int.TryParse(parts[0], out int r) && int.TryParse(parts[1], out int g) && int.TryParse(parts[2], out int b))
            {
                // The fourth part is parsed with the invariant culture so that "0.4" reads the
                // same in any locale. The opacity output is set only when this parse succeeds.
                if (parts.Length >= 4 && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double o)) opacity = o;
                return $"#{r:x2}{g:x2}{b:x2}";
            }
        }
        // Other forms, such as named colours, hsl(), or rgb() values whose first three parts are
        // not integers, are returned unchanged.
        return value;
    }
    private static double[]? Dash(JsonElement obj, string key)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(key, out JsonElement e) || e.ValueKind != JsonValueKind.Array) return null;
        List<double> values = [];
        foreach (JsonElement item in e.EnumerateArray()) if (item.ValueKind == JsonValueKind.Number) values.Add(item.GetDouble());
        // Non-numeric entries are skipped, and an array with no numbers yields null rather than an
        // empty dash.
        return values.Count > 0 ? values.ToArray() : null;
    }
    private static string? TextField(JsonElement layout, string key)
    {
        if (layout.ValueKind != JsonValueKind.Object || !layout.TryGetProperty(key, out JsonElement e)) return null;
        // A "{field}" template is unwrapped to the bare name, so "{ name }" gives "name". Any
        // other non-blank string is used as it stands, and a blank one gives null.
        if (e.ValueKind == JsonValueKind.String) { string s = e.GetString()!.Trim(); return s.StartsWith('{') && s.EndsWith('}') ? s[1..^1].Trim() : string.IsNullOrWhiteSpace(s) ? null : s; }
        if (e.ValueKind == JsonValueKind.Array)
        {
            JsonElement[] items = e.EnumerateArray().ToArray();
            // In an expression array, the first string "get" followed by a string yields that
            // string, so ["get","name"] gives "name". The scan covers only the top level of the
            // array, so nested arrays are not searched.
            for (int i = 0; i < items.Length - 1; i++)
                if (items[i].ValueKind == JsonValueKind.String && items[i].GetString() == "get" && items[i + 1].ValueKind == JsonValueKind.String)
                    return items[i + 1].GetString();
        }
        return null;
    }
}
