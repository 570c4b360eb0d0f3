/*
 * Tests the GeoPackage and Shapefile data stores against files written into a temporary directory
 * that belongs to one test instance; Dispose deletes it with its contents. WriteGeoPackage builds
 * a minimal GeoPackage by hand through SQLite: the two gpkg metadata tables, one feature table and
 * an R-tree whose rows share each feature's rowid. Shapefiles are written with NetTopologySuite's
 * Shapefile writer. Each test opens a store with Stores.Open, discovers its single layer, turns it
 * into a layer config with Stores.Layer and queries it through Stores.ListAsync. The tests check
 * bounding-box hits, attribute types, extents, the MaxFeatures cap and the answers for missing or
 * invalid files.
 */
using MapSystem.Core.Domain;
using MapSystem.DataStores.Abstractions;
using Microsoft.Data.Sqlite;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using NetTopologySuite.IO.Esri;
using Xunit;

namespace MapSystem.Tests.DataStores;

/// <summary>GeoPackage and Shapefile stores on small files each test writes.</summary>
public sealed class FileDataStoreTests : IDisposable
{
    /// <summary>
    /// Geometry factory stamped with SRID 4326, so the test geometries are in WGS 84
    /// longitude/latitude degrees.
    /// </summary>
    private static readonly GeometryFactory Wgs84 = new(new PrecisionModel(), 4326);
    /// <summary>
    /// Created per instance, and xUnit builds one instance per test, so tests never share files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("mapsystem-vector-").FullName;

    /// <summary>
    /// Recursive delete of the directory, run after each test.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Builds a line from flat x,y pairs: Line(10, 40, 11, 41) has the points (10,40) and (11,41).
    /// An odd trailing value is dropped by the integer division.
    /// </summary>
    private static LineString Line(params double[] xy) =>
        Wgs84.CreateLineString(Enumerable.Range(0, xy.Length / 2).Select(i => new Coordinate(xy[2 * i], xy[2 * i + 1])).ToArray());

    /// <summary>A GeoPackage with one feature table "roads" and its R-tree index, as GDAL writes them.</summary>
    internal static string WriteGeoPackage(string dir)
    {
        var path = Path.Combine(dir, "roads.gpkg");
        // Pooling=False makes disposing the connection release the file rather than keep it in a
        // pool, so the store can open it and Dispose can delete it.
        using var conn = new SqliteConnection($"Data Source={path};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The metadata rows declare roads as a features table with column geom, type LINESTRING
        // and SRID 4326, the exact values the discovery test expects back. The rtree table is
        // named rtree_roads_geom after the table and its geometry column.
        cmd.CommandText = @"
CREATE TABLE gpkg_contents (table_name TEXT PRIMARY KEY, data_type TEXT NOT NULL, identifier TEXT, srs_id INTEGER);
CREATE TABLE gpkg_geometry_columns (table_name TEXT, column_name TEXT, geometry_type_name TEXT, srs_id INTEGER, z TINYINT, m TINYINT);
CREATE TABLE roads (fid INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, lanes INTEGER, geom BLOB);
CREATE VIRTUAL TABLE rtree_roads_geom USING rtree(id, minx, maxx, miny, maxy);
INSERT INTO gpkg_contents VALUES ('roads', 'features', 'roads', 4326);
INSERT INTO gpkg_geometry_columns VALUES ('roads', 'geom', 'LINESTRING', 4326, 0, 0);";
        cmd.ExecuteNonQuery();
        // Encodes each line as the GeoPackage binary geometry blob stored in geom.
        var writer = new GeoPackageGeoWriter();
        // Two roads lie within 10 to 13 E and 40 to 43 N, while far lies at 50 to 51 E and 10 to
        // 11 N, so a box around the first two leaves far out.
        foreach (var (name, lanes, line) in new[] { ("e5", 4, Line(10, 40, 11, 41)), ("d100", 2, Line(12, 42, 13, 43)), ("far", 1, Line(50, 10, 51, 11)) })
        {
            using var ins = conn.CreateCommand();
            // Both statements run in one command, and last_insert_rowid() ties each index row to
            // the fid just assigned, for example 1 for e5.
            ins.CommandText = "INSERT INTO roads (name, lanes, geom) VALUES ($n, $l, $g); " +
                "INSERT INTO rtree_roads_geom VALUES (last_insert_rowid(), $minx, $maxx, $miny, $maxy)";
            ins.Parameters.AddWithValue("$n", name);
            ins.Parameters.AddWithValue("$l", lanes);
            ins.Parameters.AddWithValue("$g", writer.Write(line));
            // The index row holds the line's envelope; for e5 that is minx 10, maxx 11, miny 40,
            // maxy 41.
            var env = line.EnvelopeInternal;
            ins.Parameters.AddWithValue("$minx", env.MinX);
            ins.Parameters.AddWithValue("$maxx", env.MaxX);
            ins.Parameters.AddWithValue("$miny", env.MinY);
            ins.Parameters.AddWithValue("$maxy", env.MaxY);
            ins.ExecuteNonQuery();
        }
        return path;
    }

    [Fact]
    public async Task GeoPackageDiscoversQueriesByBboxAndMeasuresItsTable()
    {
        var store = Stores.Open(DataStoreKind.GeoPackage, WriteGeoPackage(_dir));
        Assert.True(await store.TestConnectionAsync());
        var found = Assert.Single(await store.DiscoverLayersAsync());
        Assert.Equal(("roads", "geom", "LINESTRING", 4326), (found.Name, found.GeometryColumn, found.GeometryType, found.Srid));
        var layer = Stores.Layer(found);
        var fields = await store.DescribeColumnsAsync(layer);
        // Columns come back in table order, and geom is not among the described fields.
        Assert.Equal(["fid", "name", "lanes"], fields.Select(f => f.Name));
        // fid, the INTEGER PRIMARY KEY, is the only identifier, and lanes (index 2) is reported as
        // int.
        Assert.Equal(("fid", "int"), (Assert.Single(fields, f => f.IsIdentifier).Name, fields[2].DataType));

        // The box 9 to 12.5 E, 39 to 42.5 N holds e5 and overlaps d100 (12 to 13, 42 to 43) but
        // misses far. Order() makes the check independent of the order of the rows.
        var hits = await Stores.ListAsync(store, layer, new FeatureQuery { Bbox = new BoundingBox(9, 39, 12.5, 42.5) });
        Assert.Equal(["d100", "e5"], hits.Select(h => (string)h.Attributes["name"]!).Order());
        var e5 = hits.Single(h => (string)h.Attributes["name"]! == "e5");
        // lanes reads back as a long, 4L, and the id is fid as a string, "1", because e5 was
        // inserted first.
        Assert.Equal((4L, "1"), (e5.Attributes["lanes"], e5.Id));
        Assert.True(e5.Geometry!.EqualsExact(Line(10, 40, 11, 41)));

        // The extent joins all three envelopes: x runs from 10 to 51, and y from 10 (far) to 43
        // (d100).
        Assert.Equal(new BoundingBox(10, 10, 51, 43), await ((IExtentSource)store).GetExtentWgs84Async(layer));
    }

    [Fact]
    public async Task GeoPackageThatIsMissingOrNotAGeoPackageFailsTheConnectionTest()
    {
        // A missing path and a text file named .gpkg both make the connection test return false
        // rather than throw.
        Assert.False(await Stores.Open(DataStoreKind.GeoPackage, Path.Combine(_dir, "missing.gpkg")).TestConnectionAsync());
        var text = Path.Combine(_dir, "notes.gpkg");
        await File.WriteAllTextAsync(text, "not a database");
        var store = Stores.Open(DataStoreKind.GeoPackage, text);
        Assert.False(await store.TestConnectionAsync());
    }

    [Fact]
    public async Task ShapefileDiscoversQueriesByBboxAndMeasuresItsFile()
    {
        var shp = Path.Combine(_dir, "wells.shp");
        // Tuples are (name, depth, x, y); w3 at (30, 60) lies outside the query box below.
        var features = new[] { ("w1", 5, 10.0, 40.0), ("w2", 7, 11.0, 41.0), ("w3", 9, 30.0, 60.0) }.Select(w =>
            new Feature(Wgs84.CreatePoint(new Coordinate(w.Item3, w.Item4)), new AttributesTable { { "name", w.Item1 }, { "depth", w.Item2 } }));
        Shapefile.WriteAllFeatures(features, shp);

        var store = Stores.Open(DataStoreKind.Shapefile, shp);
        Assert.True(await store.TestConnectionAsync());
        var found = Assert.Single(await store.DiscoverLayersAsync());
        Assert.Equal("wells", found.Name);
        var layer = Stores.Layer(found);

        // The box 9 to 12 E, 39 to 42 N keeps w1 at (10,40) and w2 at (11,41).
        var hits = await Stores.ListAsync(store, layer, new FeatureQuery { Bbox = new BoundingBox(9, 39, 12, 42) });
        Assert.Equal(["w1", "w2"], hits.Select(h => (string)h.Attributes["name"]!).Order());
        // Convert.ToInt32 accepts whichever numeric type the depth column reads back as.
        Assert.Equal(7, Convert.ToInt32(hits.Single(h => (string)h.Attributes["name"]! == "w2").Attributes["depth"]));

        // The extent spans the three points: x from 10 to 30, y from 40 to 60.
        Assert.Equal(new BoundingBox(10, 40, 30, 60), await ((IExtentSource)store).GetExtentWgs84Async(layer));
    }

    [Fact]
    public async Task ShapefileInAProjectedCrsOnWgs84IsReadInDegrees()
    {
        var shp = Path.Combine(_dir, "mercator.shp");
        // The coordinates are Web Mercator metres, and the point is built without an SRID; the
        // .prj written next gives the projection.
        Shapefile.WriteAllFeatures([new Feature(new Point(3656845, 4854324), new AttributesTable { { "name", "ankara" } })], shp);
        File.WriteAllText(Path.ChangeExtension(shp, ".prj"), MapSystem.DataStores.Projection.CoordinateTransformer.WebMercatorWkt);
        var store = Stores.Open(DataStoreKind.Shapefile, shp);
        var point = (Point)Assert.Single(await Stores.ListAsync(store, Stores.Layer(Assert.Single(await store.DiscoverLayersAsync())), new FeatureQuery())).Geometry!;
        // Read back in WGS 84 degrees, about 32.85 E and 39.92 N, compared to two decimals.
        Assert.Equal(32.85, point.X, 2);
        Assert.Equal(39.92, point.Y, 2);
    }

    [Fact]
    public async Task LayerMaxFeaturesCapsAnUnlimitedQuery()
    {
        var shp = Path.Combine(_dir, "wells.shp");
        Shapefile.WriteAllFeatures(new[] { 1.0, 2.0, 3.0 }.Select(x =>
            new Feature(Wgs84.CreatePoint(new Coordinate(x, x)), new AttributesTable { { "name", "w" + x } })), shp);
        // The same cap is checked on both store kinds; the GeoPackage here is the three-road file.
        foreach (var store in new[] { Stores.Open(DataStoreKind.Shapefile, shp), Stores.Open(DataStoreKind.GeoPackage, WriteGeoPackage(_dir)) })
        {
            var layer = Stores.Layer(Assert.Single(await store.DiscoverLayersAsync()));
            // With MaxFeatures 2 on the layer, a query whose Limit is 0 returns 2 of the 3
            // features.
            layer.Vector = new VectorSettings { MaxFeatures = 2 };
            Assert.Equal(2, (await Stores.ListAsync(store, layer, new FeatureQuery { Limit = 0 })).Count);
        }
    }

    [Fact]
    public async Task ShapefileThatIsMissingAnswersNoLayersAndNoFeatures()
    {
        // A missing shapefile fails the connection test, discovers no layers and lists no
        // features, all without throwing.
        var store = Stores.Open(DataStoreKind.Shapefile, Path.Combine(_dir, "missing.shp"));
        Assert.False(await store.TestConnectionAsync());
        Assert.Empty(await store.DiscoverLayersAsync());
        // The layer is built by hand because discovery returns nothing to build it from.
        var layer = new LayerConfig { Id = "missing", DataStoreId = "test", SourceObject = "missing" };
        Assert.Empty(await Stores.ListAsync(store, layer, new FeatureQuery()));
    }
}
