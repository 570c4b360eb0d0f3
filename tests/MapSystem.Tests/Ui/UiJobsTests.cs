/*
 * Renders the admin Blazor pages with bUnit over the services of the hosted program. The shared
 * UiHost fixture gives the host and an admin HTTP client, and Ui builds a bUnit context per test
 * from a scope of that host's container. Each test acts on a page through its markup or component
 * methods. It then checks the outcome in the catalogue or other host services, through HTTP calls
 * to the host, or through the JS interop calls bUnit recorded. Tests that change shared layers,
 * settings or nodes build their own UiHost or factory and dispose it in a finally block, so the
 * shared host keeps the fixture's city workspace as the other tests expect.
 */
using System.Net.Http.Json;
using Bunit;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Core.Runtime;
using MapSystem.Core.Security;
using MapSystem.DataStores.Files.Raster;
using MapSystem.Host.Components.Layout;
using MapSystem.Host.Components.Pages;
using MapSystem.Tests.Admin;
using MapSystem.Tests.DataStores;
using MapSystem.Tests.Orchestrator;
using MapSystem.Tests.Support;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Npgsql;
using Xunit;

namespace MapSystem.Tests.Ui;

/// <summary>
/// The pages' jobs, rendered with bUnit on the program's own services (the hosted Program's container),
/// signed in as an Admin; the browser side (JS interop) answers loosely and is checked by its calls.
/// </summary>
public sealed class UiJobsTests(UiHost host) : IClassFixture<UiHost>
{
    /// <summary>
    /// Limit is the per-test timeout in milliseconds, passed to every Fact.
    /// </summary>
    private const int Limit = UiHost.Limit;

    /// <summary>
    /// With no argument this renders against the shared fixture host. Passing a separately built
    /// UiHost renders against that host instead.
    /// </summary>
    private BunitContext Ui(UiHost? on = null) => Ui((on ?? host).Factory.Services);

    private static BunitContext Ui(IServiceProvider root)
    {
        var ui = new BunitContext();
        // A new scope of the host's root container becomes bUnit's fallback, so pages get scoped
        // services for anything bUnit's own container does not register.
        var services = root.CreateScope().ServiceProvider;
        ui.Services.AddFallbackServiceProvider(services);
        // bUnit's own container would answer IOptions<T> with defaults: the pages read the host's.
        ui.Services.AddSingleton(services.GetRequiredService<IOptions<MapSystem.Core.Configuration.MapSystemCoreOptions>>());
        // Each options type the pages read is registered directly from the host, in the same way
        // as the core options above.
        ui.Services.AddSingleton(services.GetRequiredService<IOptions<MapSystem.Tiles.TilesOptions>>());
        ui.Services.AddSingleton(services.GetRequiredService<IOptions<MapSystem.Orchestrator.OrchestratorOptions>>());
        ui.Services.AddSingleton(services.GetRequiredService<IOptions<MapSystem.Orchestrator.ClusterOptions>>());
        // Loose mode answers unplanned JS calls with default values instead of throwing, and still
        // records each call. That lets tests check calls through Invocations and VerifyInvoke.
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        // Every page renders signed in as "admin" with the Admin role.
        ui.AddAuthorization().SetAuthorized("admin").SetRoles("Admin");
        return ui;
    }

    [Fact(Timeout = Limit)]
    public async Task Workspaces_page_creates_a_workspace_and_sets_its_members_services_and_inspire_profile()
    {
        // A Viewer user is created so the member select offers it as an option.
        await host.Factory.Services.GetRequiredService<IUserService>().UpsertAsync("dave", "dave-pass", "Viewer");
        using var ui = Ui();
        var catalog = host.Factory.Services.GetRequiredService<ICatalog>();
        var page = ui.Render<Workspaces>();
        // The id input is the one whose placeholder starts with "id". WaitForAssertion retries
        // until the catalogue holds the new workspace.
        page.Find("input[placeholder^='id']").Change("roads");
        page.Find("button.ms-btn-primary").Click();
        page.WaitForAssertion(() => Assert.NotNull(catalog.GetWorkspace("roads")));

        // A new workspace opens for editing.
        page.FindAll("select").First(s => s.QuerySelector("option[value=dave]") is not null).Change("dave");
        page.FindAll(".ms-toolbar").Last().QuerySelectorAll("select")[1].Change("Editor");
        Button(page, "Üye ekle").Click();
        // The WMS toggle is matched by its exact trimmed text, because other labels may contain
        // "WMS". The INSPIRE toggle is matched by containment.
        page.FindAll("label.ms-toggle").First(l => l.TextContent.Trim() == "WMS").QuerySelector("input")!.Change(false);
        page.FindAll("label.ms-toggle").First(l => l.TextContent.Contains("INSPIRE")).QuerySelector("input")!.Change(true);
        page.FindAll("label.ms-field").First(l => l.TextContent.Contains("irtibat kuruluşu")).QuerySelector("input")!.Change("Kurum");
        Button(page, "Kaydet").Click();

        // After saving, the workspace must hold the member as Editor, have WMS off while WFS stays
        // on, and have INSPIRE enabled with the contact organisation.
        page.WaitForAssertion(() => Assert.Contains(catalog.GetWorkspace("roads")!.Members, m => m is { Username: "dave", Role: "Editor" }));
        var roads = catalog.GetWorkspace("roads")!;
        Assert.False(roads.IsServiceEnabled(ServiceProtocols.Wms));
        Assert.True(roads.IsServiceEnabled(ServiceProtocols.Wfs));
        Assert.True(roads.Inspire!.Enabled);
        Assert.Equal("Kurum", roads.Inspire.ContactOrganisation);
    }

    [Fact(Timeout = Limit)]
    public async Task Processes_page_runs_a_buffer()
    {
        using var ui = Ui();
        var page = ui.Render<Processes>();
        // The process is chosen by its mono label "buffer". The first textarea takes the GeoJSON
        // input and the second the distance 1.
        page.FindAll("button.ms-proc-item").First(b => b.QuerySelector(".ms-mono")!.TextContent == "buffer").Click();
        page.Find("textarea").Change("{\"type\":\"Point\",\"coordinates\":[29,41]}");
        page.FindAll("textarea")[1].Change("1");
        // The click runs through InvokeAsync so the async handler runs on the renderer's
        // dispatcher.
        await page.InvokeAsync(() => page.Find("button.ms-btn-primary").Click());
        // A buffered point comes back as a Polygon in the result block.
        page.WaitForAssertion(() => Assert.Contains("Polygon", page.Find("pre.ms-proc-result").TextContent));
    }

    [Fact(Timeout = Limit)]
    public async Task Map_viewer_draws_a_layer_as_vector_tiles_filters_it_and_shows_what_a_click_hits()
    {
        using var ui = Ui();
        var page = ui.Render<MapViewer>();
        // Opening the city workspace and ticking its first layer row asks the browser to add a
        // vector layer. The first argument is skipped, and the rest are the layer key, the pbf
        // tile template and the style URL.
        page.FindAll(".ms-ws-head").First(h => h.TextContent.Contains("city")).Click();
        page.Find(".ms-layer-row input").Change(true);
        var add = ui.JSInterop.VerifyInvoke("mapSystem.addVectorLayer");
        Assert.Equal(new object[] { "city:points", "/maps/city:points/{z}/{x}/{y}.pbf", "/maps/city:points/style.json" }, add.Arguments.Skip(1));

        // In the filter panel, picking city:points and applying a CQL text adds the layer again.
        // Its tile URL gains a cql parameter escaped with Uri.EscapeDataString.
        page.FindAll(".ms-ws-head").Last().Click();
        page.Find(".ms-map-panel select").Change("city:points");
        page.Find(".ms-map-panel textarea").Change("name = 'p1'");
        page.Find(".ms-map-panel .ms-btn-primary").Click();
        var filtered = ui.JSInterop.Invocations["mapSystem.addVectorLayer"].Last();
        Assert.Equal("/maps/city:points/{z}/{x}/{y}.pbf?cql=" + Uri.EscapeDataString("name = 'p1'"), filtered.Arguments[2]);

        // OnMapClickAsync is called directly in place of a browser click at 32.85, 39.92, with 14
        // as the last argument. The info popup's fourth argument is HTML that must contain a cell
        // for p1.
        await page.InvokeAsync(() => page.Instance.OnMapClickAsync(32.85, 39.92, 14));
        var popup = ui.JSInterop.VerifyInvoke("mapSystem.showInfoPopup");
        Assert.Contains("<td>p1</td>", (string)popup.Arguments[3]!);
    }

    [Fact(Timeout = Limit)]
    public async Task Layers_page_stops_publishes_and_sets_up_a_layer_and_groups_it()
    {
        // This test gets its own host because it changes the status, title, extent and groups of
        // city:points.
        var fresh = new UiHost();
        await fresh.InitializeAsync();
        try
        {
            using var ui = Ui(fresh);
            // The catalogue is read again on each call, so every assertion sees the latest saved
            // state.
            var layer = () => fresh.Factory.Services.GetRequiredService<ICatalog>().GetWorkspace("city")!.FindLayer("points")!;
            var page = ui.Render<Layers>();
            // The page re-renders on catalogue changes, so each element is found and clicked in one step.
            await page.InvokeAsync(() => page.FindAll("tr.ms-row-click").First(r => r.TextContent.Contains("shp")).Click());
            await page.InvokeAsync(() => Button(page, "Durdur").Click());
            page.WaitForAssertion(() => Assert.Equal(LayerStatus.Stopped, layer().Status));
            await page.InvokeAsync(() => Button(page, "Yayınla").Click());
            page.WaitForAssertion(() => Assert.Equal(LayerStatus.Published, layer().Status));
            await page.InvokeAsync(() => Button(page, "Cache temizle").Click());
            page.WaitForAssertion(() => Assert.Contains("city:points önbelleği temizlendi.", page.Markup));

            // Layer settings: title, native CRS through CrsSelect, extent computed from the data.
            AngleSharp.Dom.IElement Field(string label) => page.FindAll(".ms-field").First(f => f.TextContent.StartsWith(label));
            await page.InvokeAsync(() => Button(page, "Ayarlar").Click());
            await page.InvokeAsync(() => Field("Başlık (görünen ad)").QuerySelector("input")!.Change("Noktalar"));
            // CrsSelect is driven in three steps: its button opens the popup, typing 4326 filters
            // the list, and the EPSG:4326 option is picked.
            await page.InvokeAsync(() => Field("Yerel SRID").QuerySelector("button")!.Click());
            await page.InvokeAsync(() => page.Find(".ms-crs-pop input").Input("4326"));
            await page.InvokeAsync(() => page.FindAll(".ms-crs-opt").First(o => o.TextContent.Contains("EPSG:4326")).Click());
            // Computing the extent from the data fills the min X input. The test waits for it
            // before pressing the last primary Kaydet button. The saved extent must then have MinX
            // 32.8 and MaxY 39.95 to three decimals.
            await page.InvokeAsync(() => Button(page, "Veriden hesapla").Click());
            page.WaitForAssertion(() => Assert.NotEmpty(Field("min X").QuerySelector("input")!.GetAttribute("value")!));
            await page.InvokeAsync(() => page.FindAll("button.ms-btn-primary").Last(b => b.TextContent == "Kaydet").Click());
            page.WaitForAssertion(() => Assert.Equal("Noktalar", layer().Title["tr"]));
            Assert.Equal(4326, layer().Srid);
            Assert.Equal(32.8, layer().Extent!.Value.MinX, 3);
            Assert.Equal(39.95, layer().Extent!.Value.MaxY, 3);

            // A group of the layer.
            await page.InvokeAsync(() => Button(page, "+ Grup oluştur").Click());
            await page.InvokeAsync(() => Field("Grup adı (servis)").QuerySelector("input")!.Change("all"));
            await page.InvokeAsync(() => page.FindAll("select").First(x => x.QuerySelector("option[value=points]") is not null).Change("points"));
            await page.InvokeAsync(() => Button(page, "Ekle").Click());
            await page.InvokeAsync(() => page.FindAll("button.ms-btn-primary").Last(b => b.TextContent == "Kaydet").Click());
            page.WaitForAssertion(() => Assert.Equal(["points"], fresh.Factory.Services.GetRequiredService<ICatalog>().GetWorkspace("city")!.FindLayerGroup("all")!.LayerIds));

            // Renaming a group to another group's name is refused; the other group stays as it was.
            await fresh.Factory.Services.GetRequiredService<ICatalogWriter>().UpsertLayerGroupAsync("city", new LayerGroup { Id = "other", Title = LocalizedText.Of("tr", "Öteki"), LayerIds = ["points"] });
            await page.InvokeAsync(() => page.FindAll("tr").First(r => r.TextContent.Contains("(all)")).QuerySelectorAll("button").First(b => b.TextContent == "Düzenle").Click());
            await page.InvokeAsync(() => Field("Grup adı (servis)").QuerySelector("input")!.Change("other"));
            await page.InvokeAsync(() => page.FindAll("button.ms-btn-primary").Last(b => b.TextContent == "Kaydet").Click());
            page.WaitForAssertion(() => Assert.Contains("Bu grup adı zaten var.", page.Markup));
            Assert.Equal("Öteki", fresh.Factory.Services.GetRequiredService<ICatalog>().GetWorkspace("city")!.FindLayerGroup("other")!.Title["tr"]);
        }
        finally { await fresh.DisposeAsync(); }
    }

    [Fact(Timeout = Limit)]
    public async Task Layers_page_edits_a_data_stores_connection_and_keeps_its_password()
    {
        // Host, port, database and user come from TestEnv.Postgres. Only the password is replaced.
        var pg = new NpgsqlConnectionStringBuilder(TestEnv.Postgres);
        var catalog = host.Factory.Services.GetRequiredService<ICatalog>();
        // A password holding ';' and '=' stays one value when the string is rebuilt.
        pg.Password = "p;w=1";
        // The store is written straight to the catalogue with the builder's connection string,
        // which Npgsql quotes around the password.
        await host.Factory.Services.GetRequiredService<ICatalogWriter>().UpsertDataStoreAsync("city",
            new DataStoreConfig { Id = "edit-pg", Kind = DataStoreKind.PostGis, ConnectionString = pg.ConnectionString });
        using var ui = Ui();
        var page = ui.Render<Layers>();
        // Input returns the input inside the first .ms-field whose text starts with the label.
        AngleSharp.Dom.IElement Input(string label) => page.FindAll(".ms-field").First(f => f.TextContent.StartsWith(label)).QuerySelector("input")!;
        // Opening edit-pg fills the form from its connection string, so the Sunucu field shows the
        // builder's host.
        await page.InvokeAsync(() => page.FindAll("tr.ms-row-click").First(r => r.TextContent.Contains("edit-pg")).QuerySelectorAll("button").First(b => b.TextContent == "Düzenle").Click());
        Assert.Equal(pg.Host, Input("Sunucu").GetAttribute("value"));
        await page.InvokeAsync(() => Input("Görünen ad").Change("Kurum PG"));
        await page.InvokeAsync(() => Input("Sunucu").Change("localhost"));
        await page.InvokeAsync(() => Input("Şema").Change("public"));
        await page.InvokeAsync(() => Button(page, "Kaydet").Click());
        page.WaitForAssertion(() => Assert.Equal("Kurum PG", catalog.GetWorkspace("city")!.FindDataStore("edit-pg")!.Title["tr"]));
        var store = catalog.GetWorkspace("city")!.FindDataStore("edit-pg")!;
        // The rebuilt string keeps port, database and username, and wraps the password in double
        // quotes so ';' and '=' do not split it. The schema is kept in Options rather than in the
        // connection string.
        Assert.Equal($"Host=localhost;Port={pg.Port};Database={pg.Database};Username={pg.Username};Password=\"p;w=1\"", store.ConnectionString);
        Assert.Equal("public", store.Options["schema"]);
    }

    [Fact(Timeout = Limit)]
    public async Task Style_designer_previews_the_edited_style_and_saves_it()
    {
        using var ui = Ui();
        // The designer opens for workspace city and style id "red", and then city:points is chosen
        // as the preview layer.
        var page = ui.Render<StyleDesigner>(p => p.Add(x => x.Ws, "city").Add(x => x.StyleId, "red"));
        page.FindAll("select").First(s => s.InnerHtml.Contains("city:points")).Change("city:points");
        // Setting the third colour input makes the page push a new preview URL through
        // setPreviewUrl. The URL is the call's second argument.
        page.FindAll("input[type=color]")[2].Change("#ff0000");
        var url = (string)ui.JSInterop.Invocations["mapSystem.setPreviewUrl"].Last().Arguments[1]!;
        Assert.StartsWith("/maps/city:points/{z}/{x}/{y}.png?s=", url);
        // The style follows "?s=" (three characters) and is read by URL-unescaping it,
        // base64-decoding it, then decoding the result as UTF-8.
        var previewed = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Uri.UnescapeDataString(url[(url.IndexOf("?s=") + 3)..])));
        Assert.Contains("#ff0000", previewed);
        // The preview tile over a point is drawn in the edited colour.
        var (tx, ty) = TileOf(32.85, 39.92, 10);
        using var tile = SkiaSharp.SKBitmap.Decode(await host.Admin.GetByteArrayAsync(url.Replace("{z}", "10").Replace("{x}", tx.ToString()).Replace("{y}", ty.ToString())));
        Assert.Contains(tile.Pixels, p => p.Red > 200 && p.Green < 60 && p.Blue < 60 && p.Alpha > 200);

        // Saving stores the edited definition and navigates to the styles list.
        Button(page, "Kaydet").Click();
        page.WaitForAssertion(() => Assert.Contains("#ff0000", host.Factory.Services.GetRequiredService<ICatalog>().GetWorkspace("city")!.FindStyle("red")!.Definition));
        Assert.EndsWith("/styles", ui.Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact(Timeout = Limit)]
    public async Task Style_designer_imports_sld_adds_a_rule_and_uploads_an_icon()
    {
        (await host.Admin.PostAsJsonAsync("/api/workspaces/city/styles", new { id = "imported" })).EnsureSuccessStatusCode();
        using var ui = Ui();
        var page = ui.Render<StyleDesigner>(p => p.Add(x => x.Ws, "city").Add(x => x.StyleId, "imported"));
        // The SLD from CatalogApiTests.Sld is uploaded as a file. Its single rule shows up as one
        // entry in the conditional rules tab.
        Button(page, "Stil içe aktar").Click();
        page.FindComponents<InputFile>()[0].UploadFiles(InputFileContent.CreateFromText(CatalogApiTests.Sld, "red.sld"));
        // The SLD's rule lands in the rules; the page opens the base style.
        page.WaitForAssertion(() => Assert.Contains("Koşullu kurallar (1)", page.Find(".ms-sd-tabs").TextContent));

        // An uploaded icon goes to the base point symbol once that is on.
        page.FindAll(".ms-panel input[type=checkbox]")[2].Change(true);
        using (var bitmap = new SkiaSharp.SKBitmap(4, 4))
        using (var png = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
            page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(png.ToArray(), "pin.png", contentType: "image/png"));
        page.WaitForAssertion(() => Assert.Contains("Yüklendi:", page.Markup));

        // A new rule is added in the conditional rules tab, and its filter is typed into the last
        // input whose placeholder starts with "max_speed".
        page.FindAll("button.ms-sd-tab").First(b => b.TextContent.StartsWith("Koşullu kurallar")).Click();
        Button(page, "+ Kural ekle").Click();
        page.FindAll("input[placeholder^='max_speed']").Last().Change("name = 'p1'");
        Button(page, "Kaydet").Click();

        var catalog = host.Factory.Services.GetRequiredService<ICatalog>();
        page.WaitForAssertion(() => Assert.EndsWith("/styles", ui.Services.GetRequiredService<NavigationManager>().Uri));
        // The saved JSON keeps the SLD rule first with point colour #ff0000, compared ignoring
        // case. The new filter rule comes second, and the base point has a non-empty iconId.
        var saved = System.Text.Json.JsonDocument.Parse(catalog.GetWorkspace("city")!.FindStyle("imported")!.Definition!).RootElement;
        Assert.Equal("#ff0000", saved.GetProperty("rules")[0].GetProperty("point").GetProperty("color").GetString(), ignoreCase: true);
        Assert.Equal("name = 'p1'", saved.GetProperty("rules")[1].GetProperty("filter").GetString());
        Assert.False(string.IsNullOrEmpty(saved.GetProperty("point").GetProperty("iconId").GetString()));
    }

    [Fact(Timeout = Limit)]
    public async Task Style_designer_reads_a_slider_the_same_under_a_comma_decimal_culture()
    {
        (await host.Admin.PostAsJsonAsync("/api/workspaces/city/styles", new { id = "faded" })).EnsureSuccessStatusCode();
        // The current culture is saved here and restored in finally so that later code on this
        // thread does not run under tr-TR.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // tr-TR uses a comma as its decimal separator, so reading "0.5" with the current culture
        // would not give one half.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
        try
        {
            using var ui = Ui();
            var page = ui.Render<StyleDesigner>(p => p.Add(x => x.Ws, "city").Add(x => x.StyleId, "faded"));
            // The browser sends a range's value with a dot, whatever the page's language.
            page.FindAll("label.ms-field").First(l => l.TextContent.StartsWith("Opaklık")).QuerySelector("input[type=range]")!.Change("0.5");
            Button(page, "Kaydet").Click();
            var catalog = host.Factory.Services.GetRequiredService<ICatalog>();
            page.WaitForAssertion(() => Assert.EndsWith("/styles", ui.Services.GetRequiredService<NavigationManager>().Uri));
            // The stored definition must hold the JSON number 0.5, not a value read with Turkish
            // separators.
            Assert.Contains("\"opacity\":0.5", catalog.GetWorkspace("city")!.FindStyle("faded")!.Definition);
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    [Fact(Timeout = Limit)]
    public async Task Styles_page_keeps_an_existing_style_when_an_sld_import_or_a_layer_edit_takes_its_id()
    {
        // "kept" lives in the first workspace. City gets a layer "twin" with no style and a style
        // "twin-style" that already exists.
        var catalog = host.Factory.Services.GetRequiredService<ICatalog>();
        var ws = catalog.Workspaces.First().Id;
        const string kept = "{\"fill\":{\"color\":\"#123456\"}}";
        (await host.Admin.PostAsJsonAsync($"/api/workspaces/{ws}/styles", new { id = "kept", definition = kept })).EnsureSuccessStatusCode();
        (await host.Admin.PostAsJsonAsync("/api/workspaces/city/layers", new { id = "twin", dataStoreId = "shp", sourceObject = "points" })).EnsureSuccessStatusCode();
        (await host.Admin.PostAsJsonAsync("/api/workspaces/city/styles", new { id = "twin-style", definition = kept })).EnsureSuccessStatusCode();
        using var ui = Ui();
        var page = ui.Render<MapSystem.Host.Components.Pages.Styles>();

        // An SLD imported under a taken id is refused.
        Button(page, "Stil Ekle").Click();
        page.FindAll("select").First(s => s.QuerySelector("option[value=sld]") is not null).Change("sld");
        page.Find("input[placeholder='örn. yollar-sld']").Change("kept");
        page.Find("textarea").Change(CatalogApiTests.Sld);
        await page.InvokeAsync(() => Button(page, "Ekle").Click());
        page.WaitForAssertion(() => Assert.Contains("Bu stil adı zaten var.", page.Markup));
        Assert.Null(catalog.GetWorkspace(ws)!.FindStyle("kept")!.Sld);

        // A layer with no style opens the style that already has its derived id, unchanged.
        await page.InvokeAsync(() => page.FindAll("tr").First(r => r.TextContent.Contains("city:twin")).QuerySelectorAll("button").First(b => b.TextContent == "Düzenle").Click());
        page.WaitForAssertion(() => Assert.EndsWith("/styles/style/city/twin-style?layer=twin", ui.Services.GetRequiredService<NavigationManager>().Uri));
        Assert.Equal(kept, catalog.GetWorkspace("city")!.FindStyle("twin-style")!.Definition);
        Assert.Equal("twin-style", catalog.GetWorkspace("city")!.FindLayer("twin")!.DefaultStyleId);
    }

    [Fact(Timeout = Limit)]
    public async Task Settings_page_saves_the_budget_stages_a_backup_adds_a_user_and_shows_the_audit()
    {
        // A staged restore sits beside the data directory, where every host looks at start: this one has its own parent.
        var parent = Path.Combine(Path.GetTempPath(), "ui-settings-" + Guid.NewGuid().ToString("N"));
        var fresh = new UiHost(new MapSystemFactory(dataDirectory: Path.Combine(parent, "data")));
        await fresh.InitializeAsync();
        try
        {
            using var ui = Ui(fresh);
            var page = ui.Render<Settings>();
            // The tabs are used by index: 1 budget, 2 backup, 3 users, 4 audit.
            page.FindAll(".ms-tab")[1].Click();
            // Setting the CPU budget slider to 55 and saving must set MaxCpuPercent to 55.
            page.Find("input[type=range]").Change(55);
            Button(page, "Kaydet").Click();
            page.WaitForAssertion(() => Assert.Equal(55, fresh.Factory.Services.GetRequiredService<ISystemSettingsService>().Current.MaxCpuPercent));

            // A backup downloaded through the page's link is read back and staged for the next start.
            page.FindAll(".ms-tab")[2].Click();
            // The link's href is the relative "api/backup", so "/" is prepended before the admin
            // client downloads it. The zip is uploaded back, and the prepare button is clicked
            // inside WaitForAssertion so it is retried until the button appears.
            var backup = await fresh.Admin.GetByteArrayAsync("/" + page.Find("a[href='api/backup']").GetAttribute("href"));
            page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(backup, "backup.zip"));
            page.WaitForAssertion(() => Button(page, "Geri yüklemeyi hazırla").Click());
            page.WaitForAssertion(() => Assert.Contains("Hazırlandı.", page.Markup));
            // Staging leaves a marker file at the path BackupApiEndpoints.MarkerPath derives from
            // the data directory.
            Assert.True(File.Exists(MapSystem.Ogc.BackupApiEndpoints.MarkerPath(fresh.Factory.DataDirectory)));

            page.FindAll(".ms-tab")[3].Click();
            page.Find("input[placeholder='kullanıcı adı']").Change("carol");
            page.Find("input[placeholder='şifre (≥6)']").Change("carol-pass");
            page.Find(".ms-users-form button").Click();
            // WaitForAssertion takes a synchronous action, so ListAsync is waited on with Result
            // inside it.
            page.WaitForAssertion(() => Assert.Contains(fresh.Factory.Services.GetRequiredService<IUserService>().ListAsync().Result, u => u.Username == "carol"));

            page.FindAll(".ms-tab")[4].Click();
            // The audit tab lists the staging as a UI backup.stage entry with the file name.
            page.WaitForAssertion(() => Assert.Contains("UI backup.stage backup.zip", page.Markup));
        }
        finally
        {
            await fresh.DisposeAsync();
            Directory.Delete(parent, recursive: true);
        }
    }

    [Fact(Timeout = Limit)]
    public async Task Layout_switches_the_theme()
    {
        using var ui = Ui();
        // MainLayout is rendered with a plain text body. The theme button switches to dark through
        // msSetTheme and sets data-theme on the shell.
        var layout = ui.Render<MainLayout>(p => p.Add(x => x.Body, b => b.AddContent(0, "body")));
        await layout.InvokeAsync(() => layout.Find("button[aria-label=Tema]").Click());
        Assert.Equal("dark", ui.JSInterop.Invocations["msSetTheme"].Last().Arguments[0]);
        Assert.Equal("dark", layout.Find(".ms-shell").GetAttribute("data-theme"));
    }

    [Fact(Timeout = Limit)]
    public async Task Connect_wizard_discovers_a_postgis_table_and_publishes_it()
    {
        // A uniquely named table holds one point at 32.8, 39.9 in SRID 4326. The finally block
        // drops it over the still-open connection before disposing the host.
        var table = "ui_wizard_" + Guid.NewGuid().ToString("N")[..8];
        var pg = new NpgsqlConnectionStringBuilder(TestEnv.Postgres);
        await using var db = new NpgsqlConnection(pg.ConnectionString);
        await db.OpenAsync();
        await new NpgsqlCommand($"CREATE TABLE public.{table} (id serial PRIMARY KEY, name text, geom geometry(Point, 4326)); " +
            $"INSERT INTO public.{table} (name, geom) VALUES ('a', ST_SetSRID(ST_MakePoint(32.8, 39.9), 4326))", db).ExecuteNonQueryAsync();
        var fresh = new UiHost();
        await fresh.InitializeAsync();
        try
        {
            using var ui = Ui(fresh);
            var page = ui.Render<DataSourceWizard>();
            // The PostGIS form fields are found by placeholder. The username field is the fourth
            // input in the field grid.
            page.FindAll("button.ms-kind-card").First(b => b.TextContent.Contains("PostGIS")).Click();
            page.Find("input[placeholder='örn. kurum-pg']").Change("wizard-pg");
            page.Find("input[placeholder='localhost']").Change(pg.Host!);
            page.Find("input[placeholder='5432']").Change(pg.Port.ToString());
            page.Find("input[placeholder='gis']").Change(pg.Database!);
            page.FindAll(".ms-field-grid .ms-field input")[3].Change(pg.Username!);
            page.Find("input[type=password]").Change(pg.Password!);
            Button(page, "Devam: katmanları bul").Click();
            // Discovery gets up to 10 seconds. WaitForAssertion returns once the table's row
            // exists.
            page.WaitForAssertion(() => page.FindAll("tr").First(r => r.TextContent.Contains(table)), TimeSpan.FromSeconds(10));
            page.FindAll("tr").First(r => r.TextContent.Contains(table)).QuerySelector("input[type=checkbox]")!.Change(true);
            page.Find(".ms-panel .ms-btn-primary").Click();
            // The save-and-publish button is clicked as soon as it appears, and the wizard must
            // then land on /layers.
            page.WaitForAssertion(() => page.FindAll("button").First(b => b.TextContent.Contains("Kaydet ve yayınla")).Click());
            page.WaitForAssertion(() => Assert.EndsWith("/layers", ui.Services.GetRequiredService<NavigationManager>().Uri), TimeSpan.FromSeconds(10));
            var ws = fresh.Factory.Services.GetRequiredService<ICatalog>().GetWorkspace("city")!;
            // Exactly one layer uses the wizard-pg store. It is published, and its source object
            // names the table.
            var layer = Assert.Single(ws.Layers, l => l.DataStoreId == "wizard-pg");
            Assert.Equal(LayerStatus.Published, layer.Status);
            Assert.Contains(table, layer.SourceObject);
        }
        finally
        {
            await new NpgsqlCommand($"DROP TABLE IF EXISTS public.{table}", db).ExecuteNonQueryAsync();
            await fresh.DisposeAsync();
        }
    }

    [Fact(Timeout = Limit)]
    public async Task Tile_cache_page_adds_a_grid_set_seeds_with_progress_and_truncates()
    {
        using var ui = Ui();
        var catalog = host.Factory.Services.GetRequiredService<ICatalog>();
        var page = ui.Render<TileCache>();
        // The page re-renders while a seed runs, so each element is found and used in one step.
        Task Tap(Func<AngleSharp.Dom.IElement> find) => page.InvokeAsync(() => find().Click());
        AngleSharp.Dom.IElement Row() => page.FindAll(".ms-cache-table > tbody > tr").First(r => r.QuerySelector("td > .ms-mono")?.TextContent == "points");
        AngleSharp.Dom.IElement RowButton(string text) => Row().QuerySelectorAll("button").First(b => b.TextContent == text);
        await Tap(() => page.FindAll(".ms-ws-head").First(h => h.TextContent.Contains("city")));

        // Adding WorldCRS84Quad through the row's grid set picker must add it to the layer's
        // GridSetIds.
        await Tap(() => RowButton("+ Grid set"));
        await Tap(() => Row().QuerySelectorAll(".ms-crs-opt").First(o => o.TextContent.Contains("WorldCRS84Quad")));
        page.WaitForAssertion(() => Assert.Contains("WorldCRS84Quad", catalog.GetWorkspace("city")!.FindLayer("points")!.GridSetIds));

        await Tap(() => RowButton("Seed…"));
        // The max zoom is typed with Input, which raises an input event rather than a change
        // event. Setting it to 1 keeps the seed short.
        await page.InvokeAsync(() => page.FindAll("label.ms-field").First(l => l.TextContent.Contains("Max zoom")).QuerySelector("input")!.Input("1"));
        await Tap(() => Button(page, "Seed başlat"));
        Assert.Contains("Seed başlatıldı.", page.Markup);
        // The seed must report 100 percent within 20 seconds.
        page.WaitForAssertion(() => Assert.Contains("(%100", page.Markup), TimeSpan.FromSeconds(20));
        // Refresh is pressed inside the retry until the row lists z1 tiles. Wait blocks because
        // the retried action is synchronous.
        page.WaitForAssertion(() => { Tap(() => Button(page, "Yenile")).Wait(); Assert.Contains("z1:", Row().TextContent); }, TimeSpan.FromSeconds(5));

        // Clearing everything reports the full truncation, and the row no longer lists z1.
        await Tap(() => RowButton("Tümünü temizle"));
        page.WaitForAssertion(() => Assert.Contains("city:points önbelleği tamamen temizlendi.", page.Markup));
        Assert.DoesNotContain("z1:", Row().TextContent);
    }

    [Fact(Timeout = Limit)]
    public async Task Tile_cache_page_exports_a_layer_to_pmtiles_for_download()
    {
        using var ui = Ui();
        var page = ui.Render<TileCache>();
        // The PMTiles export panel is found again on each use, since the page re-renders. The
        // second number input is set to 3 before the export starts.
        var pm = () => page.FindAll(".ms-panel").First(p => p.TextContent.Contains("PMTiles dışa aktarma"));
        await page.InvokeAsync(() => pm().QuerySelector("select")!.Change("city:points"));
        await page.InvokeAsync(() => pm().QuerySelectorAll("input[type=number]")[1].Change("3"));
        await page.InvokeAsync(() => Button(page, "Dışa aktar").Click());
        Assert.Contains("Başladı:", pm().TextContent);
        // The download link appears once the export finishes, within 20 seconds. The archive must
        // start with the ASCII magic "PMTiles".
        var download = page.WaitForElement("a[href^='/api/tilecache/pmtiles/']", TimeSpan.FromSeconds(20)).GetAttribute("href")!;
        var archive = await host.Admin.GetByteArrayAsync(download);
        Assert.Equal("PMTiles", System.Text.Encoding.ASCII.GetString(archive, 0, 7));
    }

    [Fact(Timeout = Limit)]
    public async Task Dashboard_counts_layers_sources_styles_and_workspaces()
    {
        // Adding a layer to the shared host would change its counts, so this test uses its own
        // host.
        var fresh = new UiHost();
        await fresh.InitializeAsync();
        try
        {
            (await fresh.Admin.PostAsJsonAsync("/api/workspaces/city/layers",
                new { id = "draft", dataStoreId = "shp", sourceObject = "points", status = 0 })).EnsureSuccessStatusCode();
            using var ui = Ui(fresh);
            // Only the first five metric tiles are read, in page order.
            var values = ui.Render<Dashboard>().FindAll(".ms-metric-value").Select(v => v.TextContent).Take(5);
            // Layers, published, sources, styles, workspaces.
            Assert.Equal(new[] { "2", "1", "1", "1", "1" }, values);
        }
        finally { await fresh.DisposeAsync(); }
    }

    [Fact(Timeout = Limit)]
    public async Task Catalog_services_page_previews_a_template_and_saves_it()
    {
        using var ui = Ui();
        // The template is set up for workspace city with id points-tpl on the points layer, and
        // the second select of the field row is set to name. The preview must promise three
        // records and show p1.
        var page = ui.Render<CatalogServices>();
        page.Find(".ms-cat-ws select").Change("city");
        Button(page, "+ Yeni şablon").Click();
        page.Find("input[placeholder='ör. projeler']").Change("points-tpl");
        page.FindAll("select").First(s => s.QuerySelector("option[value=points]") is not null).Change("points");
        page.Find(".ms-cat-fieldrow").QuerySelectorAll("select")[1].Change("name");
        Button(page, "Önizle").Click();
        page.WaitForAssertion(() => Assert.Contains("3 kayıt üretilecek", page.Markup));
        Assert.Contains("p1", page.Markup);
        Button(page, "Kaydet").Click();
        page.WaitForAssertion(() => Assert.NotNull(host.Factory.Services.GetRequiredService<ICatalog>().GetWorkspace("city")!.FindCatalogTemplate("points-tpl")));
        // Once saved, the template answers a CSW GetRecords query with Q=tpl:points-tpl.
        Assert.Equal(System.Net.HttpStatusCode.OK, (await host.Admin.GetAsync("/city/csw?SERVICE=CSW&REQUEST=GetRecords&Q=tpl:points-tpl")).StatusCode);
    }

    [Fact(Timeout = Limit)]
    public async Task Catalog_services_page_refuses_a_new_template_with_a_taken_id_and_saves_an_edited_one()
    {
        var catalog = host.Factory.Services.GetRequiredService<ICatalog>();
        var city = catalog.GetWorkspace("city")!;
        // The template with the taken id is added to the workspace object and written back before
        // the page renders.
        city.CatalogTemplates.Add(new CatalogTemplateConfig { Id = "taken-tpl", Title = "Taken", LayerId = "points" });
        await host.Factory.Services.GetRequiredService<ICatalogWriter>().UpsertWorkspaceAsync(city);
        using var ui = Ui();
        var page = ui.Render<CatalogServices>();
        page.Find(".ms-cat-ws select").Change("city");
        Button(page, "+ Yeni şablon").Click();
        page.Find("input[placeholder='ör. projeler']").Change("taken-tpl");
        page.FindAll("select").First(s => s.QuerySelector("option[value=points]") is not null).Change("points");
        // A new template under the taken id is refused with the slug message, and the existing
        // title stays "Taken".
        Button(page, "Kaydet").Click();
        page.WaitForAssertion(() => Assert.Contains("Bu kimlik (slug) zaten kullanılıyor.", page.Markup));
        Assert.Equal("Taken", catalog.GetWorkspace("city")!.FindCatalogTemplate("taken-tpl")!.Title);

        // The template itself, opened for editing, still saves under its own id.
        page.FindAll(".ms-cat-card").First(c => c.TextContent.Contains("taken-tpl")).QuerySelectorAll("button").First(b => b.TextContent == "Düzenle").Click();
        page.Find("input[placeholder='ör. Altyapı Projeleri']").Change("Renamed");
        Button(page, "Kaydet").Click();
        page.WaitForAssertion(() => Assert.Equal("Renamed", catalog.GetWorkspace("city")!.FindCatalogTemplate("taken-tpl")!.Title));
    }

    [Fact(Timeout = Limit)]
    public async Task Map_viewer_3d_loads_each_layer_from_ogc_api_features_and_focuses_on_it()
    {
        using var ui = Ui();
        // For any arguments, initScene answers "scene1" and loadLayer answers 3. The page must
        // then ask the scene to focus on the data.
        ui.JSInterop.Setup<string>("mapSystem3d.initScene", _ => true).SetResult("scene1");
        ui.JSInterop.Setup<int>("mapSystem3d.loadLayer", _ => true).SetResult(3);
        var page = ui.Render<MapViewer3D>();
        page.WaitForAssertion(() => ui.JSInterop.VerifyInvoke("mapSystem3d.focusData"));
        var load = ui.JSInterop.Invocations["mapSystem3d.loadLayer"].Single(i => Equals(i.Arguments[1], "city:points"));
        // The arguments of loadLayer are the scene id, the layer key, the OGC API items URL capped
        // at 20000 features, and a colour.
        Assert.Equal(new object[] { "scene1", "city:points", "/ogc/collections/city:points/items?limit=20000", "#0052cc" }, load.Arguments);
        AngleSharp.Dom.IElement Row() => page.FindAll(".ms-layer-row").First(r => r.TextContent.Trim().StartsWith("points ("));
        // The 3 returned by loadLayer is shown as the row's feature count.
        Assert.Contains("(3)", Row().TextContent);
        // The URL the scene loads answers GeoJSON with the layer's features.
        Assert.Contains("\"FeatureCollection\"", await host.Admin.GetStringAsync((string)load.Arguments[2]!));

        // Unticking hides the layer with setLayerVisible false. Ticking it again focuses the scene
        // on it.
        Row().QuerySelector("input")!.Change(false);
        Assert.Equal(new object[] { "scene1", "city:points", false }, ui.JSInterop.VerifyInvoke("mapSystem3d.setLayerVisible").Arguments);
        Row().QuerySelector("input")!.Change(true);
        Assert.Equal(new object[] { "scene1", "city:points" }, ui.JSInterop.VerifyInvoke("mapSystem3d.focusLayer").Arguments);
    }

    [Fact(Timeout = Limit)]
    public async Task Services_page_lists_a_workspaces_endpoints_and_copies_them()
    {
        using var ui = Ui();
        var page = ui.Render<Services>();
        var wms = page.FindAll("li").First(li => li.TextContent.Contains("/city/wms?"));
        await page.InvokeAsync(() => wms.QuerySelector("button")!.Click());
        Assert.Equal("http://localhost/city/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetCapabilities", ui.JSInterop.VerifyInvoke("msCopyText").Arguments[0]);
    }

    [Fact(Timeout = Limit)]
    public async Task Cluster_page_shows_this_node_and_pins_a_layer_to_it()
    {
        using var ui = Ui();
        var page = ui.Render<MapSystem.Host.Components.Pages.Cluster>();
        // The placement matrix may take up to 15 seconds to fill. Clicking the first cell marks it
        // pinned and records a manual pin for city:points.
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll(".ms-matrix-cell")), TimeSpan.FromSeconds(15));
        Assert.Contains("bu node", page.Markup);
        await page.InvokeAsync(() => page.Find(".ms-matrix-cell").Click());
        page.WaitForAssertion(() => Assert.Contains("pinned", page.Find(".ms-matrix-cell").ClassName));
        Assert.True(host.Factory.Services.GetRequiredService<MapSystem.Orchestrator.PlacementEngine>().ManualPins.ContainsKey("city:points"));
    }

    [Fact(Timeout = Limit)]
    public async Task Cluster_page_lists_revokes_and_forgets_node_credentials()
    {
        // A random key prefix keeps this node's cluster keys apart. DropKeysAsync removes them in
        // finally.
        var prefix = "mstest-" + Guid.NewGuid().ToString("N")[..10];
        try
        {
            using var node = new MapSystemFactory(OrchestratorTests.Node("ui-node", 5441, prefix, "join-secret"));
            var authority = node.Services.GetRequiredService<MapSystem.Orchestrator.IClusterAuthority>();
            // A second node joins with the same secret, so the credentials list has two entries.
            await authority.JoinAsync("other", "join-secret", "http://127.0.0.1:5442", "test");
            using var ui = Ui(node.Services);
            var page = ui.Render<MapSystem.Host.Components.Pages.Cluster>();
            var panel = () => page.FindAll(".ms-panel").First(p => p.TextContent.Contains("Node Kimlikleri"));
            // Row matches a row whose first cell starts with the id followed by a space. It
            // returns null once the row is gone.
            AngleSharp.Dom.IElement? Row(string id) => panel().QuerySelectorAll("tbody tr").FirstOrDefault(r => r.QuerySelector("td")!.TextContent.StartsWith(id + " "));
            page.WaitForAssertion(() => Assert.Contains("(bu node)", Row("ui-node")!.TextContent), TimeSpan.FromSeconds(10));
            // The node's own row has no buttons. On the other row, the first click revokes it and
            // the second forgets it, after which only ui-node is listed.
            Assert.Empty(Row("ui-node")!.QuerySelectorAll("button"));
            await page.InvokeAsync(() => Row("other")!.QuerySelector("button")!.Click());
            page.WaitForAssertion(() => Assert.Contains("iptal", Row("other")!.TextContent));
            await page.InvokeAsync(() => Row("other")!.QuerySelector("button")!.Click());
            page.WaitForAssertion(() => Assert.Null(Row("other")));
            Assert.Equal(["ui-node"], (await authority.ListAsync()).Select(c => c.NodeId));
        }
        finally { await OrchestratorTests.DropKeysAsync(prefix); }
    }

    [Fact(Timeout = Limit)]
    public async Task Performance_page_shows_the_tile_timings_of_a_layer()
    {
        // One pbf tile is fetched first so the performance table has timings for points.
        var (x, y) = TileOf(32.85, 39.92, 10);
        (await host.Admin.GetAsync($"/maps/city:points/10/{x}/{y}.pbf")).EnsureSuccessStatusCode();
        using var ui = Ui();
        Assert.Contains("points", ui.Render<Performance>().Find(".ms-table tbody").TextContent);
    }

    [Fact(Timeout = Limit)]
    public async Task Api_docs_page_switches_language_and_copies_an_example()
    {
        using var ui = Ui();
        var page = ui.Render<ApiDocs>();
        // After switching to English the heading is in English. The copy button must send an
        // absolute URL.
        await page.InvokeAsync(() => Button(page, "English").Click());
        Assert.Equal("API & Service Documentation", page.Find("h1").TextContent);
        page.Find("button[title=Copy]").Click();
        Assert.StartsWith("http://localhost/", (string)ui.JSInterop.VerifyInvoke("msCopyText").Arguments[0]!);
    }

    /// <summary>
    /// Standard Web Mercator tile formula, n = 2^z. For example, lon 32.85 at z10 gives x = (212.85
    /// / 360) × 1024 ≈ 605.4, truncated to 605.
    /// </summary>
    private static (int X, int Y) TileOf(double lon, double lat, int z)
    {
        var n = 1 << z;
        var rad = lat * Math.PI / 180;
        return ((int)((lon + 180) / 360 * n), (int)((1 - Math.Log(Math.Tan(rad) + 1 / Math.Cos(rad)) / Math.PI) / 2 * n));
    }

    [Fact(Timeout = Limit)]
    public async Task Connect_wizard_uploads_a_shapefile_and_publishes_it()
    {
        var fresh = new UiHost();
        await fresh.InitializeAsync();
        try
        {
            // A point shapefile is written under "local" in the data directory. Its .shp, .shx and
            // .dbf files are uploaded together as upl.*, which the page confirms as three files.
            var shp = AdminClient.WritePointShapefile(Path.Combine(fresh.Factory.DataDirectory, "local"), "upl");
            using var ui = Ui(fresh);
            var page = ui.Render<DataSourceWizard>();
            await page.InvokeAsync(() => page.FindAll("button.ms-kind-card").First(b => b.TextContent.Contains("Shapefile")).Click());
            page.FindComponent<InputFile>().UploadFiles(new[] { ".shp", ".shx", ".dbf" }
                .Select(ext => InputFileContent.CreateFromBinary(File.ReadAllBytes(Path.ChangeExtension(shp, ext)), "upl" + ext)).ToArray());
            page.WaitForAssertion(() => Assert.Contains("3 dosya yüklendi", page.Markup));
            page.Find("input[placeholder='örn. kurum-pg']").Change("uploaded");
            await page.InvokeAsync(() => Button(page, "Devam: katmanları bul").Click());
            page.WaitForAssertion(() => page.FindAll("tr").First(r => r.TextContent.Contains("upl")).QuerySelector("input[type=checkbox]")!.Change(true));
            await page.InvokeAsync(() => page.Find(".ms-panel .ms-btn-primary").Click());
            page.WaitForAssertion(() => page.FindAll("button").First(b => b.TextContent.Contains("Kaydet ve yayınla")).Click());
            page.WaitForAssertion(() => Assert.EndsWith("/layers", ui.Services.GetRequiredService<NavigationManager>().Uri), TimeSpan.FromSeconds(10));

            // The new layer's OGC API items must return all three uploaded points.
            var layer = Assert.Single(fresh.Factory.Services.GetRequiredService<ICatalog>().GetWorkspace("city")!.Layers, l => l.DataStoreId == "uploaded");
            var items = await fresh.Admin.GetStringAsync($"/ogc/collections/city:{layer.Id}/items");
            Assert.Contains("\"numberReturned\":3", items);
        }
        finally { await fresh.DisposeAsync(); }
    }

    [Fact(Timeout = Limit)]
    public async Task Connect_wizard_publishes_a_geopackage_table()
    {
        var fresh = new UiHost();
        await fresh.InitializeAsync();
        try
        {
            using var ui = Ui(fresh);
            // The GeoPackage comes from FileDataStoreTests.WriteGeoPackage. Its roads table is
            // published under store gpkg as city:roads.
            await PublishThroughWizardAsync(ui, "GeoPackage", "gpkg", FileDataStoreTests.WriteGeoPackage(fresh.Factory.DataDirectory), "roads", "roads");
            Assert.Equal("gpkg", fresh.Factory.Services.GetRequiredService<ICatalog>().GetWorkspace("city")!.FindLayer("roads")!.DataStoreId);
            Assert.Contains("\"numberReturned\":3", await fresh.Admin.GetStringAsync("/ogc/collections/city:roads/items"));
        }
        finally { await fresh.DisposeAsync(); }
    }

    [Fact(Timeout = Limit)]
    public async Task Connect_wizard_publishes_a_geotiff_as_a_raster_layer()
    {
        var fresh = new UiHost();
        await fresh.InitializeAsync();
        try
        {
            var tif = Path.Combine(fresh.Factory.DataDirectory, "dem.tif");
            // The raster is 16 × 16 RGBA with every byte 200, so 1024 bytes of uniform grey over
            // lon 28..32 and lat 38..42.
            await File.WriteAllBytesAsync(tif, GeoTiffWriter.Write(Enumerable.Repeat((byte)200, 16 * 16 * 4).ToArray(), 16, 16, new BoundingBox(28, 38, 32, 42, 4326), 4326));
            using var ui = Ui(fresh);
            await PublishThroughWizardAsync(ui, "Raster", "tif", tif, "dem", "dem");
            var layer = fresh.Factory.Services.GetRequiredService<ICatalog>().GetWorkspace("city")!.FindLayer("dem")!;
            Assert.Equal(LayerKind.Raster, layer.Kind);
            Assert.Equal(28, layer.Extent!.Value.MinX, 3);
            // WMS 1.3.0 with EPSG:4326 takes the BBOX as lat,lon, so 39,29,41,31 is lat 39..41 and
            // lon 29..31, inside the raster. Every pixel must be opaque grey, meaning Red equals
            // Blue.
            using var map = SkiaSharp.SKBitmap.Decode(await fresh.Admin.GetByteArrayAsync("/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&LAYERS=city:dem&STYLES=&CRS=EPSG:4326&BBOX=39,29,41,31&WIDTH=8&HEIGHT=8&FORMAT=image/png"));
            Assert.All(map.Pixels, p => Assert.True(p.Alpha == 255 && p.Red > 150 && p.Red == p.Blue, p.ToString()));
        }
        finally { await fresh.DisposeAsync(); }
    }

    [Fact(Timeout = Limit)]
    public async Task Connect_wizard_publishes_cascaded_wfs_and_wms_layers()
    {
        // A new node whose "cascade" client reaches the shared host, which serves city:points on /wfs and /wms.
        using var factory = new MapSystemFactory();
        // The derived node's "cascade" HTTP client uses the shared host's in-memory test server
        // handler. Requests to the remote base address therefore reach the shared host without a
        // network.
        var node = factory.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.AddHttpClient("cascade").ConfigurePrimaryHttpMessageHandler(() => host.Factory.Server.CreateHandler())));
        var remote = host.Factory.Server.BaseAddress.ToString();
        using var ui = Ui(node.Services);
        // The same remote city:points is published twice, once through WFS as cplaces and once
        // through WMS as cmap.
        await PublishThroughWizardAsync(ui, "Cascading WFS", "cwfs", remote + "wfs", "city:points", "cplaces");
        await PublishThroughWizardAsync(ui, "Cascading WMS", "cwms", remote + "wms", "city:points", "cmap");
        var ws = Assert.Single(node.Services.GetRequiredService<ICatalog>().Workspaces);
        Assert.Equal(LayerKind.Raster, ws.FindLayer("cmap")!.Kind);
        using var client = node.CreateClient();
        Assert.Contains("\"numberReturned\":3", await client.GetStringAsync($"/ogc/collections/{ws.Id}:cplaces/items"));
        // The cascaded map shows the remote points.
        using var map = SkiaSharp.SKBitmap.Decode(await client.GetByteArrayAsync($"/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&LAYERS={ws.Id}:cmap&STYLES=&CRS=EPSG:4326&BBOX=39.5,32.5,40.5,33.5&WIDTH=64&HEIGHT=64&FORMAT=image/png&TRANSPARENT=true"));
        Assert.Contains(map.Pixels, p => p.Alpha > 200);
    }

    [Fact(Timeout = Limit)]
    public async Task Connect_wizard_keeps_a_cascaded_stores_version_and_auth_header_when_it_is_edited()
    {
        using var factory = new MapSystemFactory();
        var node = factory.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.AddHttpClient("cascade").ConfigurePrimaryHttpMessageHandler(() => host.Factory.Server.CreateHandler())));
        var writer = node.Services.GetRequiredService<ICatalogWriter>();
        await writer.UpsertWorkspaceAsync(new Workspace { Id = "edge" });
        // The store is written with version and authHeader options so the test can check they
        // survive the wizard's edit.
        await writer.UpsertDataStoreAsync("edge", new DataStoreConfig
        {
            Id = "cwfs", Kind = DataStoreKind.WfsProxy, ConnectionString = host.Factory.Server.BaseAddress + "wfs",
            Options = { ["version"] = "2.0.0", ["authHeader"] = "Bearer edge-token" }
        });
        using var ui = Ui(node.Services);
        // Navigating to /connect with ws and store before rendering makes the wizard open the
        // existing store instead of a new one.
        ui.Services.GetRequiredService<NavigationManager>().NavigateTo("/connect?ws=edge&store=cwfs");
        var page = ui.Render<DataSourceWizard>();
        AngleSharp.Dom.IElement Row() => page.FindAll("tbody tr").First(r => r.QuerySelector("td.ms-mono")!.TextContent == "city:points");
        page.WaitForAssertion(() => Row().QuerySelector("input[type=checkbox]")!.Change(true), TimeSpan.FromSeconds(10));
        await page.InvokeAsync(() => page.Find(".ms-panel .ms-btn-primary").Click());
        page.WaitForAssertion(() => page.FindAll("button").First(b => b.TextContent.Contains("Kaydet ve yayınla")).Click());
        page.WaitForAssertion(() => Assert.EndsWith("/layers", ui.Services.GetRequiredService<NavigationManager>().Uri), TimeSpan.FromSeconds(10));
        var store = node.Services.GetRequiredService<ICatalog>().GetWorkspace("edge")!.FindDataStore("cwfs")!;
        // After publishing through the edited store, both options are still present.
        Assert.Equal("2.0.0", store.Options["version"]);
        Assert.Equal("Bearer edge-token", store.Options["authHeader"]);
    }

    /// <summary>
    /// Runs the connect wizard on a source of <paramref name="kind"/> typed in as a path or URL, and publishes its
    /// <paramref name="layer"/> under the service name <paramref name="id"/>.
    /// </summary>
    private static async Task PublishThroughWizardAsync(BunitContext ui, string kind, string store, string location, string layer, string id)
    {
        // The helper navigates to /connect before rendering, so each call starts the wizard fresh
        // even when the same context ran it before.
        var nav = ui.Services.GetRequiredService<NavigationManager>();
        nav.NavigateTo("/connect");
        var page = ui.Render<DataSourceWizard>();
        await page.InvokeAsync(() => page.FindAll("button.ms-kind-card").First(b => b.TextContent.Contains(kind)).Click());
        page.Find("input[placeholder='örn. kurum-pg']").Change(store);
        // The location goes into the wide input: a file path or a service URL depending on the
        // kind.
        page.Find("input.ms-input-wide").Change(location);
        await page.InvokeAsync(() => page.Find(".ms-actions-row .ms-btn-primary").Click());
        AngleSharp.Dom.IElement Row() => page.FindAll("tbody tr").First(r => r.QuerySelector("td.ms-mono")!.TextContent == layer);
        page.WaitForAssertion(() => Row().QuerySelector("input[type=checkbox]")!.Change(true), TimeSpan.FromSeconds(10));
        // The service name is typed into the row's mono input after its checkbox is ticked.
        Row().QuerySelector("input.ms-mono")!.Change(id);
        await page.InvokeAsync(() => page.Find(".ms-panel .ms-btn-primary").Click());
        page.WaitForAssertion(() => page.FindAll("button").First(b => b.TextContent.Contains("Kaydet ve yayınla")).Click());
        page.WaitForAssertion(() => Assert.EndsWith("/layers", nav.Uri), TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Returns the first button whose trimmed text equals the label exactly. First throws when no
    /// button matches, which fails the test.
    /// </summary>
    private static AngleSharp.Dom.IElement Button<T>(IRenderedComponent<T> page, string text) where T : IComponent =>
        page.FindAll("button").First(b => b.TextContent.Trim() == text);
}
