/*
 * Covers tile cache administration over HTTP on a point layer published by
 * AdminClient.PublishPointLayerAsync. It tests seeding jobs, status totals, truncation, blank-tile
 * purging, PMTiles export, resource settings, tile statistics, metrics and the health endpoints.
 * Long-running work starts with a POST and is then followed by PollAsync, which reads a job URL
 * every 100 ms until a predicate given by the test holds. One test rewrites the shapefile behind
 * the layer to show that a truncate followed by a new seed serves a changed tile.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using MapSystem.Tests.Support;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using Xunit;

namespace MapSystem.Tests.Admin;

/// <summary>Seeding, tile cache administration and PMTiles export; settings and tile stats.</summary>
public sealed class TileApiTests
{
    [Fact]
    public async Task Tile_cache_api_seeds_reports_truncates_and_exports_pmtiles()
    {
        using var factory = new MapSystemFactory();
        var admin = await AdminClient.SignedInAdminAsync(factory);
        await AdminClient.PublishPointLayerAsync(admin, factory, "city");

        // The grid set list must contain WebMercatorQuad, which the seed below names.
        Assert.Contains("\"WebMercatorQuad\"", await admin.GetStringAsync("/api/tilecache/gridsets"));
        var seed = await (await admin.PostAsJsonAsync("/api/tilecache/seed", new
        {
            workspace = "city", layer = "points", minZoom = 0, maxZoom = 2, gridSet = "WebMercatorQuad", formats = new[] { "png" },
        })).Content.ReadFromJsonAsync<JsonElement>();
        // The seed reply carries a jobId; the job URL is polled until completed is true.
        var job = await PollAsync(admin, "/api/tilecache/jobs/" + seed.GetProperty("jobId").GetString(),
            j => j.GetProperty("completed").GetBoolean());
        // A finished job must have done at least one tile and report a null error.
        Assert.True(job.GetProperty("done").GetInt64() > 0);
        Assert.Equal(JsonValueKind.Null, job.GetProperty("error").ValueKind);
        var status = await admin.GetFromJsonAsync<JsonElement>("/api/tilecache/status?workspace=city&layer=points");
        Assert.True(status.GetProperty("totals").GetProperty("tiles").GetInt64() > 0);

        // After a truncate the layer's tile total must drop to 0.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/api/tilecache/truncate", new { workspace = "city", layer = "points" })).StatusCode);
        Assert.Equal(0, (await admin.GetFromJsonAsync<JsonElement>("/api/tilecache/status?workspace=city&layer=points"))
            .GetProperty("totals").GetProperty("tiles").GetInt64());
        // The purge-blank call takes an empty body and is only checked for 200.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/api/tilecache/purge-blank", new { })).StatusCode);

        // The export answers 202 with a Location header for the job. The job is polled while its
        // state is queued or running, must end as done, and gives a download URL.
        var export = await admin.PostAsJsonAsync("/api/tilecache/pmtiles", new { workspace = "city", layer = "points", minZoom = 0, maxZoom = 3 });
        Assert.Equal(HttpStatusCode.Accepted, export.StatusCode);
        var done = await PollAsync(admin, export.Headers.Location!.OriginalString, j => j.GetProperty("state").GetString() is not ("queued" or "running"));
        Assert.Equal("done", done.GetProperty("state").GetString());
        var archive = await admin.GetByteArrayAsync(done.GetProperty("download").GetString());
        // A PMTiles archive begins with the ASCII magic PMTiles, which is 7 bytes long.
        Assert.Equal("PMTiles", Encoding.ASCII.GetString(archive, 0, 7));
    }

    [Fact]
    public async Task After_a_truncate_a_seed_stores_its_tiles_again_and_a_changed_source_gives_a_new_png_tile()
    {
        using var factory = new MapSystemFactory();
        var admin = await AdminClient.SignedInAdminAsync(factory);
        await AdminClient.PublishPointLayerAsync(admin, factory, "city");
        // The z0 tile is read before the source changes and kept for the comparison at the end.
        var before = await admin.GetByteArrayAsync("/maps/city:points/0/0/0.png");

        // The source changes (one point far from the others) without the catalog knowing.
        Shapefile.WriteAllFeatures([new Feature(new Point(-100, -40) { SRID = 4326 }, new AttributesTable { { "name", "moved" } })],
            Path.Combine(factory.DataDirectory, "sources", "points.shp"));
        (await admin.PostAsJsonAsync("/api/tilecache/truncate", new { workspace = "city", layer = "points" })).EnsureSuccessStatusCode();
        // Only zoom 0 is seeded and no grid set is given. The status total must then be exactly 1,
        // the single z0 tile.
        var seed = await (await admin.PostAsJsonAsync("/api/tilecache/seed", new
        {
            workspace = "city", layer = "points", minZoom = 0, maxZoom = 0, formats = new[] { "png" },
        })).Content.ReadFromJsonAsync<JsonElement>();
        await PollAsync(admin, "/api/tilecache/jobs/" + seed.GetProperty("jobId").GetString(), j => j.GetProperty("completed").GetBoolean());

        Assert.Equal(1, (await admin.GetFromJsonAsync<JsonElement>("/api/tilecache/status?workspace=city&layer=points"))
            .GetProperty("totals").GetProperty("tiles").GetInt64());
        // The only point has moved to (-100, -40), so the rendered PNG bytes must differ from the
        // earlier ones.
        Assert.NotEqual(before, await admin.GetByteArrayAsync("/maps/city:points/0/0/0.png"));
    }

    [Fact]
    public async Task Seeding_api_queues_a_job_and_reports_its_progress()
    {
        using var factory = new MapSystemFactory();
        var admin = await AdminClient.SignedInAdminAsync(factory);
        await AdminClient.PublishPointLayerAsync(admin, factory, "city");

        var seed = await (await admin.PostAsJsonAsync("/api/seed", new { workspace = "city", layer = "points", minZoom = 0, maxZoom = 1 }))
            .Content.ReadFromJsonAsync<JsonElement>();
        // For zoom 0 to 1 the estimate is 1 + 2×2 = 5 tiles. That is the whole grid at each zoom,
        // although the three points fall in a single tile at zoom 1.
        Assert.Equal(5, seed.GetProperty("estimatedTiles").GetInt64());
        var job = await PollAsync(admin, "/api/seed/" + seed.GetProperty("jobId").GetString(), j => j.GetProperty("completed").GetBoolean());
        Assert.Equal(5, job.GetProperty("done").GetInt64());
        // minZoom greater than maxZoom is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await admin.PostAsJsonAsync("/api/seed", new { workspace = "city", layer = "points", minZoom = 3, maxZoom = 1 })).StatusCode);
    }

    [Fact]
    public async Task Settings_update_resource_limits_and_stats_and_metrics_count_tile_requests()
    {
        using var factory = new MapSystemFactory();
        var admin = await AdminClient.SignedInAdminAsync(factory);
        await AdminClient.PublishPointLayerAsync(admin, factory, "city");

        // Only the CPU and memory limits are sent.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/settings/resources",
            new { maxCpuPercent = 55, maxMemoryPercent = 65 })).StatusCode);
        var settings = await admin.GetFromJsonAsync<JsonElement>("/api/settings/resources");
        Assert.Equal(55, settings.GetProperty("maxCpuPercent").GetInt32());
        Assert.Equal(65, settings.GetProperty("maxMemoryPercent").GetInt32());
        // A CPU limit of 5 is refused, while 55 was accepted above.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/settings/resources",
            new { maxCpuPercent = 5, maxMemoryPercent = 65 })).StatusCode);

        // The same tile is requested twice through the OGC API Tiles path. The first request is a
        // miss and the second a hit, which gives 2 requests and 1 cache hit below.
        for (var i = 0; i < 2; i++)
            (await admin.GetAsync("/ogc/collections/city:points/tiles/WebMercatorQuad/0/0/0")).EnsureSuccessStatusCode();
        var stats = await admin.GetFromJsonAsync<JsonElement>("/api/stats/tiles");
        var layer = Assert.Single(stats.GetProperty("layers").EnumerateArray());
        Assert.Equal(2, layer.GetProperty("requests").GetInt64());
        Assert.Equal(1, layer.GetProperty("cacheHits").GetInt64());
        // The metrics output must contain this exact Prometheus text line for the single cache
        // hit.
        Assert.Contains("mapsystem_tiles_served_total{cache=\"hit\"} 1", await admin.GetStringAsync("/metrics"));
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/health")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/health/ready")).StatusCode);
    }

    /// <summary>
    /// Polls up to 300 times, 100 ms apart, which is about 30 seconds plus request time. It returns
    /// the first job object the predicate accepts and throws TimeoutException carrying the URL
    /// otherwise.
    /// </summary>
    private static async Task<JsonElement> PollAsync(HttpClient client, string url, Func<JsonElement, bool> finished)
    {
        for (var i = 0; i < 300; i++)
        {
            var job = await client.GetFromJsonAsync<JsonElement>(url);
            if (finished(job)) return job;
            await Task.Delay(100);
        }
        throw new TimeoutException(url);
    }
}
