using System.Text.Json.Nodes;

namespace MapSystem.Host.Components.Pages;

/// <summary>
/// Parses a style definition into the few paint properties the simple style editor edits
/// (fill/line/point colour + opacity/width/radius, and which geometry layers are on). It understands both
/// the native style definition JSON (top-level fill/line/point) and the legacy maplibre-style {layers:[…]}
/// format, falling back to the legacy JSON when the native definition is missing or can't be read.
/// </summary>
public sealed class Symbology
{
    public bool FillOn = true, LineOn = true, PointOn = true;
    public string FillColor = "#0052cc", LineColor = "#0052cc", PointColor = "#0052cc";
    public double FillOpacity = 0.35, LineWidth = 1.5, PointRadius = 3;

    public static Symbology From(MapSystem.Core.Domain.StyleConfig? style)
    {
        var s = new Symbology();
        if (style is null) return s;
        // A native definition that parses as a JSON object wins outright, even with no
        // fill/line/point keys (then all three kinds are off); the legacy JSON is read only when
        // it fails to parse or isn't an object.
        if (!string.IsNullOrWhiteSpace(style.Definition) && TryNative(style.Definition, s)) return s;
        if (!string.IsNullOrWhiteSpace(style.LegacyStyleJson)) TryLegacy(style.LegacyStyleJson, s);
        return s;
    }

    // native definition: {"fill"?:{color,opacity}, "line"?:{color,width}, "point"?:{color,radius}}
    private static bool TryNative(string json, Symbology s)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return false;
            // Presence of a section is what turns a kind on, so all start off; an empty "fill":{}
            // shows fill with default colour and opacity.
            s.FillOn = s.LineOn = s.PointOn = false;
            if (o["fill"] is JsonObject f) { s.FillOn = true; Str(f, "color", ref s.FillColor); Num(f, "opacity", ref s.FillOpacity); }
            if (o["line"] is JsonObject l) { s.LineOn = true; Str(l, "color", ref s.LineColor); Num(l, "width", ref s.LineWidth); }
            if (o["point"] is JsonObject p) { s.PointOn = true; Str(p, "color", ref s.PointColor); Num(p, "radius", ref s.PointRadius); }
            return true;
        }
        catch { return false; }
    }

    // legacy: {layers:[{type:"fill"|"line"|"circle", paint:{...}}]}
    private static void TryLegacy(string json, Symbology s)
    {
        try
        {
            if (JsonNode.Parse(json)?["layers"] is not JsonArray layers) return;
            // Like the native path, layers only enable kinds, but this reset stays even if a later
            // layer throws; values set before the throw are kept.
            s.FillOn = s.LineOn = s.PointOn = false;
            foreach (var n in layers)
            {
                var paint = n?["paint"] as JsonObject;
                // Layer types other than fill, line and circle are ignored; repeated types let the
                // last layer's paint win.
                switch (n?["type"]?.GetValue<string>())
                {
                    case "fill": s.FillOn = true; Str(paint, "fill-color", ref s.FillColor); Num(paint, "fill-opacity", ref s.FillOpacity); break;
                    case "line": s.LineOn = true; Str(paint, "line-color", ref s.LineColor); Num(paint, "line-width", ref s.LineWidth); break;
                    case "circle": s.PointOn = true; Str(paint, "circle-color", ref s.PointColor); Num(paint, "circle-radius", ref s.PointRadius); break;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// A non-string colour throws here and aborts the whole parse, unlike Num, which keeps the
    /// default for a bad number.
    /// </summary>
    private static void Str(JsonObject? o, string k, ref string v) { var n = o?[k]; if (n is not null) v = n.GetValue<string>(); }
    private static void Num(JsonObject? o, string k, ref double v) { var n = o?[k]; if (n is not null) { try { v = n.GetValue<double>(); } catch { } } }
}
