/*
 * Lists the catalog layers published over WMS, grouped by workspace, and lets the user switch
 * single layers and published layer groups on a JS map driven through the mapSystem functions.
 * OnInitialized builds _groups from the catalog and seeds _open, _enabled and _enabledGroups from
 * the show query parameter. On first render, OnAfterRenderAsync creates the map, adds whatever is
 * already enabled, binds map clicks to OnMapClickAsync and fits the view to the show target. The
 * toggle and filter handlers update the sets first and touch the map only once _map exists, so
 * anything enabled earlier is replayed on first render.
 */
namespace MapSystem.Host.Components.Pages;

using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Core.Runtime;
using MapSystem.Ogc;
using MapSystem.DataStores.Abstractions;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

/// <summary>Vektör katmanları harita canvas'ında görüntüleme. Akışkan tam ekran.</summary>
[Route("/map")]
public partial class MapViewer : ComponentBase, IAsyncDisposable
{
    [Inject] private ISystemSettingsService Settings { get; set; } = default!;
    [Inject] private LayerBoundsService Bounds { get; set; } = default!;
    [Inject] private IDataStoreFactory DataStores { get; set; } = default!;
    [Inject] private ICatalog Catalog { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private Localizer L { get; set; } = default!;

    // WMS-Servis grupları
    private readonly List<WsGroup> _groups = new();
    /// <summary>
    /// Workspace ids whose panel is expanded; ToggleWs flips membership and OnInitialized expands
    /// the workspace holding the show target.
    /// </summary>
    private readonly HashSet<string> _open = new();               // Açık Ws id'leri
    /// <summary>
    /// Layers enabled by a group's checkbox are added to the map directly and never enter this set,
    /// so OnMapClickAsync only queries layers enabled one by one.
    /// </summary>
    private readonly HashSet<string> _enabled = new();            // Açık katman id'leri (<wsId>:<layerId>)
    private readonly HashSet<string> _enabledGroups = new();      // Açık grup id'leri (grp:<wsId>:<groupId>)
    private bool _panelToggled;                                    // Açık/kapalı (toggled)

    /// <summary>
    /// Set only on first render; until then every method that talks to the map returns early,
    /// leaving only the C# sets changed.
    /// </summary>
    private IJSObjectReference? _map;
    /// <summary>
    /// Handed to bindIdentify so the JS side can call OnMapClickAsync; released in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<MapViewer>? _self;
    /// <summary>Harita üzerinde tıklanan noktaya düşen öznitelikleri göstermek için JS'ten çağrılır.</summary>
    [JSInvokable]
    public async Task OnMapClickAsync(double lng, double lat, int zoom)
    {
        // With no map or no individually enabled layer, no popup is shown at all, not even the
        // no-data message.
        if (_map is null || _enabled.Count == 0)
        {
            return;
        }

        // Tıklanan noktanın etrafında ~6 piksellik kutu (z'ye göre derece)
        double tolDeg = 360.0 / (256.0 * Math.Pow(2, zoom)) * 6;   // ≈ 6 px tolerans
        // 360/(256·2^zoom) is degrees per pixel for 256-pixel tiles; at zoom 12 that is
        // 360/1048576 ≈ 0.000343°, times 6 ≈ 0.00206°. The same tolerance is applied to latitude,
        // giving a box square in degrees.
        var bbox = new BoundingBox(lng - tolDeg, lat - tolDeg, lng + tolDeg, lat + tolDeg, 4326);

        var sb = new System.Text.StringBuilder();
        bool any = false;
        foreach (var key in _enabled)
        {
            // Keys have the form wsId:layerId; a key that does not split into exactly two parts is
            // skipped.
            var parts = key.Split(':');
            if (parts.Length != 2)
            {
                continue;
            }
            var resolved = Catalog.ResolveLayer(parts[0], parts[1]);
            // Raster layers have no feature attributes to query, so they add nothing to the popup.
            if (resolved is null || resolved.Layer.Kind == LayerKind.Raster)
            {
                continue;
            }
            // Falls back to zoom 12 when the layer has no vector settings; at zoom 10 such a layer
            // is skipped.
            int minZ = resolved.Layer.Vector?.AttributeMinZoom ?? 12;
            if (zoom < minZ)
            {
                continue;
            }
            try
            {
                // Each layer opens its own store, and the catch below keeps a failing store from
                // stopping the other layers.
                var store = DataStores.Open(resolved.DataStore);
                // Limit 1 together with the break below means each layer adds at most one
                // feature's table.
                var q = new FeatureQuery { Bbox = bbox, OutputSrid = 4326, Limit = 1, AllAttributes = true };
                await foreach (var f in store.QueryAsync(resolved.Layer, q, default))
                {
                    any = true;
                    // A blank localized title falls back to the layer id on the next line.
                    var title = resolved.Layer.Title.Resolve(Localizer.UiLang, resolved.Workspace.DefaultLanguage);
                    // The popup is inserted as HTML, so every title, attribute name and value goes
                    // through Esc before it is appended.
                    sb.Append("<div style='margin-bottom:8px'><b>").Append(Esc(string.IsNullOrWhiteSpace(title) ? resolved.Layer.Id : title)).Append("</b>");
                    sb.Append("<table style='border-collapse:collapse;font-size:12px;margin-top:2px'>");
                    foreach (var kv in f.Attributes)
                    {
                        // Null-valued attributes get no table row.
                        if (kv.Value is null)
                        {
                            continue;
                        }
                        sb.Append("<tr><td style='padding:1px 8px 1px 0;color:#64748b;vertical-align:top'>").Append(Esc(kv.Key)).Append("</td><td>")
                          .Append(Esc(kv.Value.ToString() ?? "")).Append("</td></tr>");
                    }
                    sb.Append("</table></div>");
                    break;      // katman başına ilk kayıt
                }
            }
            catch
            {
                // tek katman hatası popup'ı bozmasın
            }
        }

        // The fallback message is chosen only when no layer returned a feature, including when
        // every layer was skipped or failed.
        string html = any ? sb.ToString() : "<i>" + L["Bu noktada veri yok."] + "</i>";
        await JS.InvokeVoidAsync("mapSystem.showInfoPopup", _map, lng, lat, html);
    }

    /// <summary>
    /// Null becomes an empty string before HTML encoding.
    /// </summary>
    private static string Esc(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    // İlk yüklemede otomatik açılacak koleksiyon
    [Parameter]
    [SupplyParameterFromQuery(Name = "show")]
    public string? Show { get; set; }

    /// <summary>
    /// The z, x and y placeholders stay literal for the JS map to fill per tile.
    /// </summary>
    private static string RasterUrl(string col) => "/maps/" + col + "/{z}/{x}/{y}.png";
    // Öznitelik filtreleri (CollectionId → CQL metni)
    private readonly Dictionary<string, string> _filters = new();
    /// <summary>
    /// Collection id chosen in the filter panel; ApplyFilterAsync and ClearFilterAsync do nothing
    /// while it is blank.
    /// </summary>
    private string _filterTarget = "";
    /// <summary>
    /// Raw CQL text typed by the user; it is trimmed only when applied.
    /// </summary>
    private string _filterText = "";
    private bool _filterOpen;

    /// <summary>
    /// The filter travels in the tile URL, so a layer must be re-added to pick up a change; for
    /// example "pop &gt; 5" gives a URL ending in ?cql=pop%20%3E%205.
    /// </summary>
    private string VectorUrl(string col)
    {
        string baseUrl = "/maps/" + col + "/{z}/{x}/{y}.pbf";
        if (_filters.TryGetValue(col, out var cql) && !string.IsNullOrEmpty(cql))
        {
            return baseUrl + "?cql=" + Uri.EscapeDataString(cql);
        }
        return baseUrl;
    }
    private static string StyleUrl(string col) => "/maps/" + col + "/style.json";

    /// <summary>
    /// Linear search over every workspace's layer list; returns null for an id not listed there.
    /// </summary>
    private LayerVm? Find(string col)
        => _groups.SelectMany(g => g.Layers).FirstOrDefault(l => l.CollectionId == col);

    /// <summary>Filtre hedefi olabilecek açık katmanlar (vektör + DB kaynaklı WMS).</summary>
    private IEnumerable<string> EnabledVectorCols()
        => _enabled.Where(c => Find(c)?.IsRaster == false);

    /// <summary>Seçili katmana CQL filtresi uygular (haritadaki kaldırılıp yeniden eklenir).</summary>
    private async Task ApplyFilterAsync()
    {
        if (string.IsNullOrWhiteSpace(_filterTarget))
        {
            return;
        }
        // Text that is empty after trimming removes the filter instead of storing an empty one.
        var cql = _filterText?.Trim();
        if (string.IsNullOrEmpty(cql))
        {
            _filters.Remove(_filterTarget);
        }
        else
        {
            _filters[_filterTarget] = cql;
        }
        // Remove first, then add, so the map requests tiles with the new URL.
        await RemoveLayerJsAsync(_filterTarget);
        await AddLayerJsAsync(_filterTarget);
    }

    private async Task ClearFilterAsync()
    {
        if (string.IsNullOrWhiteSpace(_filterTarget))
        {
            return;
        }
        _filters.Remove(_filterTarget);
        // Also empties the text box, unlike ApplyFilterAsync with blank text, which keeps whatever
        // was typed.
        _filterText = "";
        await RemoveLayerJsAsync(_filterTarget);
        await AddLayerJsAsync(_filterTarget);
    }

    /// <summary>
    /// Picks the JS call by looking the id up with Find; an id that is not found is treated as
    /// raster.
    /// </summary>
    private async Task AddLayerJsAsync(string col)
    {
        if (_map is null)
        {
            return;
        }
        var layer = Find(col);
        if (layer is null || layer.IsRaster)
        {
            await JS.InvokeVoidAsync("mapSystem.addRasterLayer", _map, col, RasterUrl(col));
        }
        else
        {
            await JS.InvokeVoidAsync("mapSystem.addVectorLayer", _map, col, VectorUrl(col), StyleUrl(col));
        }
    }

    /// <summary>
    /// Must decide raster or vector the same way as AddLayerJsAsync so the matching JS remove
    /// function is called.
    /// </summary>
    private async Task RemoveLayerJsAsync(string col)
    {
        if (_map is null)
        {
            return;
        }
        var layer = Find(col);
        if (layer is null || layer.IsRaster)
        {
            await JS.InvokeVoidAsync("mapSystem.removeRasterLayer", _map, col);
        }
        else
        {
            await JS.InvokeVoidAsync("mapSystem.removeVectorLayer", _map, col);
        }
    }
    /// <summary>
    /// Used for group members, where the raster flag comes from the MemberRef instead of a Find
    /// lookup.
    /// </summary>
    private async Task AddColAsync(string col, bool isRaster)
    {
        if (_map is null)
        {
            return;
        }
        if (isRaster)
        {
            await JS.InvokeVoidAsync("mapSystem.addRasterLayer", _map, col, RasterUrl(col));
        }
        else
        {
            await JS.InvokeVoidAsync("mapSystem.addVectorLayer", _map, col, VectorUrl(col), StyleUrl(col));
        }
    }
    private async Task RemoveColAsync(string col, bool isRaster)
    {
        if (_map is null)
        {
            return;
        }
        if (isRaster)
        {
            await JS.InvokeVoidAsync("mapSystem.removeRasterLayer", _map, col);
        }
        else
        {
            await JS.InvokeVoidAsync("mapSystem.removeVectorLayer", _map, col);
        }
    }

    private async Task ToggleGroup(GroupVm grp, ChangeEventArgs e)
    {
        // Any checkbox value other than true counts as off.
        bool on = e.Value is bool b && b;
        if (on)
        {
            _enabledGroups.Add(grp.Key);
        }
        else
        {
            _enabledGroups.Remove(grp.Key);
        }
        if (_map is null)
        {
            return;
        }
        // Members are added or removed one by one, in the group's member order.
        foreach (var m in grp.Members)
        {
            if (on)
            {
                await AddColAsync(m.Col, m.IsRaster);
            }
            else
            {
                await RemoveColAsync(m.Col, m.IsRaster);
            }
        }

        if (!on)
        {
            return;
        }
        // The view is fitted only when the group is switched on.
        double[]? bounds = await GroupBoundsAsync(grp);
        await FitAsync(bounds);
    }

    protected override void OnInitialized()
    {
        // Vektör katmanlarını WMS-Servis grupları altında topla
        foreach (var r in Catalog.LayersWithProtocol(ServiceProtocols.Wms))
        {
            // One WsGroup per workspace, created when its first WMS layer is seen.
            var g = _groups.FirstOrDefault(x => x.WsId == r.Workspace.Id);
            if (g is null)
            {
                string wsName = r.Workspace.Title.Resolve(Localizer.UiLang, r.Workspace.DefaultLanguage);
                g = new WsGroup { WsId = r.Workspace.Id, WsName = string.IsNullOrWhiteSpace(wsName) ? r.Workspace.Id : wsName };
                _groups.Add(g);
            }
            // Only a valid extent is kept; null makes BoundsOfAsync ask the bounds service later.
            double[]? bounds = r.Layer.Extent is { } e && e.IsValid ? [e.MinX, e.MinY, e.MaxX, e.MaxY] : null;
            // The collection id is workspace id and layer id joined by a colon, the same key
            // format used in _enabled and in show.
            g.Layers.Add(new LayerVm(
                r.Workspace.Id + ":" + r.Layer.Id,
                r.Layer.Title.Resolve(Localizer.UiLang, r.Workspace.DefaultLanguage),
                bounds,
                r.Layer.Kind == LayerKind.Raster));
        }
        // Grupları da ekle (boş olmayanlar)
        foreach (var ws in Catalog.Workspaces)
        {
            // Workspaces with no layer groups are skipped before any WsGroup lookup.
            if (ws.LayerGroups.Count == 0)
            {
                continue;
            }
            var g = _groups.FirstOrDefault(x => x.WsId == ws.Id);
            // Only published groups appear; unpublished groups are ignored entirely.
            foreach (var grp in ws.LayerGroups.Where(lg => lg.Status == LayerStatus.Published))
            {
                var members = new List<MemberRef>();
                foreach (var lid in grp.LayerIds)
                {
                    LayerConfig? lc = ws.FindLayer(lid);
                    // Member ids that do not resolve to a published layer are left out.
                    if (lc is not null && lc.Status == LayerStatus.Published)
                    {
                        members.Add(new MemberRef(ws.Id + ":" + lid, lc.Kind == LayerKind.Raster));
                    }
                }
                // A group left with no members is not shown, and a workspace with no WMS layers
                // gets a WsGroup only here, once it has such a group.
                if (members.Count == 0)
                {
                    continue;
                }
                if (g is null)
                {
                    string wsName = ws.Title.Resolve(Localizer.UiLang, ws.DefaultLanguage);
                    g = new WsGroup { WsId = ws.Id, WsName = string.IsNullOrWhiteSpace(wsName) ? ws.Id : wsName };
                    _groups.Add(g);
                }
                double[]? bounds = grp.Extent is { } e && e.IsValid ? [e.MinX, e.MinY, e.MaxX, e.MaxY] : null;
                g.Groups.Add(new GroupVm("grp:" + ws.Id + ":" + grp.Id, grp.Title.Resolve(Localizer.UiLang, ws.DefaultLanguage), members, bounds));
            }
        }
        // ?show=<col>: grup anahtarı "grp:<wsId>:<gid>" veya katman "<wsId>:<layerId>"
        if (!string.IsNullOrEmpty(Show))
        {
            // A show value starting with grp: is matched against group keys; a key that matches
            // nothing is ignored.
            if (Show.StartsWith("grp:"))
            {
                var grp = _groups.SelectMany(x => x.Groups).FirstOrDefault(gr => gr.Key == Show);
                if (grp is not null)
                {
                    var g = _groups.FirstOrDefault(x => x.Groups.Contains(grp));
                    if (g is not null)
                    {
                        _open.Add(g.WsId);
                    }
                    _enabledGroups.Add(Show);
                }
            }
            else
            {
                // A layer show value is enabled only if it appears in some workspace's layer list.
                var g = _groups.FirstOrDefault(x => x.Layers.Any(l => l.CollectionId == Show));
                if (g is not null)
                {
                    _open.Add(g.WsId);
                    _enabled.Add(Show);
                }
            }
        }
    }

    private void ToggleWs(string wsId)
    {
        // Remove returns false when the id was absent, in which case it is added, so each call
        // flips the state.
        if (!_open.Remove(wsId))
        {
            _open.Add(wsId);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        // Creates the map in the element with id "map", with the given coordinate pair, zoom 5 and
        // the configured basemap.
        _map = await JS.InvokeAsync<IJSObjectReference>("mapSystem.initRasterMap", "map",
            new double[] { 35.0, 39.0 }, 5, Settings.Current.Basemap);

        // Replays the layers enabled from show in OnInitialized, which ran before the map existed.
        foreach (var col in _enabled)
        {
            await AddLayerJsAsync(col);
        }

        foreach (var key in _enabledGroups)
        {
            var grp = _groups.SelectMany(x => x.Groups).FirstOrDefault(gr => gr.Key == key);
            if (grp is not null)
            {
                foreach (var m in grp.Members)
                {
                    await AddColAsync(m.Col, m.IsRaster);
                }
            }
        }

        // Identify is bound after the layers are added, so the first click can already query them.
        _self = DotNetObjectReference.Create(this);
        await JS.InvokeVoidAsync("mapSystem.bindIdentify", _map, _self);

        if (!string.IsNullOrEmpty(Show))
        {
            double[]? bounds = null;
            if (Show.StartsWith("grp:"))
            {
                var grp = _groups.SelectMany(g => g.Groups).FirstOrDefault(gr => gr.Key == Show);
                if (grp is not null)
                {
                    bounds = await GroupBoundsAsync(grp);
                }
            }
            else
            {
                var layer = _groups.SelectMany(g => g.Layers).FirstOrDefault(l => l.CollectionId == Show);
                // Uses the catalog extent when present, otherwise the bounds service.
                bounds = await BoundsOfAsync(Show, layer?.Bounds);
            }
            await FitAsync(bounds);
        }
    }

    /// <summary>
    /// Bilinen sınırı döndürür; yoksa sınır servisinden okur.
    /// </summary>
    private async Task<double[]?> BoundsOfAsync(string col, double[]? known)
    {
        // Known bounds are used only if they have exactly four values; otherwise the bounds
        // service is asked.
        if (known is not null && known.Length == 4)
        {
            return known;
        }
        return await Bounds.GetAsync(col);
    }

    /// <summary>
    /// Bir grup katmanlarının birleşik (MBR) sınırı.
    /// Grupta saklanmadıysa üyelerin sınırlarından birleştirilir.
    /// </summary>
    private async Task<double[]?> GroupBoundsAsync(GroupVm grp)
    {
        // A stored group extent wins; otherwise the service combines the members' bounds by
        // collection id.
        if (grp.Bounds is not null && grp.Bounds.Length == 4)
        {
            return grp.Bounds;
        }
        return await Bounds.UnionAsync(grp.Members.Select(m => m.Col));
    }

    /// <summary>Haritayı (minx, miny, maxx, maxy) sınırına sığdırır.</summary>
    private async Task FitAsync(double[]? b)
    {
        // Null bounds, which come from the bounds service or a layer with no valid extent, leave
        // the view unchanged.
        if (_map is null || b is null || b.Length != 4)
        {
            return;
        }
        // Mercator EPSG:3857 tek dünya sınırları
        double[] clamped = [
            Math.Max(-180.0, b[0]),
            Math.Max(-85.0, b[1]),
            Math.Min( 180.0, b[2]),
            Math.Min( 85.0, b[3])];
        // For example, [-200, -90, 50, 90] becomes [-180, -85, 50, 85] and is fitted, while [190,
        // 0, 200, 10] becomes [190, 0, 180, 10] and is skipped because minX exceeds maxX.
        if (clamped[0] > clamped[2] || clamped[1] > clamped[3])
        {
            return;    // BBOX yanlış veri (min > max), fit atla
        }
        await JS.InvokeVoidAsync("mapSystem.fitRaster", _map, clamped);
    }

    /// <summary>
    /// The set is updated before the map check, so toggling before first render only changes what
    /// is replayed later.
    /// </summary>
    private async Task Toggle(LayerVm layer, ChangeEventArgs e)
    {
        bool on = e.Value is bool b && b;
        if (on)
        {
            _enabled.Add(layer.CollectionId);
        }
        else
        {
            _enabled.Remove(layer.CollectionId);
        }

        if (_map is null)
        {
            return;
        }

        if (on)
        {
            await AddLayerJsAsync(layer.CollectionId);
            // The view is fitted only when switching on; switching off leaves the view where it
            // is.
            var bounds = await BoundsOfAsync(layer.CollectionId, layer.Bounds);
            await FitAsync(bounds);
        }
        else
        {
            await RemoveLayerJsAsync(layer.CollectionId);
        }
    }

    /// <summary>
    /// Tells the JS side to tear down the map before releasing the object reference.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_map is not null)
        {
            try
            {
                await JS.InvokeVoidAsync("mapSystem.disposeRaster", _map);
                await _map.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // bağlantı kopmuşsa JS tarafı zaten yok
            }
        }
        // Disposed whether or not the map existed or the JS calls failed.
        _self?.Dispose();
    }

    /// <summary>Grup (Ws) altındaki bir katman satırı.</summary>
    private record LayerVm(string CollectionId, string Title, double[]? Bounds, bool IsRaster);

    /// <summary>Bir grupta sunulan üye; raster mı vektör mü?</summary>
    private sealed record MemberRef(string Col, bool IsRaster);

    /// <summary>Katman Grubu — grup görünümü.</summary>
    private sealed record GroupVm(string Key, string Title, List<MemberRef> Members, double[]? Bounds);

    /// <summary>WMS-Servis grubu — altında yayındaki vektör katmanları.</summary>
    private sealed class WsGroup
    {
        /// <summary>
        /// Workspace id used to match layers and groups to this entry and to track the expanded
        /// state in _open.
        /// </summary>
        public required string WsId { get; init; }
        public required string WsName { get; init; }
        /// <summary>
        /// Individual WMS layers; Groups holds the published layer groups of the same workspace.
        /// </summary>
        public List<LayerVm> Layers { get; } = new();
        public List<GroupVm> Groups { get; } = new();
    }
}
