/*
 * Renders a page that lists, for each workspace the user may see, its data stores as expandable
 * table rows with their layers underneath, followed by the workspace's layer groups. It also hosts
 * three inline editors: one for a store's connection, one for a layer's publishing settings and
 * one for a layer group. The render tree is built by hand. Each render method wraps its sub-calls
 * in regions, so every helper numbers its own frames from zero. Which editor is open depends on a
 * single key field per editor kind (store key, layer key, group workspace), so at most one editor
 * of each kind shows at a time. The Begin methods copy a catalog object into string fields, inputs
 * bind to those strings, and the Save methods parse them back, write through the catalog writer
 * and then call the matching Cancel method to close the editor.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.DataStores.Abstractions;
using MapSystem.DataStores.Projection;
using MapSystem.Tiles.Cache;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MapSystem.Host.Components.Pages;

/// <summary>
/// Kaynaklar &amp; Katmanlar: ağaç görünümü. Her çalışma alanının altında
/// veri kaynakları (PostGIS bağlantıları, dosyalar), bunların altında da
/// yayınlanmış katmanlar. Dal satırının "Katman ekle" butonu /connect
/// sayfasını o kaynağa katman eklemeye hazır açar.
/// </summary>
[Authorize(Roles = "Admin,Editor")]
[Route("/layers")]
public class Layers : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ITileCache TileCache { get; set; } = null!;
    [Inject] private IDataStoreFactory DataStores { get; set; } = null!;
    [Inject] private ICatalogWriter Writer { get; set; } = null!;
    [Inject] private ICatalog Catalog { get; set; } = null!;
    /// <summary>
    /// Every piece of visible text goes through L, indexed by its Turkish source text.
    /// </summary>
    [Inject] private Localizer L { get; set; } = null!;

    /// <summary>
    /// Bound to the search box with "oninput", so the store list narrows on each keystroke. Empty
    /// or whitespace text lets every store through Match.
    /// </summary>
    private string? _filter = "";
    /// <summary>
    /// The cascaded authentication state is read only once, in OnInitializedAsync. If no cascade is
    /// present, _user stays null and _globalAdmin stays false, so visibility then depends on what
    /// HasMember answers for null.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState>? AuthStateTask { get; set; }
    private string? _user;
    private bool _globalAdmin;

    /// <summary>Açık kaynak satırları ("ws|storeId").</summary>
    private readonly HashSet<string> _open = new();
    /// <summary>
    /// Holds the result text of the last cache truncate, shown in the toolbar. It is only replaced
    /// by the next truncate and never cleared.
    /// </summary>
    private string? _cacheMsg;

    /// <summary>
    /// Resolves the user name and the Admin role once per component instance, so role changes made
    /// during the session are not picked up until the page is created again.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (AuthStateTask != null)
        {
            var a = await AuthStateTask;
            _user = a.User.Identity?.Name;
            _globalAdmin = a.User.IsInRole("Admin");
        }
    }

    // ---- Görünüm ----

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Sequence numbers here only need to be unique and stable within this method. Every helper
        // and sub-render call opens its own region, which starts a fresh sequence space, so each
        // of them can count from zero again.
        b.OpenElement(0, "h1");
        b.AddAttribute(1, "class", "ms-page-title");
        b.AddContent(2, L["Kaynaklar & Katmanlar"]);
        b.CloseElement();

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "ms-toolbar");
        // Uses "oninput" instead of the default "onchange" so the filter applies while typing, not
        // only when the box loses focus.
        Input(b, 5, "ms-input", L["Kaynak ara..."], _filter ?? "", v => _filter = v, type: "search", evt: "oninput");
        b.AddMarkupContent(6, "<span class=\"ms-spacer\"></span>");
        // The toolbar status span appears only after a cache truncate has produced a message.
        if (_cacheMsg != null) Tag(b, 7, "span", "ms-muted", _cacheMsg, "align-self:center");
        Link(b, 8, "ms-btn ms-btn-primary", "connect", L["Yeni kaynak bağla"]);
        b.CloseElement();

        // The empty notice appears when no visible workspace has any data store, because
        // VisibleWorkspaces already drops workspaces with none.
        if (!VisibleWorkspaces().Any())
        {
            b.OpenElement(9, "section");
            b.AddAttribute(10, "class", "ms-panel");
            Tag(b, 11, "div", "ms-empty", L["Henüz veri kaynağı yok. \"Yeni kaynak bağla\" ile PostGIS / SQL Server / Oracle / GeoPackage / Shapefile ekleyin."]);
            b.CloseElement();
        }
        // VisibleWorkspaces is a lazy query, so it is evaluated again here rather than reused from
        // the emptiness check above.
        foreach (var ws in VisibleWorkspaces())
        {
            // Every workspace goes through the same region sequence and no key is set, so the
            // renderer matches workspace panels to the previous render by position.
            b.OpenRegion(12);
            RenderWorkspace(b, ws);
            b.CloseRegion();
        }
    }

    /// <summary>
    /// Builds one workspace panel: a header with the localized name, a six-column store table
    /// filtered by Match, and the layer-group section underneath.
    /// </summary>
    private void RenderWorkspace(RenderTreeBuilder b, Workspace ws)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "ms-panel");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "ms-panel-head");
        b.OpenElement(4, "h2");
        b.AddContent(5, L["Çalışma Alanı:"]);
        b.AddContent(6, " ");
        Tag(b, 7, "span", "ms-mono", WorkspaceName(ws));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(8, "table");
        b.AddAttribute(9, "class", "ms-table");
        b.OpenElement(10, "thead");
        b.OpenElement(11, "tr");
        b.AddMarkupContent(12, "<th style=\"width:28px\"></th>");
        Tag(b, 13, "th", null, L["Kaynak"]);
        Tag(b, 14, "th", null, L["Tip"]);
        Tag(b, 15, "th", "ms-col-opt", L["Bağlantı"]);
        Tag(b, 16, "th", null, L["Katman"]);
        Tag(b, 17, "th", null, L["İşlemler"]);
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(18, "tbody");
        // The text filter applies to stores only. A workspace whose stores are all filtered out
        // still shows its panel, with an empty table body and its groups.
        foreach (var s in ws.DataStores.Where(d => Match(ws, d)))
        {
            b.OpenRegion(19);
            RenderStore(b, ws, s);
            b.CloseRegion();
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "ms-panel-head");
        b.AddAttribute(22, "style", "margin-top:16px");
        Tag(b, 23, "h2", null, L["Katman grupları"]);
        b.CloseElement();
        b.OpenRegion(24);
        RenderGroups(b, ws);
        b.CloseRegion();
        b.CloseElement();
    }

    private void RenderStore(RenderTreeBuilder b, Workspace ws, DataStoreConfig s)
    {
        // The "workspace|storeId" key is shared by _open (expanded rows) and _editKey (open store
        // editor), so both must be built the same way everywhere, including DeleteStore and
        // BeginEdit.
        var key = ws.Id + "|" + s.Id;
        var open = _open.Contains(key);
        // Layers are matched to their store by id without regard to case, through Eq.
        var layers = ws.Layers.Where(l => Eq(l.DataStoreId, s.Id)).ToList();
        // Passes the workspace and store ids to the connect page so it opens ready to add a layer
        // to this store.
        var addHref = "connect?ws=" + ws.Id + "&store=" + s.Id;

        b.OpenElement(0, "tr");
        b.AddAttribute(1, "class", "ms-row-click");
        // The whole store row is clickable and flips its expanded state through Toggle.
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(key)));
        // The arrow shows the expanded state: down when open, right when closed.
        Tag(b, 3, "td", null, open ? "▾" : "▸");
        b.OpenElement(4, "td");
        b.OpenElement(5, "div");
        Tag(b, 6, "strong", null, SourceName(ws, s));
        b.CloseElement();
        Tag(b, 7, "div", "ms-mono ms-muted", s.Id, "font-size:12px");
        b.CloseElement();
        Tag(b, 8, "td", null, KindLabel(s.Kind));
        // Only shows whether a connection string is set, never the string itself, since it may
        // contain a password.
        Tag(b, 9, "td", "ms-col-opt", string.IsNullOrEmpty(s.ConnectionString) ? "—" : L["tanımlı"]);
        b.OpenElement(10, "td");
        b.AddContent(11, layers.Count);
        b.CloseElement();
        b.OpenElement(12, "td");
        // Stops clicks on the action buttons from bubbling up to the row, which would otherwise
        // also expand or collapse it.
        b.AddEventStopPropagationAttribute(13, "onclick", true);
        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "ms-row-actions");
        // The add-layer link appears only for kinds accepted by CanAddLayer. Shapefile and any
        // other kind get only the edit and delete buttons.
        if (CanAddLayer(s.Kind)) Link(b, 16, "ms-btn ms-btn-sm ms-btn-primary", addHref, "+ " + L["Katman ekle"]);
        Button(b, 17, "ms-btn ms-btn-sm", L["Düzenle"], () => BeginEdit(ws.Id, s));
        Button(b, 18, "ms-btn ms-btn-sm ms-btn-danger", L["Sil"], () => DeleteStore(ws.Id, s));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // The store editor row goes directly below its store row, and only for the store whose key
        // matches _editKey, so at most one store is edited at a time.
        if (_editKey == key)
        {
            b.OpenRegion(19);
            RenderStoreEdit(b, ws, s);
            b.CloseRegion();
        }

        // The detail row spans the five columns after the empty arrow cell, so it lines up under
        // the six-column header.
        if (open)
        {
            b.OpenElement(20, "tr");
            b.AddAttribute(21, "class", "ms-detail");
            b.AddMarkupContent(22, "<td></td>");
            b.OpenElement(23, "td");
            b.AddAttribute(24, "colspan", "5");
            // With no layers, the row shows an empty notice, plus an inline add-layer link when
            // the store kind allows adding layers.
            if (layers.Count == 0)
            {
                b.OpenElement(25, "div");
                b.AddAttribute(26, "class", "ms-empty");
                b.AddAttribute(27, "style", "margin:0");
                b.AddContent(28, L["Bu kaynakta katman yok."]);
                if (CanAddLayer(s.Kind))
                {
                    Link(b, 29, null, addHref, L["Katman ekle"]);
                    b.AddContent(30, " ");
                    b.AddContent(31, L["ile yayınlayın."]);
                }
                b.CloseElement();
            }
            else
            {
                b.OpenElement(32, "table");
                b.AddAttribute(33, "class", "ms-table ms-subtable");
                b.OpenElement(34, "thead");
                b.OpenElement(35, "tr");
                Tag(b, 36, "th", null, L["Katman"]);
                Tag(b, 37, "th", null, L["Tip"]);
                Tag(b, 38, "th", null, L["Durum"]);
                Tag(b, 39, "th", null, L["İşlemler"]);
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(40, "tbody");
                foreach (var l in layers)
                {
                    b.OpenRegion(41);
                    RenderLayerRow(b, ws, s, l);
                    b.CloseRegion();
                }
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }
    }

    /// <summary>
    /// Shows the store editor whose inputs bind to the _edit* fields filled by BeginEdit. The store
    /// id is used as the placeholder for the title.
    /// </summary>
    private void RenderStoreEdit(RenderTreeBuilder b, Workspace ws, DataStoreConfig s)
    {
        b.OpenElement(0, "tr");
        b.AddAttribute(1, "class", "ms-detail");
        b.AddMarkupContent(2, "<td></td>");
        b.OpenElement(3, "td");
        b.AddAttribute(4, "colspan", "5");
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "ms-edit-box");
        Field(b, 7, L["Görünen ad"], null, x => Input(x, 0, "ms-input", s.Id, _editTitle, v => _editTitle = v));
        // File-based kinds edit only a path. An empty path keeps the current connection string, as
        // ComposeEditConn shows.
        if (IsFileKind(s.Kind))
        {
            Field(b, 8, L["Dosya yolu (boş bırakırsan değişmez)"], null,
                x => Input(x, 0, "ms-input ms-input-wide", s.ConnectionString, _editFilePath, v => _editFilePath = v));
        }
        else
        {
            b.OpenElement(9, "div");
            b.AddAttribute(10, "class", "ms-grid-2");
            Field(b, 11, L["Sunucu"], null, x => Input(x, 0, "ms-input", "localhost", _editHost, v => _editHost = v));
            // The port placeholder shows the default port for the kind, which is also what
            // ComposeEditConn uses when the port is left blank.
            Field(b, 12, "Port", null, x => Input(x, 0, "ms-input", DefaultPort(s.Kind), _editPort, v => _editPort = v));
            Field(b, 13, L[DbLabel(s.Kind)], null, x => Input(x, 0, "ms-input", null, _editDb, v => _editDb = v));
            Field(b, 14, L["Kullanıcı"], null, x => Input(x, 0, "ms-input", null, _editUser, v => _editUser = v));
            // The password box always starts empty. Leaving it empty makes ComposeEditConn reuse
            // the password parsed from the old connection string.
            Field(b, 15, L["Şifre (boş bırakırsan değişmez)"], null,
                x => Input(x, 0, "ms-input", "••••••", _editPass, v => _editPass = v, type: "password"));
            Field(b, 16, L["Şema"], null, x => Input(x, 0, "ms-input", "public", _editSchema, v => _editSchema = v));
            b.CloseElement();
        }
        b.OpenElement(17, "div");
        b.AddAttribute(18, "class", "ms-actions-row");
        Button(b, 19, "ms-btn", L["Vazgeç"], CancelEdit);
        // Captures ws.Id and the store object at render time, so the save applies to the store
        // this row was drawn for.
        Button(b, 20, "ms-btn ms-btn-primary", L["Kaydet"], () => SaveEdit(ws.Id, s));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Draws one layer row inside the expanded store and, when this layer's key matches
    /// _layerEditKey, the layer editor row right below it.
    /// </summary>
    private void RenderLayerRow(RenderTreeBuilder b, Workspace ws, DataStoreConfig s, LayerConfig l)
    {
        b.OpenElement(0, "tr");
        b.OpenElement(1, "td");
        b.AddContent(2, LayerName(ws, l));
        b.AddContent(3, " ");
        Tag(b, 4, "span", "ms-mono ms-muted", "(" + l.Id + ")", "font-size:12px");
        b.CloseElement();
        b.OpenElement(5, "td");
        b.AddContent(6, l.Kind);
        b.CloseElement();
        b.OpenElement(7, "td");
        b.OpenElement(8, "span");
        b.AddAttribute(9, "class", "ms-chip ms-chip-" + StatusClass(l.Status));
        b.AddContent(10, l.Status);
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(11, "td");
        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "ms-row-actions");
        // Only published layers get a map link and a cache-truncate button.
        if (l.Status == LayerStatus.Published)
        {
            // Opens the map page with the layer given as "workspace:layerId".
            Link(b, 14, "ms-btn ms-btn-sm ms-btn-primary", "map?show=" + ws.Id + ":" + l.Id, L["Görüntüle"]);
            Button(b, 15, "ms-btn ms-btn-sm", L["Cache temizle"], () => TruncateCache(ws.Id, l.Id),
                title: L["Bu katmanın önbelleklenmiş tile'larını temizle (GWC truncate)"]);
        }
        // Every status other than Published, including Error and Stopped, offers Publish. A
        // published layer offers Stop.
        if (l.Status != LayerStatus.Published)
            Button(b, 16, "ms-btn ms-btn-sm", L["Yayınla"], () => SetStatus(ws.Id, l, LayerStatus.Published));
        else
            Button(b, 17, "ms-btn ms-btn-sm", L["Durdur"], () => SetStatus(ws.Id, l, LayerStatus.Stopped));
        Button(b, 18, "ms-btn ms-btn-sm", L["Ayarlar"], () => BeginLayerEdit(ws.Id, l));
        Button(b, 19, "ms-btn ms-btn-sm ms-btn-danger", L["Sil"], () => DeleteLayer(ws.Id, l.Id));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // The layer editor key is "workspace|layerId", built the same way in BeginLayerEdit, so
        // only one layer editor is open across the whole page.
        if (_layerEditKey == ws.Id + "|" + l.Id)
        {
            b.OpenRegion(20);
            RenderLayerEdit(b, ws, s, l);
            b.CloseRegion();
        }
    }

    /// <summary>
    /// Shows the layer editor. It spans the four columns of the layer subtable, and every input
    /// binds to an _le* field filled by BeginLayerEdit.
    /// </summary>
    private void RenderLayerEdit(RenderTreeBuilder b, Workspace ws, DataStoreConfig s, LayerConfig l)
    {
        b.OpenElement(0, "tr");
        b.AddAttribute(1, "class", "ms-detail");
        b.OpenElement(2, "td");
        b.AddAttribute(3, "colspan", "4");
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "ms-edit-box");

        Tag(b, 6, "div", "ms-subhead", L["Temel bilgi"]);
        // The service name typed here is passed through Slug on save, so it may be typed freely
        // and is normalized to lower case with dashes.
        Field(b, 7, L["Katman adı (servis)"] + " *", "— " + L["OGC/servis adı; küçük harf-tire"],
            x => Input(x, 0, "ms-input ms-mono ms-input-wide", L["ör. numarataj"], _leId, v => _leId = v));
        Field(b, 8, L["Başlık (görünen ad)"], null,
            x => Input(x, 0, "ms-input ms-input-wide", l.Id, _leName, v => _leName = v));
        Field(b, 9, L["Özet"], null,
            x => Input(x, 0, "ms-input ms-input-wide", L["katman açıklaması (capabilities/abstract)"], _leAbstract, v => _leAbstract = v, rows: 2));
        Field(b, 10, L["Anahtar kelimeler"], "— " + L["virgülle"],
            x => Input(x, 0, "ms-input ms-input-wide", L["ör. adres, numarataj, bina"], _leKeywords, v => _leKeywords = v));

        Tag(b, 11, "div", "ms-subhead", L["Koordinat sistemi"]);
        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "ms-field-grid");
        // Both CRS pickers use the CrsSelect component through Crs. The declared EPSG is stored in
        // the raster or vector settings block depending on the layer kind.
        Field(b, 14, L["Yerel SRID"], null, x => Crs(x, 0, L["— seçiniz —"], _leSrid, v => _leSrid = v), tag: "div");
        Field(b, 15, L["Tanımlı EPSG"], "— " + L["kaynak SRID yoksa"], x => Crs(x, 0, L["— yok —"], _leEpsg, v => _leEpsg = v), tag: "div");
        b.CloseElement();

        b.OpenElement(16, "div");
        b.AddAttribute(17, "class", "ms-subhead");
        b.AddContent(18, L["Sınırlayıcı kutu"]);
        b.AddContent(19, " ");
        b.AddMarkupContent(20, "<span class=\"ms-muted\" style=\"font-weight:400\">(EPSG:4326)</span>");
        b.CloseElement();
        b.OpenElement(21, "div");
        b.AddAttribute(22, "class", "ms-grid-4");
        Field(b, 23, "min X", null, x => Input(x, 0, "ms-input", null, _leMinX, v => _leMinX = v));
        Field(b, 24, "min Y", null, x => Input(x, 0, "ms-input", null, _leMinY, v => _leMinY = v));
        Field(b, 25, "max X", null, x => Input(x, 0, "ms-input", null, _leMaxX, v => _leMaxX = v));
        Field(b, 26, "max Y", null, x => Input(x, 0, "ms-input", null, _leMaxY, v => _leMaxY = v));
        b.CloseElement();
        b.OpenElement(27, "div");
        b.AddAttribute(28, "class", "ms-actions-row");
        b.AddAttribute(29, "style", "margin:2px 0 4px");
        // Extent computation only fills the four box fields. The result reaches the catalog only
        // when the editor is saved.
        Button(b, 30, "ms-btn ms-btn-sm", L["Veriden hesapla"], () => ComputeExtentAsync(ws.Id, l, s), disabled: _leBusy);
        b.CloseElement();

        Tag(b, 31, "div", "ms-subhead", L["Görünürlük (zoom)"]);
        b.OpenElement(32, "div");
        b.AddAttribute(33, "class", "ms-grid-3");
        Field(b, 34, L["Min zoom"], null, x => Input(x, 0, "ms-input", "0", _leMinZoom, v => _leMinZoom = v));
        Field(b, 35, L["Max zoom"], null, x => Input(x, 0, "ms-input", "22", _leMaxZoom, v => _leMaxZoom = v));
        // The empty option stands for automatic style selection. SaveLayerEdit turns an empty
        // _leStyle into a null DefaultStyleId.
        var styleOptions = new[] { ("", L["— otomatik —"]) }.Concat(ws.Styles.Select(st => (st.Id, st.Id)));
        Field(b, 36, L["Varsayılan stil"], null, x => Select(x, 0, _leStyle, v => _leStyle = v, styleOptions));
        b.CloseElement();

        b.OpenElement(37, "div");
        b.AddAttribute(38, "class", "ms-subhead");
        b.AddContent(39, L["Protokoller (servisler)"]);
        b.AddContent(40, " ");
        Tag(b, 41, "span", "ms-muted", "— " + L["bu katmanın yayınlandığı servisler"], "font-weight:400");
        b.CloseElement();
        b.OpenElement(42, "div");
        b.AddAttribute(43, "style", "display:flex;flex-wrap:wrap;gap:8px 18px;margin-bottom:6px");
        // The offered protocols depend on the layer kind. Each checkbox reflects one flag of
        // _leProtos, and ToggleProto sets or clears that flag without saving.
        foreach (var pc in ProtocolChoices(l.Kind))
        {
            b.OpenElement(44, "label");
            b.AddAttribute(45, "class", "ms-check");
            b.OpenElement(46, "input");
            b.AddAttribute(47, "type", "checkbox");
            b.AddAttribute(48, "checked", _leProtos.HasFlag(pc.Proto));
            b.AddAttribute(49, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleProto(pc.Proto, e)));
            b.CloseElement();
            b.AddContent(50, " ");
            b.AddContent(51, L[pc.Label]);
            b.CloseElement();
        }
        b.CloseElement();

        // Vector-only settings: attribute limits, filter, time and elevation dimensions, overview
        // pyramid and the attribute list.
        if (l.Kind == LayerKind.Vector)
        {
            b.OpenRegion(52);
            RenderVectorSettings(b, l);
            b.CloseRegion();
        }
        if (l.Kind == LayerKind.Raster)
        {
            b.OpenRegion(53);
            RenderRasterSettings(b);
            b.CloseRegion();
        }

        b.OpenElement(54, "div");
        b.AddAttribute(55, "class", "ms-actions-row");
        b.AddAttribute(56, "style", "margin-top:10px");
        Button(b, 57, "ms-btn", L["Vazgeç"], CancelLayerEdit);
        // Field refresh is offered only for vector layers. It reads the columns from the data
        // store and saves them at once, apart from the other editor fields.
        if (l.Kind == LayerKind.Vector)
            Button(b, 58, "ms-btn", L["Alanları yenile"], () => RefreshFieldsAsync(ws.Id, l, s), disabled: _leBusy);
        Button(b, 59, "ms-btn ms-btn-primary", L["Kaydet"], () => SaveLayerEdit(ws.Id, l), disabled: _leBusy);
        // Shows progress, result or error text from the save, extent and field actions.
        Tag(b, 60, "span", "ms-muted", _leInfo, "font-size:12px");
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Renders the vector settings block. Overview inputs are disabled unless OvPoint says the
    /// layer holds points.
    /// </summary>
    private void RenderVectorSettings(RenderTreeBuilder b, LayerConfig l)
    {
        var ov = OvPoint(l);
        // The column pickers offer the layer's known fields plus an empty "none" option. The list
        // stays empty until the fields have been read through the refresh action.
        var columnOptions = new[] { ("", L["— yok —"]) }.Concat(l.Fields.Select(f => (f.Name, f.Name))).ToList();

        Tag(b, 0, "div", "ms-subhead", L["Vektör yayın ayarları"]);
        b.OpenElement(1, "div");
        b.AddAttribute(2, "class", "ms-field-grid");
        // The hint states 12 as the attribute min zoom used when the box is left empty. The value
        // itself is applied elsewhere, since an empty box saves as null.
        Field(b, 3, L["Öznitelik min zoom"], "(" + L["boş"] + " = " + 12 + ")",
            x => Input(x, 0, "ms-input", L["ör. 12"], _leZoom, v => _leZoom = v));
        Field(b, 4, L["Maks. özellik"], null, x => Input(x, 0, "ms-input", L["boş = sınırsız"], _leMax, v => _leMax = v));
        b.CloseElement();
        Field(b, 5, L["Öznitelik filtresi"], "(" + L["tek mantıksal ifade"] + ")",
            x => Input(x, 0, "ms-input ms-input-wide", L["ör. nufus > 1000 AND aktif = 1"], _leFilter, v => _leFilter = v, rows: 2));

        Tag(b, 6, "div", "ms-subhead", L["Boyutlar (TIME / ELEVATION)"]);
        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "ms-muted");
        b.AddAttribute(9, "style", "margin-bottom:4px");
        b.AddContent(10, L["Zaman/yükseklik kolonu seçilirse WMS/WFS"]);
        b.AddContent(11, " ");
        b.AddMarkupContent(12, "<code>TIME=</code> / ");
        b.AddMarkupContent(13, "<code>ELEVATION=</code> ");
        b.AddContent(14, L["parametrelerini kabul eder (tek an ya da aralık) ve capabilities'te Dimension olarak ilan edilir. SQL kaynaklarında geçerlidir."]);
        b.CloseElement();
        b.OpenElement(15, "div");
        b.AddAttribute(16, "class", "ms-field-grid");
        Field(b, 17, L["Zaman kolonu"], null, x => Select(x, 0, _leTimeCol, v => _leTimeCol = v, columnOptions));
        Field(b, 18, L["Zaman varsayılanı"], "(" + L["boş / current / ISO tarih"] + ")",
            x => Input(x, 0, "ms-input", L["ör. current veya 2020-01-01"], _leTimeDef, v => _leTimeDef = v));
        Field(b, 19, L["Yükseklik kolonu"], null, x => Select(x, 0, _leElevCol, v => _leElevCol = v, columnOptions));
        Field(b, 20, L["Yükseklik varsayılanı"], null, x => Input(x, 0, "ms-input", L["ör. 0"], _leElevDef, v => _leElevDef = v));
        b.CloseElement();

        Tag(b, 21, "div", "ms-subhead", L["Düşük zoom önbelleği (overview)"]);
        // For non-point layers the block explains why the overview inputs below are disabled. The
        // values held in those fields are still written on save.
        if (!ov)
        {
            b.OpenElement(22, "div");
            b.AddAttribute(23, "class", "ms-muted");
            b.AddAttribute(24, "style", "margin-bottom:4px");
            b.AddContent(25, L["Bu katman nokta değil"]);
            b.AddContent(26, " (");
            b.AddContent(27, l.GeometryType);
            b.AddContent(28, ") — ");
            b.AddContent(29, L["overview yalnızca"]);
            b.AddContent(30, " ");
            Tag(b, 31, "b", null, L["nokta"]);
            b.AddContent(32, " ");
            b.AddContent(33, L["katmanlarında ve düşük zoom'da çalışır, bu yüzden aşağıdaki alanlar pasif."]);
            b.CloseElement();
        }
        else
        {
            Tag(b, 34, "div", "ms-muted", L["Düşük zoom'da yoğun noktalar için önceden seyreltilmiş piramit (anında + tam). \"Kapalı\" = her zaman canlı (taze ama büyük tabloda yavaş). Tazeleme süresi dolunca arka planda yenilenir."], "margin-bottom:4px");
        }
        b.OpenElement(35, "div");
        b.AddAttribute(36, "class", "ms-field-grid");
        // "auto" and "off" are the only two values. SaveLayerEdit maps "off" to OverviewMode.Off
        // and anything else to null.
        var modeOptions = new[] { ("auto", L["Otomatik (piramit kullan)"]), ("off", L["Kapalı (her zaman canlı)"]) };
        Field(b, 37, L["Mod"], null, x => Select(x, 0, _leOvMode, v => _leOvMode = v, modeOptions, disabled: !ov));
        Field(b, 38, L["Tazeleme süresi"], "(" + L["sn; boş = statik"] + ")",
            x => Input(x, 0, "ms-input", L["ör. 86400 = günlük"], _leTtl, v => _leTtl = v, disabled: !ov));
        Field(b, 39, L["Overview min zoom"], "(" + L["boş = varsayılan"] + ")",
            x => Input(x, 0, "ms-input", L["ör. 4"], _leOvMin, v => _leOvMin = v, disabled: !ov));
        Field(b, 40, L["Overview max zoom"], "(" + L["boş = varsayılan"] + ")",
            x => Input(x, 0, "ms-input", L["ör. 10"], _leOvMax, v => _leOvMax = v, disabled: !ov));
        b.CloseElement();

        b.OpenElement(41, "div");
        b.AddAttribute(42, "class", "ms-field");
        // Lists the stored fields as chips of name and data type, with a hint to read them when
        // none are stored.
        Tag(b, 43, "span", null, L["Öznitelikler"] + " (" + l.Fields.Count + ")");
        b.OpenElement(44, "div");
        b.AddAttribute(45, "style", "display:flex;flex-wrap:wrap;gap:6px;margin-top:4px");
        if (l.Fields.Count == 0)
            Tag(b, 46, "span", "ms-muted", L["— tanımlı değil; \"Alanları yenile\" ile oku"]);
        foreach (var f in l.Fields)
        {
            b.OpenElement(47, "span");
            b.AddAttribute(48, "class", "ms-chip");
            b.AddContent(49, f.Name);
            b.AddContent(50, " ");
            b.OpenElement(51, "span");
            b.AddAttribute(52, "class", "ms-muted");
            b.AddContent(53, f.DataType);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Renders the raster settings block. Resampling and contrast options come from the enum names,
    /// and SaveLayerEdit parses the chosen name back without regard to case.
    /// </summary>
    private void RenderRasterSettings(RenderTreeBuilder b)
    {
        Tag(b, 0, "div", "ms-subhead", L["Raster yayın ayarları"]);
        b.OpenElement(1, "div");
        b.AddAttribute(2, "class", "ms-field-grid");
        Field(b, 3, "NoData", null, x => Input(x, 0, "ms-input", L["boş = dosyadan"], _leNoData, v => _leNoData = v));
        Field(b, 4, L["Şeffaf renk"], null, x => Input(x, 0, "ms-input", "#FFFFFF", _leTransColor, v => _leTransColor = v));
        Field(b, 5, L["Yeniden örnekleme"], null,
            x => Select(x, 0, _leResampling, v => _leResampling = v, Enum.GetNames<RasterResampling>().Select(n => (n, n))));
        Field(b, 6, L["Kontrast"], null,
            x => Select(x, 0, _leContrast, v => _leContrast = v, Enum.GetNames<RasterContrast>().Select(n => (n, n))));
        b.CloseElement();
        // The stretch inputs appear only for Manual contrast. Values typed earlier stay in their
        // fields and are saved whatever contrast is chosen.
        if (_leContrast == "Manual")
        {
            b.OpenElement(7, "div");
            b.AddAttribute(8, "class", "ms-field-grid");
            Field(b, 9, "Stretch Min", null, x => Input(x, 0, "ms-input", null, _leStretchMin, v => _leStretchMin = v));
            Field(b, 10, "Stretch Max", null, x => Input(x, 0, "ms-input", null, _leStretchMax, v => _leStretchMax = v));
            b.CloseElement();
        }
        b.OpenElement(11, "div");
        b.AddAttribute(12, "class", "ms-grid-3");
        // Band numbers are kept as text and parsed as integers on save. Anything that is not a
        // number saves as null.
        Field(b, 13, L["Bant R"], null, x => Input(x, 0, "ms-input", null, _leBandR, v => _leBandR = v));
        Field(b, 14, L["Bant G"], null, x => Input(x, 0, "ms-input", null, _leBandG, v => _leBandG = v));
        Field(b, 15, L["Bant B"], null, x => Input(x, 0, "ms-input", null, _leBandB, v => _leBandB = v));
        b.CloseElement();
    }

    /// <summary>
    /// Renders the group table and then either the create button or the group editor. The empty
    /// notice is hidden while a group is being created in this workspace.
    /// </summary>
    private void RenderGroups(RenderTreeBuilder b, Workspace ws)
    {
        if (ws.LayerGroups.Count == 0 && _grpEditWs != ws.Id)
            Tag(b, 0, "div", "ms-empty", L["Henüz grup yok. Birden çok katmanı tek katman olarak yayınlamak için grup oluşturun."], "margin:0 0 8px");

        if (ws.LayerGroups.Count > 0)
        {
            b.OpenElement(1, "table");
            b.AddAttribute(2, "class", "ms-table ms-subtable");
            b.OpenElement(3, "thead");
            b.OpenElement(4, "tr");
            Tag(b, 5, "th", null, L["Grup"]);
            Tag(b, 6, "th", null, L["Katmanlar"]);
            Tag(b, 7, "th", null, L["Durum"]);
            Tag(b, 8, "th", null, L["İşlemler"]);
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(9, "tbody");
            foreach (var g in ws.LayerGroups)
            {
                b.OpenElement(10, "tr");
                b.OpenElement(11, "td");
                // The group title uses the UI language and falls back to Turkish.
                b.AddContent(12, g.Title.Resolve(Localizer.UiLang, "tr"));
                b.AddContent(13, " ");
                Tag(b, 14, "span", "ms-mono ms-muted", "(" + g.Id + ")", "font-size:12px");
                b.CloseElement();
                // Member ids are shown in their stored order, joined with commas.
                Tag(b, 15, "td", "ms-muted", string.Join(", ", g.LayerIds));
                b.OpenElement(16, "td");
                b.OpenElement(17, "span");
                b.AddAttribute(18, "class", "ms-chip ms-chip-" + StatusClass(g.Status));
                b.AddContent(19, g.Status);
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(20, "td");
                b.OpenElement(21, "div");
                b.AddAttribute(22, "class", "ms-row-actions");
                // Opens the map page with the group given as "grp:workspace:groupId".
                Link(b, 23, "ms-btn ms-btn-sm ms-btn-primary", "map?show=grp:" + ws.Id + ":" + g.Id, L["Görüntüle"]);
                Button(b, 24, "ms-btn ms-btn-sm", L["Düzenle"], () => BeginGroupEdit(ws.Id, g));
                Button(b, 25, "ms-btn ms-btn-sm ms-btn-danger", L["Sil"], () => DeleteGroup(ws.Id, g.Id));
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }

        // The group editor takes the place of the create button only in the workspace held in
        // _grpEditWs, so a single group editor is open across all workspaces.
        if (_grpEditWs != ws.Id)
        {
            b.OpenElement(26, "div");
            b.AddAttribute(27, "class", "ms-actions-row");
            b.AddAttribute(28, "style", "margin-top:8px");
            Button(b, 29, "ms-btn ms-btn-sm", "+ " + L["Grup oluştur"], () => BeginGroupCreate(ws.Id));
            b.CloseElement();
        }
        else
        {
            b.OpenRegion(30);
            RenderGroupEditor(b, ws);
            b.CloseRegion();
        }
    }

    /// <summary>
    /// Renders the group editor: name and title, ordered member list, a picker to add layers,
    /// output SRID and bounding box, then the save and cancel buttons.
    /// </summary>
    private void RenderGroupEditor(RenderTreeBuilder b, Workspace ws)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "ms-edit-box");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "ms-field-grid");
        Field(b, 4, L["Grup adı (servis)"] + " *", null, x => Input(x, 0, "ms-input ms-mono", L["ör. altyapi"], _grpId, v => _grpId = v));
        Field(b, 5, L["Başlık"], null, x => Input(x, 0, "ms-input", L["görünen ad"], _grpTitle, v => _grpTitle = v));
        b.CloseElement();

        // The member list is a custom control passed to Field, so RenderMembers draws it inside
        // the field's own region.
        Field(b, 6, L["Katmanlar"], "(" + L["çizim sırası: alt = en altta, üst = en üstte"] + ")", x => RenderMembers(x, ws), tag: "div");

        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "ms-toolbar");
        b.AddAttribute(9, "style", "margin-top:6px");
        // The add picker leaves out layers that are already members, so the same layer cannot be
        // picked twice.
        var addOptions = new[] { ("", L["— katman ekle —"]) }.Concat(ws.Layers
            .Where(x => !_grpMembers.Contains(x.Id))
            .Select(x => (x.Id, x.Title.Resolve(Localizer.UiLang, "tr") + " (" + x.Id + ")")));
        Select(b, 10, _grpAddLayer, v => _grpAddLayer = v, addOptions, style: "max-width:280px");
        // The add button stays disabled until a layer has been chosen in the picker.
        Button(b, 11, "ms-btn ms-btn-sm", L["Ekle"], AddMember, disabled: string.IsNullOrEmpty(_grpAddLayer));
        b.CloseElement();

        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "ms-field-grid");
        b.AddAttribute(14, "style", "margin-top:10px");
        // The group's SRID is chosen freely. The member extents are projected into it when a box
        // is computed.
        Field(b, 15, L["SRID (çıktı CRS)"], "— " + L["herhangi bir EPSG; üyelerden bağımsız"],
            x => Crs(x, 0, L["— seçiniz —"], _grpSrid, v => _grpSrid = v, cssClass: "ms-mono"), tag: "div");
        b.CloseElement();

        b.OpenElement(16, "div");
        b.AddAttribute(17, "class", "ms-subhead");
        b.AddContent(18, L["Sınırlayıcı kutu"]);
        b.AddContent(19, " ");
        Tag(b, 20, "span", "ms-muted", "(" + L["SRID'e göre"] + ")", "font-weight:400");
        b.CloseElement();
        b.OpenElement(21, "div");
        b.AddAttribute(22, "class", "ms-grid-4");
        Field(b, 23, "min X", null, x => Input(x, 0, "ms-input", null, _grpMinX, v => _grpMinX = v));
        Field(b, 24, "min Y", null, x => Input(x, 0, "ms-input", null, _grpMinY, v => _grpMinY = v));
        Field(b, 25, "max X", null, x => Input(x, 0, "ms-input", null, _grpMaxX, v => _grpMaxX = v));
        Field(b, 26, "max Y", null, x => Input(x, 0, "ms-input", null, _grpMaxY, v => _grpMaxY = v));
        b.CloseElement();

        b.OpenElement(27, "div");
        b.AddAttribute(28, "class", "ms-actions-row");
        b.AddAttribute(29, "style", "margin:2px 0 4px");
        // Computes the box from member extents in the chosen SRID. It only fills the four box
        // fields and does not save.
        Button(b, 30, "ms-btn ms-btn-sm", L["Veriden hesapla"], () => FillGroupBbox(ws.Id));
        b.CloseElement();

        b.OpenElement(31, "div");
        b.AddAttribute(32, "class", "ms-actions-row");
        b.AddAttribute(33, "style", "margin-top:8px");
        Button(b, 34, "ms-btn", L["Vazgeç"], CancelGroupEdit);
        Button(b, 35, "ms-btn ms-btn-primary", L["Kaydet"], () => SaveGroup(ws.Id), disabled: _grpBusy);
        Tag(b, 36, "span", "ms-muted", _grpInfo, "font-size:12px");
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Draws the member list in _grpMembers order, each row with up, down and remove buttons.
    /// </summary>
    private void RenderMembers(RenderTreeBuilder b, Workspace ws)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "style", "display:flex;flex-direction:column;gap:4px;margin-top:4px");
        if (_grpMembers.Count == 0)
            Tag(b, 2, "span", "ms-muted", "— " + L["henüz katman eklenmedi"]);
        for (var i = 0; i < _grpMembers.Count; i++)
        {
            // The loop index is copied before the lambdas capture it. The for variable is shared
            // across iterations, so capturing it directly would make every button use its final
            // value.
            var idx = i;
            var id = _grpMembers[i];
            b.OpenElement(3, "div");
            b.AddAttribute(4, "style", "display:flex;align-items:center;gap:8px");
            Tag(b, 5, "span", "ms-mono", id, "flex:1 1 160px;min-width:0;overflow-wrap:anywhere");
            // The title lookup may find no layer for an id, in which case the muted span is left
            // empty.
            Tag(b, 6, "span", "ms-muted", ws.FindLayer(id)?.Title.Resolve(Localizer.UiLang, "tr"));
            b.AddMarkupContent(7, "<span class=\"ms-spacer\"></span>");
            // Moving up is disabled on the first member and moving down on the last. MoveMember
            // checks the bounds again anyway.
            Button(b, 8, "ms-btn ms-btn-sm", "↑", () => MoveMember(idx, -1), disabled: idx == 0);
            Button(b, 9, "ms-btn ms-btn-sm", "↓", () => MoveMember(idx, 1), disabled: idx == _grpMembers.Count - 1);
            Button(b, 10, "ms-btn ms-btn-sm ms-btn-danger", "×", () => RemoveMember(idx));
            b.CloseElement();
        }
        b.CloseElement();
    }

    // ---- Görünüm yardımcıları ----

    private static void Tag(RenderTreeBuilder b, int seq, string tag, string? cls, string? text, string? style = null)
    {
        // Each helper call opens a region at the caller's sequence number, so its own frames can
        // count from zero without clashing with the caller.
        b.OpenRegion(seq);
        b.OpenElement(0, tag);
        if (cls != null) b.AddAttribute(1, "class", cls);
        if (style != null) b.AddAttribute(2, "style", style);
        b.AddContent(3, text);
        b.CloseElement();
        b.CloseRegion();
    }

    private static void Link(RenderTreeBuilder b, int seq, string? cls, string href, string text)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "a");
        if (cls != null) b.AddAttribute(1, "class", cls);
        b.AddAttribute(2, "href", href);
        b.AddContent(3, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>&lt;label class="ms-field"&gt; (veya div): başlık, isteğe bağlı soluk ipucu ve altında kontrol.</summary>
    private static void Field(RenderTreeBuilder b, int seq, string label, string? hint, Action<RenderTreeBuilder> control, string tag = "label")
    {
        // The control callback runs inside a nested region, so controls built by Input, Select or
        // Crs can start at sequence zero as well.
        b.OpenRegion(seq);
        b.OpenElement(0, tag);
        b.AddAttribute(1, "class", "ms-field");
        b.OpenElement(2, "span");
        b.AddContent(3, label);
        if (hint != null)
        {
            b.AddContent(4, " ");
            b.OpenElement(5, "span");
            b.AddAttribute(6, "class", "ms-muted");
            b.AddContent(7, hint);
            b.CloseElement();
        }
        b.CloseElement();
        b.OpenRegion(8);
        control(b);
        b.CloseRegion();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Renders a text input, or a textarea when rows is given, bound to a string field through the
    /// set callback.
    /// </summary>
    private void Input(RenderTreeBuilder b, int seq, string cls, string? placeholder, string value, Action<string> set,
        string? type = null, bool disabled = false, string evt = "onchange", int? rows = null)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, rows == null ? "input" : "textarea");
        b.AddAttribute(1, "class", cls);
        if (type != null) b.AddAttribute(2, "type", type);
        if (rows != null) b.AddAttribute(3, "rows", rows.Value.ToString(Inv));
        if (placeholder != null) b.AddAttribute(4, "placeholder", placeholder);
        // A false boolean attribute is left out of the rendered element, so inputs are disabled
        // only when asked.
        b.AddAttribute(5, "disabled", disabled);
        b.AddAttribute(6, "value", BindConverter.FormatValue(value));
        // The event name defaults to "onchange". The binder hands over the new text, and a null
        // value arrives as an empty string, so bound fields never become null.
        b.AddAttribute(7, evt, EventCallback.Factory.CreateBinder(this, v => set(v ?? ""), value));
        // Marks "value" as the attribute this event updates, so the renderer keeps the browser's
        // current text in step instead of resetting it on the next diff.
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Renders a select bound the same way as Input. The value attribute picks the option whose
    /// value matches, and an empty value picks the "none" or "automatic" entry.
    /// </summary>
    private void Select(RenderTreeBuilder b, int seq, string value, Action<string> set, IEnumerable<(string Value, string Text)> options,
        bool disabled = false, string? style = null)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "select");
        b.AddAttribute(1, "class", "ms-input");
        if (style != null) b.AddAttribute(2, "style", style);
        b.AddAttribute(3, "disabled", disabled);
        b.AddAttribute(4, "value", BindConverter.FormatValue(value));
        b.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, v => set(v ?? ""), value));
        b.SetUpdatesAttributeName("value");
        foreach (var (optValue, optText) in options)
        {
            b.OpenElement(6, "option");
            b.AddAttribute(7, "value", optValue);
            b.AddContent(8, optText);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Wraps the CrsSelect component. Its ValueChanged callback writes the chosen code back into
    /// the bound string field.
    /// </summary>
    private void Crs(RenderTreeBuilder b, int seq, string placeholder, string value, Action<string> set, string? cssClass = null)
    {
        b.OpenRegion(seq);
        b.OpenComponent<CrsSelect>(0);
        if (cssClass != null) b.AddComponentParameter(1, "CssClass", cssClass);
        b.AddComponentParameter(2, "Placeholder", placeholder);
        b.AddComponentParameter(3, "Value", value);
        // The callback is created on this component, so choosing a CRS also triggers a re-render
        // of this page.
        b.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, set));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Both overloads turn a handler into an EventCallback on this component, so the page
    /// re-renders after a sync handler returns or after an async handler's task completes.
    /// </summary>
    private void Button(RenderTreeBuilder b, int seq, string cls, string text, Action onClick, bool disabled = false, string? title = null) =>
        ButtonCore(b, seq, cls, text, EventCallback.Factory.Create<MouseEventArgs>(this, onClick), disabled, title);

    private void Button(RenderTreeBuilder b, int seq, string cls, string text, Func<Task> onClick, bool disabled = false, string? title = null) =>
        ButtonCore(b, seq, cls, text, EventCallback.Factory.Create<MouseEventArgs>(this, onClick), disabled, title);

    private static void ButtonCore(RenderTreeBuilder b, int seq, string cls, string text, EventCallback<MouseEventArgs> onClick, bool disabled, string? title)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "class", cls);
        if (title != null) b.AddAttribute(2, "title", title);
        b.AddAttribute(3, "onclick", onClick);
        b.AddAttribute(4, "disabled", disabled);
        b.AddContent(5, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Ağaçta gösterilecek çalışma alanları. Admin rolündekiler her zaman
    /// hepsini görür; Editor yalnızca üyesi olduğu alanları görür.
    /// </summary>
    private IEnumerable<Workspace> VisibleWorkspaces() => (_globalAdmin
        ? Catalog.Workspaces
        : Catalog.Workspaces.Where(w => w.HasMember(_user)))
        .Where(w => w.DataStores.Any());

    /// <summary>
    /// Case-insensitive id comparison. Two nulls count as equal.
    /// </summary>
    private static bool Eq(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only these database and GeoPackage kinds can have layers added from this page.
    /// </summary>
    private static bool CanAddLayer(DataStoreKind kind) => kind is DataStoreKind.PostGis or DataStoreKind.SqlServer
        or DataStoreKind.Oracle or DataStoreKind.GeoPackage;
    /// <summary>
    /// Display names for the known store kinds. Any other kind, such as Cog, shows its enum name.
    /// </summary>
    private static string KindLabel(DataStoreKind k) => k switch
    {
        DataStoreKind.PostGis => "PostGIS",
        DataStoreKind.SqlServer => "SQL Server",
        DataStoreKind.Oracle => "Oracle",
        DataStoreKind.GeoPackage => "GeoPackage",
        DataStoreKind.Shapefile => "Shapefile",
        _ => k.ToString(),
    };

    /// <summary>
    /// Maps a status to a chip CSS suffix: Published gives ok, Error gives err, Stopped gives warn,
    /// and every other status gives muted.
    /// </summary>
    private static string StatusClass(LayerStatus s) => s switch
    {
        LayerStatus.Published => "ok",
        LayerStatus.Error => "err",
        LayerStatus.Stopped => "warn",
        _ => "muted",
    };

    /// <summary>
    /// Uses the workspace title in the UI language, falling back to the workspace's default
    /// language, and shows the id when the title is blank.
    /// </summary>
    private static string WorkspaceName(Workspace w)
    {
        var t = w.Title.Resolve(Localizer.UiLang, w.DefaultLanguage);
        return string.IsNullOrWhiteSpace(t) ? w.Id : t;
    }

    private static string SourceName(Workspace w, DataStoreConfig s)
    {
        var t = s.Title.Resolve(Localizer.UiLang, w.DefaultLanguage);
        return string.IsNullOrWhiteSpace(t) ? s.Id : t;
    }

    private static string LayerName(Workspace w, LayerConfig l)
    {
        var t = l.Title.Resolve(Localizer.UiLang, w.DefaultLanguage);
        return string.IsNullOrWhiteSpace(t) ? l.Id : t;
    }

    /// <summary>
    /// A store passes when the filter is blank or appears in its display name or id, ignoring case.
    /// For example, the filter "pg" matches a store with id "pg-main".
    /// </summary>
    private bool Match(Workspace w, DataStoreConfig s) =>
        string.IsNullOrWhiteSpace(_filter) ||
        SourceName(w, s).Contains(_filter, StringComparison.OrdinalIgnoreCase) ||
        s.Id.Contains(_filter, StringComparison.OrdinalIgnoreCase);

    private void Toggle(string key)
    {
        // Remove returns false when the key is absent, and the key is then added, so one call
        // flips the state.
        if (!_open.Remove(key)) _open.Add(key);
    }

    /// <summary>
    /// Counts as a point layer when the geometry type is unknown or contains "POINT" in any case,
    /// so "MultiPoint" qualifies and "LINESTRING" does not.
    /// </summary>
    private static bool OvPoint(LayerConfig l) =>
        string.IsNullOrEmpty(l.GeometryType) || l.GeometryType.ToUpperInvariant().Contains("POINT");

    // ---- Kaynak düzenleme ----

    private string? _editKey;
    /// <summary>
    /// Store editor fields, filled by BeginEdit and read by ComposeEditConn and SaveEdit. _editKey
    /// names the store being edited, and null means no store editor is open.
    /// </summary>
    private string _editTitle = "";
    private string _editHost = "", _editPort = "", _editDb = "", _editUser = "", _editPass = "", _editSchema = "";
    // File-based sources: just the file path (GeoPackage) or directory (Shapefile).
    private string _editFilePath = "";
    /// <summary>
    /// The password parsed from the current connection string. It is used whenever the password box
    /// is left empty and is never shown.
    /// </summary>
    private string _editOldPass = "";

    /// <summary>
    /// Loads a store into the editor. For database kinds it parses the connection string and reads
    /// each value under its common key aliases.
    /// </summary>
    private void BeginEdit(string ws, DataStoreConfig s)
    {
        _editKey = ws + "|" + s.Id;
        // The title is loaded and later saved only under "tr", so any other languages of the title
        // are not edited here.
        _editTitle = s.Title.Resolve("tr", "tr");
        // Every field is reset first, so nothing typed for a previously edited store can leak into
        // this one.
        _editHost = _editPort = _editDb = _editUser = _editPass = _editSchema = _editFilePath = _editOldPass = "";
        if (IsFileKind(s.Kind)) return; // no host/port/db/user/password for file-based sources
        var b = new DbConnectionStringBuilder();
        // A connection string that cannot be parsed leaves host, port, database, user, password
        // and schema all empty.
        try { b.ConnectionString = s.ConnectionString; } catch { return; }
        _editOldPass = Pick(b, "Password", "Pwd");
        _editDb = Pick(b, "Database", "Initial Catalog");
        _editUser = Pick(b, "Username", "User Id", "Uid");
        // The schema comes from the store options, not from the connection string.
        _editSchema = s.Options.TryGetValue("schema", out var sc) ? sc : "";
        switch (s.Kind)
        {
            case DataStoreKind.PostGis:
                _editHost = Pick(b, "Host", "Server");
                _editPort = Pick(b, "Port");
                break;
            case DataStoreKind.SqlServer:
                // SQL Server keeps the port after a comma in the server value. For example,
                // "db1,1433" gives host "db1" and port "1433"; without a comma the port stays
                // empty, and ComposeEditConn then uses 1433.
                var se = Pick(b, "Server", "Data Source");
                var sp = se.Split(',');
                _editHost = sp[0];
                _editPort = sp.Length > 1 ? sp[1].Trim() : "";
                break;
            case DataStoreKind.Oracle:
                var ds = Pick(b, "Data Source");
                // The Oracle data source is read as "//host:port/service". For example,
                // "//ora1:1521/ORCL" gives host "ora1", port "1521" and service "ORCL". The port
                // is optional, and on no match the host and port stay empty.
                var m = Regex.Match(ds, @"//([^:/]+):?(\d+)?/(.+)");
                if (m.Success) { _editHost = m.Groups[1].Value; _editPort = m.Groups[2].Value; _editDb = m.Groups[3].Value; }
                break;
        }
    }

    /// <summary>İlk bulunan anahtarın değeri; hiçbiri yoksa boş.</summary>
    private static string Pick(DbConnectionStringBuilder b, params string[] keys)
    {
        // Tries the keys in the given order and returns the first one present. A present key with
        // a null value gives an empty string.
        foreach (var k in keys)
            if (b.TryGetValue(k, out var v)) return v?.ToString() ?? "";
        return "";
    }

    /// <summary>
    /// Closes the store editor and drops the typed password. The other fields are overwritten by
    /// the next BeginEdit anyway.
    /// </summary>
    private void CancelEdit() { _editKey = null; _editPass = ""; }

    /// <summary>
    /// Builds a new store config from the editor and upserts it under the same id and kind.
    /// Existing options are copied, and for database kinds only "schema" is changed.
    /// </summary>
    private async Task SaveEdit(string ws, DataStoreConfig s)
    {
        var opts = new Dictionary<string, string>(s.Options);
        if (!IsFileKind(s.Kind))
        {
            // A blank schema removes the "schema" option, and a non-blank one is stored trimmed.
            if (string.IsNullOrWhiteSpace(_editSchema)) opts.Remove("schema");
            else opts["schema"] = _editSchema.Trim();
        }
        var updated = new DataStoreConfig
        {
            Id = s.Id, Kind = s.Kind,
            Title = string.IsNullOrWhiteSpace(_editTitle) ? new LocalizedText() : new LocalizedText { ["tr"] = _editTitle.Trim() },
            ConnectionString = ComposeEditConn(s),
            Options = opts, LastTestedUtc = s.LastTestedUtc,
        };
        // The editor closes only after the write completes.
        await Writer.UpsertDataStoreAsync(ws, updated);
        CancelEdit();
    }

    /// <summary>File/directory-based kinds — edited as a path and have no
    /// host/port/db/user/password/schema fields.</summary>
    private static bool IsFileKind(DataStoreKind k) =>
        k == DataStoreKind.GeoPackage || k == DataStoreKind.Shapefile || k == DataStoreKind.Cog;

    /// <summary>
    /// Used both as the port placeholder and as the port written when the box is blank.
    /// </summary>
    private static string DefaultPort(DataStoreKind k) => k switch
    {
        DataStoreKind.PostGis => "5432",
        DataStoreKind.SqlServer => "1433",
        DataStoreKind.Oracle => "1521",
        _ => "",
    };

    /// <summary>Veritabanı alanının etiketi: Oracle için "Servis adı", diğerleri için "Veritabanı".</summary>
    private static string DbLabel(DataStoreKind k) => k == DataStoreKind.Oracle ? "Servis adı" : "Veritabanı";

    /// <summary>
    /// Builds the connection string from the editor fields. For database kinds it is built afresh,
    /// so only the keys written here end up in it.
    /// </summary>
    private string ComposeEditConn(DataStoreConfig s)
    {
        // For file kinds the connection string is the path. A blank path keeps the stored one, and
        // any other value is trimmed.
        if (IsFileKind(s.Kind)) return string.IsNullOrWhiteSpace(_editFilePath) ? s.ConnectionString : _editFilePath.Trim();
        var host = _editHost.Trim();
        var port = string.IsNullOrWhiteSpace(_editPort) ? DefaultPort(s.Kind) : _editPort.Trim();
        var db = _editDb.Trim();
        var user = _editUser.Trim();
        // The password is not trimmed, unlike the other fields, so leading or trailing spaces in
        // it are kept.
        var pass = string.IsNullOrEmpty(_editPass) ? _editOldPass : _editPass;
        // Example for PostGIS with host "gis", a blank port, database "city", user "app", a blank
        // password and old password "x;y": Host=gis;Port=5432;Database=city;Username=app;Password=
        // followed by the value in quoted form, so "x;y" stays one value.
        return s.Kind switch
        {
            DataStoreKind.PostGis => $"Host={host};Port={port};Database={db};{ConnectionPair("Username", user)};{ConnectionPair("Password", pass)}",
            DataStoreKind.SqlServer => $"Server={host},{port};Database={db};{ConnectionPair("User Id", user)};{ConnectionPair("Password", pass)};TrustServerCertificate=True",
            DataStoreKind.Oracle => $"{ConnectionPair("User Id", user)};{ConnectionPair("Password", pass)};Data Source=//{host}:{port}/{db}",
            _ => s.ConnectionString,
        };
    }

    /// <summary>
    /// "key=value", the value quoted when it holds ';', '=', a quote or edge spaces, so a password
    /// such as "a;b" stays one value.
    /// </summary>
    internal static string ConnectionPair(string key, string value)
    {
        // Quoting is left to DbConnectionStringBuilder.AppendKeyValuePair, which writes the key,
        // an equals sign and the value, quoting the value when needed.
        var pair = new System.Text.StringBuilder();
        DbConnectionStringBuilder.AppendKeyValuePair(pair, key, value);
        return pair.ToString();
    }

    /// <summary>
    /// Deletes the store through the writer and forgets its expanded state so a later store with
    /// the same id starts collapsed.
    /// </summary>
    private async Task DeleteStore(string ws, DataStoreConfig s)
    {
        await Writer.DeleteDataStoreAsync(ws, s.Id);
        _open.Remove(ws + "|" + s.Id);
    }

    // ---- Katman eylemları ----

    private async Task SetStatus(string ws, LayerConfig layer, LayerStatus status)
    {
        // Changes the status on the layer object itself and then upserts that same object.
        layer.Status = status;
        await Writer.UpsertLayerAsync(ws, layer);
    }

    private async Task DeleteLayer(string ws, string layerId) =>
        await Writer.DeleteLayerAsync(ws, layerId);

    /// <summary>
    /// Drops the cached tiles of one layer. Success or the exception message is shown in the
    /// toolbar instead of letting the exception escape the click handler.
    /// </summary>
    private async Task TruncateCache(string ws, string layerId)
    {
        try
        {
            await TileCache.InvalidateLayerAsync(ws, layerId);
            _cacheMsg = $"{ws}:{layerId} {L["önbelleği temizlendi."]}";
        }
        catch (Exception ex) { _cacheMsg = L["Hata:"] + " " + ex.Message; }
    }

    // ---- Katman grupları (Workspace.LayerGroups) ----

    private string? _grpEditWs;
    /// <summary>
    /// Group editor state. _grpIsNew tells a create from an edit, and _grpEditedId holds the id the
    /// group had when editing started, so a rename can be detected.
    /// </summary>
    private bool _grpIsNew;
    private string _grpId = "", _grpEditedId = "", _grpTitle = "", _grpAddLayer = "", _grpInfo = "";
    /// <summary>
    /// Ordered member ids. Their order is saved as the group's LayerIds.
    /// </summary>
    private List<string> _grpMembers = new();
    /// <summary>
    /// True while a save is running, which disables the save button.
    /// </summary>
    private bool _grpBusy;
    // Groups are standalone — each has its own SRID + stored extent.
    private string _grpSrid = "4326";
    /// <summary>
    /// Box values kept as invariant-culture text and interpreted in the group's SRID.
    /// </summary>
    private string _grpMinX = "", _grpMinY = "", _grpMaxX = "", _grpMaxY = "";

    /// <summary>
    /// Opens an empty editor for a new group in this workspace with SRID 4326. _grpEditedId is left
    /// alone because the new-group path does not read it.
    /// </summary>
    private void BeginGroupCreate(string ws)
    {
        _grpEditWs = ws; _grpIsNew = true;
        _grpId = ""; _grpTitle = ""; _grpMembers = new(); _grpAddLayer = ""; _grpInfo = "";
        _grpSrid = "4326"; _grpMinX = _grpMinY = _grpMaxX = _grpMaxY = "";
    }

    /// <summary>
    /// Opens the editor for an existing group. The member list is copied, so adding, removing or
    /// moving members does not touch the stored group until it is saved.
    /// </summary>
    private void BeginGroupEdit(string ws, LayerGroup g)
    {
        _grpEditWs = ws; _grpIsNew = false;
        _grpId = _grpEditedId = g.Id; _grpTitle = g.Title.Resolve("tr", "tr");
        _grpMembers = new(g.LayerIds); _grpAddLayer = ""; _grpInfo = "";
        // Stored per-group SRID + extent are the editable source of truth (the user can adjust).
        _grpSrid = g.Srid.ToString();
        // The stored extent is shown in invariant culture so it parses back the same way on save.
        if (g.Extent is { } e) { _grpMinX = e.MinX.ToString(Inv); _grpMinY = e.MinY.ToString(Inv); _grpMaxX = e.MaxX.ToString(Inv); _grpMaxY = e.MaxY.ToString(Inv); }
        else { _grpMinX = _grpMinY = _grpMaxX = _grpMaxY = ""; }
    }

    private void CancelGroupEdit() { _grpEditWs = null; _grpInfo = ""; }

    /// <summary>
    /// Ignores an empty choice and an id already in the list, then resets the picker either way.
    /// </summary>
    private void AddMember() { if (!string.IsNullOrEmpty(_grpAddLayer) && !_grpMembers.Contains(_grpAddLayer)) _grpMembers.Add(_grpAddLayer); _grpAddLayer = ""; }
    private void RemoveMember(int i) { if (i >= 0 && i < _grpMembers.Count) _grpMembers.RemoveAt(i); }
    /// <summary>
    /// Swaps a member with its neighbour. For example, [a,b,c] with MoveMember(2,-1) becomes
    /// [a,c,b]. Moves that would leave the list are ignored.
    /// </summary>
    private void MoveMember(int i, int d)
    {
        var j = i + d;
        if (i < 0 || i >= _grpMembers.Count || j < 0 || j >= _grpMembers.Count) return;
        (_grpMembers[i], _grpMembers[j]) = (_grpMembers[j], _grpMembers[i]);
    }

    /// <summary>
    /// Validates the name and members, then updates the existing group or creates a new one, and
    /// upserts it. Errors keep the editor open with the message shown.
    /// </summary>
    private async Task SaveGroup(string ws)
    {
        // Slug maps each non-alphanumeric character to '-' and trims dashes from the ends. For
        // example, "Su Hattı!" becomes "su-hattı".
        var id = Slug(_grpId);
        if (string.IsNullOrEmpty(id)) { _grpInfo = L["Grup adı (servis) geçersiz."]; return; }
        if (_grpMembers.Count < 1) { _grpInfo = L["En az bir katman ekleyin."]; return; }
        // When the workspace is not found, w is null, the duplicate check finds nothing, and a new
        // group object is built.
        var w = Catalog.GetWorkspace(ws);
        // The duplicate-name check applies when creating a group and when an edit changes the
        // group's name. An edit under its own name reuses and overwrites the group found by id below.
        if ((_grpIsNew || !string.Equals(id, _grpEditedId, StringComparison.OrdinalIgnoreCase)) && w?.FindLayerGroup(id) != null) { _grpInfo = L["Bu grup adı zaten var."]; return; }
        _grpBusy = true;
        try
        {
            var g = w?.FindLayerGroup(id) ?? new LayerGroup { Id = id };
            g.Title = string.IsNullOrWhiteSpace(_grpTitle)
                ? new LocalizedText { ["tr"] = id }
                : new LocalizedText { ["tr"] = _grpTitle.Trim() };
            g.LayerIds = new List<string>(_grpMembers);
            // Saving always marks the group Published.
            g.Status = LayerStatus.Published;
            g.UpdatedUtc = DateTimeOffset.UtcNow;
            // A missing, non-numeric or non-positive SRID falls back to 4326.
            g.Srid = int.TryParse(_grpSrid, out var gs) && gs > 0 ? gs : 4326;
            // Optional explicit extent (in the group's SRID) — defaults to member union projected into the group's SRID.
            if (double.TryParse(_grpMinX, NumberStyles.Any, Inv, out var x1) && double.TryParse(_grpMinY, NumberStyles.Any, Inv, out var y1)
                && double.TryParse(_grpMaxX, NumberStyles.Any, Inv, out var x2) && double.TryParse(_grpMaxY, NumberStyles.Any, Inv, out var y2)
                && x2 >= x1 && y2 >= y1)
            {
                // The explicit box is used only when all four values parse and max is at least min
                // on both axes. Anything else, including a partly filled box, falls back to the
                // projected member union.
                g.Extent = new BoundingBox(x1, y1, x2, y2, g.Srid);
            }
            else
            {
                var union = UnionExtent(w, _grpMembers);
                // The extent becomes null when no member has an extent or when the SRID cannot be
                // resolved for projection.
                g.Extent = union == null ? null : ProjectBboxToSrid(union.Value, g.Srid);
            }
            await Writer.UpsertLayerGroupAsync(ws, g);
            CancelGroupEdit();
        }
        catch (Exception ex) { _grpInfo = L["Kaydedilemedi:"] + " " + ex.Message; }
        finally { _grpBusy = false; }
    }

    private async Task DeleteGroup(string ws, string id) => await Writer.DeleteLayerGroupAsync(ws, id);

    /// <summary>Üye katmanların birleşik kapsamını hesapla (grubun seçili SRID'inde).</summary>
    private void FillGroupBbox(string ws)
    {
        // Fills the box fields with the member union projected into the chosen SRID. Nothing is
        // saved, and a message explains why when no box can be produced.
        var w = Catalog.GetWorkspace(ws);
        var union = UnionExtent(w, _grpMembers);
        if (union == null) { _grpInfo = L["Üye katmanların kapsamı yok."]; return; }
        var srid = int.TryParse(_grpSrid, out var s0) && s0 > 0 ? s0 : 4326;
        var proj = ProjectBboxToSrid(union.Value, srid);
        if (proj is null) { _grpInfo = $"EPSG:{srid} {L["çözümlenemedi."]}"; return; }
        _grpMinX = proj.Value.MinX.ToString(Inv); _grpMinY = proj.Value.MinY.ToString(Inv);
        _grpMaxX = proj.Value.MaxX.ToString(Inv); _grpMaxY = proj.Value.MaxY.ToString(Inv);
        // Reports how many members were listed, which may be more than the number that actually
        // had an extent.
        _grpInfo = $"{_grpMembers.Count} {L["üyeden hesaplandı"]} (EPSG:{srid}).";
    }

    /// <summary>Project a WGS84 bbox into a target SRID via the CRS-aware transform (4326 → identity).</summary>
    private static BoundingBox? ProjectBboxToSrid(BoundingBox wgs, int srid)
    {
        // For 4326 the box is copied unchanged, without looking up the CRS.
        if (srid == 4326) return new BoundingBox(wgs.MinX, wgs.MinY, wgs.MaxX, wgs.MaxY, 4326);
        var target = CrsRegistry.WktForEpsg(srid);
        // An SRID with no known definition gives null, which callers treat as no extent or show as
        // unresolved.
        if (string.IsNullOrEmpty(target)) return null;
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        // Projects the four corners and keeps their minimum and maximum. For example, projected x
        // values of 100, 300, 310 and 90 give minX 90 and maxX 310. If any corner fails to
        // transform, the whole result is null.
        foreach (var (cx, cy) in new[] { (wgs.MinX, wgs.MinY), (wgs.MaxX, wgs.MinY), (wgs.MaxX, wgs.MaxY), (wgs.MinX, wgs.MaxY) })
        {
            if (!CoordinateTransformer.TryTransformPoint(cx, cy, CoordinateTransformer.Wgs84Wkt, target, out var px, out var py)) return null;
            if (px < minX) minX = px; if (py < minY) minY = py;
            if (px > maxX) maxX = px; if (py > maxY) maxY = py;
        }
        return new BoundingBox(minX, minY, maxX, maxY, srid);
    }

    /// <summary>
    /// Return the union of the stored (WGS84) extents of layers with ids in
    /// <paramref name="ids"/>, or null if no layer had an extent. Used by the
    /// group editor — the member extents are already WGS84.
    /// </summary>
    private static BoundingBox? UnionExtent(Workspace? ws, List<string> ids)
    {
        // Ids with no matching layer or no extent are skipped. For example, [0,0,10,10] and
        // [5,-2,20,8] merge to [0,-2,20,10]. A single extent is returned as stored.
        if (ws == null) return null;
        BoundingBox? u = null;
        foreach (var id in ids)
        {
            var ext = ws.FindLayer(id)?.Extent;
            if (ext == null) continue;
            u = u == null
                ? ext
                : new BoundingBox(Math.Min(u.Value.MinX, ext.Value.MinX), Math.Min(u.Value.MinY, ext.Value.MinY),
                                  Math.Max(u.Value.MaxX, ext.Value.MaxX), Math.Max(u.Value.MaxY, ext.Value.MaxY), 4326);
        }
        return u;
    }

    // ---- Katman protokol seçenekleri (tipe göre) ----

    private string _leSrid = "", _leEpsg = "", _leMinX = "", _leMinY = "", _leMaxX = "", _leMaxY = "", _leMinZoom = "", _leMaxZoom = "", _leStyle = "";
    /// <summary>
    /// Layer editor fields are all kept as strings for binding. BeginLayerEdit fills them from the
    /// layer, and SaveLayerEdit parses them back.
    /// </summary>
    private string _leZoom = "", _leMax = "", _leFilter = "";
    // Overview (düşük zoom piramidi) — vektör katmanları için.
    private string _leOvMode = "auto", _leTtl = "", _leOvMin = "", _leOvMax = "";
    // Zaman / yükseklik boyutu + raster yayın ayarları
    private string _leTimeCol = "", _leTimeDef = "", _leElevCol = "", _leElevDef = "";
    /// <summary>
    /// The initial raster defaults only matter before the first BeginLayerEdit, which always
    /// overwrites them. It uses Bilinear and None when the layer has no raster block.
    /// </summary>
    private string _leNoData = "", _leTransColor = "", _leResampling = nameof(RasterResampling.Bilinear);
    private string _leContrast = nameof(RasterContrast.Auto), _leStretchMin = "", _leStretchMax = "";
    private string _leBandR = "", _leBandG = "", _leBandB = "";
    private string _leId = "", _leName = "", _leAbstract = "", _leKeywords = "";   // düzenlenen katmanın temel bilgileri
    /// <summary>
    /// Protocol flags for the layer being edited, copied from the layer and written back on save.
    /// </summary>
    private ServiceProtocols _leProtos;
    /// <summary>
    /// Invariant culture keeps decimal points as '.', so coordinates such as 29.05 format and parse
    /// the same on servers with any culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private string _leInfo = "";
    private string? _layerEditKey;     // Workspace|LayerId
    /// <summary>
    /// True while a save, extent or field action runs. It disables those buttons so they cannot
    /// start again.
    /// </summary>
    private bool _leBusy;

    /// <summary>Tipe göre gösterilecek protokoller.</summary>
    private static IEnumerable<ProtoChoice> ProtocolChoices(LayerKind kind) => kind == LayerKind.Raster
        ? new[] { new ProtoChoice(ServiceProtocols.OgcApiTiles, "Tile (OGC API)"), new ProtoChoice(ServiceProtocols.Wmts, "WMTS"),
                  new ProtoChoice(ServiceProtocols.OgcApiMaps, "OGC API Maps"), new ProtoChoice(ServiceProtocols.Wms, "WMS"),
                  new ProtoChoice(ServiceProtocols.OgcApiCoverages, "OGC API Coverages"), new ProtoChoice(ServiceProtocols.Wcs, "WCS") }
        : new[] { new ProtoChoice(ServiceProtocols.OgcApiTiles, "Vektör tile / MVT (OGC API Tiles)"), new ProtoChoice(ServiceProtocols.OgcApiFeatures, "OGC API Features"),
                  new ProtoChoice(ServiceProtocols.Wfs, "WFS"), new ProtoChoice(ServiceProtocols.Wmts, "WMTS (sunucu render)"),
                  new ProtoChoice(ServiceProtocols.OgcApiMaps, "OGC API Maps"), new ProtoChoice(ServiceProtocols.Wms, "WMS") };

    /// <summary>
    /// Label is passed through the localizer when the checkbox is drawn.
    /// </summary>
    private sealed record ProtoChoice(ServiceProtocols Proto, string Label);

    /// <summary>
    /// A checked box sets the protocol's bit and any other value clears it. For example, Wms|Wfs
    /// with WFS unchecked becomes Wms.
    /// </summary>
    private void ToggleProto(ServiceProtocols p, ChangeEventArgs e)
    { if (e.Value is true) _leProtos |= p; else _leProtos &= ~p; }

    /// <summary>
    /// Letters and digits are lower-cased and every other character becomes '-'. Runs are not
    /// merged, so "a  b" becomes "a--b", and a name made only of symbols becomes empty, which the
    /// callers reject.
    /// </summary>
    private static string Slug(string name) =>
        new string((name ?? "").Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray()).Trim('-');

    /// <summary>
    /// Copies a layer into the editor fields and opens its editor. Absent vector or raster blocks
    /// give empty fields and default choices.
    /// </summary>
    private void BeginLayerEdit(string ws, LayerConfig l)
    {
        _layerEditKey = ws + "|" + l.Id;
        // Temel bilgi (kimlik = servis adı; değişirse TÜM WMS/WFS/WMTS/OAPI URL'leri değişir)
        _leId = l.Id; _leName = l.Title.Resolve("tr", "tr"); _leAbstract = l.Abstract.Resolve("tr", "tr");
        // Keywords are shown as one comma-separated line. SaveLayerEdit splits them again on
        // commas.
        _leKeywords = l.Metadata?.Keywords is { Count: > 0 } kws ? string.Join(", ", kws) : "";
        _leSrid = l.Srid.ToString(); _leMinZoom = l.MinZoom.ToString(); _leMaxZoom = l.MaxZoom.ToString();
        _leStyle = l.DefaultStyleId ?? "";
        _leProtos = l.Protocols;
        if (l.Extent is { } e) { _leMinX = e.MinX.ToString(Inv); _leMinY = e.MinY.ToString(Inv); _leMaxX = e.MaxX.ToString(Inv); _leMaxY = e.MaxY.ToString(Inv); }
        else { _leMinX = _leMinY = _leMaxX = _leMaxY = ""; }
        var v = l.Vector;
        _leZoom = v?.AttributeMinZoom?.ToString() ?? ""; _leMax = v?.MaxFeatures?.ToString() ?? ""; _leFilter = v?.AttributeFilter ?? "";
        _leTimeCol = v?.TimeColumn ?? ""; _leTimeDef = v?.TimeDefault ?? "";
        _leElevCol = v?.ElevationColumn ?? ""; _leElevDef = v?.ElevationDefault ?? "";
        // Only an explicit Off shows as "off". A null mode shows as "auto".
        _leOvMode = v?.OverviewMode == OverviewMode.Off ? "off" : "auto";
        _leTtl = v?.OverviewTtlSeconds?.ToString() ?? ""; _leOvMin = v?.OverviewMinZoom?.ToString() ?? ""; _leOvMax = v?.OverviewMaxZoom?.ToString() ?? "";
        // The declared EPSG is read from the raster block for raster layers and from the vector
        // block for every other kind.
        _leEpsg = (l.Kind == LayerKind.Raster ? l.Raster?.DeclaredEpsg : l.Vector?.DeclaredEpsg)?.ToString() ?? "";
        var d = l.Raster;
        _leNoData = d?.NoDataValue?.ToString(Inv) ?? ""; _leTransColor = d?.TransparentColor ?? "";
        _leResampling = (d?.Resampling ?? RasterResampling.Bilinear).ToString();
        _leContrast = (d?.Contrast ?? RasterContrast.None).ToString();
        _leStretchMin = d?.StretchMin?.ToString(Inv) ?? ""; _leStretchMax = d?.StretchMax?.ToString(Inv) ?? "";
        _leBandR = d?.BandRed?.ToString() ?? ""; _leBandG = d?.BandGreen?.ToString() ?? ""; _leBandB = d?.BandBlue?.ToString() ?? "";
        _leInfo = "";
    }

    private void CancelLayerEdit() { _layerEditKey = null; _leInfo = ""; }

    /// <summary>
    /// Validates the name and title, then writes every editor field onto the layer object, upserts
    /// it, and deletes the old row when the service name changed.
    /// </summary>
    private async Task SaveLayerEdit(string ws, LayerConfig l)
    {
        var newId = Slug(_leId);
        if (string.IsNullOrEmpty(newId)) { _leInfo = L["Katman adı (servis) geçersiz."]; return; }
        if (string.IsNullOrWhiteSpace(_leName)) { _leInfo = L["Başlık boş olamaz."]; return; }
        // Kimlik (servis adı) değiştiyse çakışmayı önle: aynı alanda başka bir katman bu adı kullanıyorsa izin verme.
        if (!Eq(newId, l.Id) && Catalog.ResolveLayer(ws, newId) != null)
        { _leInfo = L["Bu katman adı zaten kullanılıyor."]; return; }
        _leBusy = true;
        try
        {
            var oldId = l.Id;
            l.Id = newId;
            l.Title = new LocalizedText { ["tr"] = _leName.Trim() };
            l.Abstract = string.IsNullOrWhiteSpace(_leAbstract) ? new LocalizedText() : new LocalizedText { ["tr"] = _leAbstract.Trim() };
            // For example, "adres, , bina" becomes ["adres","bina"]. An empty list clears the
            // keywords of an existing metadata block and does not create one.
            var kws = _leKeywords.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            if (kws.Count > 0) (l.Metadata ??= new MetadataConfig()).Keywords = kws;
            // Only L.Metadata.Keywords is user-editable; the rest of the metadata block is untouched.
            else if (l.Metadata != null) l.Metadata.Keywords = new List<string>();
            // A non-numeric or non-positive SRID leaves the stored SRID unchanged.
            if (int.TryParse(_leSrid, out var srid) && srid > 0) l.Srid = srid;
            // Zoom values are clamped to 0 through 28, so 30 saves as 28 and -1 as 0. Non-numeric
            // text keeps the stored value.
            if (int.TryParse(_leMinZoom, out var minZ)) l.MinZoom = Math.Clamp(minZ, 0, 28);
            if (int.TryParse(_leMaxZoom, out var maxZ)) l.MaxZoom = Math.Clamp(maxZ, 0, 28);
            l.DefaultStyleId = string.IsNullOrWhiteSpace(_leStyle) ? null : _leStyle;
            l.Protocols = _leProtos;
            // The extent is replaced only when all four values parse and form a valid box. All
            // four blank clears it, and any other mix leaves it unchanged.
            if (double.TryParse(_leMinX, NumberStyles.Any, Inv, out var x1) && double.TryParse(_leMinY, NumberStyles.Any, Inv, out var y1)
                && double.TryParse(_leMaxX, NumberStyles.Any, Inv, out var x2) && double.TryParse(_leMaxY, NumberStyles.Any, Inv, out var y2))
            {
                var bb = new BoundingBox(x1, y1, x2, y2, 4326); // extent alanları WGS84 varsayılır (alan etiketi buna göre)
                if (bb.IsValid) l.Extent = bb; else _leInfo = L["Sınırlayıcı kutu geçersiz (min > max)."];
            }
            else if (string.IsNullOrWhiteSpace(_leMinX) && string.IsNullOrWhiteSpace(_leMinY) && string.IsNullOrWhiteSpace(_leMaxX) && string.IsNullOrWhiteSpace(_leMaxY))
                l.Extent = null;
            // A blank, non-numeric or non-positive EPSG saves as null, meaning no declared EPSG.
            int? epsg = int.TryParse(_leEpsg, out var ep) && ep > 0 ? ep : null;
            // Every non-vector layer gets its raster block written. An existing block is updated,
            // or a new one is created.
            if (l.Kind != LayerKind.Vector)
            {
                var d = l.Raster ?? new RasterSettings();
                d.DeclaredEpsg = epsg;
                d.NoDataValue = double.TryParse(_leNoData, NumberStyles.Any, Inv, out var nd) ? nd : null;
                d.TransparentColor = string.IsNullOrWhiteSpace(_leTransColor) ? null : _leTransColor.Trim();
                // Unknown names fall back to Bilinear resampling and None contrast, which are also
                // the values BeginLayerEdit shows for a missing block.
                d.Resampling = Enum.TryParse<RasterResampling>(_leResampling, true, out var rs) ? rs : RasterResampling.Bilinear;
                d.Contrast = Enum.TryParse<RasterContrast>(_leContrast, true, out var rc) ? rc : RasterContrast.None;
                d.StretchMin = double.TryParse(_leStretchMin, NumberStyles.Any, Inv, out var smin) ? smin : null;
                d.StretchMax = double.TryParse(_leStretchMax, NumberStyles.Any, Inv, out var smax) ? smax : null;
                d.BandRed = int.TryParse(_leBandR, out var br) ? br : null;
                d.BandGreen = int.TryParse(_leBandG, out var bg) ? bg : null;
                d.BandBlue = int.TryParse(_leBandB, out var bb3) ? bb3 : null;
                l.Raster = d;
            }
            else
            {
                var v = l.Vector ?? new VectorSettings();
                // Invalid or out-of-range numbers save as null. Attribute min zoom may be 0, but
                // max features and TTL must be above 0.
                v.AttributeMinZoom = int.TryParse(_leZoom, out var z) && z >= 0 ? z : null;
                v.MaxFeatures = int.TryParse(_leMax, out var m) && m > 0 ? m : null;
                v.DeclaredEpsg = epsg;
                v.AttributeFilter = string.IsNullOrWhiteSpace(_leFilter) ? null : _leFilter.Trim();
                v.TimeColumn = string.IsNullOrWhiteSpace(_leTimeCol) ? null : _leTimeCol.Trim();
                v.TimeDefault = string.IsNullOrWhiteSpace(_leTimeDef) ? null : _leTimeDef.Trim();
                v.ElevationColumn = string.IsNullOrWhiteSpace(_leElevCol) ? null : _leElevCol.Trim();
                v.ElevationDefault = string.IsNullOrWhiteSpace(_leElevDef) ? null : _leElevDef.Trim();
                // Auto is stored as null, not as an explicit mode value.
                v.OverviewMode = _leOvMode == "off" ? OverviewMode.Off : null;
                v.OverviewTtlSeconds = int.TryParse(_leTtl, out var ttl) && ttl > 0 ? ttl : null;
                v.OverviewMinZoom = int.TryParse(_leOvMin, out var ovMin) && ovMin >= 0 ? ovMin : null;
                v.OverviewMaxZoom = int.TryParse(_leOvMax, out var ovMax) && ovMax >= 0 ? ovMax : null;
                // The vector block is dropped when none of these settings is set. TimeDefault and
                // ElevationDefault are not part of this check, so a default without its column
                // does not keep the block.
                l.Vector = (v.AttributeMinZoom is not null || v.MaxFeatures is not null || v.DeclaredEpsg is not null
                            || v.AttributeFilter is not null || v.OverviewMode is not null || v.OverviewTtlSeconds is not null
                            || v.OverviewMinZoom is not null || v.OverviewMaxZoom is not null || v.TimeColumn is not null || v.ElevationColumn is not null)
                            ? v : null;
            }
            l.UpdatedUtc = DateTimeOffset.UtcNow;
            // The layer is saved under its new id before the old id is deleted, so the layer stays
            // in the catalog under at least one id throughout.
            await Writer.UpsertLayerAsync(ws, l);
            // Kimlik değiştiyse eski satırı sil.
            if (!Eq(newId, oldId)) await Writer.DeleteLayerAsync(ws, oldId);
            CancelLayerEdit();
        }
        catch (Exception ex) { _leInfo = L["Kaydedilemedi:"] + " " + ex.Message; }
        finally { _leBusy = false; }
    }

    /// <summary>
    /// Fills the box fields in WGS84 from the data. Raster layers use the store's raster extent,
    /// vector layers prefer the store's exact extent and otherwise scan features. Nothing is saved
    /// here.
    /// </summary>
    private async Task ComputeExtentAsync(string ws, LayerConfig l, DataStoreConfig s)
    {
        _leBusy = true; _leInfo = L["Veriden hesaplanıyor..."];
        try
        {
            // The store is opened from the store config passed in at render time.
            var store = DataStores.Open(s);
            if (l.Kind == LayerKind.Raster)
            {
                // Raster extents come only from stores that implement the raster interface. Any
                // other store, or a null extent, reports that no extent could be computed.
                if (store is MapSystem.DataStores.Files.Raster.IRasterDataStore raster && raster.GetWgs84Extent(l) is { } re)
                {
                    _leMinX = re.MinX.ToString(Inv); _leMinY = re.MinY.ToString(Inv);
                    _leMaxX = re.MaxX.ToString(Inv); _leMaxY = re.MaxY.ToString(Inv);
                    _leInfo = L["Kapsamdan hesaplandı."]; return;
                }
                _leInfo = L["Kapsam hesaplanamadı."]; return;
            }
            // Prefer the store's own aggregate extent — exact and independent of the 50k limit below.
            if (store is IExtentSource es && await es.GetExtentWgs84Async(l) is { } exact)
            {
                _leMinX = exact.MinX.ToString(Inv); _leMinY = exact.MinY.ToString(Inv);
                _leMaxX = exact.MaxX.ToString(Inv); _leMaxY = exact.MaxY.ToString(Inv);
                _leInfo = L["Veri kaynağının tam kapsamından hesaplandı."]; return;
            }
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            int count = 0;
            // The fallback reads at most 50000 geometries, reprojected to 4326. For a larger
            // layer, the box covers only the features returned.
            await foreach (var rec in store.QueryAsync(l, new FeatureQuery { OutputSrid = 4326, Limit = 50000, GeometryOnly = true }))
            {
                // Features without geometry are skipped and not counted.
                if (rec.Geometry == null) continue;
                var e = rec.Geometry.EnvelopeInternal;
                if (e.MinX < minX) minX = e.MinX; if (e.MinY < minY) minY = e.MinY;
                if (e.MaxX > maxX) maxX = e.MaxX; if (e.MaxY > maxY) maxY = e.MaxY;
                count++;
            }
            // With no geometry found, the fields keep their previous values and only the message
            // changes.
            if (count > 0)
            {
                _leMinX = minX.ToString(Inv); _leMinY = minY.ToString(Inv);
                _leMaxX = maxX.ToString(Inv); _leMaxY = maxY.ToString(Inv);
                _leInfo = $"{count} {L["özellikten hesaplandı."]}";
            }
            else _leInfo = L["Veri bulunamadı."];
        }
        catch (Exception ex) { _leInfo = L["Hata:"] + " " + ex.Message; }
        finally { _leBusy = false; }
    }

    /// <summary>
    /// Reads the layer's columns from its data store and saves them at once. Other unsaved editor
    /// fields stay in the editor and are not written.
    /// </summary>
    private async Task RefreshFieldsAsync(string ws, LayerConfig l, DataStoreConfig s)
    {
        _leBusy = true; _leInfo = L["Alanlar okunuyor..."];
        try
        {
            var store = DataStores.Open(s);
            // The field list is replaced on the layer object before the write, so the new columns
            // show in the editor even if the write fails.
            l.Fields = (await store.DescribeColumnsAsync(l)).ToList();
            await Writer.UpsertLayerAsync(ws, l);
            _leInfo = $"{l.Fields.Count} {L["alan bulundu"]}";
        }
        catch (Exception ex) { _leInfo = L["Okunamadı:"] + " " + ex.Message; }
        finally { _leBusy = false; }
    }
}
