using System.Diagnostics;
using MapSystem.Core.Configuration;
using MapSystem.Core.Domain;
using MapSystem.Orchestrator;
using MapSystem.Rendering;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SkiaSharp;

namespace MapSystem.Ogc;

/// <summary>
/// One map, many renderers. Instead of one pod rasterising a whole viewport, the viewport is cut
/// into horizontal strips, each strip goes to a different live peer, and this node stitches the
/// returned tiles into a single image.
///
/// Rasterising parallelises cleanly because the strips do not interact: each one is the same
/// renderer over a smaller bbox at the same resolution, on the same pixel grid.
/// </summary>
public sealed class DistributedRenderer
{
    // Splitting is not free: each band decodes its strip from the band endpoint and the composite is
    // re-encoded once more on this node. A small map is faster locally than after a network round
    // trip, so we only take the fan-out path when the viewport is big enough for the parallel raster
    // phase to win.
    private const int MinPixelsToSplit = 102_400;

    private readonly IMapRenderer _local;
    private readonly PeerClient _peers;
    private readonly MapSystemCoreOptions _core;
    private readonly ClusterOptions _cluster;
    private readonly ILogger<DistributedRenderer> _logger;

    public DistributedRenderer(IMapRenderer local, PeerClient peers, IOptions<MapSystemCoreOptions> core, IOptions<ClusterOptions> cluster, ILogger<DistributedRenderer> logger)
    {
        _local = local;
        _peers = peers;
        _core = core.Value;
        _cluster = cluster.Value;
        _logger = logger;
    }

    /// <summary>
    /// Render a composite by strip-parallelising it across the fleet.
    ///
    /// When the map is small enough that going over the network is not worth it, or when there is
    /// nothing to split across (distribution off, or no peers), the map is drawn locally in one piece.
    /// </summary>
    public async Task<(RenderResult Result, Trace Trace)> RenderAsync(IReadOnlyList<LayerRenderSpec> layers, BoundingBox bbox, int width, int height, string format, bool transparent, string? attributeFilter, bool singleLayerFastPath = false, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();

        IReadOnlyList<string> peers = _cluster.DistributeRendering ? await _peers.LivePeersAsync(ct) : Array.Empty<string>();

        // We are alive, so the strip count is peers plus us. Cap it at the locally configured maximum
        // so the operator decides how wide one render is allowed to fan out.
        var bands = Math.Min(peers.Count + 1, Math.Max(1, _cluster.MaxRenderBands));
        // Falls back to one local render when there is only one band, when the map is under
        // MinPixelsToSplit pixels, or when a strip would get fewer than 32 rows. For example, a
        // 320x320 map is exactly 102,400 pixels, so it may split, while 320x319 never does.
        if (bands < 2 || width * height < MinPixelsToSplit || height < bands * 32) // each strip needs enough rows to be worth the haul
        {
            var single = await PieceAsync(layers, bbox, width, height, format, transparent, attributeFilter, singleLayerFastPath, ct);
            return (single, new Trace(1, 0, sw.ElapsedMilliseconds, sw.ElapsedMilliseconds, 0, _core.NodeId));
        }

        // Every strip gets height / bands rows, and the last one also takes the remainder. For
        // example, 1000 rows over 3 bands gives 333, 333 and 334, so the strips always add up to
        // the full height.
        var heights = new int[bands];
        var each = height / bands;
        for (var i = 0; i < bands; i++) heights[i] = each;
        heights[bands - 1] += height - each * bands;

        var wireLayers = Array.ConvertAll(layers.ToArray(), l => string.IsNullOrEmpty(l.StyleId)
            ? $"{l.WorkspaceId}:{l.LayerId}"
            : $"{l.WorkspaceId}:{l.LayerId}:{l.StyleId}");

        var bandTasks = new List<Task<(int Index, int Y, int H, byte[]? Png)>>(bands);
        var renderSw = Stopwatch.StartNew();

        var y = 0;
        for (var index = 0; index < bands; index++)
        {
            var h = heights[index];
            var top = y;
            y += h;

            // Y runs downward in screen space, so the north edge of a strip is the highest Y.
            var span = bbox.MaxY - bbox.MinY;
            // The strip edges are computed from row fractions of the full span rather than by
            // stepping through a running total, so neighbouring strips share the same boundary
            // value. For example, with height 1000 and top 333, the north edge is MaxY - span *
            // 0.333.
            var bandMaxY = bbox.MaxY - span * ((double)top / height);
            var bandMinY = bbox.MaxY - span * ((double)(top + h) / height);
            var slice = new BoundingBox(bbox.MinX, bandMinY, bbox.MaxX, bandMaxY, bbox.Srid);
            // Strip 0 is always drawn on this node. Strip i goes to peers[(i - 1) % peers.Count],
            // and since bands is at most peers + 1, each peer receives at most one strip.
            var portal = index == 0 ? null : peers[(index - 1) % peers.Count];
            // These are per-iteration copies, so each closure captures its own index, portal,
            // slice and height and not the loop variable.
            var bandIndex = index;

            async Task<byte[]?> Raster(CancellationToken token)
            {
                if (portal is null)
                {
                    // Strips are always rendered as transparent PNG, whatever format was
                    // requested. The background fill and the final encoding happen once, on the
                    // composite.
                    var res = await PieceAsync(layers, slice, width, h, "image/png", transparent: true, attributeFilter, singleLayerFastPath, token);
                    return res.Content;
                }

                var req = new RenderBandRequest(wireLayers, slice.MinX, slice.MinY, slice.MaxX, slice.MaxY,
                    slice.Srid, width, h, Transparent: true, attributeFilter, singleLayerFastPath);
                var png = await _peers.PostBytesAsync(portal, "/api/cluster/gossip/render-band", req, token);
                // A null or empty reply from the peer counts as a failure, and the strip is
                // redrawn locally, so a dead peer never leaves a gap in the image.
                if (png is { Length: > 0 }) return png;

                // Any node can rasterise any slice, because the slices are just bboxes on one grid.
                _logger.LogDebug("Peer {Peer} did not return band {Index}; drawing it locally.", portal, bandIndex);
                var fallback = await PieceAsync(layers, slice, width, h, "image/png", transparent: true, attributeFilter, singleLayerFastPath, token);
                return fallback.Content;
            }

            bandTasks.Add(Task.Run(async () => { var png = await Raster(ct); return (bandIndex, top, h, png); }, ct));
        }

        var bandsDone = await Task.WhenAll(bandTasks);
        var renderMs = renderSw.ElapsedMilliseconds;

        var stitchSw = Stopwatch.StartNew();
        using var composite = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        var canvas = composite.Canvas;
        // Strips are transparent, so this clear sets the background for the whole image. It is
        // white when the request asked for an opaque image.
        canvas.Clear(transparent ? SKColors.Transparent : SKColors.White);

        // Results are placed by their stored top offset, so the order is not strictly needed. A
        // strip that is missing or cannot be decoded is skipped and shows the background colour.
        foreach (var (index, top, h, png) in bandsDone.OrderBy(r => r.Index))
        {
            if (png is null) continue;
            using var bmp = SKBitmap.Decode(png);
            if (bmp is null) continue;
            canvas.DrawBitmap(bmp, new SKRect(0, top, width, top + h));
        }
        canvas.Flush();

        var content = Encode(composite, format, transparent);
        var stitchMs = stitchSw.ElapsedMilliseconds;

        // RemoteBands is bands - 1 even when a peer failed and its strip was drawn locally.
        var trace = new Trace(bands, bands - 1, sw.ElapsedMilliseconds, renderMs, stitchMs, _core.NodeId);
        _logger.LogDebug("Distributed render {W}x{H} in {Bands} bands: {Trace}", width, height, bands, trace.ToHeader());
        return (new RenderResult(content, ContentTypeFor(format)), trace);
    }

    // A single layer on the fast path renders through the single-layer entry point; anything else
    // goes through the composite renderer.
    private Task<RenderResult> PieceAsync(IReadOnlyList<LayerRenderSpec> layers, BoundingBox bbox, int width, int height, string fmt, bool transparent, string? attributeFilter, bool singleLayerFastPath, CancellationToken ct)
    {
        // The fast path applies only to exactly one layer. With any other count, the composite
        // renderer is used even if the flag is set.
        return singleLayerFastPath && layers.Count == 1
            ? _local.RenderAsync(new RenderRequest(layers[0].WorkspaceId, layers[0].LayerId, bbox, width, height, layers[0].StyleId, fmt, transparent, null, attributeFilter, null), ct)
            : _local.RenderCompositeAsync(layers, bbox, width, height, fmt, transparent, attributeFilter, ct);
    }

    private static byte[] Encode(SKSurface surface, string format, bool transparent)
    {
        using var image = surface.Snapshot();
        // Any format string that is not recognised as jpeg, jpg or webp falls through to PNG.
        // ContentTypeFor uses the same rules, so the header always matches the bytes.
        var (type, quality) = format.Contains("jpeg", StringComparison.OrdinalIgnoreCase) || format.Contains("jpg", StringComparison.OrdinalIgnoreCase)
            ? (SKEncodedImageFormat.Jpeg, 85)
            : format.Contains("webp", StringComparison.OrdinalIgnoreCase)
                ? (SKEncodedImageFormat.Webp, 90)
                : (SKEncodedImageFormat.Png, 100);

        // JPEG has no alpha channel, so a transparent composite is first flattened onto white to
        // give a predictable background.
        if (type == SKEncodedImageFormat.Jpeg && transparent)
        {
            using var flat = SKSurface.Create(new SKImageInfo(image.Width, image.Height, SKColorType.Rgba8888, SKAlphaType.Opaque));
            flat.Canvas.Clear(SKColors.White);
            flat.Canvas.DrawImage(image, 0, 0);
            flat.Canvas.Flush();
            using var flatImage = flat.Snapshot();
            using var flatData = flatImage.Encode(type, quality);
            return flatData.ToArray();
        }

        using var data = image.Encode(type, quality);
        return data.ToArray();
    }

    private static string ContentTypeFor(string format) =>
        format.Contains("jpeg", StringComparison.OrdinalIgnoreCase) || format.Contains("jpg", StringComparison.OrdinalIgnoreCase) ? "image/jpeg"
        : format.Contains("webp", StringComparison.OrdinalIgnoreCase) ? "image/webp"
        : "image/png";

    public static LayerRenderSpec ParseSpec(string token)
    {
        var p = token.Split(':');
        // Tokens have the form workspace:layer[:style]. The style may itself contain colons, so
        // everything from the third part onward is rejoined. A bare token is used as both the
        // workspace and the layer id.
        return p.Length >= 3
            ? new LayerRenderSpec(p[0], p[1], string.Join(':', p.Skip(2)))
            : new LayerRenderSpec(p[0], p.Length > 1 ? p[1] : p[0], null);
    }

    /// <summary>Where each strip was drawn, exposed on the response so the fan-out is observable.</summary>
    public sealed record Trace(int Bands, int RemoteBands, long TotalMs, long RenderMs, long StitchMs, string Coordinator)
    {
        /// <summary>
        /// The header format is key=value pairs separated by semicolons, with times in
        /// milliseconds.
        /// </summary>
        public string ToHeader() => $"coord={Coordinator};bands={Bands};remote={RemoteBands};render={RenderMs}ms;stitch={StitchMs}ms;total={TotalMs}ms";
    }
}
