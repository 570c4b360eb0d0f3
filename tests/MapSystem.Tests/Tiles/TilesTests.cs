/*
 * Runs the tile pipeline end to end on a host built by MapSystemFactory. InitializeAsync writes a
 * three-point shapefile into the factory's data directory and registers a workspace, a data store
 * and a published layer through ICatalogWriter; each test then resolves services from that same
 * container. The tests cover MVT encoding with two cache levels and hit counting, PNG rendering
 * into the raster store and its stamp rule, seed jobs sent through ISeedQueue and polled by
 * WaitForCompletionAsync, archive export and read-back, a Redis-backed hybrid cache, and grid set
 * arithmetic. xUnit creates a new instance for each test, so every test starts with its own
 * factory. The hybrid test disposes that factory, edits the shared settings dictionary and calls
 * InitializeAsync again.
 */
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Rendering;
using MapSystem.Tests.Support;
using MapSystem.Tiles;
using MapSystem.Tiles.Archives;
using MapSystem.Tiles.Cache;
using MapSystem.Tiles.Diagnostics;
using MapSystem.DataStores.Projection;
using MapSystem.Tiles.GridSets;
using MapSystem.Tiles.Seeding;
using Microsoft.Extensions.DependencyInjection;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.VectorTiles.Mapbox;
using SkiaSharp;
using StackExchange.Redis;
using Xunit;

namespace MapSystem.Tests.Tiles;

/// <summary>
/// Tile jobs through the program's start: workspace "tiles" with a Shapefile point layer "wells"
/// (w1 at 29,41; w2 at 30,40; w3 at 31,39), served as MVT and PNG tiles, cached, seeded, truncated
/// and packed into archives.
/// </summary>
public sealed class TilesTests : IAsyncLifetime
{
    /// <summary>
    /// Every TileRequest, store lookup and cache key in these tests is built from these two
    /// catalogue ids, which InitializeAsync registers.
    /// </summary>
    private const string Ws = "tiles", Layer = "wells";
    /// <summary>
    /// The wells are listed in name order. The MVT test sorts the decoded features by name and
    /// pairs them with this array through Zip, so the array must stay sorted by name.
    /// </summary>
    private static readonly (string Name, double Lon, double Lat)[] Wells = [("w1", 29, 41), ("w2", 30, 40), ("w3", 31, 39)];
    /// <summary>
    /// The layer extent and seed box in EPSG:4326, as min lon 28, min lat 38, max lon 32, max lat
    /// 42. It reaches one degree past the wells on every side.
    /// </summary>
    private static readonly BoundingBox Extent = new(28, 38, 32, 42, 4326);
    /// <summary>
    /// The same dictionary goes to each new MapSystemFactory. The hybrid test adds its Redis
    /// entries here before it rebuilds the factory.
    /// </summary>
    private readonly Dictionary<string, string?> _settings = new();
    /// <summary>
    /// Assigned in InitializeAsync. It is replaced when the hybrid test calls InitializeAsync a
    /// second time.
    /// </summary>
    private MapSystemFactory _factory = null!;

    private IServiceProvider Services => _factory.Services;

    public async Task InitializeAsync()
    {
        _factory = new MapSystemFactory(_settings);
        // The shapefile is written inside the factory's data directory. Its full path becomes the
        // data store's connection string below.
        var shp = Path.Combine(_factory.DataDirectory, "wells.shp");
        // Points are created in SRID 4326 and carry a single "name" attribute, which the MVT test
        // reads back.
        var wgs84 = new GeometryFactory(new PrecisionModel(), 4326);
        Shapefile.WriteAllFeatures(Wells.Select(w => new Feature(wgs84.CreatePoint(new Coordinate(w.Lon, w.Lat)),
            new AttributesTable { { "name", w.Name } })), shp);
        // The order matters: the workspace comes first, then the data store with id "shp", then
        // the layer that refers to that store id.
        var writer = Services.GetRequiredService<ICatalogWriter>();
        await writer.UpsertWorkspaceAsync(new Workspace { Id = Ws, Title = LocalizedText.Of("tr", "Karolar") });
        await writer.UpsertDataStoreAsync(Ws, new DataStoreConfig { Id = "shp", Kind = DataStoreKind.Shapefile, ConnectionString = shp });
        // The layer is Published with every protocol on, so tile, WMTS and seed paths all accept
        // it. Its Vector settings set AttributeMinZoom to 0, and the MVT test reads the name
        // attribute at z5.
        await writer.UpsertLayerAsync(Ws, new LayerConfig
        {
            Id = Layer, DataStoreId = "shp", SourceObject = "wells", GeometryType = "Point", Extent = Extent,
            Status = LayerStatus.Published, Protocols = ServiceProtocols.All, Vector = new VectorSettings { AttributeMinZoom = 0 },
        });
    }

    /// <summary>
    /// The hybrid test also calls this directly before it rebuilds the factory.
    /// </summary>
    public async Task DisposeAsync() => await _factory.DisposeAsync();

    /// <summary>The z5 tile that holds every well.</summary>
    private static TileRequest WellsTile()
    {
        // LngLatToTile's result is cast to int, which drops any fractional part and leaves the
        // column and row of the z5 tile.
        var (x, y) = TileMatrix.LngLatToTile(30, 40, 5);
        return new TileRequest(Ws, Layer, 5, (int)x, (int)y);
    }

    [Fact]
    public async Task MvtTileDecodesToTheLayersFeaturesAndTheSecondRequestIsACountedCacheHit()
    {
        var tiles = Services.GetRequiredService<ITileService>();
        var request = WellsTile();

        // The first request is produced fresh, not from cache, and comes back gzip-encoded. It is
        // decompressed before MapboxTileReader reads it. The reader takes the tile's x, y and z so
        // it can turn tile units back into degrees.
        var first = await tiles.GetTileAsync(request);
        Assert.False(first.FromCache);
        Assert.Equal("gzip", first.ContentEncoding);
        var tile = new MapboxTileReader().Read(new MemoryStream(TileGzip.Decompress(first.Content)),
            new NetTopologySuite.IO.VectorTiles.Tiles.Tile(request.X, request.Y, request.Z));
        var layer = Assert.Single(tile.Layers);
        Assert.Equal(Layer, layer.Name);
        // One tile unit at z5 is 11.25° / 4096 wide, so the decoded points sit within 0.01° of the source.
        var decoded = layer.Features.Select(f => ((string)f.Attributes["name"], f.Geometry.Coordinate)).OrderBy(f => f.Item1).ToList();
        // The names must match exactly. The coordinates then only have to fall within the 0.01°
        // tolerance.
        Assert.Equal(Wells.Select(w => w.Name), decoded.Select(d => d.Item1));
        foreach (var (w, d) in Wells.Zip(decoded))
            Assert.True(Math.Abs(w.Lon - d.Coordinate.X) < 0.01 && Math.Abs(w.Lat - d.Coordinate.Y) < 0.01, $"{w.Name} decoded at {d.Coordinate}");

        // The same request again must come from the cache with identical bytes.
        var second = await tiles.GetTileAsync(request);
        Assert.True(second.FromCache);
        Assert.Equal(first.Content, second.Content);
        // The SQLite level below the in-process one holds the tile too.
        Assert.Equal(first.Content, await Services.GetRequiredService<SqliteTileCache>().GetAsync(request));
        // The stats hold one entry, keyed "workspace:layer". Two requests with one hit give 1 / 2
        // × 100 = 50 percent.
        var stats = Assert.Single(Services.GetRequiredService<TileStats>().Snapshot());
        Assert.Equal(($"{Ws}:{Layer}", 2L, 1L, 50.0), (stats.Layer, stats.Requests, stats.CacheHits, stats.CacheHitPercent));
    }

    [Fact]
    public async Task RasterTileIsRenderedOnceIntoTheSqliteStoreAndServedFromIt()
    {
        var meta = Services.GetRequiredService<MetaTileRenderer>();
        var store = Services.GetRequiredService<IRasterTileStore>();
        var t = WellsTile();
        var block = GridSetRegistry.WebMercatorQuad.TileBounds(t.Z, t.X, t.Y);
        // The last argument of Get and Set is the layer stamp, as the next test shows. The store
        // is empty for stamp 1 before the render.
        Assert.Null(store.Get(Ws, Layer, "WebMercatorQuad", t.Z, t.X, t.Y, "image/png", null, 1));

        // With persist set to true, the meta renderer writes the PNG into the raster store. The
        // store must then return the exact rendered bytes.
        var rendered = await meta.GetTileAsync(Ws, Layer, t.Z, t.X, t.Y, block, null!, 1, default, "WebMercatorQuad", persist: true);

        Assert.Equal("image/png", rendered.ContentType);
        Assert.Equal(rendered.Content, store.Get(Ws, Layer, "WebMercatorQuad", t.Z, t.X, t.Y, "image/png", null, 1));
        var pyramid = Assert.Single(store.Describe(Ws, Layer));
        // Only "at least one" is checked, so the count does not depend on how many tiles a single
        // render stores.
        Assert.True(pyramid.TileCount >= 1);
    }

    [Fact]
    public void RasterTileOfAnOlderStampIsNotStoredOnceTheLayersStampMovedOn()
    {
        var store = Services.GetRequiredService<IRasterTileStore>();
        var t = WellsTile();
        byte[] tile = [1, 2, 3];
        // A render starts under stamp 1; before it ends, the layer changes to stamp 2, which empties the pyramid.
        Assert.Null(store.Get(Ws, Layer, "WebMercatorQuad", t.Z, t.X, t.Y, "image/png", null, 1));
        Assert.Null(store.Get(Ws, Layer, "WebMercatorQuad", t.Z, t.X, t.Y, "image/png", null, 2));

        // A tile set under stamp 1 stays invisible to a reader asking for stamp 2.
        store.Set(Ws, Layer, "WebMercatorQuad", t.Z, t.X, t.Y, "image/png", null, 1, tile);
        Assert.Null(store.Get(Ws, Layer, "WebMercatorQuad", t.Z, t.X, t.Y, "image/png", null, 2));

        // A tile set under the current stamp 2 reads back unchanged.
        store.Set(Ws, Layer, "WebMercatorQuad", t.Z, t.X, t.Y, "image/png", null, 2, tile);
        Assert.Equal(tile, store.Get(Ws, Layer, "WebMercatorQuad", t.Z, t.X, t.Y, "image/png", null, 2));
    }

    [Fact]
    public async Task SeedJobRunsThroughTheQueueToCompletionAndTruncateEmptiesTheLayersCache()
    {
        // The seed covers zooms 0 to 3 over the layer's extent. It runs in the background, so the
        // test polls its progress.
        var job = new SeedJob { WorkspaceId = Ws, LayerId = Layer, MinZoom = 0, MaxZoom = 3, Bbox = Extent };
        await Services.GetRequiredService<ISeedQueue>().EnqueueAsync(job);
        var progress = await WaitForCompletionAsync(job.JobId);
        Assert.Null(progress.Error);
        // The expected count is, for each zoom from 0 to 3, the inclusive column span times the
        // inclusive row span from TileMatrix.TileRange, summed. Done and Total must both equal it,
        // and Percent must be 100.
        var expected = Enumerable.Range(0, 4).Sum(z => { var r = TileMatrix.TileRange(Extent, z); return (r.Xmax - r.Xmin + 1) * (r.Ymax - r.Ymin + 1); });
        Assert.Equal((expected, expected, 100.0), (progress.Done, progress.Total, progress.Percent));

        var cache = Services.GetRequiredService<ITileCache>();
        // This z3 tile around lon 30, lat 40 lies inside the seeded range, so it must already be
        // cached.
        var z3 = TileMatrix.LngLatToTile(30, 40, 3);
        var seeded = new TileRequest(Ws, Layer, 3, (int)z3.X, (int)z3.Y);
        Assert.NotNull(await cache.GetAsync(seeded));

        // After invalidation neither the seeded z3 tile nor the z0 tile is cached. The next tile
        // service request is produced again rather than served from cache.
        await cache.InvalidateLayerAsync(Ws, Layer);
        Assert.Null(await cache.GetAsync(seeded));
        Assert.Null(await cache.GetAsync(new TileRequest(Ws, Layer, 0, 0, 0)));
        Assert.False((await Services.GetRequiredService<ITileService>().GetTileAsync(seeded)).FromCache);
    }

    [Fact]
    public async Task WmtsPngTilesAtZoomsZeroAndOneShowTheWellsAndASeedOfThoseZoomsStoresExactlyTheirTiles()
    {
        var client = _factory.CreateClient();
        // Decodes the WMTS PNG and passes if any pixel in the 20 × 20 window from px−10..px+9 and
        // py−10..py+9 is not fully transparent.
        async Task AssertWellsAround(string zRowCol, int px, int py)
        {
            using var tile = SKBitmap.Decode(await client.GetByteArrayAsync($"/wmts/rest/{Ws}:{Layer}/default/WebMercatorQuad/{zRowCol}.png"));
            Assert.Contains(Enumerable.Range(px - 10, 20).SelectMany(x => Enumerable.Range(py - 10, 20).Select(y => tile.GetPixel(x, y))), c => c.Alpha > 0);
        }
        // The wells (lon 29..31, lat 39..41) fall around pixel (149, 97) of the z0 tile, rendered here by WMTS.
        await AssertWellsAround("0/0/0", 149, 97);

        // A world seed of zooms 0 and 1 in PNG only makes 1 + 4 = 5 tiles, and the store's single
        // pyramid must report exactly that count.
        var job = new SeedJob { WorkspaceId = Ws, LayerId = Layer, MinZoom = 0, MaxZoom = 1, Bbox = BoundingBox.World, Formats = ["png"] };
        await Services.GetRequiredService<ISeedQueue>().EnqueueAsync(job);
        Assert.Null((await WaitForCompletionAsync(job.JobId)).Error);
        Assert.Equal(5, Assert.Single(Services.GetRequiredService<IRasterTileStore>().Describe(Ws, Layer)).TileCount);
        // ... and around pixel (43, 194) of z1 row 0 column 1, rendered by the seed.
        await AssertWellsAround("1/0/1", 43, 194);
    }

    [Fact]
    public async Task SeedJobOverTheTileCapIsRefusedWithoutRendering()
    {
        // The world from z0 to z14 is the sum of 4^z, which is (4^15 − 1) / 3 ≈ 358 million tiles.
        // The job must finish with a "too large" error, Done 0, and not even the z0 tile cached.
        var job = new SeedJob { WorkspaceId = Ws, LayerId = Layer, MinZoom = 0, MaxZoom = 14, Bbox = BoundingBox.World };
        await Services.GetRequiredService<ISeedQueue>().EnqueueAsync(job);
        var progress = await WaitForCompletionAsync(job.JobId);
        Assert.Equal(0, progress.Done);
        Assert.Contains("too large", progress.Error);
        Assert.Null(await Services.GetRequiredService<ITileCache>().GetAsync(new TileRequest(Ws, Layer, 0, 0, 0)));
    }

    [Fact]
    public async Task PmTilesAndMbTilesArchivesWrittenFromCachedTilesReadBackTileForTile()
    {
        // Every zoom from 0 to 6 over the extent is seeded first, so the loop below can demand
        // that every tile is in cache.
        var job = new SeedJob { WorkspaceId = Ws, LayerId = Layer, MinZoom = 0, MaxZoom = 6, Bbox = Extent };
        await Services.GetRequiredService<ISeedQueue>().EnqueueAsync(job);
        Assert.Null((await WaitForCompletionAsync(job.JobId)).Error);

        var cache = Services.GetRequiredService<ITileCache>();
        var cached = new List<(TileRequest Tile, byte[] Bytes)>();
        using var writer = new PmTilesWriter();
        // Each cached tile is recorded for the later comparisons and added to the PMTiles writer
        // under the same z, x and y.
        for (var z = 0; z <= 6; z++)
        {
            var (x0, y0, x1, y1) = TileMatrix.TileRange(Extent, z);
            for (var x = x0; x <= x1; x++)
                for (var y = y0; y <= y1; y++)
                {
                    var tile = new TileRequest(Ws, Layer, z, (int)x, (int)y);
                    var bytes = await cache.GetAsync(tile);
                    Assert.NotNull(bytes);
                    cached.Add((tile, bytes));
                    writer.AddTile(z, (int)x, (int)y, bytes);
                }
        }
        var pmtiles = Path.Combine(_factory.DataDirectory, "wells.pmtiles");
        // WriteTo takes the archive name, the layer names and the bounds as (minX, minY, maxX,
        // maxY). The file is closed by the await using before TileArchives.Open reads it.
        await using (var file = File.Create(pmtiles))
            writer.WriteTo(file, Layer, [Layer], (Extent.MinX, Extent.MinY, Extent.MaxX, Extent.MaxY));
        // The layer's SQLite cache file is itself the MBTiles archive.
        var mbtiles = Services.GetRequiredService<SqliteTileCache>().FilePathFor(Ws, Layer);

        using var pm = TileArchives.Open(pmtiles);
        using var mb = TileArchives.Open(mbtiles);
        // Both sides go through MaybeGunzip, so a tile matches whether an archive keeps it
        // compressed or raw.
        foreach (var (tile, bytes) in cached)
        {
            var raw = TileArchives.MaybeGunzip(bytes);
            Assert.Equal(raw, TileArchives.MaybeGunzip(await pm.GetTileAsync(tile.Z, tile.X, tile.Y)));
            Assert.Equal(raw, TileArchives.MaybeGunzip(await mb.GetTileAsync(tile.Z, tile.X, tile.Y)));
        }
        // A tile at z7, beyond the packed zooms, reads back as an empty array from both archives.
        Assert.Empty(await pm.GetTileAsync(7, 0, 0));
        Assert.Empty(await mb.GetTileAsync(7, 0, 0));

        // A layer backed by the archive serves its tiles from it.
        await Services.GetRequiredService<ICatalogWriter>().UpsertLayerAsync(Ws, new LayerConfig
        {
            Id = "packed", DataStoreId = "shp", TileArchivePath = pmtiles, Status = LayerStatus.Published, Protocols = ServiceProtocols.All,
        });
        // The last cached tile with content is used, and only its z, x and y are reused for the
        // packed layer. The bodies are compared after gzip decompression.
        var (t, b) = cached.Last(c => c.Bytes.Length > 0);
        var served = await Services.GetRequiredService<ITileService>().GetTileAsync(t with { LayerId = "packed" });
        Assert.Equal(TileGzip.Decompress(b), TileGzip.Decompress(served.Content));
    }

    [Fact]
    public async Task HybridProviderKeepsTilesInRedisBetweenTheInProcessAndSqliteLevels()
    {
        // Eight hex characters of a new Guid give each run its own key prefix on the shared Redis
        // server.
        var prefix = "tiles-test-" + Guid.NewGuid().ToString("N")[..8];
        // The first factory is disposed before the settings change. InitializeAsync then builds a
        // new factory that reads them, and writes the shapefile and catalogue again.
        await _factory.DisposeAsync();
        _settings["MapSystem:Redis"] = TestEnv.Redis;
        _settings["MapSystem:RedisKeyPrefix"] = prefix;
        _settings["MapSystem:Tiles:CacheProvider"] = "hybrid";
        await InitializeAsync();

        var request = WellsTile();
        var produced = await Services.GetRequiredService<ITileService>().GetTileAsync(request);
        var redis = Services.GetRequiredService<IConnectionMultiplexer>().GetDatabase();
        // Each layer's tiles are kept in one Redis hash under "prefix:tiles:ws/layer". The field
        // name is the request's ToString().
        var key = $"{prefix}:tiles:{Ws}/{Layer}";
        Assert.Equal(produced.Content, (byte[])(await redis.HashGetAsync(key, request.ToString()))!);

        // Invalidation removes the whole Redis hash and the SQLite copy as well.
        await Services.GetRequiredService<ITileCache>().InvalidateLayerAsync(Ws, Layer);
        Assert.False(await redis.KeyExistsAsync(key));
        Assert.Null(await Services.GetRequiredService<SqliteTileCache>().GetAsync(request));
    }

    [Fact]
    public void WellKnownGridSetsResolveAndACustomOneComputesItsTileMatrix()
    {
        // Alias and case checks: EPSG:900913 maps to WebMercatorQuad, the CRS84 URN maps to
        // WorldCrs84Quad, and a lower-case id still resolves. An unknown id gives null from Find,
        // while Resolve falls back to Default.
        Assert.Same(GridSetRegistry.WebMercatorQuad, GridSetRegistry.Find("EPSG:900913"));
        Assert.Same(GridSetRegistry.WorldCrs84Quad, GridSetRegistry.Find("urn:ogc:def:crs:OGC:1.3:CRS84"));
        Assert.Same(GridSetRegistry.WorldMercatorWgs84Quad, GridSetRegistry.Find("worldmercatorwgs84quad"));
        Assert.Null(GridSetRegistry.Find("no-such-grid"));
        Assert.Same(GridSetRegistry.Default, GridSetRegistry.Resolve("no-such-grid"));
        // WorldCrs84Quad is twice as wide as it is tall, 4 × 2 tiles at level 1.
        Assert.Equal((4L, 2L), (GridSetRegistry.WorldCrs84Quad.MatrixWidth(1), GridSetRegistry.WorldCrs84Quad.MatrixHeight(1)));

        // UTM 35N: a square grid over the zone's projected area, one tile at level 0, doubling per level.
        var utm = GridSetRegistry.Find("EPSG:32635");
        Assert.NotNull(utm);
        Assert.Equal(("EPSG:32635", 32635, 1L, 8L), (utm.Id, utm.Srid, utm.MatrixWidth(0), utm.MatrixWidth(3)));
        Assert.Equal(utm.MaxX - utm.MinX, utm.MaxY - utm.MinY, 6);
        // At level 3 there are 8 tiles across, so resolution = width / (8 × 256 px).
        Assert.Equal((utm.MaxX - utm.MinX) / (8 * 256), utm.Resolution(3), 6);
        // Column 7, row 7 is the last tile at level 3. Its MaxX and MinY equal the grid's own, so
        // rows count downward from the top edge.
        var corner = utm.TileBounds(3, 7, 7);
        Assert.Equal((utm.MaxX, utm.MinY), (corner.MaxX, corner.MinY));
        Assert.True(utm.IsValid(3, 7, 7));
        // Column 8 lies past the valid 0..7 range at level 3.
        Assert.False(utm.IsValid(3, 8, 0));
        Assert.Contains(GridSetRegistry.Selectable(), o => o is { Id: "EPSG:32635", WellKnown: false });

        // A WGS84 extent is projected into the grid's CRS: a small box at 28.5 E, 39 N falls in the tile of its UTM coordinates.
        Assert.True(CoordinateTransformer.TryTransformPoint(28.5, 39, CrsRegistry.WktForEpsg(4326), CrsRegistry.WktForEpsg(32635), out var ux, out var uy));
        long col = (long)Math.Floor((ux - utm.MinX) / (utm.Resolution(5) * 256)), row = (long)Math.Floor((utm.MaxY - uy) / (utm.Resolution(5) * 256));
        Assert.Equal((col, row, col, row), utm.TileRange(new BoundingBox(28.49, 38.99, 28.51, 39.01), 5));
    }

    private async Task<SeedProgress> WaitForCompletionAsync(string jobId)
    {
        var store = Services.GetRequiredService<ISeedProgressStore>();
        // 300 polls at 100 ms each allow about 30 seconds before a TimeoutException.
        for (var i = 0; i < 300; i++)
        {
            // Returns as soon as Completed is true, whether or not Error is set. Callers check
            // Error themselves.
            if (await store.GetAsync(jobId) is { Completed: true } done) return done;
            await Task.Delay(100);
        }
        throw new TimeoutException($"seed job {jobId} did not complete");
    }
}
