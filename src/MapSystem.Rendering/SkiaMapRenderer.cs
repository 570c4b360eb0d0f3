using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Core.Runtime;
using MapSystem.DataStores.Abstractions;
using MapSystem.DataStores.Files.Raster;
using MapSystem.Styles;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SkiaSharp;

namespace MapSystem.Rendering;

/// <summary>Map renderer: reads features from the backing store and paints them with SkiaSharp.</summary>
/// <remarks>
/// <para>Painting uses an <see cref="IGpuSurfaceProvider"/> surface when a GPU is available and enabled; otherwise
/// the same drawing goes into a CPU bitmap. Either way the finished image is handed over as encoded bytes
/// (<see cref="RenderResult"/>).</para>
/// <para>Successful renders without an inline style are stored in the <see cref="IRenderCache"/>.</para>
/// </remarks>
public sealed class SkiaMapRenderer : IMapRenderer
{
    private readonly ICatalog _catalog;
    private readonly IDataStoreFactory _dataStores;
    private readonly IStyleService _styles;
    private readonly ConcurrentDictionary<string, SKImage> _iconImages = new(StringComparer.OrdinalIgnoreCase);
    private readonly IRenderCache _renderCache;
    private readonly IGpuSurfaceProvider _gpu;
    private readonly bool _useGpu;
    private readonly int _pngQuality;
    private readonly RenderOptions _options;
    private readonly PointOverviewManager _overview;
    private readonly StyleIconStore _icons;
    private readonly ILogger<SkiaMapRenderer> _logger;
    /// <summary>Metrics instruments (null when not wired): render latency and failure counters.</summary>
    private readonly MapSystemMetrics? _metrics;

    public SkiaMapRenderer(ICatalog catalog, IDataStoreFactory dataStores, IStyleService styles,
        IRenderCache renderCache, IGpuSurfaceProvider gpu, IOptions<RenderOptions> renderOptions,
        PointOverviewManager overview, StyleIconStore icons, ILogger<SkiaMapRenderer> logger,
        MapSystemMetrics? metrics = null)
    {
        _metrics = metrics;
        _icons = icons;
        _catalog = catalog;
        _dataStores = dataStores;
        _styles = styles;
        _renderCache = renderCache;
        _gpu = gpu;
        _useGpu = !renderOptions.Value.GpuDisabled && gpu.IsAvailable;
        _options = renderOptions.Value;
        _overview = overview;
        _pngQuality = Math.Clamp(renderOptions.Value.TilePngQuality, 0, 100);
        _logger = logger;
        _logger.LogInformation(
            "Renderer ready: GPU mode={Mode}, GPU available={Avail} -> painting on {Backend}; overview={Overview}.",
            renderOptions.Value.Gpu, gpu.IsAvailable, _useGpu ? "GPU" : "CPU",
            renderOptions.Value.UseOverview ? "ON" : "OFF");
    }

    /// <inheritdoc />
    public async Task<RenderResult> RenderAsync(RenderRequest request, CancellationToken ct = default)
    {
        // Both sides are clamped to 1..8192. A zero or negative request still yields a 1×1 image,
        // and oversized requests cannot allocate more than 8192×8192 RGBA.
        var width  = Math.Clamp(request.Width, 1, 8192);
        var height = Math.Clamp(request.Height, 1, 8192);

        var resolved = _catalog.ResolveLayer(request.WorkspaceId, request.LayerId);

        // ── Cache: only the cacheable case (no inline style) and only a SUCCESSFUL render. A failed render is
        //        served but NEVER stored, so blank tiles are not pinned in the cache. ──
        string? cacheKey = null;
        // A layer that does not resolve gets no cache key, so its blank tile is neither looked up
        // nor stored.
        if (resolved is not null && string.IsNullOrEmpty(request.InlineStyleJson))
        {
            // The key includes the layer's UpdatedUtc, so editing the layer changes the key rather
            // than overwriting old entries.
            cacheKey = IRenderCache.BuildKey(request, resolved.Layer.UpdatedUtc,
                request.StyleId ?? resolved.Layer.DefaultStyleId);
            var hit = _renderCache.Get(cacheKey);
            if (hit is not null) return hit;
        }

        // Render latency per layer, reported to the metrics instruments.
        var sw = Stopwatch.StartNew();
        // PaintAsync always returns a bitmap, blank when paint failed. This method owns that
        // bitmap and disposes it once it is encoded.
        var (bitmap, complete) = await PaintAsync(resolved, request, width, height, ct);
        using (bitmap)
        {
            var result = Encode(bitmap, _pngQuality, request.Format);
            // Store only complete renders — cancelled/aborted paints produce a partial image that must not poison
            // the cache as the layer's "true" tile.
            if (cacheKey is not null & complete) _renderCache.Set(cacheKey, result);
            _metrics?.RenderCompleted(request.WorkspaceId, request.LayerId, sw.Elapsed.TotalSeconds);
            if (!complete) _metrics?.RenderFailed(request.LayerId, "incomplete");
            return result;
        }
    }

    /// <inheritdoc />
    public async Task<SKBitmap> RenderToBitmapAsync(RenderRequest request, CancellationToken ct = default)
    {
        var (bmp, _) = await RenderToBitmapTracedAsync(request, ct);
        return bmp;
    }

    /// <inheritdoc />
    public async Task<(SKBitmap Bitmap, bool Complete)> RenderToBitmapTracedAsync(RenderRequest request, CancellationToken ct = default)
    {
        // Uses the same clamp as RenderAsync, so the composite paths get bitmaps of the size they
        // allocated.
        var width  = Math.Clamp(request.Width, 1, 8192);
        var height = Math.Clamp(request.Height, 1, 8192);
        var resolved = _catalog.ResolveLayer(request.WorkspaceId, request.LayerId);
        // Bypasses the render cache entirely. The caller owns the returned bitmap and must dispose
        // it.
        return await PaintAsync(resolved, request, width, height, ct);
    }

    // ── RENDERING CORE ───────────────────────────────────────────────────────────────
    // Paints onto a GPU surface when one is available and otherwise onto CPU memory — the same drawing either way.
    // The BBOX in `request` is painted as-is; the renderer does no CRS conversion of its own.
    private async Task<(SKBitmap Bitmap, bool Complete)> PaintAsync(ResolvedLayer? resolved, RenderRequest request,
        int width, int height, CancellationToken ct)
    {
        // The completion flag: a render is cacheable only when it ran to the end. A cancelled, aborted or
        // failed paint leaves a hollow tile that must not be cached.
        var complete = true;
        // The bitmap is returned to the caller, so only the canvas is disposed in the finally
        // block.
        var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        var canvas = new SKCanvas(bitmap);
        try
        {
            // Transparent wins over BackgroundArgb. Failed or cancelled paints still return this
            // cleared background.
            canvas.Clear(request.Transparent ? SKColors.Transparent
                         : request.BackgroundArgb is { } c ? (SKColor)c : SKColors.White);

            if (resolved is not null)
            {
                try
                {
                    // Margin past each side of the returned bitmap, so halos and symbols near the edge
                    // spill in from neighbouring areas.
                    const int bg = 64;
                    // The data is painted over a canvas 64 px larger on every side. For example, a
                    // 256×256 request paints 384×384 and then copies out the centre 256×256.
                    var bboxE = RenderMath.ExpandByPixels(request.Bbox, width, height, bg);

                    var dw = width + 2 * bg;
                    var dh = height + 2 * bg;

                    var dataStore      = _dataStores.Open(resolved.DataStore);
                    SKBitmap painted;
                    // Raster layer → window from the raster store over the expanded bbox.
                    if (resolved.Layer.Kind == LayerKind.Raster && dataStore is IRasterDataStore raster)
                    {
                        // Raster windows skip the style and EPSG:4326 path and are read in the
                        // expanded bbox's own SRS.
                        painted = PaintRaster(raster, resolved.Layer, bboxE, dw, dh);
                    }
                    else
                    {
                        // Everything below works in EPSG:4326.
                        var bbox = RenderMath.To4326(bboxE);

                        // Style precedence: one-shot inline JSON > the style picked for this request >
                        // the layer's default style > built-in default.
                        var style = !string.IsNullOrEmpty(request.InlineStyleJson)
                            ? RenderStyle.FromMapSystemJson(request.InlineStyleJson!)
                            : ResolveStyle(resolved, request.StyleId);
                        var needAttrs = style.NeedsAttributes;
                        // Store-side simplification tracks the viewport: about half a pixel of tolerance.
                        var simplifyTol = dw > 0 ? (bbox.MaxX - bbox.MinX) / dw * 0.5 : 0d;
                        var query = new FeatureQuery
                        {
                            Bbox = bbox, OutputSrid = 4326, Limit = 5_000_000,
                            GeometryOnly = !needAttrs,
                            AttributeFilter = request.AttributeFilter,
                            SimplifyTolerance = simplifyTol,
                            GroupByAttributes = needAttrs && style.Label is null,
                        };
                        // Project just the fields the style needs instead of every property.
                        foreach (var f in style.RequiredFields) query.Properties.Add(f);

                        // Fast path: a plain point layer (no attributes, rules, icons or filter) on a store that
                        // can stream raw points is drawn from the point overview or a deduplicated point pull.
                        var isPointLayer = await PointLayerProbe.IsPointLayerAsync(resolved.Layer, dataStore, ct);
                        if (isPointLayer && !needAttrs && !style.HasRules
                            && !HasIcons(style) && string.IsNullOrEmpty(request.AttributeFilter)
                            && dataStore is IFastPointSource fastPts)
                        {
                            // The dot cell is 1.5 times the point radius with a 1 px minimum. For
                            // example, radius 4 gives a 6 px cell, so at most one dot is drawn per
                            // 6×6 px.
                            var dotR = Math.Max(1d, style.PointRadius * 1.5);
                            var sw = Stopwatch.StartNew();
                            var ratioForLog = OverviewZoom(bboxE, dw);
                            var ovOpts = resolved.Layer.Vector;
                            // Any OverviewMode other than Off allows the overview, subject to the
                            // zoom band and the feature-count test.
                            var ovOff = ovOpts?.OverviewMode == OverviewMode.Off;
                            var ttl = ovOpts?.OverviewTtlSeconds ?? _overview.DefaultTtlSeconds;
                            var minZ = ovOpts?.OverviewMinZoom ?? _overview.MinZoom;
                            var maxZ = ovOpts?.OverviewMaxZoom ?? _overview.MaxZoom;
                            // The overview is used only inside its zoom band and for layers large enough to need it.
                            bool overviewActive = !ovOff && ratioForLog >= minZ
                                                  && ratioForLog <= maxZ
                                                  && await PointLayerProbe.ExceedsAsync(resolved.Layer, dataStore,
                                                      _overview.AutoMinFeatures, ct);

                            // The overview is keyed by layer UpdatedUtc ticks, so a layer edit
                            // forces a rebuild. The factory lambda streams the whole layer without
                            // a bbox.
                            var pointOverview = overviewActive
                                ? await _overview.GetAsync(request.WorkspaceId, resolved.Layer.Id,
                                    resolved.Layer.UpdatedUtc.UtcTicks, ttl,
                                    (c) => fastPts.StreamPointsAsync(resolved.Layer, new FeatureQuery
                                    {
                                        OutputSrid = 4326,
                                        Limit = int.MaxValue,
                                        GeometryOnly = true,
                                        IgnoreMaxFeatures = true,
                                        DecimateGrid = _overview.BuildDecimateDegrees,
                                        // The background build reads the whole layer and gets a longer timeout.
                                        CommandTimeoutSeconds = 300,
                                    }, c), ct)
                                : null;

                            List<float> xs, ys;
                            int scanned;
                            if (pointOverview is not null)
                            {
                                var (lons, lats) = pointOverview.Query(ratioForLog, bbox);

                                // One candidate per screen grid cell (dot size) = one dot.
                                (xs, ys) = MapAndDecimatePoints(lons, lats, bboxE, dw, dh, dotR);
                                scanned = lons.Count;
                            }
                            else if (overviewActive && _overview.IsBuilding(request.WorkspaceId, resolved.Layer.Id))
                            {
                                // Overview still building: serve an empty, uncached tile.
                                xs = new List<float>();
                                ys = new List<float>();
                                scanned = 0;
                                complete = false;
                            }
                            else
                            {
                                // No overview — paint all in-bbox points, deduplicated on screen.
                                (xs, ys, scanned) = await PullDecimatePointsAsync(fastPts, resolved.Layer,
                                    bbox, bboxE, dw, dh, dotR, ct);
                            }
                            sw.Stop();

                            var paintWatch = Stopwatch.StartNew();
                            // Outside the style's point zoom range an empty transparent bitmap is
                            // still painted, so the later DrawBitmap always has a source.
                            painted = RenderStyle.InRange(ratioForLog,
                                style.PointMinZoom,
                                style.PointMaxZoom)
                                ? PaintPoints(xs, ys, dw, dh,
                                    style)
                                : PaintPoints(new List<float>(), new List<float>(),
                                    dw, dh, style);
                            paintWatch.Stop();
                            // Only tiles 512 px or wider are logged, to keep routine small tiles
                            // out of the info log.
                            if (width >= 512)
                                _logger.LogInformation(
                                    "render {W}x{H} (fast pts): srid={ReqSrid} zoom={OvZ} ov={OvHit} "
                                    + "scanned={S} drawn={N} pull={Q}ms paint={P}ms",
                                    width, height, request.Bbox.Srid, ratioForLog, pointOverview is not null,
                                    scanned, xs.Count, sw.ElapsedMilliseconds,
                                    paintWatch.ElapsedMilliseconds);
                        }
                        else
                        {
                            // Point layers are deduplicated by screen cell (≈ dot size), so at most one feature
                            // is kept per cell.
                            var decimateCellPx = isPointLayer ? Math.Max(1d, style.PointRadius * 1.5) : 0d;
                            // Only Point geometries are deduplicated. Other geometries in a point
                            // layer pass through unfiltered.
                            var seen = isPointLayer ? new HashSet<long>() : null;
                            var features = new List<FeatureRecord>(256);
                            var readWatch = Stopwatch.StartNew();
                            var read = 0;
                            await foreach (var record in dataStore.QueryAsync(resolved.Layer, query, ct))
                            {
                                read++;
                                if (seen is not null && record.Geometry is NetTopologySuite.Geometries.Point seenPt)
                                {
                                    var (sx, sy) = RenderMath.ToPixel(seenPt.X, seenPt.Y, bboxE, dw, dh);
                                    // The x cell is shifted 21 bits and XORed with y. Cells stay
                                    // distinct while y cell indices stay below 2^21, and the
                                    // painted size is far smaller than that.
                                    var cell = ((long)(sx / decimateCellPx) << 21) ^ (long)(sy / decimateCellPx);
                                    if (!seen.Add(cell)) continue;
                                }
                                features.Add(record);
                            }
                            readWatch.Stop();

                            var paintWatch = Stopwatch.StartNew();
                            var overViewZoom = OverviewZoom(bboxE, dw);
                            // When no GPU surface can be created, the paint falls back to the CPU
                            // even with GPU mode on.
                            var gpuSurface = _useGpu ? _gpu.TryCreateSurface(dw, dh) : null;
                            painted = gpuSurface is not null
                                ? PaintOnGpu(gpuSurface, features, bboxE, dw, dh, style, 0, overViewZoom)
                                : PaintOnCpu(features, bboxE, dw, dh, style, 0, overViewZoom);
                            // The surface is disposed before the log line; only its null state is
                            // read afterwards.
                            gpuSurface?.Dispose();
                            paintWatch.Stop();
                            // A small tile is still logged when reading plus painting takes 250 ms
                            // or more.
                            if (width >= 512 || readWatch.ElapsedMilliseconds + paintWatch.ElapsedMilliseconds >= 250)
                                _logger.LogInformation(
                                    "render {W}x{H} {Ws}/{Layer}: srid={Srid} zoom={Zoom} okunan={Scanned} cizilen={Drawn} okuma={Read}ms cizim={Paint}ms backend={Backend}",
                                    width, height, request.WorkspaceId, resolved.Layer.Id, request.Bbox.Srid, overViewZoom, read, features.Count,
                                    readWatch.ElapsedMilliseconds, paintWatch.ElapsedMilliseconds, gpuSurface is not null ? "GPU" : "CPU");
                        }
                    }

                    using (painted)
                    {
                        // The source rect skips the bg margin on each side, cropping the expanded
                        // paint back to the requested size.
                        canvas.DrawBitmap(painted,
                            new SKRect(bg, bg, bg + width, bg + height),
                            new SKRect(0, 0, width, height));
                    }
                }
                catch (OperationCanceledException) // total timeout or client abort
                {
                    complete = false;
                    _logger.LogDebug("Render cancelled for {Ws}/{Layer} (client aborted).", request.WorkspaceId, request.LayerId);
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    // A vanished client can surface as a store exception rather than a cancellation; treat it as
                    // one and return the (blank) bitmap. Only when the token actually fired, so genuine errors
                    // with a live client are still logged as failures.
                    complete = false;
                    _logger.LogDebug("Render cancelled for {Ws}/{Layer} (query aborted).", request.WorkspaceId, request.LayerId);
                }
                catch (Exception ex)
                {
                    complete = false;
                    _logger.LogWarning(ex, "Render failed for {Ws}/{Layer}; returning an UNCACHED blank image.",
                        request.WorkspaceId, request.LayerId);
                }
            }
        }
        finally { canvas.Dispose(); }

        return (bitmap, complete);
    }

    public const int LegendRowHeight = 24;
    public const int LegendWidth = 220;

    /// <summary>Legend size (width×height) for a number of rules: fixed width, one row per rule.</summary>
    public static (int Width, int Height) LegendSize(int ruleCount) => (LegendWidth, 4 + Math.Max(1, ruleCount) * LegendRowHeight);

    /// <summary>Renders a vertical layer legend for the resolved style: a swatch + one-line title per rule when
    /// the style has rules; otherwise a single swatch row labelled with the layer id. Sized by
    /// <see cref="LegendSize"/>.</summary>
    public Task<RenderResult> RenderLegendAsync(string workspaceId, string layerId, string? styleId = null,
        CancellationToken ct = default)
    {
        var resolved = _catalog.ResolveLayer(workspaceId, layerId);
        var style = resolved is null ? RenderStyle.Default : ResolveStyle(resolved, styleId);
        // Rules is read only when HasRules is true, so the null-forgiving access relies on that
        // flag.
        var rules = style.HasRules ? style.Rules! : (IReadOnlyList<RenderRule>?)null;
        var (width, height) = LegendSize(rules?.Count ?? 1);
        using var bmp = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(SKColors.Transparent);
        using var text = new SKPaint { Color = new SKColor(30, 41, 59), IsAntialias = true, TextSize = 13,
            Typeface = LabelFont.Typeface };

        void Row(int i, SKColor fillCol, SKColor strokeCol, float strokeW, bool line, bool point,
            float radius, string label)
        {
            var y = 4 + i * LegendRowHeight;
            using var fill = new SKPaint { Color = fillCol, IsAntialias = true, Style = SKPaintStyle.Fill };
            using var stroke = new SKPaint { Color = strokeCol, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = strokeW };
            if (point)
                canvas.DrawCircle(12, y + 10, Math.Min(radius, 8f), fill);
            else if (line)
                canvas.DrawLine(2, y + 10, 22, y + 10, stroke);
            else
            {
                var box = new SKRect(2, y, 22, y + 16);
                canvas.DrawRect(box, fill);
                canvas.DrawRect(box, stroke);
            }
            canvas.DrawText(label, 30, y + 14, text);
        }

        if (rules is null)
            Row(0, style.Fill, style.Stroke, style.StrokeWidth, !style.FillOn && style.LineOn, false,
                style.PointRadius, layerId);
        else
            for (var i = 0; i < rules.Count; i++)
            {
                var rule = rules[i];
                // The swatch fill prefers the fill colour, then the point colour, then falls back
                // to the fill colour.
                Row(i, rule.FillOn ? rule.Fill : rule.PointOn ? rule.Point : rule.Fill,
                    rule.LineOn ? rule.Stroke : rule.Fill,
                    rule.LineOn ? rule.StrokeWidth : 1,
                    rule.LineOn && !rule.FillOn && !rule.PointOn,
                    rule.PointOn && !rule.FillOn, rule.PointRadius,
                    rule.Title ?? rule.Filter?.ToString() ?? $"kural {i + 1}");
            }
        // The legend is always encoded as PNG at quality 100, whatever map format was requested.
        return Task.FromResult(Encode(bmp, 100));
    }

    /// <summary>Renders a layer GROUP into one tile: the group's active member layers in order over the
    /// background, each with its default style and the shared attribute filter. Undefined members are skipped.</summary>
    public async Task<RenderResult> RenderGroupAsync(string workspaceId, string groupId, BoundingBox bbox,
        int width, int height, string format = "image/png", bool transparent = true,
        string? attributeFilter = null, CancellationToken ct = default)
    {
        var w = Math.Clamp(width, 1, 8192);
        var h = Math.Clamp(height, 1, 8192);
        var group = _catalog.GetWorkspace(workspaceId)?.FindLayerGroup(groupId);
        var composite = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(composite))
        {
            canvas.Clear(transparent ? SKColors.Transparent : SKColors.White);
            if (group is not null)
            {
                foreach (var layerId in group.LayerIds)
                {
                    // Cancellation stops adding members but still encodes whatever was composited
                    // so far.
                    if (ct.IsCancellationRequested) break;
                    var layer = _catalog.ResolveLayer(workspaceId, layerId)?.Layer;
                    // Inactive or unresolved members are skipped silently rather than failing the
                    // group tile.
                    if (layer is null || layer.Status != LayerStatus.Published) continue;
                    // Each member is rendered transparent with its default style; the shared
                    // format only matters for the final encode.
                    using var member = await RenderToBitmapAsync(
                        new RenderRequest(workspaceId, layerId, bbox, w, h, null, format,
                            Transparent: true, AttributeFilter: attributeFilter), ct);
                    canvas.DrawBitmap(member, 0, 0);
                }
            }
        }
        using (composite) return Encode(composite, _pngQuality, format);
    }

    /// <summary>One GetMap covering SEVERAL layers, composited bottom→top in the order given and encoded ONCE.
    /// A member that names an active layer group expands to the group's layers; members of unknown workspaces
    /// and undefined layers are skipped.</summary>
    public async Task<RenderResult> RenderCompositeAsync(
        IReadOnlyList<LayerRenderSpec> layers,
        BoundingBox bbox,
        int width,
        int height,
        string format = "image/png",
        bool transparent = true,
        string? attributeFilter = null, CancellationToken ct = default)
    {
        var w = Math.Clamp(width, 1, 8192);
        var h = Math.Clamp(height, 1, 8192);
        var members = new List<(string Workspace, string LayerId, string? StyleId)>();
        foreach (var m in layers)
        {
            var ws = _catalog.GetWorkspace(m.WorkspaceId);
            if (ws is null) continue;
            var group = ws.FindLayerGroup(m.LayerId);
            // Only an active group expands. An inactive group's id falls through and is tried as a
            // plain layer id, then is skipped if it does not resolve.
            if (group is not null && group.Status == LayerStatus.Published)
            {
                foreach (var childId in group.LayerIds)
                    members.Add((m.WorkspaceId, childId, null));
                continue;
            }
            members.Add((m.WorkspaceId, m.LayerId, m.StyleId));
        }
        var composite = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(composite))
        {
            // 0xFFFFFFFF is opaque white in SKColor's ARGB layout, matching SKColors.White.
            canvas.Clear(transparent ? SKColors.Transparent : (SKColor)0xFFFFFFFF); // ARGB: A=0xFF → opaque white
            foreach (var (workspaceId, layerId, styleId) in members)
            {
                if (ct.IsCancellationRequested) break;
                if (_catalog.ResolveLayer(workspaceId, layerId) is null) continue; // not defined → skip, don't 404 the tile

                using var member = await RenderToBitmapAsync(
                    new RenderRequest(workspaceId, layerId, bbox, w, h, styleId, format,
                        Transparent: true, AttributeFilter: attributeFilter), ct);
                canvas.DrawBitmap(member, 0, 0);
            }
        }
        using (composite) return Encode(composite, _pngQuality, format);
    }

    /// <summary>Style precedence (most specific first): an explicit style id on the request, else the layer's
    /// default style id, else the built-in default. A style with a MapSystem JSON definition is read directly;
    /// otherwise its JSON comes from the <see cref="IStyleService"/>.</summary>
    private RenderStyle ResolveStyle(ResolvedLayer resolved, string? requestedStyleId)
    {
        var id = !string.IsNullOrEmpty(requestedStyleId) ? requestedStyleId : resolved.Layer.DefaultStyleId;
        // A layer with no default style and no requested style gets the built-in default.
        if (id is null) return RenderStyle.Default;
        var cfg = resolved.Workspace.FindStyle(id);
        // An id not found in the workspace also falls back to the default, not an error.
        if (cfg is null) return RenderStyle.Default;
        return !string.IsNullOrEmpty(cfg.Definition)
            ? RenderStyle.FromMapSystemJson(cfg.Definition!)
            : RenderStyle.FromLegacyStyle(_styles.GetStyleJson(cfg,
                resolved.Workspace.Id + ":" + resolved.Layer.Id, resolved.Layer.Id));
    }

    /// <summary>Reads a georeferenced raster window for the (expanded) bbox and returns it as an RGBA bitmap.
    /// A missing or wrongly sized window yields a transparent bitmap.</summary>
    private static SKBitmap PaintRaster(IRasterDataStore raster, LayerConfig layer, BoundingBox bbox,
        int w, int h)
    {
        // Unpremul is used because the raster window is copied in as straight RGBA bytes.
        var bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        var tile = raster.ReadWindow(layer, bbox, w, h);
        // The window must hold exactly w×h×4 bytes. Any other length, or a null window, leaves a
        // transparent bitmap rather than a partial copy.
        if (tile is not null && tile.Rgba.Length == w * h * 4)
        {
            System.Runtime.InteropServices.Marshal.Copy(tile.Rgba, 0, bitmap.GetPixels(), tile.Rgba.Length);
        }
        else
        {
            bitmap.Erase(SKColors.Transparent);
        }
        return bitmap;
    }

    /// <summary>The web-map zoom level matching the bbox width at the given pixel width (int.MaxValue for an
    /// empty bbox).</summary>
    private static int OverviewZoom(BoundingBox proj, int bw)
    {
        // int.MaxValue pushes an empty bbox above any maxZ, so the overview stays off for it.
        if (proj.Width <= 0d) return int.MaxValue;
        // Web Mercator: use metres directly.
        if (proj.Srid == 3857)
            return (int)Math.Round(Math.Log2(40_075_016.68557849 * bw
                / (256d * proj.Width)));
        var wgs = RenderMath.To4326(proj);
        return wgs.Width <= 0d ? int.MaxValue
            : (int)Math.Round(Math.Log2(360d * bw / (256d * wgs.Width)));
    }

    /// <summary>Maps lon/lat points to pixels and keeps at most one point per screen grid cell.</summary>
    private static (List<float> xs, List<float> ys) MapAndDecimatePoints(
        List<double> lon, List<double> lat, BoundingBox proj, int bw, int bh, double cellPx)
    {
        // The +2 columns and rows plus the clamps below absorb points mapped just outside the
        // canvas. Those points collapse into edge cells instead of indexing out of range.
        var gw = (int)(bw / cellPx) + 2;
        var gh = (int)(bh / cellPx) + 2;
        var grid = new bool[gw * gh];
        var xs = new List<float>(2048);
        var ys = new List<float>(2048);
        for (var k = 0; k < lon.Count; k++)
        {
            var (x, y) = RenderMath.ToPixel(lon[k], lat[k], proj, bw, bh);
            var i = Math.Clamp((int)(x / cellPx), 0, gw - 1);
            var j = (Math.Clamp((int)(y / cellPx), 0, gh - 1) * gw) + i;
            if (grid[j]) continue;
            grid[j] = true;
            xs.Add(x);
            ys.Add(y);
        }
        return (xs, ys);
    }

    /// <summary>Streams every bbox point, maps it to pixels and keeps one per grid cell. Wide Web Mercator bboxes
    /// are split into <see cref="RenderOptions.PointPullChunksPerAxis"/>² sub-bboxes pulled in PARALLEL; small
    /// bboxes pull in one piece.</summary>
    private async Task<(List<float> xs, List<float> ys, int scanned)> PullDecimatePointsAsync(
        IFastPointSource fastPts, LayerConfig layer, BoundingBox queryBbox, BoundingBox projExpanded,
        int bw, int bh, double cellPx, CancellationToken ct)
    {
        var gw = (int)(bw / cellPx) + 2;
        var gh = (int)(bh / cellPx) + 2;
        // Only EPSG:3857 bboxes are chunked; any other SRID gives a width of 0, so the pull is
        // never split.
        var bboxW = projExpanded.Srid == 3857 ? projExpanded.Width : 0;
        var doChunk = bboxW >= _options.PointPullMinWidthM;
        // Optional store-side decimation: degrees per grid cell.
        var decGrid = _options.DbSidePointDecimation ? queryBbox.Width / Math.Max(bw, 1) * cellPx : 0;
        // The chunks are clamped to 1..4 per axis, so at most 16 parallel pulls run.
        var chunks = doChunk ? Math.Clamp(_options.PointPullChunksPerAxis, 1, 4) : 1;
        if (chunks <= 1)
            return await Pull(queryBbox);

        var subW = queryBbox.Width / chunks;
        var subH = queryBbox.Height / chunks;
        var tasks = new List<Task<(List<float> xs, List<float> ys, int scanned)>>(chunks * chunks);
        for (var i = 0; i < chunks; i++)
        for (var j = 0; j < chunks; j++)
        {
            var sub = new BoundingBox(
                queryBbox.MinX + (j * subW),
                queryBbox.MinY + (i * subH),
                queryBbox.MinX + ((j + 1) * subW),
                queryBbox.MinY + ((i + 1) * subH),
                4326);
            // Each chunk runs on the thread pool with its own grid and lists, so the Pull tasks
            // share no mutable state.
            tasks.Add(Task.Run(() => Pull(sub), ct));
        }
        var parts = await Task.WhenAll(tasks);
        var n = 0;
        // The merged lists are pre-sized to the total count, so they are not reallocated during
        // the merge.
        foreach (var p in parts) n += p.xs.Count;
        var ox = new List<float>(n);
        var oy = new List<float>(n);
        var scanned = 0;
        foreach (var p in parts)
        {
            ox.AddRange(p.xs);
            oy.AddRange(p.ys);
            scanned += p.scanned;
        }
        return (ox, oy, scanned);

        // Each chunk has its own pixel grid: adjacent chunks can both draw a dot in a shared border cell.
        async Task<(List<float>, List<float>, int)> Pull(BoundingBox sub)
        {
            // The chunk grid covers the whole canvas, not just the chunk, so the pixel indices
            // from the full projExpanded stay valid.
            var grid = new bool[gw * gh];
            var xs = new List<float>(2048);
            var ys = new List<float>(2048);
            var scanned = 0;
            var q = new FeatureQuery
            {
                Bbox = sub,
                OutputSrid = 4326,
                Limit = 5_000_000,
                GeometryOnly = true,
                DecimateGrid = decGrid,
                CommandTimeoutSeconds = 120,
            };
            await foreach (var (lon, lat) in fastPts.StreamPointsAsync(layer, q, ct))
            {
                scanned++;
                var (x, y) = RenderMath.ToPixel(lon, lat, projExpanded, bw, bh);
                var i = Math.Clamp((int)(x / cellPx), 0, gw - 1);
                var j = (Math.Clamp((int)(y / cellPx), 0, gh - 1) * gw) + i;
                if (grid[j]) continue;
                grid[j] = true;
                xs.Add(x);
                ys.Add(y);
            }
            return (xs, ys, scanned);
        }
    }

    /// <summary>Paints all point positions as filled dots in one raw-RGBA pass + a single bitmap
    /// allocation, instead of one draw call per point.</summary>
    private static SKBitmap PaintPoints(List<float> xs, List<float> ys, int w, int h, RenderStyle style)
    {
        var bm = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
        var color = style.Point; // Premultiplied RGBA: colour channels are scaled by alpha
        byte red = color.Red, green = color.Green, blue = color.Blue, alpha = color.Alpha;
        if (alpha != 255)
        {
            // The colour channels are premultiplied by hand because the bytes are written straight
            // into a Premul bitmap. For example, red 200 at alpha 128 is stored as 100.
            red = (byte)(red * alpha / 255);
            green = (byte)(green * alpha / 255);
            blue = (byte)(blue * alpha / 255);
        }

        var arr = new byte[w * h * 4];
        // A radius of 0 draws a single pixel, because the distance test below is skipped when r is
        // 0.
        var r = Math.Max(0, (int)MathF.Round(style.PointRadius));
        // The +0.5 widens the disc test so edge pixels at an integer distance of r are still
        // filled.
        var rr = (r + 0.5f) * (r + 0.5f);
        var count = xs.Count;
        for (var p = 0; p < count; p++)
        {
            var cx = (int)xs[p];
            var cy = (int)ys[p];
            var x0 = Math.Max(0, cx - r);
            var x1 = Math.Min(w - 1, cx + r);
            var y0 = Math.Max(0, cy - r);
            var y1 = Math.Min(h - 1, cy + r);
            for (var yy = y0; yy <= y1; yy++)
            {
                var dy = yy - cy;
                var rowBase = yy * w * 4;
                for (var xx = x0; xx <= x1; xx++)
                {
                    var dx = xx - cx;
                    if (r > 0 && (dx * dx) + (dy * dy) > rr) continue;
                    var b = rowBase + (xx * 4);
                    // Dots overwrite rather than blend, so overlapping dots simply repeat the same
                    // colour.
                    arr[b] = red;
                    arr[b + 1] = green;
                    arr[b + 2] = blue;
                    arr[b + 3] = alpha;
                }
            }
        }
        // The buffer is tightly packed at w*4 bytes per row. The copy assumes the bitmap's
        // RowBytes equals w*4.
        Marshal.Copy(arr, 0, bm.GetPixels(), arr.Length);
        return bm;
    }

    // ── Icon cache: a raster icon is decoded once per icon id for the process lifetime.
    private SKImage? ResolveIcon(string iconId) => _iconImages.GetOrAdd(iconId, static (id, s) =>
    {
        var bytes = s._icons.LoadRaster(id);
        if (bytes is null) return null;
        try { return SKImage.FromEncodedData(bytes); }
        catch { return null; } // not a decodable raster image
    }, this);

    // ── GPU off (or no GPU present): the same drawing painted into plain CPU memory.
    private SKBitmap PaintOnCpu(IEnumerable<FeatureRecord> features, BoundingBox bbox, int w, int h,
        RenderStyle style, double decimateCellPx = 0, int zoom = -1)
    {
        var bitmap = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);
        SkiaSceneRenderer.DrawFeatures(canvas, features, bbox, w, h, style, decimateCellPx, zoom,
            style.NeedsAttributes || HasIcons(style) ? ResolveIcon : null);
        return bitmap;
    }

    private static bool HasIcons(RenderStyle s) =>
        s.PointIconId is not null || (s.Rules?.Any(r => r.PointIconId is not null) == true);

    // ── GPU: the same drawing onto the device surface, then read back into a bitmap. ──
    private SKBitmap PaintOnGpu(SKSurface surface, IEnumerable<FeatureRecord> features, BoundingBox bbox,
        int w, int h, RenderStyle style, double decimateCellPx = 0, int zoom = -1)
    {
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        SkiaSceneRenderer.DrawFeatures(canvas, features, bbox, w, h, style, decimateCellPx, zoom,
            HasIcons(style) ? ResolveIcon : null);
        // Without the flush, the snapshot could miss commands not yet submitted to the GPU.
        canvas.Flush(); // submit the drawing commands so the snapshot includes everything

        using var snapshot = surface.Snapshot();
        var bitmap = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
        // The readback copies into a CPU bitmap so the rest of the pipeline is the same as the CPU
        // path.
        snapshot.ReadPixels(bitmap.Info, bitmap.GetPixels(), bitmap.RowBytes, 0, 0);
        return bitmap;
    }

    /// <summary>Encodes the bitmap to the image bytes a WMS/WMTS client expects. <paramref name="quality"/> is
    /// passed to the encoder as is for PNG; for JPEG/WebP 0 or 100 means 85. JPEG is flattened onto white.
    /// <paramref name="format"/> is the WMS <c>FORMAT=</c> value; anything unrecognised (or null) means PNG.</summary>
    private static RenderResult Encode(SKBitmap bitmap, int quality = 100, string? format = null)
    {
        var (encFormat, contentType, opaque) = format?.ToLowerInvariant() switch
        {
            "image/jpeg" or "image/jpg" => (SKEncodedImageFormat.Jpeg, "image/jpeg", true),
            "image/webp" => (SKEncodedImageFormat.Webp, "image/webp", false),
            _ => (SKEncodedImageFormat.Png, "image/png", false)
        };

        // Opaque formats can't carry alpha — flatten onto white.
        SKBitmap? flattened = null;
        // The bitmaps produced here are Premul, so a JPEG request always goes through this white
        // flattening step.
        if (opaque && bitmap.AlphaType != SKAlphaType.Opaque)
        {
            flattened = new SKBitmap(bitmap.Width, bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Opaque);
            using var fc = new SKCanvas(flattened);
            fc.Clear(SKColors.White);
            fc.DrawBitmap(bitmap, 0, 0);
        }
        try
        {
            using var img = SKImage.FromBitmap(flattened ?? bitmap);
            var q =  opaque
                ? Math.Clamp(quality is <= 0 or 100 ? 85 : quality, 1, 100) // 0/100 → default 85
                : quality;
            using var data = img.Encode(encFormat, q);
            return new RenderResult(data.ToArray(), contentType);
        }
        finally { flattened?.Dispose(); }
    }
}
