using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using MapSystem.Core.Configuration;
using MapSystem.Core.Domain;
using MapSystem.Core.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SkiaSharp;

namespace MapSystem.Rendering;

/// <summary>
/// A tile miss renders the whole metatile block that contains it once and slices it into 256px PNG tiles,
/// so requests for the neighbouring tiles of that block become cache hits.
/// </summary>
public sealed class MetaTileRenderer
{
    public const int TileSize = 256;

    /// <summary>
    /// One core is left free of block renders; the gate is static, so the limit holds across all
    /// renderer instances in the process.
    /// </summary>
    private static readonly int BlockConcurrency = Math.Max(1, Environment.ProcessorCount - 1);
    private static readonly SemaphoreSlim BlockGate = new(BlockConcurrency, BlockConcurrency);
    private static readonly ParallelOptions EncodeOptions = new() { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) };

    private readonly IMapRenderer _renderer;
    private readonly IRenderCache _cache;
    private readonly IRasterTileStore _store;
    private readonly int _perAxis;           // metatile edge in tiles
    private readonly int _perAxisHi;         // metatile edge used at zooms >= HighZoomThreshold
    private readonly int _hiZoomFrom;
    private readonly int _pngQuality;
    private readonly ILogger<MetaTileRenderer> _logger;
    private readonly ConcurrentDictionary<string, Task> _inflight = new();

    public MetaTileRenderer(IMapRenderer renderer, IRenderCache cache, IRasterTileStore store, IOptions<RenderOptions> options, ILogger<MetaTileRenderer> logger)
    {
        _renderer = renderer; _cache = cache; _store = store; _logger = logger;
        _perAxis = Math.Clamp(options.Value.MetaTileSize, 1, 16);
        _perAxisHi = Math.Clamp(options.Value.MetaTileSizeHighZoom, 1, 16);
        _hiZoomFrom = options.Value.HighZoomThreshold;
        _pngQuality = Math.Clamp(options.Value.TilePngQuality, 0, 100);
    }

    /// <summary>Metatile edge (in tiles) used for zoom <paramref name="z"/>.</summary>
    public int PerAxisForZoom(int z) => z < _hiZoomFrom ? _perAxis : _perAxisHi;

    /// <summary>Default metatile edge (in tiles).</summary>
    public int PerAxis => _perAxis;

    /// <summary>
    /// First tile index of the metatile block that contains tile <paramref name="xy"/> at zoom <paramref name="z"/>.
    /// </summary>
    public int BlockOrigin(int xy, int z)
    {
        int per = PerAxisForZoom(z);
        // Integer division rounds down to a multiple of the edge, e.g. 13 / 4 * 4 = 12; tile
        // indices are non-negative, so no negative rounding case arises here.
        return xy / per * per;
    }

    /// <summary>
    /// Returns one tile: memory cache first, then the persistent tile store, then a (shared) render of the
    /// metatile block that contains it.
    /// </summary>
    public async Task<RenderResult> GetTileAsync(string ws, string layer, int z, int x, int y, BoundingBox blockBbox, string styleId, long stamp, CancellationToken ct, string gridSet = "WebMercatorQuad", bool persist = true)
    {
        string tileKey = TileKey(ws, layer, gridSet, z, x, y, styleId, stamp);
        var hit = _cache.Get(tileKey);
        if (hit is not null) return hit;

        // Persistent tile store: checked before the block render, so a disk hit skips rendering entirely.
        var disk = _store.Get(ws, layer, gridSet, z, x, y, "image/png", styleId, stamp);
        if (disk is not null && disk.Length > 0)
        {
            var diskTile = new RenderResult(disk, "image/png");
            _cache.Set(tileKey, diskTile);
            return diskTile;
        }

        // Example: with a 4-tile edge, tile (13, 6) belongs to the block whose origin is (12, 4).
        int ox = BlockOrigin(x, z);
        int oy = BlockOrigin(y, z);
        string blockKey = $"metablock|{ws}/{layer}|{gridSet}|{z}/{ox}/{oy}|{styleId}|{stamp}";
        // Concurrent misses anywhere in the same block share one render task instead of each
        // rendering the whole block.
        var task = _inflight.GetOrAdd(blockKey, _ => RenderBlockAsync(ws, layer, gridSet, z, ox, oy, blockBbox, styleId, stamp, persist, CancellationToken.None));
        // The render is bound to no caller's token, so one caller's cancel cannot fail the others;
        // the data sources' own timeouts end it. Every waiter removes this render's entry once it
        // finishes or the waiter stops waiting, so the next miss for this block after a failed or
        // incomplete render starts a fresh render.
        try { await task.WaitAsync(ct); } finally { _inflight.TryRemove(KeyValuePair.Create(blockKey, task)); }

        var cached = _cache.Get(tileKey);
        if (cached is not null) return cached;

        // The block left nothing in the cache (e.g. an incomplete render) — render this tile alone.
        return await _renderer.RenderAsync(new RenderRequest(ws, layer, TileBboxIn(blockBbox, z, x - ox, y - oy), TileSize, TileSize, styleId, "image/png"), ct);
    }

    private BoundingBox TileBboxIn(BoundingBox block, int z, int i, int j)
    {
        int per = PerAxisForZoom(z);
        double w = (block.MaxX - block.MinX) / per, h = (block.MaxY - block.MinY) / per;
        // Tile rows count down from the block's top edge (MaxY), so row j spans MaxY - h*(j+1) to
        // MaxY - h*j.
        return new BoundingBox(block.MinX + w * i, block.MaxY - h * (j + 1), block.MinX + w * (i + 1), block.MaxY - h * j, block.Srid);
    }

    private async Task RenderBlockAsync(string ws, string layer, string gridSet, int z, int ox, int oy, BoundingBox blockBbox, string styleId, long stamp, bool persist, CancellationToken ct)
    {
        // Waiting counts against the given token, so a cancelled render can abandon the queue
        // before it starts rendering.
        await BlockGate.WaitAsync(ct);
        try { await RenderBlockCoreAsync(ws, layer, gridSet, z, ox, oy, blockBbox, styleId, stamp, persist, ct); }
        finally { BlockGate.Release(); }
    }

    private async Task RenderBlockCoreAsync(string ws, string layer, string gridSet, int z, int ox, int oy, BoundingBox blockBbox, string styleId, long stamp, bool persist, CancellationToken ct)
    {
        int perAxis = PerAxisForZoom(z);
        int size = perAxis * TileSize;
        var req = new RenderRequest(ws, layer, blockBbox, size, size, styleId, "image/png");
        var swR = Stopwatch.StartNew();

        SKBitmap? fullBmp;
        if (_renderer is SkiaMapRenderer sk)
        {
            var (bmp, complete) = await sk.RenderToBitmapTracedAsync(req, ct);
            // An incomplete bitmap is neither sliced nor cached, so partial images never reach the
            // cache or the store.
            if (!complete) { bmp.Dispose(); _logger.LogDebug("metablock z{Z}/{Ox}/{Oy} incomplete ({Ws}/{Layer}); not cached.", z, ox, oy, ws, layer); return; }
            fullBmp = bmp;
        }
        else
        {
            var res = await _renderer.RenderAsync(req, ct);
            // Decode returns null on unreadable content; the null check below then ends the block
            // without caching anything.
            fullBmp = SKBitmap.Decode(res.Content);
        }
        swR.Stop();
        if (fullBmp is null) return;
        try
        {
            var swE = Stopwatch.StartNew();
            using var fullImg = SKImage.FromBitmap(fullBmp);
            // The raw pixel pointer stays valid only while fullBmp is alive, which is why disposal
            // waits until the parallel encode has finished.
            nint px = fullBmp.GetPixels();
            int pxLen = fullBmp.ByteCount, stride = fullBmp.RowBytes;
            // Encoding is the dominant cost, so the tiles are sliced and encoded in parallel.
            Parallel.For(0, perAxis * perAxis, EncodeOptions, idx =>
            {
                // Tiles are numbered row-major: with a 4-tile edge, idx 6 gives column 2 and row
                // 1.
                int i = idx % perAxis, j = idx / perAxis;
                byte[]? png = IndexedPng.TryEncode(px, pxLen, stride, i * TileSize, j * TileSize, TileSize, TileSize);
                // When the indexed-PNG path returns null, the tile is encoded as a normal PNG from
                // the image subset instead.
                if (png is null)
                {
                    using var sub = fullImg.Subset(new SKRectI(i * TileSize, j * TileSize, (i + 1) * TileSize, (j + 1) * TileSize));
                    if (sub is null) return;
                    using var tileData = sub.Encode(SKEncodedImageFormat.Png, _pngQuality);
                    png = tileData.ToArray();
                }
                string key = TileKey(ws, layer, gridSet, z, ox + i, oy + j, styleId, stamp);
                _cache.Set(key, new RenderResult(png, "image/png"));
                if (persist) _store.Set(ws, layer, gridSet, z, ox + i, oy + j, "image/png", styleId, stamp, png);
            });
            swE.Stop();
            _logger.LogInformation("metablock z{Z}/{Ox}/{Oy} per={Per} ({Sz}px): renderToBitmap={R}ms encode{N}={E}ms", z, ox, oy, perAxis, size, swR.ElapsedMilliseconds, perAxis * perAxis, swE.ElapsedMilliseconds);
        }
        finally { fullBmp.Dispose(); }
    }

    // "rtile|" scopes the keyspace of the shared render cache; the data stamp keeps tiles rendered before an edit
    // from being served after it.
    private static string TileKey(string ws, string layer, string gridSet, int z, int x, int y, string styleId, long stamp) => $"rtile|{ws}/{layer}@{stamp}|{gridSet}|{styleId}|{z}/{x}/{y}";
}
