/*
 * RenderCatalog writes two Shapefiles into the factory's data directory. It registers them as
 * published layers with one style and shares that catalog across every RenderTests test. The tests
 * decode the PNG results and check pixels at computed positions: style fills and the rule fill,
 * the background colour, render-cache hits and misses, and how a meta-tile block is cut into
 * cached tiles.
 */
using System.Text.Json;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Rendering;
using MapSystem.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using SkiaSharp;
using Xunit;

namespace MapSystem.Tests.Rendering;

/// <summary>
/// A workspace with two Shapefile layers (polygons "areas": a lake and a field; points "wells") and
/// one style: green fill, black outline, blue points, and a rule that fills kind = 'lake' red.
/// </summary>
public sealed class RenderCatalog : IAsyncLifetime
{
    public const string Ws = "render";
    public MapSystemFactory Factory { get; } = new();
    public IServiceProvider Services => Factory.Services;

    public async Task InitializeAsync()
    {
        // SRID 4326, so coordinates are longitude and latitude in degrees.
        var gf = new GeometryFactory(new PrecisionModel(), 4326);
        // The fifth point repeats the first because a polygon ring must be closed.
        Polygon Square(double x0, double y0, double x1, double y1) => gf.CreatePolygon(
            [new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1), new(x0, y0)]);
        var areas = Path.Combine(Factory.DataDirectory, "areas.shp");
        var wells = Path.Combine(Factory.DataDirectory, "wells.shp");
        Shapefile.WriteAllFeatures(
            [new Feature(Square(2, 2, 20, 20), new AttributesTable { { "kind", "lake" } }),
             new Feature(Square(28, 28, 40, 40), new AttributesTable { { "kind", "field" } })], areas);
        Shapefile.WriteAllFeatures([new Feature(gf.CreatePoint(new Coordinate(25, 25)), new AttributesTable { { "kind", "well" } })], wells);

        var style = new MapStyle
        {
            Fill = new FillSymbolizer { Color = "#00ff00", Opacity = 1 },
            Line = new LineSymbolizer { Color = "#000000", Width = 2 },
            Point = new PointSymbolizer { Color = "#0000ff", Radius = 5 },
            Rules = [new StyleRule { Filter = "kind = 'lake'", Fill = new FillSymbolizer { Color = "#ff0000", Opacity = 1 } }],
        };
        // Each layer's data store, source object and id share one name, and all layers use style
        // "s".
        LayerConfig Layer(string id, string geometryType) => new()
        {
            Id = id, DataStoreId = id, SourceObject = id, GeometryType = geometryType,
            Status = LayerStatus.Published, DefaultStyleId = "s",
        };
        await Services.GetRequiredService<ICatalogWriter>().UpsertWorkspaceAsync(new Workspace
        {
            Id = Ws,
            DataStores =
            [
                new DataStoreConfig { Id = "areas", Kind = DataStoreKind.Shapefile, ConnectionString = areas },
                new DataStoreConfig { Id = "wells", Kind = DataStoreKind.Shapefile, ConnectionString = wells },
            ],
            Layers = [Layer("areas", "POLYGON"), Layer("wells", "POINT")],
            Styles = [new StyleConfig { Id = "s", Definition = JsonSerializer.Serialize(style, JsonSerializerOptions.Web) }],
        });
    }

    public Task DisposeAsync()
    {
        // Disposing the factory stops the program once every test in the class has run.
        Factory.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>The renderer, the meta-tile cutter and the render cache through the program's registrations.</summary>
public sealed class RenderTests(RenderCatalog catalog) : IClassFixture<RenderCatalog>
{
    /// <summary>
    /// At 100 pixels, 0..50 is 0.5° per pixel. Pixel (x, y) is at lon x/2 and lat 50 − y/2; for
    /// example (22, 78) lies at 11, 11, inside the lake.
    /// </summary>
    private static readonly BoundingBox Bbox = new(0, 0, 50, 50);
    private IMapRenderer Renderer => catalog.Services.GetRequiredService<IMapRenderer>();

    private static SKBitmap Decode(RenderResult r)
    {
        Assert.Equal("image/png", r.ContentType);
        return SKBitmap.Decode(r.Content);
    }

    [Fact]
    public async Task Vector_layer_renders_styled_features_where_they_lie_and_background_elsewhere()
    {
        using var polygons = Decode(await Renderer.RenderAsync(
            new RenderRequest(RenderCatalog.Ws, "areas", Bbox, 100, 100, null, "image/png", false, null, null, 0xFFFFFF00)));
        Assert.Equal((100, 100), (polygons.Width, polygons.Height));
        Assert.Equal(SKColors.Red, polygons.GetPixel(22, 78));     // lake: the rule's fill
        Assert.Equal(SKColors.Lime, polygons.GetPixel(74, 26));    // field: the base fill
        var edge = polygons.GetPixel(56, 26);                      // field's west edge: the black outline
        Assert.True(edge.Red < 80 && edge.Green < 80, edge.ToString());
        Assert.Equal(SKColors.Yellow, polygons.GetPixel(74, 78));  // background colour
        Assert.Equal(SKColors.Yellow, polygons.GetPixel(22, 26));

        using var points = Decode(await Renderer.RenderAsync(new RenderRequest(RenderCatalog.Ws, "wells", Bbox, 100, 100)));
        // The well at (25, 25) falls on pixel (50, 50). Pixel (50, 40) is 10 pixels away, outside
        // the 5-pixel radius.
        Assert.Equal(SKColors.Blue, points.GetPixel(50, 50));
        Assert.Equal(0, points.GetPixel(50, 40).Alpha);            // transparent background
    }

    [Fact]
    public async Task Render_cache_returns_the_second_identical_request_without_rendering()
    {
        // At 64 pixels over 0..40, pixel (18, 46) lies at lon 11.25 and lat 11.25, inside the
        // lake.
        var request = new RenderRequest(RenderCatalog.Ws, "areas", new BoundingBox(0, 0, 40, 40), 64, 64, "s");

        var first = await Renderer.RenderAsync(request);
        // with { } makes a separate request with equal values, so Assert.Same shows the cached
        // result came back.
        var second = await Renderer.RenderAsync(request with { });
        // An inline style replaces style "s" and the lake's red rule with it, so the lake turns
        // blue.
        var inline = await Renderer.RenderAsync(request with { InlineStyleJson = """{"fill":{"color":"#0000ff","opacity":1}}""" });

        Assert.Same(first, second);
        Assert.NotSame(first, inline);
        using var inlineBitmap = Decode(inline);
        Assert.Equal(SKColors.Blue, inlineBitmap.GetPixel(18, 46));
    }

    [Fact]
    public async Task Unknown_layer_gives_an_uncached_blank_image()
    {
        var request = new RenderRequest(RenderCatalog.Ws, "missing", Bbox, 64, 32);

        var first = await Renderer.RenderAsync(request);
        var second = await Renderer.RenderAsync(request);

        using var bitmap = Decode(first);
        Assert.Equal((64, 32), (bitmap.Width, bitmap.Height));
        Assert.All(bitmap.Pixels, p => Assert.Equal(0, p.Alpha));
        // NotSame shows that the blank image for an unknown layer was rendered again, not cached.
        Assert.NotSame(first, second);
    }

    [Fact]
    public async Task Meta_tile_renderer_cuts_the_block_into_cached_tiles()
    {
        var meta = catalog.Services.GetRequiredService<MetaTileRenderer>();
        var cache = catalog.Services.GetRequiredService<IRenderCache>();
        // Zoom 3 has 8×8 tiles, so x 4..7 and y 0..3 are the east half of the world north of the
        // equator.
        const int z = 3;
        // Block of the 4×4 tiles x 4..7, y 0..3 at zoom 3: lon 0..180, north of the equator.
        var world = BoundingBox.WebMercatorWorld;
        var block = new BoundingBox(0, 0, world.MaxX, world.MaxY, 3857);

        // Only tile 5/2 is asked for. The 7 reappears in each cache key after the layer name.
        var tile = await meta.GetTileAsync(RenderCatalog.Ws, "areas", z, 5, 2, block, "s", 7, default, persist: false);

        using var empty = Decode(tile);
        Assert.Equal((256, 256), (empty.Width, empty.Height));
        // Tile 5/2 covers lon 45–90, where there are no features.
        Assert.All(empty.Pixels, p => Assert.Equal(0, p.Alpha));   // tile 5/2 holds no feature
        // One call cuts and caches all 16 tiles of the block.
        for (var x = 4; x < 8; x++)
            for (var y = 0; y < 4; y++)
                Assert.NotNull(cache.Get($"rtile|{RenderCatalog.Ws}/areas@7|WebMercatorQuad|s|{z}/{x}/{y}"));
        // Tile 4/3 (lon 0..45, lat 0..41) holds the lake and the field, cut from the same block as a palette PNG.
        var cut = cache.Get($"rtile|{RenderCatalog.Ws}/areas@7|WebMercatorQuad|s|{z}/4/3")!;
        // In a PNG, byte 25 is the IHDR colour type, and 3 means palette.
        Assert.Equal(3, cut.Content[25]);
        using var bitmap = Decode(cut);
        // Each of the 8 rows spans 2·MaxY/8 = MaxY/4 of Mercator y, so row 3 runs from 0 up to
        // tileTop.
        var tileTop = world.MaxY / 4;
        (int X, int Y) Px(double lon, double lat) => ((int)(lon / 45 * 256), (int)((tileTop - RenderMath.LatToMercY(lat)) / tileTop * 256));
        var lake = Px(11, 11);
        var field = Px(37, 37);
        Assert.Equal(SKColors.Red, bitmap.GetPixel(lake.X, lake.Y));
        Assert.Equal(SKColors.Lime, bitmap.GetPixel(field.X, field.Y));
        // Lon 24, lat 24 lies between the lake (to 20) and the field (from 28), so the pixel there
        // is transparent.
        var outside = Px(24, 24);
        Assert.Equal(0, bitmap.GetPixel(outside.X, outside.Y).Alpha);
    }
}
