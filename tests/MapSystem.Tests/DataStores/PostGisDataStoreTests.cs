/*
 * Integration tests of the PostGIS data store against a live database. Each test gets a fresh
 * schema with a places point table of three rows and a zones multipolygon table; InitializeAsync
 * creates the schema and DisposeAsync drops it with CASCADE. OpenLayerAsync finds a table through
 * discovery, turns it into a LayerConfig and fills its fields from the store, which the query and
 * write tests need first. The tests cover discovery, bbox and paged queries, the extent, insert,
 * update and delete, simplified geometry and a refused connection.
 */
using MapSystem.Core.Domain;
using MapSystem.DataStores.Abstractions;
using MapSystem.Tests.Support;
using NetTopologySuite.Geometries;
using Npgsql;
using Xunit;

namespace MapSystem.Tests.DataStores;

/// <summary>PostGIS through the SQL store, on a uniquely named schema that each test creates and drops.</summary>
public sealed class PostGisDataStoreTests : IAsyncLifetime
{
    /// <summary>
    /// Twelve hex digits of a GUID give each test its own schema, since xUnit makes a new class
    /// instance for every test.
    /// </summary>
    private readonly string _schema = "vt_" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Places a and b lie at 10,40 and 11,41, inside the box the query test uses, and c at 30,60
    /// lies outside it; the three give the extent 10,40 to 30,60. The zone has a hole and a second
    /// polygon with fractional coordinates.
    /// </summary>
    public async Task InitializeAsync() => await ExecAsync($@"
CREATE SCHEMA {_schema};
CREATE TABLE {_schema}.places (id serial PRIMARY KEY, name text, pop int, geom geometry(Point, 4326));
INSERT INTO {_schema}.places (name, pop, geom) VALUES
  ('a', 10, ST_SetSRID(ST_MakePoint(10, 40), 4326)),
  ('b', 20, ST_SetSRID(ST_MakePoint(11, 41), 4326)),
  ('c', 30, ST_SetSRID(ST_MakePoint(30, 60), 4326));
CREATE TABLE {_schema}.zones (id serial PRIMARY KEY, geom geometry(MultiPolygon, 4326));
INSERT INTO {_schema}.zones (geom) VALUES (ST_GeomFromText(
  'MULTIPOLYGON(((0 0, 4 0, 4 4, 0 4, 0 0), (1 1, 2 1, 2 2, 1 2, 1 1)), ((5.5 5.25, 6.125 5.5, 6 6.75, 5.5 5.25)))', 4326));");

    public async Task DisposeAsync() => await ExecAsync($"DROP SCHEMA {_schema} CASCADE");

    private static async Task ExecAsync(string sql)
    {
        await using var conn = new NpgsqlConnection(TestEnv.Postgres);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync();
    }

    private async Task<(IDataStore Store, LayerConfig Layer)> OpenLayerAsync(string table)
    {
        // Discovered names are schema-qualified, so the match joins the schema and the table.
        var store = Stores.Open(DataStoreKind.PostGis, TestEnv.Postgres, _schema);
        var found = (await store.DiscoverLayersAsync()).Single(d => d.Name == $"{_schema}.{table}");
        var layer = Stores.Layer(found);
        // Fields are filled after the layer is built, because the identifier and type checks read
        // layer.Fields.
        layer.Fields = (await store.DescribeColumnsAsync(layer)).ToList();
        return (store, layer);
    }

    [Fact]
    public async Task DiscoversQueriesPagesAndMeasuresTheSchemasTables()
    {
        var store = Stores.Open(DataStoreKind.PostGis, TestEnv.Postgres, _schema);
        Assert.True(await store.TestConnectionAsync());
        var layers = await store.DiscoverLayersAsync();
        // Discovery lists only this schema's two tables, places first.
        Assert.Equal([$"{_schema}.places", $"{_schema}.zones"], layers.Select(l => l.Name));
        var places = layers[0];
        Assert.Equal(("geom", "POINT", 4326), (places.GeometryColumn, places.GeometryType, places.Srid));

        var (_, layer) = await OpenLayerAsync("places");
        Assert.Equal("id", Assert.Single(layer.Fields, f => f.IsIdentifier).Name);
        Assert.Equal("int", layer.Fields.Single(f => f.Name == "pop").DataType);

        // The box 9,39 to 12,42 holds a and b only.
        var hits = await Stores.ListAsync(store, layer, new FeatureQuery { Bbox = new BoundingBox(9, 39, 12, 42) });
        Assert.Equal(["a", "b"], hits.Select(h => (string)h.Attributes["name"]!).Order());
        var b = hits.Single(h => (string)h.Attributes["name"]! == "b");
        Assert.Equal(20, b.Attributes["pop"]);
        Assert.Equal((11d, 41d), (((Point)b.Geometry!).X, ((Point)b.Geometry!).Y));
        Assert.False(string.IsNullOrEmpty(b.Id));

        // Pages of two over three rows give 2 then 1, with three distinct ids in all, so offset
        // paging neither repeats nor skips a row.
        var page1 = await Stores.ListAsync(store, layer, new FeatureQuery { Limit = 2 });
        var page2 = await Stores.ListAsync(store, layer, new FeatureQuery { Limit = 2, Offset = 2 });
        Assert.Equal(2, page1.Count);
        Assert.Single(page2);
        Assert.Equal(3, page1.Concat(page2).Select(f => f.Id).Distinct().Count());

        // The extent comes through the IExtentSource cast and is the box around the three points.
        var extent = await ((IExtentSource)store).GetExtentWgs84Async(layer);
        Assert.Equal(new BoundingBox(10, 40, 30, 60), extent);
    }

    [Fact]
    public async Task InsertsUpdatesAndDeletesThroughTheWritableStore()
    {
        var (store, layer) = await OpenLayerAsync("places");
        var writable = Assert.IsAssignableFrom<IWritableDataStore>(store);
        Assert.True(writable.CanWrite(layer));

        // Values arrive as text, as a WFS-T transaction sends them.
        var rec = new FeatureRecord { Geometry = new Point(-5, -5) { SRID = 4326 } };
        rec.Attributes["name"] = "new";
        // pop is given as the text "42" and read back as the int 42, so the store converts the
        // value to the column's type.
        rec.Attributes["pop"] = "42";
        var fid = await writable.InsertAsync(layer, rec);

        // The inserted point at -5,-5 is the only row in this box, so Single finds it.
        var near = new FeatureQuery { Bbox = new BoundingBox(-6, -6, -4, -4) };
        var inserted = Assert.Single(await Stores.ListAsync(store, layer, near));
        Assert.Equal((fid, "new", (object?)42), (inserted.Id, inserted.Attributes["name"], inserted.Attributes["pop"]));

        // The update returns its row count of 1; it renames the row and moves the point to
        // -5.5,-5.5, still inside the box.
        Assert.Equal(1, await writable.UpdateAsync(layer, fid, new Dictionary<string, object?> { ["name"] = "moved" },
            new Point(-5.5, -5.5) { SRID = 4326 }));
        var updated = Assert.Single(await Stores.ListAsync(store, layer, near));
        Assert.Equal(("moved", -5.5), (updated.Attributes["name"], ((Point)updated.Geometry!).X));

        Assert.Equal(1, await writable.DeleteAsync(layer, fid));
        Assert.Empty(await Stores.ListAsync(store, layer, near));
        // Deleting the same id a second time returns 0 instead of throwing.
        Assert.Equal(0, await writable.DeleteAsync(layer, fid));

        // A SQL view is not a table to write to.
        layer.SqlQuery = $"SELECT * FROM {_schema}.places";
        Assert.False(writable.CanWrite(layer));
    }

    [Fact]
    public async Task SimplifiedQueriesDecodeTwkbAndOnlyPointRowsStreamAsPoints()
    {
        // A tolerance of 1e-6 is far below the gaps between coordinates, so the simplified
        // geometry must equal the exact one within 1e-7; the failure message shows its WKT.
        var (store, zones) = await OpenLayerAsync("zones");
        var exact = Assert.Single(await Stores.ListAsync(store, zones, new FeatureQuery()));
        var simplified = Assert.Single(await Stores.ListAsync(store, zones, new FeatureQuery { SimplifyTolerance = 1e-6 }));
        Assert.True(simplified.Geometry!.EqualsExact(exact.Geometry, 1e-7), simplified.Geometry.AsText());

        var (_, places) = await OpenLayerAsync("places");
        // The probe accepts the point table and rejects the multipolygon one.
        Assert.True(await PointLayerProbe.IsPointLayerAsync(places, store, default));
        Assert.False(await PointLayerProbe.IsPointLayerAsync(zones, store, default));
    }

    [Fact]
    public async Task AnUnreachableServerFailsTheConnectionTest()
    {
        // A random wrong password makes the login fail: the connection test returns false, while
        // discovery throws PostgresException.
        var bad = new NpgsqlConnectionStringBuilder(TestEnv.Postgres) { Password = "wrong-" + Guid.NewGuid().ToString("N") }.ConnectionString;
        var store = Stores.Open(DataStoreKind.PostGis, bad, _schema);
        Assert.False(await store.TestConnectionAsync());
        await Assert.ThrowsAsync<PostgresException>(() => store.DiscoverLayersAsync());
    }
}
