/*
 * Shared xUnit fixture that starts the program, fills its catalog and users, and tears everything
 * down afterwards. InitializeAsync first creates the PostGIS table. It then builds a host whose
 * "cascade" HTTP client is routed into that same host's test server and writes a GeoTIFF into the
 * data directory. Only then does it register the data stores, style, layers and users, because
 * these refer to the table, the file and the host's address. DisposeAsync disposes the client and
 * both factories before it drops the table.
 */
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Core.Security;
using MapSystem.DataStores.Files.Raster;
using MapSystem.Tests.Support;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;

namespace MapSystem.Tests.Ogc;

/// <summary>
/// The program's start on a catalog the test makes: workspace "ows" with a PostGIS point layer
/// "places" (A/10 at 29,41; B/20 at 30,40; C/30 at 31,39; red point style), a GeoTIFF layer "dem",
/// and cascaded WFS/WMS layers pointed at this same server's /wfs and /wms. The "cascade" HTTP
/// client goes through the in-process test server, and users "editor" (Editor) and "viewer" (Viewer), password "pw", exist.
/// </summary>
public sealed class OgcFixture : IAsyncLifetime
{
    public const string Ws = "ows";
    /// <summary>
    /// A random suffix gives each fixture its own table.
    /// </summary>
    public string Table { get; } = "ogc_places_" + Guid.NewGuid().ToString("N")[..10];
    public MapSystemFactory Factory { get; } = new();
    /// <summary>
    /// Host and Client are set in InitializeAsync and stay null until then.
    /// </summary>
    public WebApplicationFactory<Program> Host { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await using (var cn = new NpgsqlConnection(TestEnv.Postgres))
        {
            await cn.OpenAsync();
            await using var cmd = new NpgsqlCommand(
                $"CREATE EXTENSION IF NOT EXISTS postgis; CREATE TABLE {Table} (id serial PRIMARY KEY, name text, pop integer, geom geometry(Point,4326));" +
                $"INSERT INTO {Table} (name, pop, geom) VALUES ('A', 10, ST_SetSRID(ST_MakePoint(29, 41), 4326)), ('B', 20, ST_SetSRID(ST_MakePoint(30, 40), 4326)), ('C', 30, ST_SetSRID(ST_MakePoint(31, 39), 4326));", cn);
            await cmd.ExecuteNonQueryAsync();
        }

        // host is declared before it is assigned because the handler lambda reads it; that lambda
        // runs only when a cascade client is built, after the assignment.
        WebApplicationFactory<Program> host = null!;
        host = Factory.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.AddHttpClient("cascade").ConfigurePrimaryHttpMessageHandler(() => host.Server.CreateHandler())));
        Host = host;
        Client = host.CreateClient();
        // The test server's address, without its trailing slash, is the prefix for the /wfs and
        // /wms cascade stores.
        var baseUrl = host.Server.BaseAddress.ToString().TrimEnd('/');

        // A 64x64 GeoTIFF over 28..32 E, 38..42 N: a grey ramp from left to right.
        var rgba = new byte[64 * 64 * 4];
        // Each pixel's grey level is its column times 4, since i % 64 is the column: column 0
        // gives 0 and column 63 gives 252; alpha is 255 everywhere.
        for (var i = 0; i < 64 * 64; i++) { rgba[i * 4] = rgba[i * 4 + 1] = rgba[i * 4 + 2] = (byte)(i % 64 * 4); rgba[i * 4 + 3] = 255; }
        var tif = Path.Combine(Factory.DataDirectory, "dem.tif");
        // The file gets the same extent and SRID as the layers that use it.
        await File.WriteAllBytesAsync(tif, GeoTiffWriter.Write(rgba, 64, 64, new BoundingBox(28, 38, 32, 42, 4326), 4326));

        var extent = new BoundingBox(28, 38, 32, 42, 4326);
        var writer = host.Services.GetRequiredService<ICatalogWriter>();
        await writer.UpsertWorkspaceAsync(new Workspace { Id = Ws, Title = LocalizedText.Of("tr", "OGC") });
        await writer.UpsertDataStoreAsync(Ws, new DataStoreConfig { Id = "pg", Kind = DataStoreKind.PostGis, ConnectionString = TestEnv.Postgres });
        await writer.UpsertDataStoreAsync(Ws, new DataStoreConfig { Id = "tif", Kind = DataStoreKind.Cog, ConnectionString = tif });
        await writer.UpsertDataStoreAsync(Ws, new DataStoreConfig { Id = "cwfs", Kind = DataStoreKind.WfsProxy, ConnectionString = baseUrl + "/wfs" });
        await writer.UpsertDataStoreAsync(Ws, new DataStoreConfig { Id = "cwms", Kind = DataStoreKind.WmsProxy, ConnectionString = baseUrl + "/wms" });
        await writer.UpsertStyleAsync(Ws, new StyleConfig { Id = "red", Title = LocalizedText.Of("tr", "Kırmızı"), Definition = "{\"point\":{\"color\":\"#ff0000\",\"radius\":8}}" });
        await writer.UpsertLayerAsync(Ws, new LayerConfig
        {
            Id = "places", DataStoreId = "pg", SourceObject = Table, GeometryColumn = "geom", GeometryType = "Point", Srid = 4326,
            Title = LocalizedText.Of("tr", "Yerler"), Extent = extent, Status = LayerStatus.Published, Protocols = ServiceProtocols.All,
            StyleIds = ["red"], DefaultStyleId = "red",
            Fields =
            [
                new AttributeField { Name = "id", DataType = "int", IsIdentifier = true },
                new AttributeField { Name = "name", DataType = "string" },
                new AttributeField { Name = "pop", DataType = "int" },
            ],
        });
        await writer.UpsertLayerAsync(Ws, new LayerConfig
        {
            Id = "dem", DataStoreId = "tif", Kind = LayerKind.Raster, SourceObject = tif, Title = LocalizedText.Of("tr", "Yükseklik"),
            Extent = extent, Status = LayerStatus.Published, Protocols = ServiceProtocols.All, Raster = new RasterSettings(),
        });
        // cplaces and cmap both name ows:places, so they read the places layer back through this
        // server's own WFS and WMS.
        await writer.UpsertLayerAsync(Ws, new LayerConfig
        {
            Id = "cplaces", DataStoreId = "cwfs", SourceObject = Ws + ":places", GeometryType = "Point", Title = LocalizedText.Of("tr", "Basamaklı WFS"),
            Extent = extent, Status = LayerStatus.Published, Protocols = ServiceProtocols.All,
        });
        await writer.UpsertLayerAsync(Ws, new LayerConfig
        {
            Id = "cmap", DataStoreId = "cwms", Kind = LayerKind.Raster, SourceObject = Ws + ":places", Title = LocalizedText.Of("tr", "Basamaklı WMS"),
            Extent = extent, Status = LayerStatus.Published, Protocols = ServiceProtocols.All,
        });
        var users = host.Services.GetRequiredService<IUserService>();
        await users.UpsertAsync("editor", "pw", "Editor");
        await users.UpsertAsync("viewer", "pw", "Viewer");
    }

    public async Task DisposeAsync()
    {
        // Host was made from Factory with WithWebHostBuilder, so it is disposed before Factory.
        Client.Dispose();
        await Host.DisposeAsync();
        await Factory.DisposeAsync();
        await using var cn = new NpgsqlConnection(TestEnv.Postgres);
        await cn.OpenAsync();
        await using var cmd = new NpgsqlCommand($"DROP TABLE IF EXISTS {Table}", cn);
        await cmd.ExecuteNonQueryAsync();
    }
}
