using System.Net;
using System.Net.Http.Json;
using MapSystem.Tests.Support;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace MapSystem.Tests.Admin;

/// <summary>Signs a test client in through the login form, the way the login page does.</summary>
internal static class AdminClient
{
    /// <summary>A client that keeps cookies and does not follow redirects.</summary>
    public static HttpClient Create(MapSystemFactory factory) =>
        factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>Posts the login form and returns where the server redirected.</summary>
    public static async Task<string?> LoginAsync(HttpClient client, string username, string password)
    {
        var response = await client.PostAsync("/api/auth/login-form", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = username,
            ["password"] = password,
        }));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return response.Headers.Location?.OriginalString;
    }

    /// <summary>A new client signed in as the first-run admin/admin account.</summary>
    public static async Task<HttpClient> SignedInAdminAsync(MapSystemFactory factory)
    {
        var client = Create(factory);
        Assert.Equal("/", await LoginAsync(client, "admin", "admin"));
        return client;
    }

    /// <summary>
    /// Writes a small point shapefile (three points around Ankara) and returns its .shp path.
    /// </summary>
    public static string WritePointShapefile(string directory, string name = "points")
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, name + ".shp");
        var factory = new GeometryFactory(new PrecisionModel(), 4326);
        var features = new[] { (32.80, 39.90), (32.85, 39.92), (32.90, 39.95) }
            .Select((p, i) => (IFeature)new Feature(factory.CreatePoint(new Coordinate(p.Item1, p.Item2)),
                new AttributesTable { { "name", "p" + i } }));
        Shapefile.WriteAllFeatures(features, path);
        return path;
    }

    /// <summary>
    /// Through the admin API: a workspace, a shapefile data store in it and a published layer on
    /// that store (the shapefile written by <see cref="WritePointShapefile"/>).
    /// </summary>
    public static async Task PublishPointLayerAsync(HttpClient admin, MapSystemFactory factory, string ws, string layer = "points")
    {
        var shp = WritePointShapefile(Path.Combine(factory.DataDirectory, "sources"), layer);
        (await admin.PostAsJsonAsync("/api/workspaces", new { id = ws })).EnsureSuccessStatusCode();
        (await admin.PostAsJsonAsync($"/api/workspaces/{ws}/datastores",
            new { id = "shp", kind = "Shapefile", connectionString = shp })).EnsureSuccessStatusCode();
        (await admin.PostAsJsonAsync($"/api/workspaces/{ws}/layers",
            new { id = layer, dataStoreId = "shp", sourceObject = layer, status = 1 })).EnsureSuccessStatusCode();
    }
}
