/*
 * Renders a page at /api-docs, open only to Admin and Editor roles, that lists the host's HTTP
 * endpoints in collapsible bilingual tables with a copy button on each row. The render tree is
 * built by hand. BuildRenderTree writes the header, the language switch and the intro, then loops
 * over the static Sections array and passes each Section to RenderSection, which passes each Ep to
 * RenderEndpoint. Every text pair goes through T, which reads the mutable _lang field, so a
 * language click changes that field and the next render redraws all text in the other language.
 * Copy buttons add BaseUrl in front of an endpoint's example path and hand the result to a browser
 * function through CopyAsync.
 */
using MapSystem.Ogc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MapSystem.Host.Components.Pages;

/// <summary>
/// API &amp; service documentation — a copy-pasteable reference of every host
/// endpoint with example URLs. The New-source wizard is a UI flow (not an HTTP
/// endpoint), so it is listed beside the endpoints it ultimately registers.
/// </summary>
[Authorize(Roles = "Admin,Editor")]
[Route("/api-docs")]
public class ApiDocs : ComponentBase
{
    /// <summary>
    /// Used only by CopyAsync to call the msCopyText browser function. A failure inside that
    /// function comes back as a JSException, which CopyAsync absorbs.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Supplies BaseUri to BaseUrl, so the addresses shown and copied follow the base the app is
    /// actually served from rather than a fixed host.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private Localizer L { get; set; } = null!;
    /// <summary>
    /// Each component instance keeps its own language choice. It is seeded once from
    /// Localizer.IsEnglish when the instance is created. The language buttons change only this
    /// field and never write back to Localizer.
    /// </summary>
    private string _lang = Localizer.IsEnglish ? "en" : "tr";

    /// <summary>
    /// Removes any trailing slash from the base URI so that adding an example that starts with "/"
    /// gives exactly one slash between the two. A base ending in "/" loses it, and "/default/ogc"
    /// then attaches cleanly. The value is read again on every use, not cached.
    /// </summary>
    private string BaseUrl => Nav.BaseUri.TrimEnd('/');

    /// <summary>
    /// Returns the Turkish text only when _lang is exactly "tr". Any other value, "en" included,
    /// yields the English text, so an unexpected code falls back to English instead of failing.
    /// </summary>
    private string T(string tr, string en) => _lang == "tr" ? tr : en;

    /// <summary>
    /// Fire-and-forget copy used by every row's button. The awaited task ends once the browser call
    /// returns or throws.
    /// </summary>
    private async Task CopyAsync(string url)
    {
        // Only JSException is caught, so an error thrown by the browser function is swallowed and
        // the click simply does nothing visible. Exceptions of other types still propagate to the
        // event handler.
        try { await JS.InvokeVoidAsync("msCopyText", url); } catch (JSException) { }
    }

    /// <summary>
    /// The tree is written with literal sequence numbers 0 to 13, as Blazor's diff expects stable
    /// per-call-site numbers. The helpers wrap their output in regions whose inner numbering
    /// restarts at 0. That lets sequences 7, 8 and 12 stand for a whole button or section without
    /// colliding with the numbers used inside them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Header row: the title sits on one side and the two language buttons on the other, laid
        // out by the ms-docs-head flex rule in the style block at the end, which also wraps them
        // on narrow screens.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ms-docs-head");
        builder.OpenElement(2, "h1");
        builder.AddAttribute(3, "class", "ms-page-title");
        builder.AddContent(4, T("API & Servis Dokümantasyonu", "API & Service Documentation"));
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "ms-docs-lang");
        // Each language button gets its own outer sequence (7 and 8) because each call opens a
        // separate region. The button rendering the current _lang is the one highlighted.
        RenderLangButton(builder, 7, "tr", "Türkçe");
        RenderLangButton(builder, 8, "en", "English");
        builder.CloseElement();
        builder.CloseElement();

        // Intro paragraph explaining the {ws} placeholder and the access rules. Both language
        // variants embed BaseUrl, so the shown base always matches the address the example links
        // are copied with.
        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "ms-muted");
        builder.AddContent(11, T(
            "Taban adres: " + BaseUrl + " — {ws} yerine çalışma alanı kimliğini koyun (örn. default). Yönetim uçları (/api/...) oturum ister; OGC uçları herkese açıktır; WFS-T Editor/Admin ister (çerez ya da HTTP Basic).",
            "Base URL: " + BaseUrl + " — replace {ws} with a workspace id (e.g. default). Management endpoints (/api/...) require a session; OGC endpoints are public; WFS-T requires Editor/Admin (cookie or HTTP Basic)."));
        builder.CloseElement();

        // Every section is rendered under the same sequence 12. This works because each iteration
        // opens its own region, and the diff then matches sections by their position in Sections.
        foreach (var section in Sections)
            RenderSection(builder, 12, section);

        // The page's CSS is added as raw markup at the end of the tree. AddMarkupContent inserts
        // it unescaped, so it becomes a real style element for the classes used above. For
        // example, the code elements holding long paths may break anywhere, so they wrap instead
        // of stretching the table.
        builder.AddMarkupContent(13, "<style>\n    .ms-docs-head { display: flex; justify-content: space-between; align-items: center; gap: 12px; flex-wrap: wrap; }\n    .ms-docs-lang { display: flex; gap: 6px; }\n    .ms-docs-section > summary { cursor: pointer; padding: 4px 0; }\n    .ms-docs-table { table-layout: fixed; }\n    .ms-docs-table td, .ms-docs-table th { vertical-align: top; }\n    .ms-docs-path { display: flex; gap: 8px; align-items: start; min-width: 0; }\n    .ms-docs-path code { overflow-wrap: anywhere; min-width: 0; }\n    .ms-docs-example { margin-top: 4px; font-size: 13px; }\n    .ms-docs-example code { overflow-wrap: anywhere; }\n</style>");
    }

    /// <summary>
    /// Renders one language button inside a region opened at the caller's sequence, so the inner
    /// numbers 0 to 3 can repeat for both buttons.
    /// </summary>
    private void RenderLangButton(RenderTreeBuilder builder, int sequence, string lang, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        // The button for the active language gets ms-btn-primary. The other keeps a trailing space
        // in its class string, which browsers ignore.
        builder.AddAttribute(1, "class", "ms-btn ms-btn-sm " + (_lang == lang ? "ms-btn-primary" : ""));
        // Creating the callback with this as the receiver makes ComponentBase re-render after the
        // handler runs, which is what applies the new _lang to every T call. The lambda captures
        // this call's lang argument, so each button sets its own code.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _lang = lang; }));
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one Section as a details/summary panel holding a three-column table of its
    /// endpoints. Everything sits inside a region, so the caller can use one sequence for all
    /// sections.
    /// </summary>
    private void RenderSection(RenderTreeBuilder builder, int sequence, Section section)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "details");
        builder.AddAttribute(1, "class", "ms-panel ms-docs-section");
        // Only the first section starts expanded. Section is a record, so == compares values, and
        // the Endpoints array is compared by reference. Each section owns its own array, so only
        // the section at index 0 matches. A false value makes Blazor omit the open attribute
        // entirely.
        builder.AddAttribute(2, "open", section == Sections[0]);

        builder.OpenElement(3, "summary");
        builder.OpenElement(4, "strong");
        // The summary line shows the title and a muted description in the current language. This
        // stays visible while the panel is collapsed.
        builder.AddContent(5, T(section.TitleTr, section.TitleEn));
        builder.CloseElement();
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "ms-muted");
        builder.AddContent(8, " — ");
        builder.AddContent(9, T(section.DescTr, section.DescEn));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "ms-scroll-x");
        builder.OpenElement(12, "table");
        builder.AddAttribute(13, "class", "ms-table ms-docs-table");

        builder.OpenElement(14, "thead");
        builder.OpenElement(15, "tr");
        builder.OpenElement(16, "th");
        // The Method column is fixed at 90px. With table-layout fixed from ms-docs-table, the
        // endpoint and description columns share the rest of the width, and long paths wrap rather
        // than widen the table.
        builder.AddAttribute(17, "style", "width:90px");
        builder.AddContent(18, T("Metot", "Method"));
        builder.CloseElement();
        builder.OpenElement(19, "th");
        builder.AddContent(20, T("Uç nokta", "Endpoint"));
        builder.CloseElement();
        builder.OpenElement(21, "th");
        builder.AddContent(22, T("Açıklama", "Description"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(23, "tbody");
        // Each endpoint row is rendered under sequence 24 inside its own region, the same region
        // pattern the sections use. Rows appear in array order.
        foreach (var ep in section.Endpoints)
            RenderEndpoint(builder, 24, ep);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one table row: a method chip, the path template with a copy button, and the
    /// description, plus an "Example" line when the copy target differs from the template.
    /// </summary>
    private void RenderEndpoint(RenderTreeBuilder builder, int sequence, Ep ep)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");

        builder.OpenElement(1, "td");
        builder.OpenElement(2, "span");
        // Only a method equal to exactly "GET" gets the ms-chip-ok style. Combined values such as
        // "GET/POST" or "GET/PUT", and all other verbs, get the plain chip.
        builder.AddAttribute(3, "class", "ms-chip " + (ep.Method == "GET" ? "ms-chip-ok" : ""));
        builder.AddContent(4, ep.Method);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(5, "td");
        builder.AddAttribute(6, "class", "ms-docs-path");
        builder.OpenElement(7, "code");
        // The path is shown as written, placeholders like {ws} and {layer} included, and is added
        // as text content so its braces and symbols are escaped rather than parsed as markup.
        builder.AddContent(8, ep.Path);
        builder.CloseElement();
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "ms-btn ms-btn-sm");
        builder.AddAttribute(11, "title", T("Kopyala", "Copy"));
        builder.AddAttribute(12, "aria-label", T("Kopyala", "Copy"));
        // The button copies BaseUrl joined with ep.Example, not with the displayed template. For
        // "/{ws}/ogc" with the example "/default/ogc", the copied text is the base followed by
        // "/default/ogc". When no example was given, Example equals Path, so the template itself
        // is copied with the base in front.
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyAsync(BaseUrl + ep.Example)));
        builder.AddMarkupContent(14, "<span class=\"ms-ico-copy\" aria-hidden=\"true\"></span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(15, "td");
        builder.AddContent(16, T(ep.DescTr, ep.DescEn));
        // The example line appears only when an override was supplied and it differs from the
        // path. Rows without an override show just the description, since their copy target is the
        // template already on screen.
        if (ep.Example != ep.Path)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "ms-docs-example");
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "ms-muted");
            builder.AddContent(21, T("Örnek", "Example"));
            builder.AddContent(22, ":");
            builder.CloseElement();
            builder.AddContent(23, " ");
            builder.OpenElement(24, "code");
            builder.AddContent(25, ep.Example);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// One documented endpoint: an HTTP method label, a path template, a description in each
    /// language and an optional openable example. Example is computed on each read.
    /// </summary>
    private sealed record Ep(string Method, string Path, string DescTr, string DescEn, string? ExampleOverride = null)
    {
        // Path templates are not clickable URLs; pre-fill with a representative,
        // openable example. Falls back to the (copyable) template itself.
        public string Example => ExampleOverride ?? Path;
    }
    /// <summary>
    /// A titled group of endpoints with bilingual title and description. The order of Endpoints is
    /// the row order in the table.
    /// </summary>
    private sealed record Section(string TitleTr, string TitleEn, string DescTr, string DescEn, Ep[] Endpoints);

    /// <summary>
    /// Static and shared by every instance of the page. Array order is display order, and the first
    /// entry is the one rendered open. Examples use the "default" workspace. In the CQL LIKE
    /// example, "%25" is the URL-encoded percent sign, so after decoding the server receives the
    /// wildcard pattern 'K%'. Entries without a fifth argument copy their template path as is.
    /// </summary>
    private static readonly Section[] Sections =
    [
        new("Kimlik Doğrulama", "Authentication",
            "Çerez tabanlı oturum; kullanıcı yönetimi Admin ister.", "Cookie-based session; user management requires Admin.",
            new Ep[] {
                new("POST","/api/auth/login-form","Form alanları username/password ile giriş; çerez verir. 5 hatalı denemede 15 dk kilit.","Login with form fields username/password; issues the cookie. 5 failures lock the account for 15 minutes."),
                new("POST","/api/auth/logout","Oturumu kapatır.","Ends the session."),
                new("GET","/api/auth/me","Geçerli oturum bilgisi (ad, rol).","Current session info (name, role)."),
                new("GET","/api/auth/users","Kullanıcı listesi (Admin).","List users (Admin)."),
                new("POST","/api/auth/users","Kullanıcı ekle/güncelle: {username, password, role} (Admin).","Create/update a user: {username, password, role} (Admin)."),
                new("DELETE","/api/auth/users/{username}","Kullanıcı sil (Admin).","Delete a user (Admin)."),
            }),

        new("Yönetim REST API — Katalog", "Management REST API — Catalog",
            "Çalışma alanı, kaynak, katman ve stil CRUD; Admin/Editor oturumu gerekir.", "Workspace, data store, layer and style CRUD; requires an Admin/Editor session.",
            new Ep[] {
                new("POST","/api/workspaces/{ws}/styles","Stil oluştur/güncelle (GL-style JSON ve/veya SLD).","Create/update a style (GL-style JSON and/or SLD)."),
                new("POST","/api/workspaces/{ws}/styles/{styleId}/import-sld","SLD gövdesini içe aktar: kurallara (ogc:Filter → CQL) çevirip stilin tanımı yapar.","Import an SLD body: converts rules (ogc:Filter → CQL) into the style definition."),
                new("POST","/api/styles/sld-to-mapstyle","Kaydetmeden SLD → MapStyle dönüşümünü döner (önizleme).","Convert SLD → MapStyle without saving (preview)."),
                new("POST","/api/workspaces/{ws}/styles/{styleId}/import-glstyle","MapLibre/Mapbox GL stil JSON'unu içe aktar (MBStyle karşılığı).","Import a MapLibre/Mapbox GL style JSON (MBStyle equivalent)."),
                new("POST","/api/styles/glstyle-to-mapstyle","Kaydetmeden GL stil → MapStyle önizlemesi.","Convert GL style → MapStyle without saving (preview)."),
                new("POST","/api/workspaces/{ws}/styles/{styleId}/import-ysld","YSLD (YAML stil dili) içe aktar (GeoServer YSLD karşılığı).","Import YSLD (YAML styling language) — GeoServer YSLD equivalent."),
                new("POST","/api/styles/ysld-to-mapstyle","Kaydetmeden YSLD → MapStyle önizlemesi.","Convert YSLD → MapStyle without saving (preview)."),
                new("GET","/api/workspaces/{ws}/styles/{id}/sld","Stilin SLD gösterimini indirir.","Download the style's SLD representation."),
                new("GET","/api/about/version","Sürüm, .NET, katalog sürümü ve içerik sayıları.","Version, .NET, catalog version and content counts."),
                new("POST","/api/reload","Katalogu diskten yeniden yükler (global Admin).","Reload the catalog from disk (global Admin)."),
                new("GET/POST/DELETE","/api/workspaces/{ws}/layergroups","Layer group listele/oluştur/sil (tekil GET .../{id}).","List/create/delete layer groups (single GET .../{id})."),
                new("GET","/api/layers","Tüm çalışma alanlarındaki katmanların global listesi.","Global list of layers across all workspaces."),
                new("POST","/api/workspaces/{ws}/layers/{layerId}/style/{styleId}","Stili katmana varsayılan olarak bağlar.","Attach a style to a layer as its default."),
                new("POST","/api/workspaces/{ws}/styles/inspire/{themeCode}","INSPIRE tema varsayılan stilini üretir.","Materialise an INSPIRE theme default style."),
                new("POST","/api/seed","Tile önbelleğini ısıt (katman + zoom aralığı + opsiyonel bbox); dağıtık kuyruğa iş bırakır.","Warm the tile cache (layer + zoom range + optional bbox); enqueues a distributed job."),
                new("POST","/api/truncate","Bir katmanın önbelleklenmiş tile'larını temizler (GWC truncate). Gövde: { workspace, layer }.","Invalidate a layer's cached tiles (GWC truncate). Body: { workspace, layer }."),
                new("GET","/api/tilecache/status","Önbellek dizini, disk doluluğu ve katman/grid set/format başına piramitler.","Cache directory, disk usage and the pyramids per layer/grid set/format."),
                new("GET","/api/tilecache/gridsets?q=","Seçilebilir tile matrix set'leri: OGC standart adları + TÜM EPSG kodları (q ile ara: 5254, TUREF, UTM…).","Selectable tile matrix sets: OGC well-known names + EVERY EPSG code (search with q: 5254, TUREF, UTM…)."),
                new("GET","/api/tilecache/gridsets/{id}","Bir grid set'in tam tanımı: CRS, yayılım, seviye seviye çözünürlük ve ölçek (örn. EPSG:5254).","Full definition of one grid set: CRS, extent, per-level resolution and scale (e.g. EPSG:5254)."),
                new("GET/PUT","/api/tilecache/layers/{ws}/{layer}","Katmanın grid set'leri + önbelleklenecek formatları. PUT gövdesi: { workspace, layer, gridSets[], formats[] }.","A layer's grid sets + cached formats. PUT body: { workspace, layer, gridSets[], formats[] }."),
                new("POST","/api/tilecache/seed","Seed/reseed: { workspace, layer, minZoom, maxZoom, bbox?, formats:[png|jpg|mvt], gridSet?, reseed? }.","Seed/reseed: { workspace, layer, minZoom, maxZoom, bbox?, formats:[png|jpg|mvt], gridSet?, reseed? }."),
                new("GET","/api/tilecache/jobs/{jobId}","Seed işinin ilerlemesi (done/total/percent).","Seed job progress (done/total/percent)."),
                new("POST","/api/tilecache/truncate","Önbelleği siler ve dosyayı küçültür. Gövde: { workspace, layer, formats?[], gridSet? } — filtre verilmezse hepsi.","Drop cached tiles and shrink the file. Body: { workspace, layer, formats?[], gridSet? } — no filter = everything."),
                new("GET","/api/stats/tiles","Katman başına tile istatistikleri (p50/p95/p99, cache-hit).","Per-layer tile statistics (p50/p95/p99, cache-hit)."),
                new("GET","/api/cluster/pins","Cluster: katman→node sabitlemeleri.","Cluster: layer→node pins."),
                new("POST","(Sihirbaz) Cascading WFS/WMS","Uzak bir WFS/WMS'i yerel katman gibi yeniden yayınla — Kaynaklar & Katmanlar > Yeni kaynak > Cascading WFS/WMS.","Republish a remote WFS/WMS as a local layer — Data Sources > New source > Cascading WFS/WMS."),
            }),

        new("OGC API (Modern)", "OGC API (Modern)",
            "Features, Tiles, Styles, Records, Processes — {ws} önekiyle çalışma alanına özel.", "Features, Tiles, Styles, Records, Processes — prefix with {ws} for workspace-scoped access.",
            new Ep[] {
                new("GET","/{ws}/ogc","Landing + bağlantılar.","Landing page + links.","/default/ogc"),
                new("GET","/{ws}/ogc/collections","Yalnız o çalışma alanının koleksiyonları.","Collections of that workspace only.","/default/ogc/collections"),
                new("GET","/{ws}/ogc/collections/{layer}/items","GeoJSON özellikler; limit & bbox parametreleri.","GeoJSON features; limit & bbox parameters.","/default/ogc/collections/numarataj/items?limit=50"),
                new("GET","/{ws}/ogc/collections/{layer}/tiles/WebMercatorQuad/{z}/{x}/{y}","MVT vektör tile (gzip'li servis edilir).","MVT vector tile (served pre-compressed).","/default/ogc/collections/numarataj/tiles/WebMercatorQuad/12/2408/1547"),
                new("GET","/{ws}/ogc/collections/{layer}/tilejson","TileJSON (domain sharding destekli).","TileJSON (supports domain sharding).","/default/ogc/collections/numarataj/tilejson"),
                new("GET","/{ws}/ogc/styles","Stil listesi; /{ws}/ogc/styles/{id}?f=sld ile SLD.","Style list; SLD via /{ws}/ogc/styles/{id}?f=sld.","/default/ogc/styles"),
                new("GET","/{ws}/ogc/records","Metadata kayıtları (q= araması).","Metadata records (q= search).","/default/ogc/records"),
                new("GET","/{ws}/ogc/processes","Geoprocess listesi (15 süreç): buffer, metricBuffer, centroid, intersection, union, difference, symmetricDifference, convexHull, envelope, boundary, pointOnSurface, simplify, area, length, reproject.","Geoprocess list (15): buffer, metricBuffer, centroid, intersection, union, difference, symmetricDifference, convexHull, envelope, boundary, pointOnSurface, simplify, area, length, reproject.","/default/ogc/processes"),
                new("POST","/ogc/processes/{id}/execution","Süreci senkron çalıştırır: gövde { \"inputs\": { ... } }. Arayüzden de Süreçler ekranında.","Run a process synchronously: body { \"inputs\": { ... } }. Also in the Processes screen.","/ogc/processes/buffer/execution"),
            }),

        new("WMS 1.3.0", "WMS 1.3.0",
            "Sunucu tarafı render edilmiş harita görüntüleri.", "Server-rendered map images.",
            new Ep[] {
                new("GET","/{ws}/wms?REQUEST=GetCapabilities","Yetenek belgesi (yalnız o alanın katmanları).","Capabilities (that workspace's layers only).","/default/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetCapabilities"),
                new("GET","/{ws}/wms?REQUEST=GetMap","PNG/JPEG harita; CRS herhangi bir EPSG; LAYERS=a,b,c çoklu katman (alttan üste kompozit); grup adı da verilebilir.","PNG/JPEG map; CRS may be any EPSG; LAYERS=a,b,c composites multiple layers (bottom-to-top); a group name works too.","/default/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&LAYERS=numarataj&CRS=EPSG:3857&BBOX=3600000,4300000,3700000,4400000&WIDTH=512&HEIGHT=512&FORMAT=image/png"),
                new("GET/POST","/{ws}/wms?REQUEST=GetMap&SLD_BODY=","Satır-içi SLD ile anında stillendirme (SLD_BODY); istek gövdesindeki SLD katmana uygulanır.","On-the-fly styling with an inline SLD (SLD_BODY); the SLD in the request styles the layer."),
                new("GET","/{ws}/wms?REQUEST=GetMap&CQL_FILTER=","Öznitelik koşuluyla filtreli GetMap (CQL_FILTER; güvenli CQL dilbilgisiyle doğrulanır).","GetMap filtered by an attribute condition (CQL_FILTER; validated against the safe CQL grammar).","/default/wms?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&LAYERS=numarataj&CRS=EPSG:3857&BBOX=3200000,4650000,3300000,4750000&WIDTH=512&HEIGHT=512&FORMAT=image/png&CQL_FILTER=il_ad='UŞAK'"),
                new("GET","/{ws}/wms?REQUEST=GetFeatureInfo","Pikseldeki özniteliler (I/J veya X/Y); çoklu QUERY_LAYERS desteklenir.","Attributes at a pixel (I/J or X/Y); multiple QUERY_LAYERS supported."),
                new("GET","/{ws}/wms?REQUEST=GetMap&TIME=","Zaman/yükseklik boyutlu GetMap (TIME/ELEVATION) — capabilities'te Dimension ilan edilir.","GetMap with TIME/ELEVATION dimensions — advertised as a Dimension in capabilities."),
                new("GET","/{ws}/wms?REQUEST=GetLegendGraphic","Lejant; kural bazlı stillerde kural başına satır.","Legend; one row per rule for rule-based styles.","/default/wms?SERVICE=WMS&REQUEST=GetLegendGraphic&LAYER=numarataj&FORMAT=image/png"),
            }),

        new("WFS 2.0 + WFS-T", "WFS 2.0 + WFS-T",
            "Özellik sorgulama VE düzenleme (Transaction).", "Feature query AND editing (Transaction).",
            new Ep[] {
                new("GET","/{ws}/wfs?REQUEST=GetCapabilities","Yetenekler: sayfalama, sıralama, csv, Transaction ilan edilir.","Capabilities: paging, sorting, csv, Transaction advertised.","/default/wfs?SERVICE=WFS&VERSION=2.0.0&REQUEST=GetCapabilities"),
                new("GET","/{ws}/wfs?REQUEST=GetFeature","GeoJSON varsayılan; BBOX, SRSNAME, COUNT parametreleri.","GeoJSON by default; BBOX, SRSNAME, COUNT parameters.","/default/wfs?SERVICE=WFS&VERSION=2.0.0&REQUEST=GetFeature&TYPENAMES=numarataj&COUNT=50"),
                new("GET","/{ws}/wfs?REQUEST=GetPropertyValue","Tek bir özniteliğin değerleri (VALUEREFERENCE) → wfs:ValueCollection; BBOX/CQL_FILTER/COUNT geçerli.","Values of a single property (VALUEREFERENCE) → wfs:ValueCollection; BBOX/CQL_FILTER/COUNT apply.","/default/wfs?SERVICE=WFS&VERSION=2.0.0&REQUEST=GetPropertyValue&TYPENAMES=numarataj&VALUEREFERENCE=il_ad&COUNT=5"),
                new("GET","...&STARTINDEX=&SORTBY=","Sayfalama + sıralama: SORTBY=alan [ASC|DESC], çoklu alan virgülle.","Paging + sorting: SORTBY=field [ASC|DESC], multiple fields comma-separated.","/default/wfs?SERVICE=WFS&REQUEST=GetFeature&TYPENAMES=numarataj&COUNT=20&STARTINDEX=40&SORTBY=kapino DESC"),
                new("GET","...&CQL_FILTER=","CQL koşulu (stil kurallarıyla aynı gramer: =, <>, IN, LIKE, AND/OR...).","CQL condition (same grammar as style rules: =, <>, IN, LIKE, AND/OR...).","/default/wfs?SERVICE=WFS&REQUEST=GetFeature&TYPENAMES=numarataj&COUNT=20&CQL_FILTER=il_ad LIKE 'K%25'"),
                new("GET","...&OUTPUTFORMAT=csv|gml32|KML","CSV (Excel-uyumlu, WKT'li), GML 3.2 ya da KML (Google Earth) çıktı.","CSV (Excel-friendly, with WKT), GML 3.2 or KML (Google Earth) output.","/default/wfs?SERVICE=WFS&REQUEST=GetFeature&TYPENAMES=numarataj&COUNT=100&OUTPUTFORMAT=KML"),
                new("GET","...&TIME=&ELEVATION=","Boyut filtresi: TIME tek an ya da aralık (start/end); ELEVATION sayı/aralık. Katman ayarında kolon tanımlıysa.","Dimension filter: TIME as instant or range (start/end); ELEVATION as number/range. Requires a column configured on the layer.","/default/wfs?SERVICE=WFS&REQUEST=GetFeature&TYPENAMES=olaylar&TIME=2020-01-01/2020-12-31"),
                new("POST","/{ws}/wfs (Transaction XML)","WFS-T: Insert/Update/Delete. Editor/Admin (çerez ya da HTTP Basic). Yalnız kimlik kolonlu SQL tabloları yazılabilir.","WFS-T: Insert/Update/Delete. Editor/Admin (cookie or HTTP Basic). Only SQL tables with an id column are writable.","/default/wfs"),
            }),

        new("WMTS & Tile Uçları", "WMTS & Tile Endpoints",
            "Önbellekli tile servisi — raster (PNG) ve vektör (MVT).", "Cached tile service — raster (PNG) and vector (MVT).",
            new Ep[] {
                new("GET","/{ws}/wmts?REQUEST=GetCapabilities","TileMatrixSet (WebMercatorQuad) + RESTful şablonlar.","TileMatrixSet (WebMercatorQuad) + RESTful templates.","/default/wmts?SERVICE=WMTS&VERSION=1.0.0&REQUEST=GetCapabilities"),
                new("GET","/maps/{ws}:{layer}/{z}/{x}/{y}.png","Sunucu render'lı raster tile (meta-tiling, kesitsiz).","Server-rendered raster tile (meta-tiled, seam-free).","/maps/default:numarataj/12/2408/1547.png"),
                new("GET","/maps/{ws}:{layer}/{z}/{x}/{y}.pbf","MVT tile; ETag/304 + gzip'li servis.","MVT tile; ETag/304 + pre-compressed delivery.","/maps/default:numarataj/12/2408/1547.pbf"),
                new("POST","/api/tilecache/pmtiles","Vektör katmanı tek dosyalık PMTiles arşivine dışa aktarır (arka plan işi). Gövde: { workspace, layer, minZoom, maxZoom }.","Exports a vector layer to a single-file PMTiles archive (background job). Body: { workspace, layer, minZoom, maxZoom }."),
                new("GET","/api/tilecache/pmtiles/{id}/download","Tamamlanan PMTiles arşivini indirir.","Downloads a finished PMTiles archive."),
                new("GET","/maps/{ws}:{layer}/style.json","Katmanın MapStyle'ı (kurallar dahil) — istemci render için.","The layer's MapStyle (incl. rules) — for client rendering.","/maps/default:numarataj/style.json"),
            }),

        new("WCS 2.0 (Raster Coverage)", "WCS 2.0 (Raster Coverage)",
            "Raster katmanlarını coverage olarak yayınlar; bbox alt-küme + boyut ile GeoTIFF/PNG.", "Publishes raster layers as coverages; GeoTIFF/PNG by bbox subset + size.",
            new Ep[] {
                new("GET","/{ws}/wcs?REQUEST=GetCapabilities","Coverage listesi (raster katmanlar).","Coverage list (raster layers).","/default/wcs?SERVICE=WCS&VERSION=2.0.1&REQUEST=GetCapabilities"),
                new("GET","/{ws}/wcs?REQUEST=DescribeCoverage&COVERAGEID=","Bir coverage'ın grid, CRS ve bant (rangeType) tanımı. Kimlik: {ws}__{katman}.","A coverage's grid, CRS and band (rangeType) description. Id: {ws}__{layer}.","/default/wcs?SERVICE=WCS&VERSION=2.0.1&REQUEST=DescribeCoverage&COVERAGEID=default__dem"),
                new("GET","/{ws}/wcs?REQUEST=GetCoverage&COVERAGEID=&SUBSET=Long(..)&SUBSET=Lat(..)","Ham değerli GeoTIFF (varsayılan) ya da FORMAT=image/png; SUBSET kesme/dilim, SUBSETTINGCRS/OUTPUTCRS, SCALESIZE/SCALEFACTOR.","Raw-value GeoTIFF (default) or FORMAT=image/png; SUBSET trim/slice, SUBSETTINGCRS/OUTPUTCRS, SCALESIZE/SCALEFACTOR.","/default/wcs?SERVICE=WCS&VERSION=2.0.1&REQUEST=GetCoverage&COVERAGEID=default__dem&SUBSET=Long(30,31)&SUBSET=Lat(39,40)&SCALESIZE=Long(512),Lat(512)"),
            }),

        new("CSW & Katalog Şablonları", "CSW & Catalog Templates",
            "Katman metadata'sı + veri-tabanlı şablon kayıtları.", "Layer metadata + data-driven template records.",
            new Ep[] {
                new("GET","/{ws}/csw?REQUEST=GetRecords","Dublin Core kayıtlar; Q= araması. Şablon kayıtları dahildir.","Dublin Core records; Q= search. Template records included.","/default/csw?SERVICE=CSW&REQUEST=GetRecords"),
                new("GET","/{ws}/csw?REQUEST=GetRecordById&ID=","Tek kayıt; OUTPUTSCHEMA=gmd ile ISO 19139.","Single record; ISO 19139 via OUTPUTSCHEMA=gmd.","/default/csw?REQUEST=GetRecordById&ID=default:numarataj"),
                new("GET","/{ws}/csw?...&Q=tpl:{şablonId}","Yalnız bir katalog şablonunun kayıtları.","Records of a single catalog template only.","/default/csw?REQUEST=GetRecords&Q=tpl:ilce-projeleri"),
            }),

        new("Sağlık & Gözlemlenebilirlik", "Health & Observability",
            "Yük dengeleyici ve izleme entegrasyonları.", "Load balancer and monitoring integrations.",
            new Ep[] {
                new("GET","/health","Liveness (bağımlılıksız).","Liveness (dependency-free)."),
                new("GET","/health/ready","Readiness: data-directory + Redis.","Readiness: data-directory + Redis."),
                new("GET","/metrics","Prometheus metrikleri (iç ağda tutun).","Prometheus metrics (keep internal)."),
            }),
    ];
}
