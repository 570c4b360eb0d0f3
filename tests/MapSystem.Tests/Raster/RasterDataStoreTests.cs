/*
 * Writes a 20×10 raster in three forms into a per-test temp directory: a GeoTIFF, a PNG with a
 * world file and .prj, and a bare PNG. The tests then open these files through Stores.Open and
 * through the two raster engines. They check discovery, WGS84 extent, window reads with their
 * off-raster part, coverage description and GeoTIFF extraction, the CRS catalog, 4326 to 3857
 * reprojection, and the failures reported for unplaced, missing or unopenable files. Write builds
 * each file on demand, and Dispose removes the directory.
 */
using MapSystem.Core.Domain;
using MapSystem.DataStores.Files;
using MapSystem.DataStores.Files.Raster;
using MapSystem.DataStores.Files.Raster.Gdal;
using MapSystem.DataStores.Projection;
using MapSystem.Tests.DataStores;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace MapSystem.Tests.Raster;

/// <summary>
/// GeoTIFF and world-file rasters through RasterDataStore as the program's DataStoreRegistry
/// opens them (the GDAL engine, libgdal32) and through the managed engine; coverages; CRS.
/// </summary>
public sealed class RasterDataStoreTests : IDisposable
{
    // The rasters are 20×10 pixels over this area: the west half red, the east half blue.
    private static readonly BoundingBox Area = new(10, 40, 30, 50, 4326);
    // Reaches 10° west of the raster: the first third of a 30-pixel tile lies outside it.
    private static readonly BoundingBox Window = new(0, 40, 30, 50, 4326);
    /// <summary>
    /// Each colour is four bytes in RGBA order, with alpha 255 for opaque.
    /// </summary>
    private static readonly byte[] Red = { 255, 0, 0, 255 }, Blue = { 0, 0, 255, 255 };

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("raster-test-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static byte[] Pixels()
    {
        // 20×10 pixels at 4 bytes each gives 800 bytes, stored row by row.
        var rgba = new byte[20 * 10 * 4];
        for (int i = 0; i < 200; i++)
            (i % 20 < 10 ? Red : Blue).CopyTo(rgba, i * 4);
        return rgba;
    }

    /// <summary>a.tif: GeoTIFF (EPSG:4326); b.png: PNG with world file and .prj; c.png: PNG alone.</summary>
    private string Write(string name)
    {
        var path = Path.Combine(_dir, name);
        if (name.EndsWith(".tif"))
            File.WriteAllBytes(path, GeoTiffWriter.Write(Pixels(), 20, 10, Area, 4326));
        else
        {
            using (var img = Image.LoadPixelData<Rgba32>(Pixels(), 20, 10))
                img.SaveAsPng(path);
            // Only b.png is placed. A pixel size of 1 and -1 with the top-left centre at (10.5,
            // 49.5) puts the corner at (10, 50), and 20×10 pixels then reach (30, 40), exactly
            // Area.
            if (name == "b.png")
            {
                // World files name the centre of the top-left pixel.
                File.WriteAllLines(Path.ChangeExtension(path, ".pgw"), new[] { "1", "0", "0", "-1", "10.5", "49.5" });
                File.WriteAllText(Path.ChangeExtension(path, ".prj"), CoordinateTransformer.Wgs84Wkt);
            }
        }
        return path;
    }

    /// <summary>
    /// The Cog kind is used for every file here, whatever its extension.
    /// </summary>
    private static RasterDataStore Open(string path) => (RasterDataStore)Stores.Open(DataStoreKind.Cog, path);

    /// <summary>
    /// A null declaredEpsg leaves the layer to whatever CRS the file itself yields.
    /// </summary>
    private static LayerConfig Layer(int? declaredEpsg = null) => new()
    {
        Id = "raster", DataStoreId = "test", Kind = LayerKind.Raster,
        Raster = new RasterSettings { DeclaredEpsg = declaredEpsg },
    };

    private static void AssertArea(BoundingBox? extent)
    {
        Assert.NotNull(extent);
        var e = extent.Value;
        // Rounding to 9 decimals absorbs floating error from the transform to WGS84.
        Assert.Equal((10d, 40d, 30d, 50d), (Math.Round(e.MinX, 9), Math.Round(e.MinY, 9), Math.Round(e.MaxX, 9), Math.Round(e.MaxY, 9)));
    }

    /// <summary>
    /// The byte offset is (y × width + x) × 4; for example pixel (14, 5) of a 30-wide tile starts
    /// at byte 656.
    /// </summary>
    private static byte[] Pixel(RasterTile tile, int x, int y) => tile.Rgba.AsSpan((y * tile.Width + x) * 4, 4).ToArray();

    /// <summary>
    /// Window spans 30° over 30 pixels, so 1° per pixel. Pixel x = 5 lies at lon 5, outside the
    /// raster, so it is transparent. x = 14 lies at lon 14, inside the red half (10–20). x = 25
    /// lies at lon 25, inside the blue half.
    /// </summary>
    private static void AssertWindow(RasterTile? tile)
    {
        Assert.NotNull(tile);
        Assert.Equal((30, 10, 30 * 10 * 4), (tile.Width, tile.Height, tile.Rgba.Length));
        Assert.Equal(0, Pixel(tile, 5, 5)[3]);
        Assert.Equal(Red, Pixel(tile, 14, 5));
        Assert.Equal(Blue, Pixel(tile, 25, 5));
    }

    [Theory]
    [InlineData("a.tif", 4326)]
    // GDAL reads no .prj beside a PNG: the layer's declared EPSG places it.
    [InlineData("b.png", null)]
    public async Task Raster_is_inspected_located_and_read_through_the_registry(string name, int? discoveredSrid)
    {
        await using var store = Open(Write(name));
        // b.png reports no SRID, so its layer declares 4326; a.tif's layer declares nothing.
        var layer = Layer(discoveredSrid is null ? 4326 : null);

        Assert.True(await store.TestConnectionAsync());
        var discovered = Assert.Single(await store.DiscoverLayersAsync());
        Assert.Equal((Path.GetFileNameWithoutExtension(name), discoveredSrid), (discovered.Name, discovered.Srid));
        // The note gives the engine, the pixel size and a band count of 4.
        Assert.StartsWith("GDAL · 20×10 · 4 ", discovered.Note);
        AssertArea(store.GetWgs84Extent(layer));
        AssertWindow(store.ReadWindow(layer, Window, 30, 10));
    }

    [Theory]
    [InlineData("a.tif", 4326)]
    [InlineData("b.png", null)]
    public void Raster_is_inspected_located_and_read_through_the_managed_engine(string name, int? epsg)
    {
        var path = Write(name);
        var engine = new ManagedRasterEngine();

        var checks = engine.Inspect(path);
        // For b.png the managed engine reports a CRS, taken from the .prj, but no EPSG code.
        Assert.Equal((true, 20, 10, true, epsg), (checks.Ok, checks.Width, checks.Height, checks.HasCrs, checks.Epsg));
        AssertArea(engine.Wgs84Extent(path));
        AssertWindow(engine.ReadWindow(path, Window, 30, 10));
        // A Web Mercator window over the raster is reprojected: the west half stays red.
        var merc = new BoundingBox(RasterCrs.LonToMercX(10), RasterCrs.LatToMercY(40), RasterCrs.LonToMercX(30), RasterCrs.LatToMercY(50), 3857);
        // Web Mercator x is linear in longitude, so 8 columns over 20° give 2.5° each. Column 3
        // covers lon 17.5–20 and is red; column 4 covers 20–22.5 and is blue.
        var tile = engine.ReadWindow(path, merc, 8, 4)!;
        Assert.Equal(Red, Pixel(tile, 3, 2));
        Assert.Equal(Blue, Pixel(tile, 4, 2));
    }

    [Fact]
    public async Task Coverage_is_described_and_a_subset_extracted()
    {
        await using var store = Open(Write("a.tif"));
        var layer = Layer();

        var info = store.DescribeCoverage(layer)!;
        Assert.Equal((20, 10, 4326, true), (info.Width, info.Height, info.Epsg, info.Geographic));
        // This uses GDAL's geotransform order: origin x, pixel width, rotation, origin y,
        // rotation, then pixel height, which is negative because rows run south.
        Assert.Equal(new[] { 10d, 1, 0, 50, 0, -1 }, info.GeoTransform);
        Assert.Equal(4, info.Bands.Count);
        Assert.All(info.Bands, b => Assert.Equal("Byte", b.DataType));

        // The west half as GeoTIFF: 10×10 red pixels tied at (10, 50).
        var west = store.ReadCoverage(layer, new CoverageRequest(new BoundingBox(10, 40, 20, 50, 4326), null, null, null))!;
        var tags = TiffTags.Read(new MemoryStream(west));
        Assert.Equal((10, 10, 4326), (tags.Width, tags.Height, tags.Epsg));
        // Elements 3 and 4 of a GeoTIFF ModelTiepoint are the model X and Y tied to the raster
        // point in elements 0–2.
        Assert.Equal(new[] { 10d, 50 }, tags.Tiepoint![3..5]);
        using (var img = Image.Load<Rgba32>(west))
            Assert.Equal(new Rgba32(255, 0, 0, 255), img[9, 9]);

        // Size and output CRS: 16 pixels wide in EPSG:3857.
        var merc = TiffTags.Read(new MemoryStream(store.ReadCoverage(layer, new CoverageRequest(null, 16, null, 3857))!));
        Assert.Equal((16, 3857), (merc.Width, merc.Epsg));
    }

    [Fact]
    public void Crs_catalog_lists_epsg_codes_and_a_point_is_reprojected_between_4326_and_3857()
    {
        // GDAL's PROJ database, not the built-in list of about 170 codes.
        Assert.True(CrsCatalog.All.Count > 1000);
        Assert.Contains(CrsCatalog.All, c => c is { Epsg: 4326, Geographic: true });
        // 3857 is a projected CRS with a recorded area of use.
        Assert.Equal((false, true), (CrsCatalog.Find(3857)!.Value.Geographic, CrsCatalog.Find(3857)!.Value.HasArea));

        string wgs84 = CrsRegistry.WktForEpsg(4326), webMercator = CrsRegistry.WktForEpsg(3857);
        Assert.True(CoordinateTransformer.TryTransformPoint(10, 50, wgs84, webMercator, out var x, out var y));
        // 10° E and 50° N on the 6378137 m sphere give x = 6378137 × 10π/180 ≈ 1113194.908 and y =
        // R·ln tan(45° + 25°) ≈ 6446275.841.
        Assert.Equal(1113194.908, x, 3);
        Assert.Equal(6446275.841, y, 3);
        Assert.True(CoordinateTransformer.TryTransformPoint(x, y, webMercator, wgs84, out var lon, out var lat));
        // The inverse transform must return the start point to 9 decimals.
        Assert.Equal((10d, 50d), (Math.Round(lon, 9), Math.Round(lat, 9)));
    }

    [Fact]
    public async Task Raster_without_georeference_has_no_extent_and_says_why()
    {
        // c.png has neither a world file nor a .prj.
        var path = Write("c.png");
        await using var store = Open(path);

        Assert.True(await store.TestConnectionAsync());
        // Connection and discovery still succeed: the layer is listed, but without an SRID or an
        // extent.
        Assert.Null(Assert.Single(await store.DiscoverLayersAsync()).Srid);
        Assert.Null(store.GetWgs84Extent(Layer()));
        var gdal = new GdalRasterEngine().Inspect(path);
        // Inspect called on GDAL directly reports failure, no CRS and no georeference, along with
        // a message.
        Assert.Equal((false, false, false), (gdal.Ok, gdal.HasCrs, gdal.HasGeoreference));
        Assert.NotNull(gdal.Message);

        var managed = new ManagedRasterEngine();
        Assert.Equal((false, false), (managed.Inspect(path).Ok, managed.Inspect(path).HasCrs));
        Assert.NotNull(managed.Inspect(path).Message);
        Assert.Null(managed.Wgs84Extent(path));

        // A missing file is a plain failure; a licensed format that nothing opens says what it needs.
        await using var missing = Open(Path.Combine(_dir, "missing.tif"));
        // A missing file makes TestConnectionAsync return false rather than throw.
        Assert.False(await missing.TestConnectionAsync());
        var ecw = Path.Combine(_dir, "d.ecw");
        // 16 zero bytes under an .ecw name are enough for the store to reach its licensed-format
        // path.
        File.WriteAllBytes(ecw, new byte[16]);
        await using var licensed = Open(ecw);
        var ex = await Assert.ThrowsAsync<NotSupportedException>(() => licensed.TestConnectionAsync());
        // The exception message names the GDAL plugin directory.
        Assert.Contains(GdalEnvironment.PluginDirectory, ex.Message);
    }
}
