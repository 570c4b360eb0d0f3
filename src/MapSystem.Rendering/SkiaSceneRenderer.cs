/*
 * Rasterises map features onto a Skia canvas. Each geometry is projected from the request bounding
 * box into pixel space with RenderMath.ToPixel and drawn with a PaintSet, a bundle of Skia paints
 * built either from the layer's base style or from every zoom-visible rule. With rules, a feature
 * is drawn once per matching rule and falls back to the base style when none matches. Optional
 * decimation keeps at most one point per square pixel cell through a shared set of occupied cell
 * keys. Labels are gathered while drawing and placed only after all geometry, so they sit on top
 * and never overlap each other.
 */
using MapSystem.Core.Domain;
using MapSystem.DataStores.Abstractions;
using NetTopologySuite.Geometries;
using SkiaSharp;

namespace MapSystem.Rendering;

public static class SkiaSceneRenderer
{
    /// <summary>
    /// Returns how many geometry parts Draw reported as drawn. A multi-part geometry adds one per
    /// drawn part, and a feature matching two rules counts twice. A decimateCellPx of 0 or less
    /// turns decimation off, and zoom is passed unchanged to the style, rule and label zoom checks.
    /// </summary>
    public static int DrawFeatures(
        SKCanvas canvas, IEnumerable<FeatureRecord> features, BoundingBox bbox4326, int width, int height,
        RenderStyle style, double decimateCellPx = 0, int zoom = -1, Func<string, SKImage>? iconResolver = null)
    {
        // Holds the keys of pixel cells that already contain a drawn point, shared across all
        // features and rules of this call.
        var cells = decimateCellPx > 0 ? new HashSet<long>() : null;   // (cellX<<21)^cellY
        // The base paints are built even when rules exist, because features that match no rule
        // still draw with them. The using frees them at the end of the call.
        using var paints = PaintSet.For(style, iconResolver, zoom);
        var labels = new List<(float X, float Y, string Text, LabelRenderStyle Style)>();
        int drawn = 0;
        if (style.HasRules)
        {
            // Per-feature dispatch: every rule (declaration order) whose filter matches draws the
            // feature; filterless rules match everything; a feature matching no rule falls back to
            // the base style. Rule visibility already folded into the compiled rule list.
            var compiled = new List<(RenderRule Rule, PaintSet Paints)>();
            // Rule paints are built once per call, not once per feature. A rule hidden at this
            // zoom is left out entirely, so a feature whose only matching rule is hidden falls
            // back to the base style.
            foreach (var r in style.Rules)
                if (r.VisibleAt(zoom))
                    compiled.Add((r, PaintSet.For(r, iconResolver)));
            // The finally frees the native paints of every compiled rule even if enumerating the
            // features or a draw throws.
            try
            {
                foreach (var f in features)
                {
                    // Features without geometry are skipped before rule matching, so they neither
                    // draw nor get a label.
                    if (f.Geometry is null || f.Geometry.IsEmpty) continue;
                    bool matched = false;
                    // Cells still free before this feature are decided once per feature, so every
                    // matching rule sees the same free cells.
                    HashSet<long>? fresh = null, kept = null;
                    if (cells is not null)
                    {
                        fresh = new HashSet<long>();
                        CollectPointKeys(f.Geometry, bbox4326, width, height, decimateCellPx, fresh);
                        // After this step, fresh holds only the cells of this feature's points
                        // that no earlier feature has claimed. A point in an already occupied cell
                        // is absent from fresh and stays suppressed for every rule.
                        fresh.RemoveWhere(cells.Contains);
                        kept = new HashSet<long>();
                    }
                    foreach (var (r, ps) in compiled)
                    {
                        if (r.Filter is not null && !r.Filter.Matches(f.Attributes)) continue;
                        matched = true;
                        // Each matching rule first gets this feature's fresh cells back as free,
                        // so it is not blocked by cells an earlier rule of the same feature just
                        // claimed. Example: a point lies in free cell K and rules A and B both
                        // match. A removes K, draws and claims it; B removes K again and draws
                        // too, and K is recorded in kept.
                        if (fresh is not null) cells!.ExceptWith(fresh);
                        drawn += Draw(canvas, f.Geometry, bbox4326, width, height, ps, cells, decimateCellPx);
                        // Records which fresh cells this rule's Draw actually claimed. A cell that
                        // no rule claimed stays free for later features.
                        if (fresh is not null) foreach (var k in fresh) if (cells!.Contains(k)) kept!.Add(k);
                        CollectLabel(f, r.Label, zoom, bbox4326, width, height, labels);
                    }
                    // Only after all rules have run are the claimed cells marked occupied for the
                    // features that follow.
                    if (kept is not null) cells!.UnionWith(kept);
                    // The fallback draw uses the shared cell set directly, because no rule ran and
                    // this feature's fresh cells are therefore still free.
                    if (!matched)
                    {
                        drawn += Draw(canvas, f.Geometry, bbox4326, width, height, paints, cells, decimateCellPx);
                        CollectLabel(f, style.Label, zoom, bbox4326, width, height, labels);
                    }
                }
            }
            finally { foreach (var (_, ps) in compiled) ps.Dispose(); }
        }
        else
        {
            foreach (var f in features)
            {
                if (f.Geometry is null || f.Geometry.IsEmpty) continue;
                drawn += Draw(canvas, f.Geometry, bbox4326, width, height, paints, cells, decimateCellPx);
                CollectLabel(f, style.Label, zoom, bbox4326, width, height, labels);
            }
        }
        // Labels are drawn after all features so that no later geometry covers them.
        DrawLabels(canvas, labels);
        return drawn;
    }

    /// <summary>Draws one geometry with the given paint set — returns 1 if anything was drawn (decimation may skip it).</summary>
    private static int Draw(SKCanvas canvas, Geometry g, BoundingBox b, int w, int h, PaintSet paints,
        HashSet<long>? cells = null, double cellPx = 0)
    {
        switch (g)
        {
            // A point without a point paint or icon fails this case and reaches the default
            // branch, where the self-child guard yields 0. The same happens to a line without a
            // stroke and to a polygon without fill and stroke.
            case Point pt when paints.Point is not null || paints.Icon is not null:
            {
                var (x, y) = RenderMath.ToPixel(pt.X, pt.Y, b, w, h);
                if (cells is not null)
                {
                    // The cell is claimed before drawing, so a suppressed point draws nothing.
                    // Example: cellPx 8 and pixel (20, 9) give cell (2, 1) and key (2 << 21) ^ 1 =
                    // 4194305. The casts truncate toward zero, so pixels just left of or above the
                    // canvas share cell 0 with pixels just inside it.
                    long key = CellKey(x, y, cellPx);
                    if (!cells.Add(key)) return 0;   // an occupant was already drawn in this pixel cell
                }
                if (paints.Icon is { } icon)   // pictogram — takes precedence over the dot
                {
                    // The icon is scaled into a square whose side is twice the point radius,
                    // centred on the point. Radius 6 at (50, 40) gives the rect (44, 34)–(56, 46).
                    float d = paints.PointRadius * 2;
                    var dst = new SKRect(x - d / 2, y - d / 2, x + d / 2, y + d / 2);
                    using var ip = new SKPaint { FilterQuality = SKFilterQuality.Medium, IsAntialias = true };
                    canvas.DrawImage(icon, dst, ip);
                }
                else
                    DrawMark(canvas, x, y, paints.PointRadius, paints.PointShape, paints.Point!);
                return 1;
            }
            // Lines are built as open paths and drawn with the stroke only; a fill paint is
            // ignored for them.
            case LineString ls when paints.Stroke is not null:
                using (var path = ToPath(ls.Coordinates, b, w, h, false)) canvas.DrawPath(path, paints.Stroke);
                return 1;
            case Polygon pg when paints.Fill is not null || paints.Stroke is not null:
                // Even-odd filling makes each interior ring cut a hole whatever the winding
                // direction of its coordinates.
                using (var path = new SKPath { FillType = SKPathFillType.EvenOdd })
                {
                    AppendRing(path, pg.ExteriorRing.Coordinates, b, w, h);
                    foreach (var hole in pg.InteriorRings) AppendRing(path, hole.Coordinates, b, w, h);
                    // The fill is drawn before the stroke so the outline stays visible on top of
                    // it.
                    if (paints.Fill is not null) canvas.DrawPath(path, paints.Fill);
                    if (paints.Stroke is not null) canvas.DrawPath(path, paints.Stroke);
                }
                return 1;
            default:
                // Multi-geometries and collections recurse into their parts with the same paints
                // and cell set, and the parts drawn are summed.
                int n = 0;
                for (int i = 0; i < g.NumGeometries; i++)
                {   // single geometries return themselves from GetGeometryN: recursing into self
                    // loops forever — guard the self-child case.
                    var child = g.GetGeometryN(i);
                    if (!ReferenceEquals(child, g)) n += Draw(canvas, child, b, w, h, paints, cells, cellPx);
                }
                return n;
        }
    }

    /// <summary>The decimation cell key of a pixel, for Draw and CollectPointKeys alike.</summary>
    private static long CellKey(float x, float y, double cellPx) => ((long)(x / cellPx)) << 21 ^ (long)(y / cellPx);

    /// <summary>Collects the decimation cell keys of every point in the geometry, as Draw computes them.</summary>
    private static void CollectPointKeys(Geometry g, BoundingBox b, int w, int h, double cellPx, HashSet<long> sink)
    {
        // Only points produce keys, and they use the same projection and CellKey as Draw so that
        // the keys compare equal. Line and polygon parts are visited but yield nothing.
        if (g is Point pt)
        {
            var (x, y) = RenderMath.ToPixel(pt.X, pt.Y, b, w, h);
            sink.Add(CellKey(x, y, cellPx));
            return;
        }
        for (int i = 0; i < g.NumGeometries; i++)
        {
            var child = g.GetGeometryN(i);
            if (!ReferenceEquals(child, g)) CollectPointKeys(child, b, w, h, cellPx, sink);
        }
    }

    /// <summary>Picks the label anchor for a feature and collects a placed label (when the rule has one and a visible value).</summary>
    private static void CollectLabel(FeatureRecord f, LabelRenderStyle? label, int zoom, BoundingBox b, int w, int h,
        List<(float X, float Y, string Text, LabelRenderStyle Style)> sink)
    {
        // A label is collected only when the rule or style has one, it is visible at this zoom,
        // and the attribute named by its Field holds a non-null value whose text is not empty.
        if (label is null || !label.VisibleAt(zoom) || f.Geometry is null) return;
        if (!f.Attributes.TryGetValue(label.Field, out var raw) || raw is null) return;
        var text = raw.ToString();
        if (string.IsNullOrEmpty(text)) return;
        // Anchor returns null for an empty line, for a polygon with an empty centroid, or for a
        // collection without a usable first part; such features get no label.
        var anchor = Anchor(f.Geometry);
        if (anchor is null) return;
        var (x, y) = RenderMath.ToPixel(anchor.Value.X, anchor.Value.Y, b, w, h);
        // The bounds are inclusive, so an anchor exactly on the right or bottom edge (x == w) is
        // still kept.
        if (x < 0 || y < 0 || x > w || y > h) return;   // centroid off-canvas: drop rather than pile at the border
        sink.Add((x, y, text, label));
    }

    /// <summary>Label anchor: Point itself / LineString mid-vertex / Polygon centroid; for other
    /// collections the first part decides (never recurse into self).</summary>
    private static (double X, double Y)? Anchor(Geometry g) => g switch
    {
        Point pt => (pt.X, pt.Y),
        LineString ls when ls.NumPoints > 0 => ls.GetCoordinateN(ls.NumPoints / 2) is var c ? (c.X, c.Y) : null,
        Polygon pg => pg.Centroid is { IsEmpty: false } cen ? (cen.X, cen.Y) : null,
        var o when o.NumGeometries > 0 && !ReferenceEquals(o.GetGeometryN(0), o) => Anchor(o.GetGeometryN(0)),
        _ => null,
    };

    /// <summary>Places labels greedily (collection order) with an occupancy list; halo drawn under fill.</summary>
    private static void DrawLabels(SKCanvas canvas, List<(float X, float Y, string Text, LabelRenderStyle Style)> labels)
    {
        if (labels.Count == 0) return;
        // Holds the boxes of labels already placed. Earlier labels win, so the order in which
        // features and rules were visited decides which of two overlapping labels survives.
        var placed = new List<SKRect>(labels.Count);
        using var widthPaint = new SKPaint { IsAntialias = true, TextAlign = SKTextAlign.Center, Typeface = LabelFont.Typeface };
        foreach (var (x, y, text, st) in labels)
        {
            widthPaint.TextSize = st.Size;
            float tw = widthPaint.MeasureText(text);
            // The collision box spans 0.6 × size above and below the anchor, and the measured
            // width plus 1 px on each side. Example: size 10 and width 40 at (100, 50) give (79,
            // 44)–(121, 56).
            float th = st.Size * 0.6f;                 // baseline-relative ink box
            var box = new SKRect(x - tw / 2 - 1, y - th, x + tw / 2 + 1, y + th);
            bool busy = false;
            for (int i = 0; i < placed.Count; i++) if (placed[i].IntersectsWith(box)) { busy = true; break; }
            if (busy) continue;                        // dropped silently
            placed.Add(box);
            // The halo stroke is centred on the glyph outlines, so doubling HaloWidth makes it
            // reach HaloWidth outward. Drawing it first lets the fill cover its inner half.
            if (st.Halo is { } halo)
                using (var hp = new SKPaint { Color = halo, Style = SKPaintStyle.Stroke, StrokeWidth = st.HaloWidth * 2,
                           IsAntialias = true, StrokeJoin = SKStrokeJoin.Round, TextAlign = SKTextAlign.Center,
                           TextSize = st.Size, Typeface = LabelFont.Typeface })
                    canvas.DrawText(text, x, y, hp);
            using (var tp = new SKPaint { Color = st.Color, Style = SKPaintStyle.Fill, IsAntialias = true,
                       TextAlign = SKTextAlign.Center, TextSize = st.Size, Typeface = LabelFont.Typeface })
                canvas.DrawText(text, x, y, tp);
        }
    }

    /// <summary>Vector point symbol, centered on the vertex.</summary>
    private static void DrawMark(SKCanvas canvas, float cx, float cy, float r, string shape, SKPaint paint)
    {
        // shape is matched exactly and case-sensitively. Every mark fits inside the square of side
        // 2r around the centre, except the x, whose round-capped stroke reaches beyond it.
        switch (shape)
        {
            case "square":
                canvas.DrawRect(cx - r, cy - r, 2 * r, 2 * r, paint); break;
            case "triangle":
                using (var t = new SKPath())
                {
                    t.MoveTo(cx, cy - r);
                    // 0.866 and 0.5 are cos 30° and sin 30°, so the three corners lie on the
                    // circle of radius r. The apex points up because canvas y grows downward.
                    t.LineTo(cx + r * 0.866f, cy + r * 0.5f);
                    t.LineTo(cx - r * 0.866f, cy + r * 0.5f);
                    t.Close();
                    canvas.DrawPath(t, paint);
                }
                break;
            case "star":
                using (var s = new SKPath())
                {
                    // Ten vertices 36° apart, starting at the top and alternating between the
                    // outer radius r and an inner radius of 0.4 r, form a five-pointed star.
                    for (int i = 0; i < 10; i++)
                    {
                        float a = -MathF.PI / 2 + i * MathF.PI / 5;
                        float rr = (i & 1) == 0 ? r : r * 0.4f;
                        float px = cx + rr * MathF.Cos(a), py = cy + rr * MathF.Sin(a);
                        if (i == 0) s.MoveTo(px, py); else s.LineTo(px, py);
                    }
                    s.Close();
                    canvas.DrawPath(s, paint);
                }
                break;
            case "cross":   // '+'
                // Each bar is 0.7 r thick and 2 r long, and the two rects overlap in the centre.
                float t2 = r * 0.35f;
                canvas.DrawRect(cx - t2, cy - r, 2 * t2, 2 * r, paint);
                canvas.DrawRect(cx - r, cy - t2, 2 * r, 2 * t2, paint);
                break;
            case "x":
                // Only the colour of the given paint carries over; its style and stroke width are
                // replaced by a round-capped stroke 0.6 r wide.
                using (var strokeP = new SKPaint
                {
                    Color = paint.Color, Style = SKPaintStyle.Stroke, StrokeWidth = r * 0.6f,
                    IsAntialias = true, StrokeCap = SKStrokeCap.Round,
                })
                {
                    canvas.DrawLine(cx - r, cy - r, cx + r, cy + r, strokeP);
                    canvas.DrawLine(cx - r, cy + r, cx + r, cy - r, strokeP);
                }
                break;
            default:   // circle, or unknown → circle
                canvas.DrawCircle(cx, cy, r, paint);
                break;
        }
    }

    /// <summary>
    /// The caller owns the returned path and must dispose it.
    /// </summary>
    private static SKPath ToPath(Coordinate[] coords, BoundingBox b, int w, int h, bool close)
    {
        var path = new SKPath();
        AppendLine(path, coords, b, w, h, close);
        return path;
    }

    private static void AppendLine(SKPath path, Coordinate[] coords, BoundingBox b, int w, int h, bool close)
    {
        // An empty coordinate array adds nothing, and a single coordinate adds only a MoveTo.
        if (coords.Length == 0) return;
        var (x0, y0) = RenderMath.ToPixel(coords[0].X, coords[0].Y, b, w, h);
        path.MoveTo(x0, y0);
        for (int i = 1; i < coords.Length; i++)
        {
            var (x, y) = RenderMath.ToPixel(coords[i].X, coords[i].Y, b, w, h);
            path.LineTo(x, y);
        }
        if (close) path.Close();
    }

    /// <summary>
    /// Each ring becomes its own closed subpath of the same path, which the even-odd fill relies on
    /// to cut holes.
    /// </summary>
    private static void AppendRing(SKPath path, Coordinate[] coords, BoundingBox b, int w, int h) =>
        AppendLine(path, coords, b, w, h, close: true);

    /// <summary>SLD-symbolizer analogue: a color paint per symbolizer present (null = symbolizer off).</summary>
    private sealed class PaintSet : IDisposable
    {
        /// <summary>
        /// A null paint means that symbolizer is off, and the case guards in Draw test these
        /// fields.
        /// </summary>
        public SKPaint? Fill, Stroke, Point;
        public float PointRadius;
        public string PointShape = "circle";
        /// <summary>
        /// Dispose does not free Icon, so the image from the resolver outlives the paint set.
        /// </summary>
        public SKImage? Icon;                 // resolved pictogram (takes precedence over the dot)
        private SKPathEffect? _dash;
        private SKShader? _fillShader;        // tiled pattern fill
        private SKBitmap? _fillTile;

        /// <summary>Classic single style — FillOn/FillMinZoom/FillMaxZoom etc. folded in.</summary>
        public static PaintSet For(RenderStyle s, Func<string, SKImage>? icons, int zoom = -1) =>
            Build(s.FillOn && RenderStyle.InRange(zoom, s.FillMinZoom, s.FillMaxZoom), s.Fill, s.FillPattern, s.PatternSize, s.PatternSpacing,
                s.LineOn && RenderStyle.InRange(zoom, s.LineMinZoom, s.LineMaxZoom), s.Stroke, s.StrokeWidth, s.Dash,
                s.PointOn && RenderStyle.InRange(zoom, s.PointMinZoom, s.PointMaxZoom), s.Point, s.PointRadius, s.PointShape, s.PointIconId, icons);

        /// <summary>Declarative rule's style, fill pattern included (so rules differentiate by hatch too).
        /// The rule's symbolizer ON flags are folded in; the rule's zoom visibility is applied in
        /// <c>DrawFeatures</c>.</summary>
        public static PaintSet For(RenderRule r, Func<string, SKImage>? icons) =>
            Build(r.FillOn, r.Fill, r.FillPattern, r.PatternSize, r.PatternSpacing, r.LineOn, r.Stroke, r.StrokeWidth, r.Dash,
                r.PointOn, r.Point, r.PointRadius, r.PointShape, r.PointIconId, icons);

        /// <summary>
        /// Turns symbolizer flags and colours into paints, leaving a paint null when its flag is
        /// false. Icon is set only when points are on and both an icon id and a resolver are given.
        /// </summary>
        private static PaintSet Build(bool fillOn, SKColor fill, string? fillPattern, float patternSize, float patternSpacing,
            bool lineOn, SKColor stroke, float strokeWidth, float[]? dashArr,
            bool pointOn, SKColor point, float pointRadius, string pointShape, string? iconId, Func<string, SKImage>? icons)
        {
            var ps = new PaintSet { PointRadius = pointRadius, PointShape = pointShape };
            if (pointOn && iconId is not null && icons is not null) ps.Icon = icons(iconId);
            if (fillOn)
            {
                ps.Fill = new SKPaint { Color = fill, Style = SKPaintStyle.Fill, IsAntialias = true };
                // Pattern fill (hatch): tiled shader in the color above; unknown patterns fall back to the plain fill.
                if (!string.IsNullOrEmpty(fillPattern))
                    if ((ps._fillTile = BuildHatchTile(fillPattern, fill, patternSize, patternSpacing)) is not null)
                    {
                        ps._fillShader = SKShader.CreateBitmap(ps._fillTile, SKShaderTileMode.Repeat, SKShaderTileMode.Repeat);
                        ps.Fill.Shader = ps._fillShader;
                        // With a shader attached, Skia takes only the alpha from the paint colour.
                        // Opaque black keeps the tile's own colour and alpha from being scaled a
                        // second time.
                        ps.Fill.Color = SKColors.Black;
                    }
            }
            if (lineOn)
            {
                ps.Stroke = new SKPaint { Color = stroke, Style = SKPaintStyle.Stroke, StrokeWidth = strokeWidth,
                    IsAntialias = true, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
                // A null or empty dash array gives a solid line, and the dash starts at phase 0.
                if (dashArr is { Length: > 0 })
                {
                    ps._dash = SKPathEffect.CreateDash(dashArr, 0);
                    ps.Stroke.PathEffect = ps._dash;
                }
            }
            // PointRadius and PointShape are copied even when points are off, but they are read
            // only where Point or Icon is set.
            if (pointOn) ps.Point = new SKPaint { Color = point, Style = SKPaintStyle.Fill, IsAntialias = true };
            return ps;
        }

        /// <summary>
        /// Frees the paints and the native dash effect, shader and tile bitmap owned by this set.
        /// </summary>
        public void Dispose()
        {
            Fill?.Dispose(); Stroke?.Dispose(); Point?.Dispose();
            _dash?.Dispose(); _fillShader?.Dispose(); _fillTile?.Dispose();
        }

        /// <summary>Pattern-fill tile in the given color on transparent (horizontal/vertical/cross/diagonal hatches + dots).</summary>
        private static SKBitmap? BuildHatchTile(string pattern, SKColor color, float size, float spacing)
        {
            // The tile is square, with spacing clamped to [2, 128] and rounded up: spacing 7.3
            // gives an 8 px tile and spacing 1 gives 2 px. The stroke width is clamped to [0.25,
            // 16].
            int tile = (int)Math.Ceiling(Math.Clamp(spacing, 2f, 128f));
            float lineW = Math.Clamp(size, 0.25f, 16f);
            var bmp = new SKBitmap(tile, tile, SKColorType.Rgba8888, SKAlphaType.Premul);
            using var p = new SKCanvas(bmp);
            p.Clear(SKColors.Transparent);
            using var ink = new SKPaint { Color = color, IsAntialias = true, Style = SKPaintStyle.Stroke,
                StrokeWidth = lineW, StrokeCap = SKStrokeCap.Butt };
            // The half-pixel offset centres straight lines on a pixel row or column. Tile 8 gives
            // 4.5, so a 1 px line fills pixel 4 exactly.
            float mid = MathF.Floor(tile / 2f) + 0.5f;
            void Straight(bool vertical)
            {
                // Anti-aliasing off: the straight stroke stays a crisp rect across the tile.
                using var sp = new SKPaint
                {
                    Color = color, IsAntialias = false, Style = SKPaintStyle.Stroke,
                    StrokeWidth = Math.Max(lineW, 1f), StrokeCap = SKStrokeCap.Butt,
                };
                if (vertical) p.DrawLine(mid, 0, mid, tile, sp); else p.DrawLine(0, mid, tile, mid, sp);
            }
            switch (pattern)
            {
                case "vertline": Straight(true); break;
                case "horline": Straight(false); break;
                case "plus":
                // plus and grid both draw the same vertical and horizontal grid.
                case "grid": Straight(true); Straight(false); break;
                case "slash":
                case "forwardslash":     // “/”
                    p.DrawLine(0, tile, tile, 0, ink);                                     // corner → corner
                    p.DrawLine(-tile, tile, 0, 0, ink);                                    // tile width BEFORE
                    p.DrawLine(tile, tile, 2 * tile, 0, ink);                              // and after, so diagonals
                    break;                                                                 // interlock across repeats
                case "backslash":        // “\”
                    p.DrawLine(0, 0, tile, tile, ink);
                    p.DrawLine(-tile, 0, 0, tile, ink);
                    p.DrawLine(tile, 0, 2 * tile, tile, ink);
                    break;
                // times, cross and crosshatch overlay both diagonal families, drawn exactly as in
                // slash and backslash.
                case "times":
                case "cross":
                case "crosshatch":
                    p.DrawLine(0, tile, tile, 0, ink); p.DrawLine(-tile, tile, 0, 0, ink); p.DrawLine(tile, tile, 2 * tile, 0, ink);
                    p.DrawLine(0, 0, tile, tile, ink); p.DrawLine(-tile, 0, 0, tile, ink); p.DrawLine(tile, 0, 2 * tile, tile, ink);
                    break;
                case "dots":
                case "dot":
                case "circle":
                    // One dot per tile, placed at its centre, with a radius equal to the line
                    // width but at least 1 px.
                    using (var dp = new SKPaint { Color = color, IsAntialias = true, Style = SKPaintStyle.Fill })
                        p.DrawCircle(tile / 2f, tile / 2f, Math.Max(lineW, 1f), dp);
                    break;
                // An unknown pattern name frees the bitmap and returns null, so Build keeps the
                // plain colour fill.
                default:
                    bmp.Dispose();
                    return null;
            }
            p.Flush();   // the canvas does not own (and so does not dispose) the bitmap
            return bmp;
        }
    }
}
