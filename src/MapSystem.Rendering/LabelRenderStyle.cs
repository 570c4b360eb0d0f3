/*
 * Holds the label settings a renderer needs, converted from a domain LabelSymbolizer, and decides
 * whether a label shows at a given zoom. From returns null when there is nothing to label, so
 * callers treat a null style as "no labels".
 */
namespace MapSystem.Rendering;

/// <summary>
/// Runtime label style bits extracted from MapSystem.Core.Domain.LabelSymbolizer.
/// </summary>
public sealed class LabelRenderStyle
{
    public string Field { get; set; } = "";
    public SkiaSharp.SKColor Color { get; set; } = new(0x1E, 0x29, 0x3B);
    public SkiaSharp.SKColor? Halo { get; set; }

    /// <summary>Label size (pt).</summary>
    public float Size { get; set; } = 12;
    public float HaloWidth { get; set; } = 2;

    /// <summary>Per-label zoom range (null = unbounded).</summary>
    public int? MinZoom { get; set; }
    public int? MaxZoom { get; set; }

    /// <summary>
    /// Bounds are inclusive: with MinZoom 5 and MaxZoom 10, zooms 5 and 10 pass while 4 and 11
    /// fail; a negative zoom skips gating.
    /// </summary>
    public bool VisibleAt(int zoom)
    {
        if (zoom < 0) return true;
        if (MinZoom is { } lo && zoom < lo) return false;
        if (MaxZoom is { } hi && zoom > hi) return false;
        return true;
    }

    public static LabelRenderStyle? From(MapSystem.Core.Domain.LabelSymbolizer? l)
    {
        // A blank field name gives no style at all.
        if (l is null || string.IsNullOrWhiteSpace(l.Field)) return null;
        var s = new LabelRenderStyle
        {
            Field = l.Field,
            Size = (float)l.Size,
            HaloWidth = (float)l.HaloWidth,
            MinZoom = l.MinZoom,
            MaxZoom = l.MaxZoom,
        };
        // An unparsable color keeps the default; Halo stays null unless the halo string is
        // non-empty and parses.
        if (SkiaSharp.SKColor.TryParse(l.Color, out var c)) s.Color = c;
        if (!string.IsNullOrEmpty(l.Halo) && SkiaSharp.SKColor.TryParse(l.Halo, out var halo))
            s.Halo = halo;
        return s;
    }
}
