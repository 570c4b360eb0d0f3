/*
 * Code-behind for a Blazor page, limited to the Admin and Editor roles, that manages per-workspace
 * catalog templates. NewTemplate or Edit puts a working template into _edit. PreviewAsync runs
 * that template over the source layer's features. SaveAsync puts it into the workspace's template
 * list and then writes the whole workspace through the writer. The _busy, _previewError and
 * _preview fields hold status that these actions share, and the page also builds CSW GetRecords
 * URLs and copies them through JS interop.
 */
using System.Linq;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.DataStores.Abstractions;
using System.Text.Json;
using MapSystem.Ogc.Metadata;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace MapSystem.Host.Components.Pages;

/// <summary>Katalog Servisleri — çalışma alanı başına CSW katalog şablonları.</summary>
[Authorize(Roles = "Admin,Editor")]
public partial class CatalogServices
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IDataStoreFactory Stores { get; set; } = default!;
    [Inject] private ICatalogWriter Writer { get; set; } = default!;
    [Inject] private ICatalog Catalog { get; set; } = default!;
    [Inject] private Localizer L { get; set; } = default!;

    private string _wsId = "";
    private CatalogTemplateConfig? _edit;
    private bool _isNew;
    private bool _busy;
    private string? _filterError;
    private string? _previewError;
    private List<TemplateRecord>? _preview;
    private int _previewTotal;

    /// <summary>
    /// Picks the first workspace, or an empty id when there is none; an empty id makes Ws null, so
    /// preview, save and delete return early.
    /// </summary>
    protected override void OnInitialized()
        => _wsId = Catalog.Workspaces.FirstOrDefault()?.Id ?? "";

    private void OnWorkspaceChanged()
    {
        // An open template belongs to the previous workspace, so the editor and preview are
        // cleared rather than carried over.
        _edit = null;
        _preview = null;
    }

    /// <summary>
    /// Trimming the trailing slash avoids a double slash when "/{_wsId}" is appended.
    /// </summary>
    private string BaseUrl => Nav.BaseUri.TrimEnd('/');
    private string CswUrl => $"{BaseUrl}/{_wsId}/csw?SERVICE=CSW&REQUEST=GetRecords";

    /// <summary>
    /// Same as CswUrl plus a Q parameter carrying the template id behind a "tpl:" prefix.
    /// </summary>
    private string TemplateCswUrl(CatalogTemplateConfig t)
        => $"{BaseUrl}/{_wsId}/csw?SERVICE=CSW&REQUEST=GetRecords&Q=tpl:{t.Id}";

    private async Task CopyAsync(string url)
    {
        try { await JS.InvokeVoidAsync("msCopyText", url); }
        catch (JSException) { /* panoya yazılamadı — kullanıcı URL'yi zaten görüyor */ }
    }

    /// <summary>
    /// Looked up on every access, so it always follows the current _wsId.
    /// </summary>
    private Workspace? Ws => Catalog.GetWorkspace(_wsId);

    /// <summary>Seçili şablonun kaynak katmanındaki alan adları (Alan/Alt/Koşul için).</summary>
    private List<string> LayerFields
    {
        get
        {
            var ws = Ws;
            var layer = ws?.FindLayer(_edit?.LayerId ?? "");
            // Empty when no template is open or its layer id doesn't resolve; fields with empty
            // names are skipped.
            return layer is null ? [] : layer.Fields
                .Select(f => f.Name).Where(n => !string.IsNullOrEmpty(n)).ToList();
        }
    }

    private void NewTemplate()
    {
        _isNew = true;
        _preview = null; _previewError = null; _filterError = null;
        _edit = new MapSystem.Core.Domain.CatalogTemplateConfig
        {
            Id = "", Title = "",
            Fields = [
                new MapSystem.Core.Domain.CatalogFieldConfig { Name = L["Proje adı"], Role = MapSystem.Core.Domain.CatalogFieldRole.Title },
                new MapSystem.Core.Domain.CatalogFieldConfig { Name = L["Açıklama"], Role = MapSystem.Core.Domain.CatalogFieldRole.Abstract },
            ],
        };
    }

    private void Edit(CatalogTemplateConfig t)
    {
        _isNew = false;
        _preview = null; _previewError = null; _filterError = null;
        // The JSON round trip yields a detached copy, so edits leave the listed template untouched
        // until SaveAsync swaps it in.
        _edit = System.Text.Json.JsonSerializer.Deserialize<CatalogTemplateConfig>(
            System.Text.Json.JsonSerializer.Serialize(t))!;
        // Validates at once so an already invalid filter shows its error when the editor opens.
        ValidateFilter();
    }

    private void ValidateFilter()
    {
        // The parse result is discarded; only the out error message is kept for display.
        _ = StyleFilter.TryParse(_edit?.Filter, out _filterError);
        StateHasChanged();
    }

    private async Task PreviewAsync()
    {
        if (_edit is null || Ws is null || string.IsNullOrWhiteSpace(_edit.LayerId)) return;
        _busy = true; _previewError = null; _preview = null;
        try
        {
            var layer = Ws.FindLayer(_edit.LayerId);
            var store = layer is null ? null : Ws.FindDataStore(layer.DataStoreId);
            if (layer is null || store is null)
            { _previewError = L["Katman/kaynak bulunamadı."]; return; }
            var features = new List<FeatureRecord>();
            // The 50,000 cap is passed to the query and also enforced while reading.
            const int max = 50_000;
            await foreach (var f in Stores.Open(store).QueryAsync(layer,
                new FeatureQuery { OutputSrid = 4326, Limit = max }))
            {
                features.Add(f);
                if (features.Count >= max) break;
            }
            // Build sees every loaded feature, but only the first 10 records are kept for display;
            // with 1,234 records the page holds 10 and a total of 1,234.
            var all = CatalogTemplateService.Build(Ws.Id, _edit, features);
            _previewTotal = all.Count;
            _preview = all.Take(10).ToList();
        }
        catch (Exception ex) { _previewError = L["Önizleme hatası:"] + " " + ex.Message; }
        finally { _busy = false; }
    }

    private async Task SaveAsync()
    {
        if (_edit is null || Ws is null) return;
        // Validation messages reuse the _previewError slot.
        if (string.IsNullOrWhiteSpace(_edit.Id))
        { _previewError = L["Kimlik (slug) gerekli."]; return; }
        if (string.IsNullOrWhiteSpace(_edit.LayerId))
        { _previewError = L["Kaynak katman seçin."]; return; }
        _busy = true;
        try
        {
            _edit.UpdatedUtc = DateTimeOffset.UtcNow;
            var ws = Ws;
            // One lookup serves both as the duplicate check for new ids and as the entry to
            // replace when editing.
            var existing = ws.FindCatalogTemplate(_edit.Id);
            if (_isNew && existing is not null)
            { _previewError = L["Bu kimlik (slug) zaten kullanılıyor."]; return; }
            // Remove then Add replaces the entry, so the edited template moves to the end of the
            // list.
            if (existing is not null) ws.CatalogTemplates.Remove(existing);
            ws.CatalogTemplates.Add(_edit);
            // The whole workspace is written; if this throws, the editor stays open and only _busy
            // resets.
            await Writer.UpsertWorkspaceAsync(ws);
            _edit = null; _preview = null;
        }
        finally { _busy = false; }
    }

    private async Task DeleteAsync(CatalogTemplateConfig t)
    {
        if (Ws is null) return;
        // Removes by reference from the current workspace object, then persists the whole
        // workspace.
        Ws.CatalogTemplates.Remove(t);
        await Writer.UpsertWorkspaceAsync(Ws);
    }
}
