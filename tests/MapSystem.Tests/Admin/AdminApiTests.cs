/*
 * Drives the catalog admin API over HTTP against an app hosted in-process by MapSystemFactory,
 * with a new factory in each test. One test takes a workspace through its whole life: it creates
 * the workspace, adds a shapefile data store, probes and discovers that store, publishes a layer,
 * computes the layer's extent, then deletes the layer, the store and the workspace and expects the
 * workspace to be gone. The other two tests have an admin set up state and a Viewer account, then
 * expect 403 when the viewer, or a client with no session, tries catalog writes, store probes or
 * the cache status.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MapSystem.Tests.Support;
using Xunit;

namespace MapSystem.Tests.Admin;

/// <summary>The admin API behind the web UI's catalog screens.</summary>
public sealed class AdminApiTests
{
    [Fact]
    public async Task Admin_builds_and_removes_a_workspace_with_a_store_and_a_layer()
    {
        using var factory = new MapSystemFactory();
        var admin = await AdminClient.SignedInAdminAsync(factory);
        // The three points written here set the extent that is checked further down.
        var shp = AdminClient.WritePointShapefile(Path.Combine(factory.DataDirectory, "sources"));
        // The same definition is sent to the workspace's store list and to the test and discover
        // probes, so the probes see exactly the store being registered.
        var store = new { id = "shp", kind = "Shapefile", connectionString = shp };

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/api/workspaces", new { id = "city", title = new { en = "City" } })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/api/workspaces/city/datastores", store)).StatusCode);
        // The probe takes a whole store definition in the body rather than the id of a saved
        // store, and answers with a JSON object whose ok flag must be true.
        var test = await (await admin.PostAsJsonAsync("/api/datastores/test", store)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(test.GetProperty("ok").GetBoolean());
        var discovered = await (await admin.PostAsJsonAsync("/api/datastores/discover", store)).Content.ReadFromJsonAsync<JsonElement>();
        // Discovery is expected to list the shapefile under its file name, points, which is the
        // sourceObject the layer names next.
        Assert.Equal("points", discovered[0].GetProperty("name").GetString());

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/api/workspaces/city/layers",
            new { id = "points", dataStoreId = "shp", sourceObject = "points", status = 1 })).StatusCode);
        // The extent is computed by a POST with no body. The expected [minX, minY, maxX, maxY]
        // comes from the written points (32.80, 39.90), (32.85, 39.92) and (32.90, 39.95), which
        // give 32.80, 39.90, 32.90 and 39.95; rounding to two decimals absorbs floating-point
        // error.
        var extent = await (await admin.PostAsync("/api/workspaces/city/layers/points/extent", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal([32.80, 39.90, 32.90, 39.95], extent.GetProperty("extent").EnumerateArray().Select(v => Math.Round(v.GetDouble(), 2)));
        var detail = await admin.GetFromJsonAsync<JsonElement>("/api/workspaces/city");
        // The workspace detail must list the new layer under layers.
        Assert.Equal("points", detail.GetProperty("layers")[0].GetProperty("id").GetString());

        // Deletion goes from the inside out: the layer, then its store, then the workspace, each
        // answered with 204. Only this order is tested.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync("/api/workspaces/city/layers/points")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync("/api/workspaces/city/datastores/shp")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync("/api/workspaces/city")).StatusCode);
        // A workspace read after its deletion must give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/workspaces/city")).StatusCode);
    }

    [Fact]
    public async Task Catalog_changes_are_refused_without_rights()
    {
        using var factory = new MapSystemFactory();
        var admin = await AdminClient.SignedInAdminAsync(factory);
        // The workspace exists, so the viewer's later refusals come from missing rights rather
        // than from a missing workspace.
        await admin.PostAsJsonAsync("/api/workspaces", new { id = "city" });
        await admin.PostAsJsonAsync("/api/auth/users", new { username = "viewer", password = "viewer-pass", role = "Viewer" });
        var viewer = AdminClient.Create(factory);
        await AdminClient.LoginAsync(viewer, "viewer", "viewer-pass");

        // The client has no session and does not follow redirects. The expected answer is a plain
        // 403, not a redirect to the login page.
        Assert.Equal(HttpStatusCode.Forbidden, (await AdminClient.Create(factory).PostAsJsonAsync("/api/workspaces", new { id = "other" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PostAsJsonAsync("/api/workspaces/city/datastores",
            new { id = "shp", kind = "Shapefile", connectionString = "x.shp" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.DeleteAsync("/api/workspaces/city")).StatusCode);
    }

    [Fact]
    public async Task Store_probes_and_the_cache_status_are_refused_to_a_viewer()
    {
        using var factory = new MapSystemFactory();
        var admin = await AdminClient.SignedInAdminAsync(factory);
        await admin.PostAsJsonAsync("/api/auth/users", new { username = "viewer", password = "viewer-pass", role = "Viewer" });
        var viewer = AdminClient.Create(factory);
        await AdminClient.LoginAsync(viewer, "viewer", "viewer-pass");
        // The file really exists, so a refusal cannot be put down to a bad path.
        var store = new { id = "shp", kind = "Shapefile", connectionString = AdminClient.WritePointShapefile(factory.DataDirectory) };

        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PostAsJsonAsync("/api/datastores/test", store)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PostAsJsonAsync("/api/datastores/discover", store)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.GetAsync("/api/tilecache/status")).StatusCode);
        // The admin gets 200 from the same endpoint, so the viewer's 403 comes from the role
        // alone.
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/tilecache/status")).StatusCode);
    }
}
