using Bunit;
using MapSystem.Core.Catalog;
using MapSystem.Host.Components.Pages;
using MapSystem.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MapSystem.Tests.Ui;

/// <summary>
/// The pages' jobs, rendered with bUnit on the program's own services (the hosted Program's container),
/// signed in as an Admin; the browser side (JS interop) answers loosely and is checked by its calls.
/// </summary>
public sealed class UiJobsTests(UiHost host) : IClassFixture<UiHost>
{
    private BunitContext Ui()
    {
        var ui = new BunitContext();
        ui.Services.AddFallbackServiceProvider(host.Factory.Services.CreateScope().ServiceProvider);
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        ui.AddAuthorization().SetAuthorized("admin").SetRoles("Admin");
        return ui;
    }

    [Fact]
    public void Workspaces_page_creates_a_workspace()
    {
        using var ui = Ui();
        var page = ui.Render<Workspaces>();
        page.Find("input[placeholder^='id']").Change("roads");
        page.Find("button.ms-btn-primary").Click();
        page.WaitForAssertion(() => Assert.NotNull(host.Factory.Services.GetRequiredService<ICatalog>().GetWorkspace("roads")));
        Assert.Contains("roads", page.Markup);
    }

    [Fact]
    public void Processes_page_runs_a_buffer()
    {
        using var ui = Ui();
        var page = ui.Render<Processes>();
        page.FindAll("button.ms-proc-item").First(b => b.QuerySelector(".ms-mono")!.TextContent == "buffer").Click();
        page.Find("textarea").Change("{\"type\":\"Point\",\"coordinates\":[29,41]}");
        page.FindAll("textarea")[1].Change("1");
        page.Find("button.ms-btn-primary").Click();
        page.WaitForAssertion(() => Assert.Contains("Polygon", page.Find("pre.ms-proc-result").TextContent));
    }

    [Fact]
    public void Map_viewer_draws_a_layer_as_vector_tiles_filters_it_and_shows_what_a_click_hits()
    {
        using var ui = Ui();
        var page = ui.Render<MapViewer>();
        page.Find(".ms-ws-head").Click();
        page.Find(".ms-layer-row input").Change(true);
        var add = ui.JSInterop.VerifyInvoke("mapSystem.addVectorLayer");
        Assert.Equal(new object[] { "city:points", "/maps/city:points/{z}/{x}/{y}.pbf", "/maps/city:points/style.json" }, add.Arguments.Skip(1));

        page.FindAll(".ms-ws-head").Last().Click();
        page.Find(".ms-map-panel select").Change("city:points");
        page.Find(".ms-map-panel textarea").Change("name = 'p1'");
        page.Find(".ms-map-panel .ms-btn-primary").Click();
        var filtered = ui.JSInterop.Invocations["mapSystem.addVectorLayer"].Last();
        Assert.Equal("/maps/city:points/{z}/{x}/{y}.pbf?cql=" + Uri.EscapeDataString("name = 'p1'"), filtered.Arguments[2]);

        page.InvokeAsync(() => page.Instance.OnMapClickAsync(32.85, 39.92, 14)).Wait();
        var popup = ui.JSInterop.VerifyInvoke("mapSystem.showInfoPopup");
        Assert.Contains("<td>p1</td>", (string)popup.Arguments[3]!);
    }
}
