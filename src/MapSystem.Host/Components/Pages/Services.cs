/*
 * Renders a page, limited to the Admin and Editor roles, that lists the service URLs of every
 * workspace in the catalog as collapsible details panels. BuildRenderTree walks the workspaces.
 * For each one it draws a panel of workspace-wide endpoints, one panel per layer and one per layer
 * group. WorkspaceEndpoints, LayerEndpoints and GroupEndpoints lazily build (label, flag, url)
 * tuples from the request base URI, filtered by the protocols enabled on the workspace.
 * RenderEndpointList draws those tuples as rows, and each row's button hands its URL to CopyAsync,
 * which calls a browser-side copy function through JS interop.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;

namespace MapSystem.Host.Components.Pages;

/// <summary>
/// Protokol &amp; servis URL'lerini listeleme sayfası (/services, Admin, Editor).
/// </summary>
// Servis URL'leri yönetim (operasyonel) bilgisidir; katalog var olan herkesin değil yalnız
// Admin/Editor'ın görmesi gerekir (viewer izolasyonu).
[Authorize(Roles = "Admin,Editor")]
[Route("/services")]
public class Services : ComponentBase
{
    /// <summary>
    /// JS is used only by CopyAsync, Nav supplies the base URI that prefixes every generated URL,
    /// and L translates the visible labels.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ICatalog Catalog { get; set; } = default!;
    [Inject] private Localizer L { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed constants, and the same numbers repeat on every loop iteration.
    /// This is how the render-tree diff expects loops, because each repeated block comes from the
    /// same position in the code.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h1");
        builder.AddAttribute(1, "class", "ms-page-title");
        builder.AddContent(2, L["Servisler & Protokol Yönetimi"]);
        builder.CloseElement();

        string baseUrl = Nav.BaseUri.TrimEnd('/');
        // Only the first workspace panel starts expanded. Passing false to the open attribute
        // omits it entirely, so every later panel renders closed.
        bool first = true;
        foreach (Workspace ws in Catalog.Workspaces)
        {
            // The layers are materialized once so that the count shown in the header and the loop
            // below see the same list.
            List<LayerConfig> layers = ws.Layers.ToList();
            builder.OpenElement(3, "details");
            builder.AddAttribute(4, "class", "ms-panel ms-accordion");
            builder.AddAttribute(5, "open", first);

            builder.OpenElement(6, "summary");
            builder.AddAttribute(7, "class", "ms-accordion-head");
            builder.OpenElement(8, "strong");
            // When no title resolves for the UI language or the workspace's default language, the
            // workspace id is shown instead.
            string wsTitle = ws.Title.Resolve(Localizer.UiLang, ws.DefaultLanguage);
            builder.AddContent(9, string.IsNullOrEmpty(wsTitle) ? ws.Id : wsTitle);
            builder.CloseElement();
            builder.AddMarkupContent(10, "\n            ");
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "ms-mono ms-muted");
            builder.AddContent(13, ws.Id);
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n            ");
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "ms-muted");
            builder.AddAttribute(17, "style", "margin-left:auto");
            builder.AddContent(18, layers.Count);
            builder.AddContent(19, " ");
            builder.AddContent(20, L["katman"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n\n        ");

            // Çalışma alanı geneli uç noktalar
            builder.OpenElement(22, "details");
            builder.AddAttribute(23, "class", "ms-accordion-inner");
            // The value-less overload adds a bare open attribute, so the workspace-wide list is
            // always expanded inside its panel.
            builder.AddAttribute(24, "open");
            builder.OpenElement(25, "summary");
            builder.AddContent(26, L["Servis uç noktaları (çalışma alanı geneli)"]);
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n            ");
            // The region gives RenderEndpointList its own sequence-number space, so its numbers
            // starting at 0 do not collide with the ones used here.
            builder.OpenRegion(28);
            RenderEndpointList(builder, WorkspaceEndpoints(ws, baseUrl), "\n                        ");
            builder.CloseRegion();
            builder.CloseElement();

            // Katmanlar
            foreach (LayerConfig layer in layers)
            {
                builder.OpenElement(29, "details");
                builder.AddAttribute(30, "class", "ms-accordion-inner");
                builder.OpenElement(31, "summary");
                builder.AddContent(32, layer.Title.Resolve(Localizer.UiLang, ws.DefaultLanguage));
                builder.AddContent(33, " ");
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "ms-mono ms-muted");
                builder.AddContent(36, ws.Id + ":" + layer.Id);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(37, "\n                ");
                builder.OpenRegion(38);
                RenderEndpointList(builder, LayerEndpoints(ws, layer, baseUrl), "\n                            ");
                builder.CloseRegion();
                builder.CloseElement();
            }

            // Katman grupları
            foreach (LayerGroup group in ws.LayerGroups)
            {
                builder.OpenElement(39, "details");
                builder.AddAttribute(40, "class", "ms-accordion-inner");
                builder.OpenElement(41, "summary");
                builder.AddMarkupContent(42, "▣ ");
                string groupTitle = group.Title.Resolve(Localizer.UiLang, ws.DefaultLanguage);
                builder.AddContent(43, string.IsNullOrEmpty(groupTitle) ? group.Id : groupTitle);
                builder.AddContent(44, " ");
                builder.OpenElement(45, "span");
                builder.AddAttribute(46, "class", "ms-mono ms-muted");
                builder.AddContent(47, ws.Id);
                builder.AddContent(48, ":");
                builder.AddContent(49, group.Id);
                builder.AddContent(50, " ");
                builder.AddContent(51, L["(grup)"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(52, "\n                ");
                builder.OpenRegion(53);
                RenderEndpointList(builder, GroupEndpoints(ws, group, baseUrl), "\n                            ");
                builder.CloseRegion();
                builder.CloseElement();
            }

            // This notice appears only when the workspace has neither layers nor groups. It is
            // drawn below the workspace-wide endpoint list, which is still rendered.
            if (layers.Count == 0 && ws.LayerGroups.Count == 0)
            {
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "ms-empty");
                builder.AddContent(56, L["Bu çalışma alanında yayınlanmış katman yok."]);
                builder.CloseElement();
            }

            builder.CloseElement();
            first = false;
        }

        // The stylesheet is emitted after all panels, and it is emitted even when there are no
        // workspaces.
        builder.AddMarkupContent(57, "<style>\n    .ms-accordion > summary { cursor: pointer; display: flex; align-items: center; gap: .6rem; padding: .35rem .2rem; list-style: revert; }\n    .ms-accordion > summary::-webkit-details-marker { display: revert; }\n    .ms-accordion-inner { margin: .4rem 0 .4rem 1rem; }\n    .ms-accordion-inner > summary { cursor: pointer; font-weight: 600; padding: .25rem .2rem; }\n    .ms-accordion-inner .ms-endpoint-list { margin-top: .3rem; }\n</style>");

        // Catalog.Workspaces is enumerated a second time here, so the empty message lands after
        // the style block.
        if (!Catalog.Workspaces.Any())
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "ms-empty");
            builder.AddContent(60, L["Yayında çalışma alanı olunca servis uç noktaları burada listelenir."]);
            builder.CloseElement();
        }
    }

    /// <summary>Uç nokta listesini (etiket, URL, kopyala düğmesi) çizer.</summary>
    private void RenderEndpointList(RenderTreeBuilder builder, IEnumerable<(string Label, bool IsAuthoritative, string Url)> endpoints, string indent)
    {
        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "ms-endpoint-list");
        // Each iteration deconstructs a fresh url variable, so every button's lambda copies its
        // own row's URL and not the last one.
        foreach (var (label, isAuthoritative, url) in endpoints)
        {
            builder.OpenElement(2, "li");
            builder.OpenElement(3, "span");
            // Rows with the flag set get the extra ms-chip-ok class. Otherwise the class string
            // ends in a trailing space, which the browser ignores.
            builder.AddAttribute(4, "class", "ms-chip " + (isAuthoritative ? "ms-chip-ok" : ""));
            builder.AddContent(5, label);
            builder.CloseElement();
            builder.AddMarkupContent(6, indent);
            builder.OpenElement(7, "code");
            builder.AddContent(8, url);
            builder.CloseElement();
            builder.AddMarkupContent(9, indent);
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "class", "ms-btn ms-btn-sm");
            builder.AddAttribute(12, "title", L["Kopyala"]);
            builder.AddAttribute(13, "aria-label", L["Kopyala"]);
            // Creating the callback with this as receiver makes the component re-render after
            // CopyAsync completes.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyAsync(url)));
            builder.AddMarkupContent(15, "<span class=\"ms-ico-copy\" aria-hidden=\"true\"></span>");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>Panoya kopyalar (JS yoksa sessizce geçer).</summary>
    private async Task CopyAsync(string url)
    {
        // Only JSException is caught, for example when no msCopyText function exists in the page.
        // In that case the click does nothing visible.
        try { await JS.InvokeVoidAsync("msCopyText", url); } catch (Microsoft.JSInterop.JSException) { }
    }

    /// <summary>
    /// Çalışma alanı düzeyindeki servis uç noktaları — yalnız <paramref name="ws"/> üzerinde
    /// etkin protokoller.
    /// </summary>
    private static IEnumerable<(string Label, bool IsAuthoritative, string Url)> WorkspaceEndpoints(Workspace ws, string baseUrl)
    {
        // Each protocol check is independent. A workspace with only WMS and WFS enabled yields
        // exactly two rows, both GetCapabilities requests. OGC API Features alone yields three
        // rows: the landing page, conformance and collections. Every row here is flagged true.
        if (ws.IsServiceEnabled(ServiceProtocols.OgcApiFeatures))
        {
            yield return ("OGC API", true, $"{baseUrl}/{ws.Id}/ogc");
            yield return ("Conformance", true, $"{baseUrl}/{ws.Id}/ogc/conformance");
            yield return ("Collections", true, $"{baseUrl}/{ws.Id}/ogc/collections");
        }
        if (ws.IsServiceEnabled(ServiceProtocols.OgcApiStyles))
            yield return ("Styles", true, $"{baseUrl}/{ws.Id}/ogc/styles");
        if (ws.IsServiceEnabled(ServiceProtocols.OgcApiRecords))
            yield return ("Records", true, $"{baseUrl}/{ws.Id}/ogc/records");
        if (ws.IsServiceEnabled(ServiceProtocols.OgcApiProcesses))
            yield return ("Processes", true, $"{baseUrl}/{ws.Id}/ogc/processes");
        if (ws.IsServiceEnabled(ServiceProtocols.Wms))
            yield return ("WMS", true, $"{baseUrl}/{ws.Id}/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetCapabilities");
        if (ws.IsServiceEnabled(ServiceProtocols.Wmts))
            yield return ("WMTS", true, $"{baseUrl}/{ws.Id}/wmts?SERVICE=WMTS&VERSION=1.0.0&REQUEST=GetCapabilities");
        if (ws.IsServiceEnabled(ServiceProtocols.Wfs))
            yield return ("WFS", true, $"{baseUrl}/{ws.Id}/wfs?SERVICE=WFS&VERSION=2.0.0&REQUEST=GetCapabilities");
        if (ws.IsServiceEnabled(ServiceProtocols.Wps))
            yield return ("WPS", true, $"{baseUrl}/{ws.Id}/wps?SERVICE=WPS&REQUEST=GetCapabilities");
        if (ws.IsServiceEnabled(ServiceProtocols.Csw))
            yield return ("CSW", true, $"{baseUrl}/{ws.Id}/csw?SERVICE=CSW&REQUEST=GetCapabilities");
        if (ws.IsServiceEnabled(ServiceProtocols.Wcs))
            yield return ("WCS", true, $"{baseUrl}/{ws.Id}/wcs?SERVICE=WCS&REQUEST=GetCapabilities");
    }

    /// <summary>
    /// Bir katmanın protokollerine göre yayınladığı URL'ler — yeteneği VAR OLAN protokoller,
    /// çalışma alanı düzeyinde protokol de ETKİNSE.
    /// </summary>
    private IEnumerable<(string Label, bool IsAuthoritative, string Url)> LayerEndpoints(Workspace ws, LayerConfig layer, string baseUrl)
    {
        // The qualified "workspace:layer" id is used only in the /maps URLs. The protocol URLs put
        // the workspace in the path and the bare layer id in the path or query.
        string id = ws.Id + ":" + layer.Id;
        // Invariant formatting keeps dots as decimal separators whatever the server culture is.
        // The 0.#### pattern keeps up to four decimals and drops trailing zeros, so an extent of
        // (29.5, 40, 30.25, 41.123456) becomes "29.5,40,30.25,41.1235". A null or invalid extent
        // uses the fixed sample box instead.
        string bbox = layer.Extent is { IsValid: true } e
            ? System.FormattableString.Invariant($"{e.MinX:0.####},{e.MinY:0.####},{e.MaxX:0.####},{e.MaxY:0.####}")
            : "26,36,45,42";
        // A layer row appears only when the workspace has the protocol enabled and the layer
        // itself also carries it. For example, WMS enabled on the workspace but absent from the
        // layer yields no WMS rows for that layer.
        bool OnL(ServiceProtocols p) => ws.IsServiceEnabled(p) && layer.HasProtocol(p);
        if (OnL(ServiceProtocols.OgcApiFeatures))
            yield return ("Features", true, $"{baseUrl}/{ws.Id}/ogc/collections/{layer.Id}/items?limit=50");
        // Doubled braces in the interpolated string produce literal {z}, {x} and {y} placeholders
        // for the client to fill in.
        if (OnL(ServiceProtocols.OgcApiTiles))
            yield return ("Tiles (MVT)", true, $"{baseUrl}/{ws.Id}/ogc/collections/{layer.Id}/tiles/WebMercatorQuad/{{z}}/{{x}}/{{y}}");
        if (OnL(ServiceProtocols.OgcApiTiles))
            yield return ("TileJSON", true, $"{baseUrl}/{ws.Id}/ogc/collections/{layer.Id}/tilejson");
        // When the layer has no default style id, STYLE falls back to "default". The tile is
        // requested in the Mapbox vector tile format.
        if (OnL(ServiceProtocols.Wmts))
            yield return ("WMTS GetTile", true, $"{baseUrl}/{ws.Id}/wmts?SERVICE=WMTS&VERSION=1.0.0&REQUEST=GetTile"
                + $"&LAYER={layer.Id}&STYLE={layer.DefaultStyleId ?? "default"}&TILEMATRIXSET=WebMercatorQuad&TILEMATRIX={{z}}&TILEROW={{y}}&TILECOL={{x}}&FORMAT=application/vnd.mapbox-vector-tile");
        if (OnL(ServiceProtocols.Wms))
            yield return ("WMS GetMap", true, $"{baseUrl}/{ws.Id}/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap"
                + $"&LAYERS={layer.Id}&CRS=EPSG:4326&BBOX={bbox}&WIDTH=768&HEIGHT=512&FORMAT=image/png&TRANSPARENT=true");
        if (OnL(ServiceProtocols.Wms))
            yield return ("WMS Legend", true, $"{baseUrl}/{ws.Id}/wms?SERVICE=WMS&REQUEST=GetLegendGraphic"
                + $"&LAYER={layer.Id}&FORMAT=image/png");
        if (OnL(ServiceProtocols.Wfs))
            yield return ("WFS GetFeature", true, $"{baseUrl}/{ws.Id}/wfs?SERVICE=WFS&VERSION=2.0.0&REQUEST=GetFeature&TYPENAMES={layer.Id}&COUNT=50");
        if (OnL(ServiceProtocols.Wfs))
            yield return ("WFS (GML 3.2)", true, $"{baseUrl}/{ws.Id}/wfs?SERVICE=WFS&VERSION=2.0.0&REQUEST=GetFeature&TYPENAMES={layer.Id}&COUNT=50&OUTPUTFORMAT=gml32");
        if (OnL(ServiceProtocols.Wfs))
            yield return ("WFS (KML)", true, $"{baseUrl}/{ws.Id}/wfs?SERVICE=WFS&VERSION=2.0.0&REQUEST=GetFeature&TYPENAMES={layer.Id}&COUNT=50&OUTPUTFORMAT=KML");
        if (OnL(ServiceProtocols.Wfs))
            yield return ("WFS (CSV)", true, $"{baseUrl}/{ws.Id}/wfs?SERVICE=WFS&VERSION=2.0.0&REQUEST=GetFeature&TYPENAMES={layer.Id}&COUNT=50&OUTPUTFORMAT=csv");
        // Either OGC API Maps or OGC API Tiles unlocks all three /maps rows: the PNG tiles, the
        // PBF tiles and the style JSON.
        if (OnL(ServiceProtocols.OgcApiMaps) || OnL(ServiceProtocols.OgcApiTiles))
            yield return ("Raster (PNG)", true, baseUrl + "/maps/" + id + "/{z}/{x}/{y}.png");
        // Mapbox Vector Tile + MapLibre style.json; erişim /maps üzerinden.
        if (OnL(ServiceProtocols.OgcApiMaps) || OnL(ServiceProtocols.OgcApiTiles))
            yield return (L["Vektör (PBF)"], true, baseUrl + "/maps/" + id + "/{z}/{x}/{y}.pbf");
        if (OnL(ServiceProtocols.OgcApiMaps) || OnL(ServiceProtocols.OgcApiTiles))
            yield return (L["Stil (JSON)"], true, baseUrl + "/maps/" + id + "/style.json");
    }

    /// <summary>Bir çalışma alanı katman-grubunun ürettiği (WMS/WMTS/raster) uç noktalar.</summary>
    private static IEnumerable<(string Label, bool IsAuthoritative, string Url)> GroupEndpoints(Workspace ws, LayerGroup g, string baseUrl)
    {
        // As with layers, the qualified "workspace:group" id appears only in the /maps URL.
        string id = ws.Id + ":" + g.Id;
        string bbox = g.Extent is { IsValid: true } e
            ? System.FormattableString.Invariant($"{e.MinX:0.####},{e.MinY:0.####},{e.MaxX:0.####},{e.MaxY:0.####}")
            : "26,36,45,42"; // yaklaşık Türkiye — yalnız örnek istek derlemek için.
        // Groups are checked against the workspace's protocols only, with no per-group filter.
        // WMTS tiles for a group are requested as PNG, while layer tiles are requested as vector
        // tiles.
        if (ws.IsServiceEnabled(ServiceProtocols.Wms))
            yield return ("WMS GetMap", true, $"{baseUrl}/{ws.Id}/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap"
                + $"&LAYERS={g.Id}&CRS=EPSG:4326&BBOX={bbox}&WIDTH=768&HEIGHT=512&FORMAT=image/png&TRANSPARENT=true");
        if (ws.IsServiceEnabled(ServiceProtocols.Wmts))
            yield return ("WMTS GetTile", true, $"{baseUrl}/{ws.Id}/wmts?SERVICE=WMTS&VERSION=1.0.0&REQUEST=GetTile"
                + $"&LAYER={g.Id}&STYLE=default&TILEMATRIXSET=WebMercatorQuad&TILEMATRIX={{z}}&TILEROW={{y}}&TILECOL={{x}}&FORMAT=image/png");
        // This row is yielded unconditionally, so every group panel lists at least this raster URL
        // even when WMS and WMTS are both disabled.
        yield return ("Raster (PNG)", true, baseUrl + "/maps/" + id + "/{z}/{x}/{y}.png");
    }
}
