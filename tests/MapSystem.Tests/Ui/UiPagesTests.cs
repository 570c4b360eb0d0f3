/*
 * Drives the admin UI over HTTP against the program's real startup, with one UiHost shared by
 * every test in the class through IClassFixture. Before the first test, the host signs in as
 * admin, publishes a point layer in workspace "city" and adds style "red", so the page tests can
 * expect those names in the HTML. Pages are read as prerendered HTML with entities decoded, and
 * text is compared in Turkish by default. Tests that need other state, such as English or the
 * Production environment, build their own client or host.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using MapSystem.Tests.Admin;
using MapSystem.Tests.Support;
using Xunit;

namespace MapSystem.Tests.Ui;

/// <summary>One host with a published point layer ("city:points") and a style ("red"), signed in as admin.</summary>
public sealed class UiHost : IAsyncLifetime
{
    /// <summary>
    /// xUnit uses the public constructor to build the class fixture; the internal one takes a host
    /// that is already made.
    /// </summary>
    public UiHost() : this(new MapSystemFactory()) { }

    internal UiHost(MapSystemFactory factory) => Factory = factory;

    /// <summary>The hosted program.</summary>
    public MapSystemFactory Factory { get; }

    /// <summary>A page that hangs fails its test after this long (ms) instead of holding up the run.</summary>
    public const int Limit = 60_000;
    /// <summary>A client signed in as admin.</summary>
    public HttpClient Admin { get; private set; } = null!;

    /// <summary>
    /// Runs once before the class's first test. EnsureSuccessStatusCode fails the fixture if "red"
    /// cannot be created, rather than letting page tests fail later on a missing name.
    /// </summary>
    public async Task InitializeAsync()
    {
        Admin = await AdminClient.SignedInAdminAsync(Factory);
        await AdminClient.PublishPointLayerAsync(Admin, Factory, "city");
        (await Admin.PostAsJsonAsync("/api/workspaces/city/styles", new { id = "red" })).EnsureSuccessStatusCode();
    }

    public Task DisposeAsync() { Factory.Dispose(); return Task.CompletedTask; }

    /// <summary>The page's prerendered HTML, entities decoded.</summary>
    public static async Task<string> TextAsync(HttpResponseMessage response) =>
        WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
}

/// <summary>The admin UI's pages through the program's own start: sign-in, every page, language and assets.</summary>
public sealed class UiPagesTests(UiHost host) : IClassFixture<UiHost>
{
    /// <summary>
    /// Uses a fresh client with no session, separate from the fixture's signed-in admin.
    /// </summary>
    [Fact(Timeout = UiHost.Limit)]
    public async Task Signed_out_pages_redirect_to_login_and_the_login_form_signs_in_and_out()
    {
        var client = AdminClient.Create(host.Factory);
        var denied = await client.GetAsync("/layers");
        Assert.Equal(HttpStatusCode.Redirect, denied.StatusCode);
        Assert.StartsWith("/login", denied.Headers.Location!.PathAndQuery);

        var login = await client.GetAsync("/login");
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        // A plain form: no interactive circuit starts to render it again over what is typed.
        Assert.Contains("action=\"/api/auth/login-form\"", await login.Content.ReadAsStringAsync());
        // The interactive-server marker is missing on the login page but present on the dashboard,
        // which is how the test tells the plain form from an interactive page.
        Assert.DoesNotContain("\"type\":\"server\"", await login.Content.ReadAsStringAsync());
        // error=1 makes the page show the Turkish wrong-credentials message.
        Assert.Contains("Kullanıcı adı veya şifre hatalı.", await UiHost.TextAsync(await client.GetAsync("/login?error=1")));

        // LoginAsync returns where the login sends the browser; for admin this is the root.
        Assert.Equal("/", await AdminClient.LoginAsync(client, "admin", "admin"));
        var dashboard = await client.GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, dashboard.StatusCode);
        Assert.Contains("Genel Bakış", await UiHost.TextAsync(dashboard));
        Assert.Contains("\"type\":\"server\"", await dashboard.Content.ReadAsStringAsync());

        // After logout the same client is redirected again, so its old session no longer counts.
        await client.PostAsync("/api/auth/logout", null);
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/")).StatusCode);
    }

    /// <summary>
    /// Each row is a path and a text the page must contain; city and red come from the fixture.
    /// Every page must also render inside the ms-shell layout.
    /// </summary>
    [Theory(Timeout = UiHost.Limit)]
    [InlineData("/", "Genel Bakış")]
    [InlineData("/map", "city")]
    [InlineData("/map3d", "3D Katmanlar")]
    [InlineData("/workspaces", "city")]
    [InlineData("/layers", "city")]
    [InlineData("/connect", "Veri Kaynağı Bağla")]
    [InlineData("/styles", "red")]
    [InlineData("/styles/style/city/red", "city / red")]
    [InlineData("/services", "Servisler & Protokol Yönetimi")]
    [InlineData("/catalog-services", "Katalog Servisleri")]
    [InlineData("/tile-cache", "Tile Önbelleği")]
    [InlineData("/processes", "buffer")]
    [InlineData("/api-docs", "API & Servis Dokümantasyonu")]
    [InlineData("/cluster", "Cluster & Node'lar")]
    [InlineData("/performance", "Performans / Darboğaz Panosu")]
    [InlineData("/settings", "Ayarlar & Güvenlik")]
    public async Task Each_page_opens_signed_in(string path, string expected)
    {
        var page = await host.Admin.GetAsync(path);
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        var text = await UiHost.TextAsync(page);
        Assert.Contains(expected, text);
        Assert.Contains("class=\"ms-shell\"", text);
    }

    [Fact(Timeout = UiHost.Limit)]
    public async Task Style_editor_gives_the_layer_a_style_and_opens_it_in_the_designer()
    {
        // Opening the editor for a layer with no style creates one whose id is the layer id plus
        // "-style", and redirects to the designer with the layer in the query.
        var edit = await host.Admin.GetAsync("/styles/edit/city/points");
        Assert.Equal(HttpStatusCode.Redirect, edit.StatusCode);
        var designer = edit.Headers.Location!.OriginalString;
        Assert.EndsWith("/styles/style/city/points-style?layer=points", designer);
        Assert.Contains("city / points-style", await UiHost.TextAsync(await host.Admin.GetAsync(designer)));
        // The layer now names the style, so a second visit opens the same one.
        Assert.Equal(designer, (await host.Admin.GetAsync("/styles/edit/city/points")).Headers.Location!.OriginalString);
    }

    [Fact(Timeout = UiHost.Limit)]
    public async Task Style_editor_gives_a_layer_a_new_style_when_its_derived_id_is_taken()
    {
        (await host.Admin.PostAsJsonAsync("/api/workspaces/city/layers", new { id = "other", dataStoreId = "shp", sourceObject = "points" })).EnsureSuccessStatusCode();
        (await host.Admin.PostAsJsonAsync("/api/workspaces/city/styles", new { id = "other-style", sld = "<kept/>" })).EnsureSuccessStatusCode();
        // Because "other-style" already exists, the derived id gets the suffix -2.
        var edit = await host.Admin.GetAsync("/styles/edit/city/other");
        Assert.EndsWith("/styles/style/city/other-style-2?layer=other", edit.Headers.Location!.OriginalString);
        // The existing style's SLD is still "<kept/>", so the editor did not overwrite it.
        Assert.Equal("<kept/>", await host.Admin.GetStringAsync("/api/workspaces/city/styles/other-style/sld"));
    }

    [Fact(Timeout = UiHost.Limit)]
    public async Task Language_links_switch_the_interface_between_turkish_and_english()
    {
        // A separate signed-in client keeps the language switch away from host.Admin, whose page
        // tests expect Turkish text.
        var client = await AdminClient.SignedInAdminAsync(host.Factory);
        // set-culture answers with a redirect to the path given in redirect.
        var english = await client.GetAsync("/set-culture?culture=en&redirect=/styles");
        Assert.Equal(HttpStatusCode.Redirect, english.StatusCode);
        Assert.Equal("/styles", english.Headers.Location!.OriginalString);
        var styles = await UiHost.TextAsync(await client.GetAsync("/styles"));
        Assert.Contains(">Styles<", styles);
        // The English page links back to Turkish, with the current path as the redirect.
        Assert.Contains("set-culture?culture=tr&redirect=/styles", styles);

        // Switching back to tr brings back the Turkish title.
        await client.GetAsync("/set-culture?culture=tr&redirect=/");
        Assert.Contains(">Stiller<", await UiHost.TextAsync(await client.GetAsync("/styles")));
    }

    [Fact(Timeout = UiHost.Limit)]
    public async Task The_shell_serves_every_stylesheet_script_and_image_it_names()
    {
        // In Production, as under the README's start, not only in the tests' default Development.
        using var factory = new MapSystemFactory(new Dictionary<string, string?> { ["environment"] = "Production" });
        // Only the login page is read, and it needs no sign-in.
        var client = AdminClient.Create(factory);
        var html = await (await client.GetAsync("/login")).Content.ReadAsStringAsync();
        // Collects each distinct href and src value, skipping values that contain # and the bare
        // root link. The page names its assets relative, as in lib/leaflet/leaflet.js?v=1.9.4, so
        // each one is requested with a leading slash added.
        var assets = Regex.Matches(html, "(?:href|src)=\"([^\"#]+)\"").Select(m => m.Groups[1].Value).Where(u => u != "/").Distinct().ToList();
        Assert.Contains("lib/leaflet/leaflet.js?v=1.9.4", assets);
        foreach (var asset in assets)
            Assert.True((await client.GetAsync("/" + asset)).StatusCode == HttpStatusCode.OK, asset);
        // ms-vector.js is fetched directly and must define window.mapSystem3d.
        Assert.Contains("window.mapSystem3d", await client.GetStringAsync("/ms-vector.js"));
    }
}
