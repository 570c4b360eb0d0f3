/*
 * Runs each OGC service end to end over HTTP against one OgcFixture that all tests in the class
 * share, reusing its client, host and PostGIS table. Text and Bytes fetch a URL, assert the status
 * (and for Bytes the media type and a non-empty body), and return the body. Names reduces a
 * GeoJSON FeatureCollection to its sorted feature names, so results compare whatever order the
 * server uses. The seeded layer places holds features A, B and C. Tests that need more catalog
 * entries add them through ICatalogWriter from the host's services and remove them in finally, and
 * the transaction test deletes the feature it inserts, so later tests see the same data.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using SkiaSharp;
using Xunit;

namespace MapSystem.Tests.Ogc;

/// <summary>One test per OGC job, through the program's start (see <see cref="OgcFixture"/>).</summary>
public sealed class OgcServicesTests(OgcFixture fx) : IClassFixture<OgcFixture>
{
    /// <summary>
    /// Workspace-qualified layer name, the form the global endpoints take.
    /// </summary>
    private const string Places = OgcFixture.Ws + ":places";
    /// <summary>
    /// CRS:84 is longitude/latitude order, so the box spans 28 to 32 E and 38 to 42 N over 256 by
    /// 256 pixels, which is 64 pixels per degree.
    /// </summary>
    private const string MapBbox = "&CRS=CRS:84&BBOX=28,38,32,42&WIDTH=256&HEIGHT=256";

    private HttpClient Client => fx.Client;

    /// <summary>
    /// The failure message holds the URL, the status and the body, so a wrong status shows what the
    /// server answered.
    /// </summary>
    private async Task<string> Text(string url, HttpStatusCode expected = HttpStatusCode.OK)
    {
        using var response = await Client.GetAsync(url);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{url}: {(int)response.StatusCode} {body}");
        return body;
    }

    private async Task<byte[]> Bytes(string url, string contentType)
    {
        using var response = await Client.GetAsync(url);
        var body = await response.Content.ReadAsByteArrayAsync();
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {Encoding.UTF8.GetString(body)}");
        // Only the media type, without parameters such as charset, is compared, and as a prefix.
        Assert.StartsWith(contentType, response.Content.Headers.ContentType?.MediaType);
        Assert.NotEmpty(body);
        return body;
    }

    /// <summary>
    /// Reads features[].properties.name, throwing if any name is missing, and sorts the result.
    /// </summary>
    private static string[] Names(string geoJson) =>
        JsonNode.Parse(geoJson)!["features"]!.AsArray().Select(f => f!["properties"]!["name"]!.GetValue<string>()).Order().ToArray();

    // The map of the PostGIS layer carries its red point style at A (29 E, 41 N = pixel 64,64).
    private static void AssertRedAtA(byte[] png)
    {
        // With MapBbox, 29 E is (29−28)×64 = 64 pixels from the left edge and 41 N is (42−41)×64 =
        // 64 pixels from the top, so A is drawn at pixel (64,64). The checks use loose thresholds
        // rather than an exact red.
        using var bitmap = SKBitmap.Decode(png);
        var pixel = bitmap.GetPixel(64, 64);
        Assert.True(pixel.Red > 200 && pixel.Green < 80 && pixel.Alpha > 200, $"pixel at A is {pixel}");
    }

    [Fact]
    public async Task OgcApiLandingConformanceAndCollections()
    {
        Assert.Contains("/ogc/collections", await Text("/ogc/"));
        Assert.Contains("ogcapi-features-1/1.0/conf/core", await Text("/ogc/conformance"));
        Assert.Contains("\"" + Places + "\"", await Text("/ogc/collections"));
        // The workspace path scopes the same API to that workspace.
        Assert.Contains("\"" + Places + "\"", await Text("/ows/ogc/collections"));
        Assert.DoesNotContain(Places, await Text("/other/ogc/collections"));
    }

    [Fact]
    public async Task OgcApiItemsFilterByBboxPageAndId()
    {
        // The box 28.5 to 30.5 E, 39.5 to 41.5 N takes A and B but not C.
        Assert.Equal(["A", "B"], Names(await Text($"/ogc/collections/{Places}/items?bbox=28.5,39.5,30.5,41.5&limit=10")));
        // A narrower box around 29.5 to 30.5 E, 39.5 to 40.5 N keeps only B.
        Assert.Equal(["B"], Names(await Text($"/ogc/collections/{Places}/items?bbox=29.5,39.5,30.5,40.5")));
        // Two pages of size 2 at offsets 0 and 2 must together give all three features with no
        // repeats, whatever order the server uses.
        var page1 = Names(await Text($"/ogc/collections/{Places}/items?limit=2&offset=0"));
        var page2 = Names(await Text($"/ogc/collections/{Places}/items?limit=2&offset=2"));
        Assert.Equal(["A", "B", "C"], page1.Concat(page2).Order());
        var first = JsonNode.Parse(await Text($"/ogc/collections/{Places}/items?limit=1"))!["features"]![0]!;
        // The id taken from the listing must fetch the same feature by its item route.
        var one = JsonNode.Parse(await Text($"/ogc/collections/{Places}/items/{first["id"]}"))!;
        Assert.Equal(first["properties"]!["name"]!.GetValue<string>(), one["properties"]!["name"]!.GetValue<string>());
    }

    [Fact]
    public async Task FeaturePagesIdsAndLikeOverRowsWithoutGeometry()
    {
        // Rows in table order: A (a point), N (no geometry), "A%" (a point); the layer has no id column.
        var table = fx.Table + "_gaps";
        // Local helper that opens a fresh connection to the test database for each statement.
        async Task Sql(string sql)
        {
            await using var cn = new NpgsqlConnection(TestEnv.Postgres);
            await cn.OpenAsync();
            await using var cmd = new NpgsqlCommand(sql, cn);
            await cmd.ExecuteNonQueryAsync();
        }
        // The table name is built from the fixture's table, so it is a separate table. N has a
        // NULL geometry, and A% holds a literal percent sign.
        await Sql($"CREATE TABLE {table} (name text, geom geometry(Point,4326)); INSERT INTO {table} VALUES " +
                  "('A', ST_SetSRID(ST_MakePoint(29, 41), 4326)), ('N', NULL), ('A%', ST_SetSRID(ST_MakePoint(31, 39), 4326));");
        var writer = fx.Host.Services.GetRequiredService<ICatalogWriter>();
        // Registered directly through the catalog writer with no id column set; Fields lists only
        // name.
        await writer.UpsertLayerAsync(OgcFixture.Ws, new LayerConfig
        {
            Id = "gaps", DataStoreId = "pg", SourceObject = table, GeometryColumn = "geom", GeometryType = "Point", Srid = 4326,
            Status = LayerStatus.Published, Protocols = ServiceProtocols.All, Fields = [new AttributeField { Name = "name", DataType = "string" }],
        });
        try
        {
            // Following the next links one feature a page reaches every feature; WFS offers a next page too.
            var names = new List<string>();
            // Loops until no link has rel next; with limit 1 this walks one feature per page, and
            // the row without geometry must not appear.
            for (var url = "/ogc/collections/ows:gaps/items?limit=1"; url is not null;)
            {
                var page = JsonNode.Parse(await Text(url))!;
                names.AddRange(Names(page.ToJsonString()));
                // FirstOrDefault yields null on the last page, which ends the loop.
                url = page["links"]!.AsArray().FirstOrDefault(l => l!["rel"]!.GetValue<string>() == "next")?["href"]!.GetValue<string>();
            }
            Assert.Equal(["A", "A%"], names.Order());
            // A WFS 2.0 GetFeature with COUNT=1 must carry a next attribute, since more than one
            // feature remains.
            Assert.Contains(" next=\"", await Text("/wfs?SERVICE=WFS&VERSION=2.0.0&REQUEST=GetFeature&TYPENAMES=ows:gaps&COUNT=1"));
            // Each listed id fetches its own feature.
            foreach (var feature in JsonNode.Parse(await Text("/ogc/collections/ows:gaps/items"))!["features"]!.AsArray())
                Assert.Equal(feature!["properties"]!["name"]!.GetValue<string>(), JsonNode.Parse(await Text(
                    $"/ogc/collections/ows:gaps/items/{feature["id"]}"))!["properties"]!["name"]!.GetValue<string>());
            // With wildCard '*', a '%' in a fes:PropertyIsLike pattern is an ordinary character.
            var filter = Uri.EscapeDataString("<fes:Filter xmlns:fes=\"http://www.opengis.net/fes/2.0\"><fes:PropertyIsLike wildCard=\"*\" singleChar=\".\" escapeChar=\"!\">" +
                "<fes:ValueReference>name</fes:ValueReference><fes:Literal>A%</fes:Literal></fes:PropertyIsLike></fes:Filter>");
            // Only A% may match; with '%' read as a wildcard, A would match as well.
            Assert.Equal(["A%"], Names(await Text($"/wfs?SERVICE=WFS&VERSION=2.0.0&REQUEST=GetFeature&TYPENAMES=ows:gaps&OUTPUTFORMAT=application/json&FILTER={filter}")));
        }
        finally
        {
            // Runs even when an assertion fails, so the layer and table do not linger in the
            // shared fixture for other tests.
            await writer.DeleteLayerAsync(OgcFixture.Ws, "gaps");
            await Sql($"DROP TABLE IF EXISTS {table}");
        }
    }

    [Fact]
    public async Task WmsGetMapRefusesAGroupOfAWorkspaceWithoutWms()
    {
        var writer = fx.Host.Services.GetRequiredService<ICatalogWriter>();
        // Workspace dark enables only WFS, so its group g lies outside WMS.
        await writer.UpsertWorkspaceAsync(new Workspace { Id = "dark", EnabledServices = ServiceProtocols.Wfs });
        await writer.UpsertLayerGroupAsync("dark", new LayerGroup { Id = "g" });
        try
        {
            // Pairing a valid layer with dark:g makes the whole GetMap fail with 404. STYLES=,
            // gives one empty style per layer.
            await Text($"/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&LAYERS={Places},dark:g&STYLES=,{MapBbox}&FORMAT=image/png", HttpStatusCode.NotFound);
        }
        finally
        {
            await writer.DeleteWorkspaceAsync("dark");
        }
    }

    [Fact]
    public async Task MapsJpgOfAGroupFollowsAMembersStyleAndItsWorkspacesServices()
    {
        var writer = fx.Host.Services.GetRequiredService<ICatalogWriter>();
        // A JSON point style, red with radius 8, set as the default of a second layer over the
        // fixture table.
        await writer.UpsertStyleAsync(OgcFixture.Ws, new StyleConfig { Id = "gs", Definition = "{\"point\":{\"color\":\"#ff0000\",\"radius\":8}}" });
        await writer.UpsertLayerAsync(OgcFixture.Ws, new LayerConfig
        {
            Id = "gplaces", DataStoreId = "pg", SourceObject = fx.Table, GeometryColumn = "geom", GeometryType = "Point", Srid = 4326,
            Status = LayerStatus.Published, Protocols = ServiceProtocols.All, DefaultStyleId = "gs",
        });
        await writer.UpsertLayerGroupAsync(OgcFixture.Ws, new LayerGroup { Id = "grp", LayerIds = ["gplaces"] });
        await writer.UpsertWorkspaceAsync(new Workspace { Id = "dark", EnabledServices = ServiceProtocols.Wfs });
        await writer.UpsertLayerGroupAsync("dark", new LayerGroup { Id = "g" });
        try
        {
            // The group tile is drawn with its member's style. After the style is rewritten to
            // blue the bytes must differ, so a cached red tile would fail the test.
            var red = await Bytes($"/maps/{OgcFixture.Ws}:grp/8/149/96.jpg", "image/jpeg");
            await writer.UpsertStyleAsync(OgcFixture.Ws, new StyleConfig { Id = "gs", Definition = "{\"point\":{\"color\":\"#0000ff\",\"radius\":8}}" });
            Assert.NotEqual(red, await Bytes($"/maps/{OgcFixture.Ws}:grp/8/149/96.jpg", "image/jpeg"));
            // A group in the WFS-only workspace is refused with 404 on the /maps route.
            await Text("/maps/dark:g/0/0/0.jpg", HttpStatusCode.NotFound);
        }
        finally
        {
            // The group is removed before its member layer, and the layer before its style.
            await writer.DeleteLayerGroupAsync(OgcFixture.Ws, "grp");
            await writer.DeleteLayerAsync(OgcFixture.Ws, "gplaces");
            await writer.DeleteStyleAsync(OgcFixture.Ws, "gs");
            await writer.DeleteWorkspaceAsync("dark");
        }
    }

    [Fact]
    public async Task OgcApiVectorTileAndTileJson()
    {
        await Bytes($"/ogc/collections/{Places}/tiles/WebMercatorQuad/8/149/96", "application/vnd.mapbox-vector-tile");
        var tileJson = JsonNode.Parse(await Text($"/ogc/collections/{Places}/tilejson"))!;
        Assert.Equal("3.0.0", tileJson["tilejson"]!.GetValue<string>());
        Assert.Contains("/tiles/WebMercatorQuad/v", tileJson["tiles"]![0]!.GetValue<string>());
    }

    [Fact]
    public async Task OgcApiStylesListAndSld()
    {
        // Style ids are workspace-qualified, and f=sld asks for the SLD form.
        Assert.Contains("\"ows:red\"", await Text("/ogc/styles"));
        Assert.Contains("StyledLayerDescriptor", await Text("/ogc/styles/ows:red?f=sld"));
    }

    [Fact]
    public async Task OgcApiRecordsSearchAndScope()
    {
        // Yerler is the layer's title (its dc:title below), so a q search on it finds places.
        Assert.Contains("\"" + Places + "\"", await Text("/ogc/records?q=Yerler"));
        Assert.DoesNotContain(Places, await Text("/ogc/records?q=nothing-matches"));
        Assert.Contains("\"" + Places + "\"", await Text("/ows/ogc/records/places"));
    }

    [Fact]
    public async Task OgcApiProcessesExecuteBuffer()
    {
        // Exactly 15 processes must be listed, so adding or removing one changes this count.
        Assert.Equal(15, JsonNode.Parse(await Text("/ogc/processes"))!["processes"]!.AsArray().Count);
        // A buffer of the point (0,0) by distance 1 must come back as a GeoJSON Polygon. The
        // status code itself is not asserted.
        using var response = await Client.PostAsync("/ogc/processes/buffer/execution", new StringContent(
            "{\"inputs\":{\"geometry\":{\"type\":\"Point\",\"coordinates\":[0,0]},\"distance\":1}}", Encoding.UTF8, "application/json"));
        var result = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        Assert.Equal("Polygon", result["type"]!.GetValue<string>());
    }

    [Fact]
    public async Task WmsCapabilitiesMapFeatureInfoLegendAndException()
    {
        Assert.Contains("<Name>" + Places + "</Name>", await Text("/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetCapabilities"));
        AssertRedAtA(await Bytes($"/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&LAYERS={Places}&STYLES={MapBbox}&FORMAT=image/png&TRANSPARENT=true", "image/png"));
        // GetFeatureInfo at I=64, J=64, the pixel where A is drawn, must return A.
        Assert.Contains("\"A\"", await Text($"/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetFeatureInfo&LAYERS={Places}&QUERY_LAYERS={Places}&STYLES={MapBbox}&I=64&J=64&INFO_FORMAT=application/json"));
        await Bytes($"/wms?SERVICE=WMS&REQUEST=GetLegendGraphic&LAYER={Places}&FORMAT=image/png", "image/png");
        // An unknown layer yields a LayerNotDefined exception body, and Text still expects status
        // 200 here.
        Assert.Contains("LayerNotDefined", await Text($"/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&LAYERS=ows:missing&STYLES={MapBbox}&FORMAT=image/png"));
    }

    [Fact]
    public async Task WfsCapabilitiesDescribeAndGetFeatureInEveryFormat()
    {
        Assert.Contains(Places, await Text("/wfs?SERVICE=WFS&VERSION=2.0.0&REQUEST=GetCapabilities"));
        // The described type must include pop, the attribute the CQL filter below uses.
        Assert.Contains("name=\"pop\"", await Text($"/wfs?SERVICE=WFS&VERSION=2.0.0&REQUEST=DescribeFeatureType&TYPENAMES={Places}"));
        var get = $"/wfs?SERVICE=WFS&VERSION=2.0.0&REQUEST=GetFeature&TYPENAMES={Places}&CQL_FILTER=pop>15";
        // pop>15 keeps B and C.
        Assert.Equal(["B", "C"], Names(await Text(get + "&OUTPUTFORMAT=application/json")));
        var gml = await Text(get);
        Assert.Contains(">B<", gml);
        Assert.DoesNotContain(">A<", gml);
        var csv = (await Text(get + "&OUTPUTFORMAT=csv")).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Two features give three non-empty CSV lines, one more than the feature count.
        Assert.Equal(3, csv.Length);
        // Splitting on <Placemark gives one piece more than the number of matches, so 3 pieces
        // mean 2 placemarks.
        Assert.Equal(2, (await Text(get + "&OUTPUTFORMAT=kml")).Split("<Placemark").Length - 1);
    }

    [Fact]
    public async Task WfsTransactionEditsPostgisOnlyForEditors()
    {
        // The ows prefix binds the workspace feature namespace that the /wfs form of Insert uses.
        const string ns = "xmlns:wfs=\"http://www.opengis.net/wfs/2.0\" xmlns:fes=\"http://www.opengis.net/fes/2.0\" xmlns:gml=\"http://www.opengis.net/gml/3.2\" xmlns:ows=\"https://maps.example/features/ows\"";
        // Inserts feature D with pop 40 at 29.5 E, 39.5 N; element is the feature element name,
        // which differs by route.
        static string Insert(string element) => $"<wfs:Transaction {ns} service=\"WFS\" version=\"2.0.0\"><wfs:Insert><{element}><name>D</name><pop>40</pop>" +
                     $"<geom><gml:Point srsName=\"EPSG:4326\"><gml:pos>29.5 39.5</gml:pos></gml:Point></geom></{element}></wfs:Insert></wfs:Transaction>";
        async Task<HttpResponseMessage> Send(string path, string xml, string? user)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(xml, Encoding.UTF8, "application/xml") };
            // Basic credentials are the user name with password pw; a null user sends no
            // Authorization header.
            if (user is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":pw")));
            return await Client.SendAsync(request);
        }

        // Anonymous callers and signed-in users below Editor are refused.
        foreach (var user in new[] { null, "viewer" })
            using (var refused = await Send("/ows/wfs", Insert("places"), user))
                Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

        async Task<string> Post(string path, string xml)
        {
            using var response = await Send(path, xml, "editor");
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, body);
            return body;
        }

        // The workspace route takes the bare type name; /wfs takes the feature element in the
        // workspace's namespace and the type name as ws:layer.
        foreach (var (path, element) in new[] { ("/ows/wfs", "places"), ("/wfs", Places) })
        {
            var inserted = await Post(path, Insert(element));
            Assert.Contains("<wfs:totalInserted>1</wfs:totalInserted>", inserted);
            // Inserted ids come back as rid="places.N", and the captured N rebuilds the ResourceId
            // filter that updates and deletes the same row.
            var rid = System.Text.RegularExpressions.Regex.Match(inserted, "rid=\"places\\.(\\d+)\"").Groups[1].Value;
            var filter = $"<fes:Filter><fes:ResourceId rid=\"places.{rid}\"/></fes:Filter>";
            Assert.Contains("<wfs:totalUpdated>1</wfs:totalUpdated>", await Post(path,
                $"<wfs:Transaction {ns} service=\"WFS\" version=\"2.0.0\"><wfs:Update typeNames=\"{Places}\"><wfs:Property><wfs:ValueReference>pop</wfs:ValueReference><wfs:Value>50</wfs:Value></wfs:Property>{filter}</wfs:Update></wfs:Transaction>"));
            // Only D has pop 50, which shows the update reached it.
            Assert.Equal(["D"], Names(await Text($"/wfs?SERVICE=WFS&VERSION=2.0.0&REQUEST=GetFeature&TYPENAMES={Places}&CQL_FILTER=pop=50&OUTPUTFORMAT=application/json")));
            Assert.Contains("<wfs:totalDeleted>1</wfs:totalDeleted>", await Post(path,
                $"<wfs:Transaction {ns} service=\"WFS\" version=\"2.0.0\"><wfs:Delete typeNames=\"{Places}\">{filter}</wfs:Delete></wfs:Transaction>"));
            // After the delete the layer is back to A, B and C, so the second route's pass and
            // later tests start from the same rows.
            Assert.Equal(["A", "B", "C"], Names(await Text($"/wfs?SERVICE=WFS&VERSION=2.0.0&REQUEST=GetFeature&TYPENAMES={Places}&OUTPUTFORMAT=application/json")));
        }
    }

    [Fact]
    public async Task WmtsCapabilitiesKvpAndRestTilesAndMaps()
    {
        Assert.Contains(Places, await Text("/wmts?SERVICE=WMTS&VERSION=1.0.0&REQUEST=GetCapabilities"));
        // The KVP form passes row 96 and column 149. The REST path orders them
        // TileMatrix/TileRow/TileCol (8/96/149), while /maps uses z/x/y (8/149/96) for the same
        // tile.
        await Bytes($"/wmts?SERVICE=WMTS&VERSION=1.0.0&REQUEST=GetTile&LAYER={Places}&STYLE=default&TILEMATRIXSET=WebMercatorQuad&TILEMATRIX=8&TILEROW=96&TILECOL=149&FORMAT=image/png", "image/png");
        await Bytes($"/wmts/rest/{Places}/default/WebMercatorQuad/8/96/149.pbf", "application/vnd.mapbox-vector-tile");
        await Bytes($"/maps/{Places}/8/149/96.png", "image/png");
        await Bytes($"/maps/{Places}/8/149/96.pbf", "application/vnd.mapbox-vector-tile");
        // The generated style.json carries the layer's red colour.
        Assert.Contains("#ff0000", await Text($"/maps/{Places}/style.json"));
    }

    [Fact]
    public async Task WcsCapabilitiesDescribeAndGetCoverage()
    {
        // Coverage ids join the workspace and the layer with a double underscore.
        Assert.Contains("<wcs:CoverageId>ows__dem</wcs:CoverageId>", await Text("/wcs?SERVICE=WCS&VERSION=2.0.1&REQUEST=GetCapabilities"));
        var describe = await Text("/ows/wcs?SERVICE=WCS&VERSION=2.0.1&REQUEST=DescribeCoverage&COVERAGEID=ows__dem");
        // gml:high holds the inclusive upper grid indices, 63 on each axis.
        Assert.Contains("<gml:high>63 63</gml:high>", describe);
        // The subsets trim the coverage to 29 to 31 E and 39 to 41 N. The reply must begin with
        // II*, the little-endian TIFF signature.
        var tiff = await Bytes("/wcs?SERVICE=WCS&VERSION=2.0.1&REQUEST=GetCoverage&COVERAGEID=ows__dem&SUBSET=Long(29,31)&SUBSET=Lat(39,41)", "image/tiff");
        Assert.Equal("II*"u8.ToArray(), tiff[..3]);
        // An unknown coverage id gives 404 with a NoSuchCoverage exception.
        Assert.Contains("NoSuchCoverage", await Text("/wcs?SERVICE=WCS&VERSION=2.0.1&REQUEST=GetCoverage&COVERAGEID=ows__nope", HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task CswRecordsAndWpsCapabilities()
    {
        Assert.Contains("<dc:identifier>" + Places + "</dc:identifier>", await Text("/csw?SERVICE=CSW&REQUEST=GetRecords&Q=Yerler"));
        Assert.Contains("<dc:title>Yerler</dc:title>", await Text("/ows/csw?SERVICE=CSW&REQUEST=GetRecordById&ID=" + Places));
        // GetRecordById under a workspace that does not hold the layer returns 404.
        await Text("/other/csw?SERVICE=CSW&REQUEST=GetRecordById&ID=" + Places, HttpStatusCode.NotFound);
        var wps = await Text("/wps?SERVICE=WPS&REQUEST=GetCapabilities");
        Assert.Contains("<ows:Identifier>buffer</ows:Identifier>", wps);
        Assert.Contains("<ows:Identifier>metricBuffer</ows:Identifier>", wps);
        // The workspace-scoped WPS returns the same capabilities text as the global one.
        Assert.Equal(wps, await Text("/ows/wps?SERVICE=WPS&REQUEST=GetCapabilities"));
    }

    [Fact]
    public async Task CascadedWfsAndWmsStoresServeThisServersFeaturesAndMap()
    {
        // ows:cplaces is a cascaded WFS layer, so it must list the same A, B and C as places.
        Assert.Equal(["A", "B", "C"], Names(await Text($"/wfs?SERVICE=WFS&VERSION=2.0.0&REQUEST=GetFeature&TYPENAMES=ows:cplaces&OUTPUTFORMAT=application/json")));
        // The box reaches the source WFS in lon/lat order, so it picks the same features as on the source layer.
        Assert.Equal(["A", "B"], Names(await Text("/ogc/collections/ows:cplaces/items?bbox=28.5,39.5,30.5,41.5")));
        // ows:cmap cascades a WMS map, so the same red pixel must appear at A.
        AssertRedAtA(await Bytes($"/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&LAYERS=ows:cmap&STYLES={MapBbox}&FORMAT=image/png&TRANSPARENT=true", "image/png"));
    }
}
