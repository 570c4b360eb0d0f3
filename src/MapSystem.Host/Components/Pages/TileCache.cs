/*
 * Admin page for the Admin and Editor roles, served at /tile-cache. It shows where the tile cache
 * lives and which pyramids each layer has cached. From it a user can seed, reseed or clear
 * pyramids, set a layer's grid sets and cache formats, copy a pyramid to another live node, and
 * export a non-raster layer to a PMTiles archive. All page state lives in private fields. Refresh
 * reloads the storage and pyramid lists from TileCacheAdmin after each action, and BuildRenderTree
 * draws everything from those fields. Two timers keep the view live: one polls seed progress every
 * two seconds until the job completes, the other re-renders every second while any PMTiles export
 * is queued or running; Dispose stops both.
 */
using System.Globalization;
using System.Threading;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MapSystem.Core.Catalog;
using MapSystem.Core.Configuration;
using MapSystem.Core.Domain;
using MapSystem.Orchestrator;
using MapSystem.Orchestrator.Models;
using MapSystem.Ogc;
using MapSystem.Rendering;
using MapSystem.Tiles.Cache;
using MapSystem.Tiles.GridSets;
using MapSystem.Tiles.Seeding;
using Microsoft.Extensions.Options;

namespace MapSystem.Host.Components.Pages;

/// <summary>
/// Tile önbelleği: depolama değerlendirmesi + seed yönetimi.
///
/// <para>Raster önbelleği dosya sistemi piramidi olduğu için "ayrı bir database" gerekmiyor:
/// disk dolarsa önbellek yönetimden silip baştan doldurmak güvenli (ham veri/katalog ayrı).
/// Burada yapılabilen gerçek işlem katman başına listeden <b>seed</b>, tamamını ya da tek
/// piramitlerini temizlemek ve dizinin nereye takıldığını göstermektir.</para>
/// </summary>
[Authorize(Roles = "Admin,Editor")]
[Route("/tile-cache")]
public class TileCache : ComponentBase, IDisposable
{
    /// <summary>
    /// StartSeed rejects any job whose estimated tile count is above this value. The limit is taken
    /// from SeedWorker, so the page check moves whenever that constant changes.
    /// </summary>
    private const long MaxSeedTiles = SeedWorker.MaxTilesPerJob;

    [Inject] private IOptions<OrchestratorOptions> OrchOptions { get; set; } = null!;
    [Inject] private IOptions<MapSystemCoreOptions> CoreOptions { get; set; } = null!;
    [Inject] private PmTilesExportService PmExport { get; set; } = null!;
    /// <summary>
    /// Used only to resolve TilePyramidTransfer on demand. GetService returns null when a type is
    /// not registered, and CopyToNode turns that case into a message instead of failing while the
    /// page is being constructed.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;
    /// <summary>
    /// Supplies the live cluster nodes. These are read once for the copy targets and read again on
    /// every copy, so that each copy uses current addresses.
    /// </summary>
    [Inject] private INodeRegistry Registry { get; set; } = null!;
    [Inject] private ISeedProgressStore SeedProgress { get; set; } = null!;
    [Inject] private ISeedQueue SeedQueue { get; set; } = null!;
    [Inject] private IRasterTileStore RasterStore { get; set; } = null!;
    [Inject] private ITileCache VectorCache { get; set; } = null!;
    /// <summary>
    /// Source of the storage summary and the pyramid list that Refresh reads. Everything the page
    /// shows about cache contents comes from here.
    /// </summary>
    [Inject] private TileCacheAdmin Admin { get; set; } = null!;
    [Inject] private ICatalogWriter Writer { get; set; } = null!;
    [Inject] private ICatalog Catalog { get; set; } = null!;
    [Inject] private Localizer L { get; set; } = null!;

    /// <summary>
    /// Assigned by the first Refresh in OnInitializedAsync. The render still reads it through ?. so
    /// a null value shows empty fields and the "dizin yok" badge instead of throwing.
    /// </summary>
    private CacheStorageInfo _storage = null!;
    /// <summary>
    /// Starts empty so the tile sums and per-workspace filters in the render work before the first
    /// Refresh. It is replaced as a whole on every Refresh.
    /// </summary>
    private IReadOnlyList<CachePyramidInfo> _pyramids = Array.Empty<CachePyramidInfo>();
    /// <summary>
    /// Single banner message shared by every action. Null hides the banner. Actions set it together
    /// with _error, either directly or through Fail.
    /// </summary>
    private string? _message;
    private bool _error;

    // Seed — üç seçim: hangi katman, hangi grid set, hangi format
    private string? _seedKey;                         // "<ws>:<layer>"
    /// <summary>
    /// Holds only until OpenSeed replaces it with the first grid set allowed for the chosen layer.
    /// </summary>
    private string _seedGridSet = GridSetRegistry.Default.Id;
    /// <summary>
    /// Seed zoom range, bound to the number inputs. It is not checked on input; an inverted range
    /// makes Estimate return 0 and makes StartSeed refuse the job.
    /// </summary>
    private int _seedMin;
    private int _seedMax = 12;
    /// <summary>
    /// Format checkboxes of the seed form. They are per-job choices, separate from the layer's
    /// stored CacheFormats that the table row edits.
    /// </summary>
    private bool _fmtPng = true, _fmtJpg, _fmtMvt;
    /// <summary>
    /// Only the exact value "world" forces the full grid extent. Any other value uses the layer
    /// extent whenever SeedBbox accepts it.
    /// </summary>
    private string _seedExtent = "layer";            // "layer" | "world"
    /// <summary>
    /// Formats offered in the "cache format" column. The list is also used as the full set whenever
    /// a layer's CacheFormats is empty, which the page treats as unrestricted.
    /// </summary>
    private static readonly string[] Formats = { "png", "jpg", "pbf" };
    /// <summary>
    /// Latest progress snapshot of the job started from this page. A non-null value keeps the
    /// progress panel visible, even after completion, until another seed replaces it.
    /// </summary>
    private SeedProgress? _job;
    private string _jobLabel = "";
    /// <summary>
    /// Seed progress poll timer. StartPolling replaces it, and it is disposed once the snapshot
    /// reports Completed or the page is disposed.
    /// </summary>
    private System.Threading.Timer? _poll;

    // PMTiles dışa aktarma
    private string _pmLayer = "";                     // "<ws>:<layer>"
    private int _pmMin;
    private int _pmMax = 14;
    private string? _pmMsg;
    private bool _pmErr;
    /// <summary>
    /// Re-render timer for PMTiles exports, replaced on each export start.
    /// </summary>
    private System.Threading.Timer? _pmPoll;

    /// <summary>
    /// Ids of the other live nodes that publish an address. When the list is empty, no copy
    /// selector is rendered next to any pyramid.
    /// </summary>
    private List<string> _otherNodes = new();
    /// <summary>
    /// Id of the single expanded workspace panel, or null when all are collapsed. Only one can be
    /// open at a time.
    /// </summary>
    private string? _openWorkspace;

    private string CopyHint => L["Bu piramidi başka bir node üzerine kopyala"];

    /// <summary>
    /// Refresh runs synchronously first, so storage data is present for the render Blazor performs
    /// while the node lookup is still awaited. The copy selectors appear only after LoadNodesAsync
    /// finishes and the component renders again.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Refresh();
        await LoadNodesAsync();
    }

    /// <summary>Canlı kümenin <b>diğer</b> node'ları — piramit kopyalama hedefi olanlar.
    /// Sadece adres yayınlayanlar: hedefin dış HTTP adresine ihtiyaç var.</summary>
    private async Task LoadNodesAsync()
    {
        // Any registry failure is swallowed and leaves an empty list. The page still loads and
        // only the copy-to-node feature is hidden.
        try
        {
            // This node's own id comes from the core options. CopyToNode instead uses the
            // orchestrator's NodeAddress for this node's address.
            string self = CoreOptions.Value.NodeId;
            var nodes = await Registry.GetLiveNodesAsync();
            // Keeps nodes whose id differs from ours case-insensitively and that have a non-blank
            // BaseAddress. For example, live nodes A (self), B (with address) and C (no address)
            // yield [B].
            _otherNodes = nodes
                .Where(n => !string.Equals(n.NodeId, self, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(n.BaseAddress))
                .Select(n => n.NodeId)
                .ToList();
        }
        catch
        {
            _otherNodes = new();
        }
    }

    /// <summary>
    /// Runs when a node is picked in a pyramid's copy selector. Live nodes are queried again
    /// instead of reusing _otherNodes, so a node that has left the cluster since load ends up in
    /// the address error branch.
    /// </summary>
    private async Task CopyToNode(CachePyramidInfo p, string? targetNodeId)
    {
        // The placeholder option has an empty value. Selecting it fires onchange with an empty
        // string, which does nothing here.
        if (string.IsNullOrWhiteSpace(targetNodeId)) return;
        // Clears the previous banner so an earlier result is not shown while the push is being
        // awaited.
        _message = null;

        var nodes = await Registry.GetLiveNodesAsync();
        var target = nodes.FirstOrDefault(n =>
            string.Equals(n.NodeId, targetNodeId, StringComparison.OrdinalIgnoreCase));
        var self = OrchOptions.Value.NodeAddress;

        // Both ends need a usable address: the target's published BaseAddress and this node's
        // configured NodeAddress. If either is missing, the transfer is not attempted.
        if (string.IsNullOrEmpty(target?.BaseAddress) || string.IsNullOrWhiteSpace(self))
        {
            _error = true;
            _message = L["Hedef node adres yayınlamıyor ya da bu node'un adresi tanımlı değil."];
            return;
        }

        // Transfer support is optional. When it is not registered, the user gets an explanatory
        // message instead of an exception.
        if (Services.GetService(typeof(TilePyramidTransfer)) is not TilePyramidTransfer transfer)
        {
            _error = true;
            _message = L["Bu kurulumda node'lar arası transfer etkin değil."];
            return;
        }

        // A pyramid is identified by workspace, layer, grid set, format and style. All five are
        // passed so exactly the listed pyramid is addressed. The target is non-null here because
        // the earlier check returned when its address was empty.
        var ok = await transfer.PushAsync(target!.BaseAddress!, self,
            new PyramidRef(p.WorkspaceId, p.LayerId, p.GridSet, p.Format, p.StyleId));

        // A false result from PushAsync becomes an error banner naming the target node; true shows
        // the pyramid triple and the target.
        _error = !ok;
        _message = ok
            ? $"{p.LayerId} · {p.GridSet} · {p.Format} → {targetNodeId} ({L["kopyalandı"]})"
            : $"{targetNodeId}: {L["piramit çekilemedi"]}";
    }

    /// <summary>
    /// Clicking the open workspace collapses it, and clicking another one switches to it. The seed
    /// form is always closed because its row may belong to the workspace that is being hidden.
    /// </summary>
    private void ToggleWorkspace(string wsId)
    {
        _openWorkspace = _openWorkspace == wsId ? null : wsId;
        _seedKey = null;
    }

    /// <summary>
    /// Reloads both cache views from TileCacheAdmin. It is called at startup, by the Yenile button,
    /// after truncates and grid-set saves, and on every seed poll tick, so sizes and counts grow
    /// while a seed runs.
    /// </summary>
    private void Refresh()
    {
        _storage = Admin.Storage();
        _pyramids = Admin.Pyramids();
    }

    /// <summary>
    /// Opens the seed form for one layer and fills it from that layer's configuration. Any earlier
    /// form or banner is replaced.
    /// </summary>
    private void OpenSeed(string wsId, LayerConfig l)
    {
        _openWorkspace = wsId;
        _seedKey = wsId + ":" + l.Id;
        // The first grid set that GridSetRegistry allows for the layer becomes the default choice
        // in the form's select.
        _seedGridSet = GridSetRegistry.ForLayer(l.GridSetIds).First().Id;
        _seedMin = l.MinZoom;
        // Max zoom defaults to 12, but stays within the layer's range. MinZoom 3, MaxZoom 18 gives
        // 12; MinZoom 14, MaxZoom 20 gives 14; MinZoom 0, MaxZoom 8 gives 8.
        _seedMax = Math.Min(l.MaxZoom, Math.Max(l.MinZoom, 12));
        var fmts = l.CacheFormats;
        // An empty CacheFormats list preselects png only, not every format. Otherwise each box
        // mirrors the layer's list, ignoring case.
        _fmtPng = fmts.Count == 0 || fmts.Contains("png", StringComparer.OrdinalIgnoreCase);
        _fmtJpg = fmts.Contains("jpg", StringComparer.OrdinalIgnoreCase);
        _fmtMvt = fmts.Contains("pbf", StringComparer.OrdinalIgnoreCase);
        // If the layer lists none of png, jpg or pbf, png is checked so the form never opens with
        // zero formats.
        if (!_fmtPng && !_fmtJpg && !_fmtMvt) _fmtPng = true;
        _message = null;
    }

    /// <summary>Seed alanı: katman yayılımı (geçerli ve EPSG:4326 ise) ya da dünya.</summary>
    private BoundingBox SeedBbox(LayerConfig l) =>
        _seedExtent != "world" && l.Extent is { } e && e.IsValid && e.Srid == 4326
            ? e : BoundingBox.World;

    /// <summary>
    /// Estimated job size is the tile count over SeedBbox for the zoom range, multiplied by the
    /// number of selected formats. For example, 1,365 tiles with png and jpg gives 2,730. No
    /// selected format or an inverted range returns 0 without calling CountTiles. The form shows
    /// this value live, and StartSeed compares it against MaxSeedTiles.
    /// </summary>
    private long Estimate(LayerConfig l)
    {
        int fc = SeedFormats().Count;
        if (fc == 0 || _seedMax < _seedMin) return 0;
        var gs = GridSetRegistry.Resolve(_seedGridSet);
        return SeedWorker.CountTiles(SeedBbox(l), _seedMin, _seedMax, gs) * fc;
    }

    /// <summary>
    /// Builds the job's format list in a fixed order: png, jpg, then "mvt" for the pbf checkbox.
    /// Its count is also the multiplier in Estimate and in the per-level table.
    /// </summary>
    private List<string> SeedFormats()
    {
        var f = new List<string>();
        if (_fmtPng) f.Add("png");
        if (_fmtJpg) f.Add("jpg");
        if (_fmtMvt) f.Add("mvt");
        return f;
    }

    /// <summary>
    /// Checks run in this order: at least one format, then a valid zoom range, then the size cap.
    /// Only when all pass is anything written to the progress store or the queue. reseed sets
    /// Truncate on the job.
    /// </summary>
    private async Task StartSeed(string wsId, LayerConfig l, bool reseed)
    {
        var formats = SeedFormats();
        if (formats.Count == 0) { Fail(L["En az bir format seçin."]); return; }
        if (_seedMax < _seedMin) { Fail(L["Max zoom, min zoom'dan küçük olamaz."]); return; }
        long estimated = Estimate(l);
        if (estimated > MaxSeedTiles)
        {
            // The message shows both numbers with thousands separators, so the user can see how
            // far the job is over the cap.
            Fail($"{L["İş çok büyük:"]} {estimated:N0} > {MaxSeedTiles:N0}. " +
                 L["Zoom aralığını veya format sayısını daraltın."]);
            return;
        }
        var job = new SeedJob
        {
            WorkspaceId = wsId,
            LayerId = l.Id,
            MinZoom = _seedMin,
            MaxZoom = _seedMax,
            Bbox = SeedBbox(l),
            GridSetId = GridSetRegistry.Resolve(_seedGridSet).Id,
            Formats = formats,
            StyleId = l.DefaultStyleId,   // piramit (ws,katman,stil,gridset,format) biriminde
            Truncate = reseed,            // önce sil, sonra yeniden üret — bozuk piramidi düzeltmek için
        };
        // An initial 0/estimated snapshot is written before the job is queued. The store therefore
        // already has an entry for this job id when the first poll runs, one second later.
        await SeedProgress.ReportAsync(new SeedProgress(job.JobId, 0, estimated, false));
        await SeedQueue.EnqueueAsync(job);

        // Label for the progress panel, for example "ws:roads · EPSG_3857 · png/mvt · z0-12". It
        // is captured now because the form fields can change afterwards.
        _jobLabel = $"{wsId}:{l.Id} · {job.GridSetId} · {string.Join("/", formats)} · z{_seedMin}-{_seedMax}";
        // Local copy of the initial snapshot, so the progress panel appears at once without
        // waiting for the first poll.
        _job = new SeedProgress(job.JobId, 0, estimated, false);
        _message = reseed ? L["Reseed başlatıldı (önce temizlenecek)."] : L["Seed başlatıldı."];
        _error = false;
        // Closes the seed form. Progress is then followed only in the job panel.
        _seedKey = null;
        StartPolling(job.JobId);
    }

    /// <summary>
    /// Only one seed job is tracked at a time: an existing timer is disposed first, so starting a
    /// second seed stops updates for the first. The timer first fires after one second and then
    /// every two seconds.
    /// </summary>
    private void StartPolling(string jobId)
    {
        _poll?.Dispose();
        // The callback runs on a timer thread, so state changes and the re-render are sent through
        // InvokeAsync onto the component's dispatcher.
        _poll = new System.Threading.Timer(async _ =>
        {
            var snap = await SeedProgress.GetAsync(jobId);
            await InvokeAsync(() =>
            {
                // A null snapshot keeps the last known progress, and polling goes on.
                if (snap is not null) _job = snap;
                Refresh();
                StateHasChanged();
                // Polling stops once the store reports the job as completed. The final snapshot
                // stays on screen.
                if (snap is not null && snap.Completed)
                {
                    _poll?.Dispose();
                    _poll = null;
                }
            });
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Clears every cached tile for the layer in both stores: the vector cache and all raster grid
    /// sets and formats. Refresh then shows the emptied pyramids.
    /// </summary>
    private async Task Truncate(string wsId, string layerId)
    {
        await VectorCache.InvalidateLayerAsync(wsId, layerId);
        RasterStore.InvalidateLayer(wsId, layerId);
        Refresh();
        _message = $"{wsId}:{layerId} {L["önbelleği tamamen temizlendi."]}";
        _error = false;
    }

    /// <summary>
    /// Clears the one pyramid the button belongs to. Raster pyramids are narrowed to their grid set
    /// and format. For "pbf" the vector cache is called with only workspace and layer.
    /// </summary>
    private async Task TruncateOne(string wsId, string layerId, CachePyramidInfo p)
    {
        if (p.Format == "pbf")
            await VectorCache.InvalidateLayerAsync(wsId, layerId);
        else
            RasterStore.InvalidateLayer(wsId, layerId, p.GridSet, p.Format);   // tek grid set + format
        Refresh();
        _message = $"{wsId}:{layerId} · {GridLabel(p.GridSet)} · {p.Format} {L["temizlendi."]}";
        _error = false;
    }

    /// <summary>
    /// An empty selection is refused before anything changes. Otherwise the shared LayerConfig
    /// instance is changed in place, its UpdatedUtc is stamped, and it is written through the
    /// catalog writer.
    /// </summary>
    private async Task SaveGridSets(string wsId, LayerConfig l, List<string> sets)
    {
        if (sets.Count == 0)
        {
            Fail(L["En az bir grid set seçili kalmalı."]);
            return;
        }
        l.GridSetIds = sets;
        l.UpdatedUtc = DateTimeOffset.UtcNow;
        await Writer.UpsertLayerAsync(wsId, l);
        Refresh();
        _message = $"{wsId}:{l.Id} {L["grid setleri:"]} {string.Join(", ", sets)}";
        _error = false;
    }

    private async Task ToggleFormat(string wsId, LayerConfig l, string format, bool on)
    {
        // An empty stored list means "all formats", so it is first expanded to png, jpg and pbf.
        // For example, with an empty list, unchecking jpg saves [png, pbf]. The working list is a
        // copy, so the layer is untouched if the change is refused.
        var current = l.CacheFormats.Count == 0 ? Formats.ToList() : l.CacheFormats.ToList();
        // Checking a format that is already present adds no duplicate. Unchecking removes every
        // case-insensitive match.
        if (on && !current.Contains(format, StringComparer.OrdinalIgnoreCase)) current.Add(format);
        else if (!on) current.RemoveAll(f => string.Equals(f, format, StringComparison.OrdinalIgnoreCase));

        // Removing the last remaining format is refused, and nothing is saved.
        if (current.Count == 0)
        {
            Fail(L["En az bir format önbelleklenmeli."]);
            return;
        }
        l.CacheFormats = current;
        l.UpdatedUtc = DateTimeOffset.UtcNow;
        await Writer.UpsertLayerAsync(wsId, l);
        _message = $"{wsId}:{l.Id} {L["önbellek formatları:"]} {string.Join(", ", current)}";
        _error = false;
    }

    /// <summary>
    /// Shared error path: sets the banner text and switches it to the error style.
    /// </summary>
    private void Fail(string msg)
    {
        _message = msg;
        _error = true;
    }

    /// <summary>
    /// Shows grid set ids with an "EPSG_" prefix, ignoring case, in colon form. For example,
    /// "EPSG_4326" becomes "EPSG:4326"; other ids are returned unchanged.
    /// </summary>
    private static string GridLabel(string gridSet) =>
        gridSet.StartsWith("EPSG_", StringComparison.OrdinalIgnoreCase) ? "EPSG:" + gridSet[5..] : gridSet;

    /// <summary>
    /// Matches pyramid workspace and layer ids against catalog ids after both are reduced by Slug
    /// and compared case-insensitively. For example, "My Layer" matches "my_layer".
    /// </summary>
    private static bool Eq(string a, string b) =>
        string.Equals(Slug(a), Slug(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps letters, digits, '-' and '_', and replaces every other character with '_', so the
    /// length is preserved. For example, "a.b c" becomes "a_b_c".
    /// </summary>
    private static string Slug(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var c in s)
            sb.Append(char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_');
        return sb.ToString();
    }

    /// <summary>
    /// Formats byte counts with 1024-based units in the current culture. GB and MB get one decimal
    /// place, KB none, and values below 1024 are shown in raw bytes. For example, 2048 gives "2 KB"
    /// and 5,368,709,120 gives "5.0 GB".
    /// </summary>
    private static string Mb(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / 1024.0 / 1024 / 1024:N1} GB",
        >= 1024L * 1024 => $"{bytes / 1024.0 / 1024:N1} MB",
        >= 1024 => $"{bytes / 1024.0:N0} KB",
        _ => $"{bytes} B",
    };

    private void StartPmExport()
    {
        // Splits at the first colon only, so a layer id that contains ':' stays whole. A value
        // without any colon returns silently.
        var parts = _pmLayer.Split(':', 2);
        if (parts.Length != 2) return;
        // Start returns either a job or an error text. A null job shows the error, and otherwise
        // the banner shows the job's planned tile total.
        var (job, err) = PmExport.Start(parts[0], parts[1], _pmMin, _pmMax);
        _pmErr = job is null;
        _pmMsg = job is null ? err : $"{L["Başladı"]}: {job.Total:N0} {L["karo"]}";
        _pmPoll?.Dispose();
        // Re-renders every second, so job progress and states stay current. Disposal waits until
        // no export in the service's list is queued or running, not just this one.
        _pmPoll = new System.Threading.Timer(async _ =>
        {
            await InvokeAsync(StateHasChanged);
            if (!PmExport.Jobs.Any(j => j.State is "queued" or "running"))
                _pmPoll?.Dispose();
        }, null, 1000, 1000);
    }

    /// <summary>
    /// Draws the page from fields in a fixed order: storage panel, cache-move instructions, banner,
    /// seed job panel, workspace accordions, then the PMTiles panel and an inline style block. Each
    /// sequence number stays tied to its source position, and elements inside loops reuse the same
    /// numbers on every iteration, which Blazor's diff expects.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h1");
        builder.AddAttribute(1, "class", "ms-page-title");
        builder.AddContent(2, L["Tile Önbelleği"]);
        builder.CloseElement();
        builder.AddMarkupContent(3, "\n\n");

        // Depolama
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ms-panel");
        builder.AddAttribute(6, "style", "margin-bottom:16px");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "ms-panel-head");
        builder.OpenElement(9, "strong");
        builder.AddContent(10, L["Depolama"]);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n        ");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "ms-btn ms-btn-sm");
        // Yenile re-reads storage and pyramids without reloading the page.
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
        builder.AddContent(15, L["Yenile"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n    ");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "ms-grid-2");

        builder.OpenElement(19, "div");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "ms-kv");
        builder.OpenElement(22, "span");
        builder.AddContent(23, L["Önbellek dizini"]);
        builder.CloseElement();
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "ms-mono");
        // Directory and provider are read through ?. so a missing storage object renders empty
        // cells.
        builder.AddContent(26, _storage?.Directory);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n            ");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "ms-kv");
        builder.OpenElement(30, "span");
        builder.AddContent(31, L["Sağlayıcı"]);
        builder.CloseElement();
        builder.OpenElement(32, "span");
        builder.AddAttribute(33, "class", "ms-mono");
        builder.AddContent(34, _storage?.Provider);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n            ");
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "ms-kv");
        builder.OpenElement(38, "span");
        builder.AddContent(39, L["Durum"]);
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n                ");
        builder.OpenElement(41, "span");
        // Three badge states: existing and writable; existing but not writable; anything else,
        // including a null _storage, shows "dizin yok".
        if (_storage is { Exists: true, Writable: true })
        {
            builder.OpenElement(42, "span");
            builder.AddAttribute(43, "class", "ms-badge ms-badge-ok");
            builder.AddContent(44, L["yazılabilir"]);
            builder.CloseElement();
        }
        else if (_storage is { Exists: true })
        {
            builder.OpenElement(45, "span");
            builder.AddAttribute(46, "class", "ms-badge ms-badge-warn");
            builder.AddContent(47, L["yazma izni yok"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "ms-badge ms-badge-warn");
            builder.AddContent(50, L["dizin yok"]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(51, "\n        ");

        builder.OpenElement(52, "div");
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "ms-kv");
        builder.OpenElement(55, "span");
        builder.AddContent(56, L["Disk toplam"]);
        builder.CloseElement();
        builder.OpenElement(57, "span");
        // A missing storage object shows as "0 B" through the ?? 0 fallback.
        builder.AddContent(58, Mb(_storage?.TotalBytes ?? 0));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n            ");
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "ms-kv");
        builder.OpenElement(62, "span");
        builder.AddContent(63, L["Boş alan"]);
        builder.CloseElement();
        builder.OpenElement(64, "span");
        builder.AddContent(65, Mb(_storage?.FreeBytes ?? 0));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n            ");
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "ms-kv");
        builder.OpenElement(69, "span");
        builder.AddContent(70, L["Önbelleğin kullandığı"]);
        builder.CloseElement();
        builder.OpenElement(71, "span");
        builder.AddContent(72, Mb(_storage?.UsedByCacheBytes ?? 0));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(73, "\n            ");
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "ms-kv");
        builder.OpenElement(76, "span");
        builder.AddContent(77, L["Toplam tile"]);
        builder.CloseElement();
        builder.OpenElement(78, "span");
        // The total counts tiles across every listed pyramid, not only those of visible
        // workspaces.
        builder.AddContent(79, _pyramids.Sum(p => p.TileCount).ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(80, "\n    ");

        // Collapsible block of static instructions for moving the cache to another disk.
        // Translated captions are interleaved with fixed command text.
        builder.OpenElement(81, "details");
        builder.AddAttribute(82, "style", "margin-top:10px");
        builder.OpenElement(83, "summary");
        builder.AddAttribute(84, "class", "ms-muted");
        builder.AddContent(85, L["Önbelleği ayrı bir diske taşımak"]);
        builder.CloseElement();
        builder.AddMarkupContent(86, "\n        ");
        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "ms-mono");
        builder.AddAttribute(89, "style", "font-size:12px;white-space:pre-wrap;margin-top:8px");
        builder.AddContent(90, L["Linux — 2. diski /data olarak bağlayıp önbelleği oraya alma:"]);
        builder.AddMarkupContent(91, "\n  sudo mkfs.ext4 /dev/sdb                       # ");
        builder.AddContent(92, L["yeni disk (dikkat: veriyi siler)"]);
        builder.AddMarkupContent(93, "\n  sudo mkdir -p /data && sudo mount /dev/sdb /data\n  echo '/dev/sdb /data ext4 defaults 0 2' | sudo tee -a /etc/fstab\n  sudo mkdir -p /data/tile-cache\n  sudo chown -R mapsystem:mapsystem /data/tile-cache\n  # appsettings.json:  \"MapSystem\": { \"Tiles\": { \"CacheDirectory\": \"/data/tile-cache\" } }\n  # ");
        builder.AddContent(94, L["veya ortam değişkeni:"]);
        builder.AddMarkupContent(95, " MapSystem__Tiles__CacheDirectory=/data/tile-cache\n  sudo systemctl restart mapsystem\n\n");
        builder.AddContent(96, L["Windows:"]);
        builder.AddMarkupContent(97, "\n  MapSystem__Tiles__CacheDirectory=D:\\MapSystem\\tile-cache\n        ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The banner is shown whenever a message exists, in the error or the ok style depending on
        // _error.
        if (_message != null)
        {
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "ms-alert " + (_error ? "ms-alert-error" : "ms-alert-ok"));
            builder.AddAttribute(100, "style", "margin-bottom:12px");
            builder.AddContent(101, _message);
            builder.CloseElement();
        }

        // Çalışan seed işi
        if (_job != null)
        {
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "ms-panel");
            builder.AddAttribute(104, "style", "margin-bottom:16px");
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "ms-panel-head");
            builder.OpenElement(107, "strong");
            builder.AddContent(108, L["Seed işi"]);
            builder.AddMarkupContent(109, " — ");
            builder.AddContent(110, _jobLabel);
            builder.CloseElement();
            builder.AddMarkupContent(111, "\n            ");
            builder.OpenElement(112, "span");
            builder.AddAttribute(113, "class", "ms-mono ms-muted");
            builder.AddContent(114, _job.Done.ToString("N0"));
            builder.AddContent(115, " / ");
            builder.AddContent(116, _job.Total.ToString("N0"));
            builder.AddContent(117, " (%");
            builder.AddContent(118, _job.Percent);
            builder.AddContent(119, ")");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(120, "\n        ");
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "ms-progress");
            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "ms-progress-bar");
            // Invariant culture keeps a dot as the decimal separator, so the CSS width stays valid
            // in cultures that write 12,5.
            builder.AddAttribute(125, "style", "width:" + _job.Percent.ToString(CultureInfo.InvariantCulture) + "%");
            builder.CloseElement();
            builder.CloseElement();
            if (_job.Completed)
            {
                builder.OpenElement(126, "div");
                builder.AddAttribute(127, "class", "ms-muted");
                builder.AddAttribute(128, "style", "margin-top:6px");
                // A completed job shows either plain completion text or "Bitti —" followed by the
                // job's error.
                builder.AddContent(129, _job.Error == null ? L["Tamamlandı."] : L["Bitti —"] + " " + _job.Error);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Çalışma alanları
        foreach (var ws in Catalog.Workspaces)
        {
            // Stopped layers are left out. A workspace whose layers are all stopped is skipped
            // entirely, header included.
            var layers = ws.Layers.Where(l => l.Status != LayerStatus.Stopped).ToList();
            if (layers.Count == 0) continue;

            bool open = _openWorkspace == ws.Id;
            // Pyramids are matched to the workspace with Eq, so the header can show the tile count
            // and size of the whole workspace.
            var wsPyramids = _pyramids.Where(p => Eq(p.WorkspaceId, ws.Id)).ToList();

            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "ms-panel ms-ws-acc");
            builder.AddAttribute(132, "style", "margin-bottom:12px");
            builder.OpenElement(133, "button");
            builder.AddAttribute(134, "type", "button");
            builder.AddAttribute(135, "class", "ms-ws-head");
            // The foreach variable is a fresh capture on each iteration, so each header button
            // toggles its own workspace.
            builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleWorkspace(ws.Id)));
            builder.OpenElement(137, "span");
            builder.AddAttribute(138, "class", "ms-ws-caret");
            builder.AddContent(139, open ? "▾" : "▸");
            builder.CloseElement();
            builder.AddMarkupContent(140, "\n            ");
            builder.OpenElement(141, "strong");
            builder.AddContent(142, ws.Id);
            builder.CloseElement();
            builder.AddMarkupContent(143, "\n            ");
            builder.OpenElement(144, "span");
            builder.AddAttribute(145, "class", "ms-muted");
            builder.AddContent(146, layers.Count);
            builder.AddContent(147, " ");
            builder.AddContent(148, L["katman"]);
            builder.CloseElement();
            if (wsPyramids.Count > 0)
            {
                builder.OpenElement(149, "span");
                builder.AddAttribute(150, "class", "ms-muted");
                builder.AddMarkupContent(151, "· ");
                builder.AddContent(152, wsPyramids.Sum(p => p.TileCount).ToString("N0"));
                builder.AddContent(153, " ");
                builder.AddContent(154, L["Tile"]);
                builder.AddMarkupContent(155, " · ");
                builder.AddContent(156, Mb(wsPyramids.Sum(p => p.SizeBytes)));
                builder.CloseElement();
            }
            builder.CloseElement();

            // The layer table is built only for the expanded workspace, so collapsed workspaces
            // cost no per-layer work.
            if (open)
            {
                builder.OpenElement(157, "table");
                builder.AddAttribute(158, "class", "ms-table ms-cache-table");
                builder.OpenElement(159, "thead");
                builder.OpenElement(160, "tr");
                builder.OpenElement(161, "th");
                builder.AddAttribute(162, "style", "width:15%");
                builder.AddContent(163, L["Katman"]);
                builder.CloseElement();
                builder.AddMarkupContent(164, "\n                    ");
                builder.OpenElement(165, "th");
                builder.AddAttribute(166, "style", "width:24%");
                builder.AddContent(167, L["Grid set (EPSG)"]);
                builder.CloseElement();
                builder.AddMarkupContent(168, "\n                    ");
                builder.OpenElement(169, "th");
                builder.AddAttribute(170, "style", "width:12%");
                builder.AddContent(171, L["Önbelleklenecek format"]);
                builder.CloseElement();
                builder.AddMarkupContent(172, "\n                    ");
                builder.OpenElement(173, "th");
                builder.AddAttribute(174, "class", "ms-col-pyramids");
                builder.AddContent(175, L["Önbellekteki piramitler"]);
                builder.CloseElement();
                builder.AddMarkupContent(176, "\n                    ");
                builder.OpenElement(177, "th");
                builder.AddAttribute(178, "style", "width:1%");
                builder.AddContent(179, L["İşlemler"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(180, "\n            ");
                builder.OpenElement(181, "tbody");

                foreach (var l in layers)
                {
                    // Row key in the same "ws:layer" form that OpenSeed stores in _seedKey. The
                    // seed form row below is drawn only when they match.
                    string key = ws.Id + ":" + l.Id;
                    var layerPyramids = _pyramids.Where(p => Eq(p.WorkspaceId, ws.Id) && Eq(p.LayerId, l.Id)).ToList();
                    // Grid set ids currently allowed for the layer. They seed the GridSetSelect
                    // child component.
                    var gridSets = GridSetRegistry.ForLayer(l.GridSetIds).Select(g => g.Id).ToList();

                    builder.OpenElement(182, "tr");

                    // Katman
                    builder.OpenElement(183, "td");
                    builder.OpenElement(184, "div");
                    builder.AddAttribute(185, "class", "ms-mono");
                    builder.AddContent(186, l.Id);
                    builder.CloseElement();
                    builder.AddMarkupContent(187, "\n                        ");
                    builder.OpenElement(188, "div");
                    builder.AddAttribute(189, "class", "ms-muted");
                    builder.AddAttribute(190, "style", "font-size:12px");
                    builder.AddContent(191, L["katman"]);
                    builder.AddContent(192, " z");
                    builder.AddContent(193, l.MinZoom);
                    builder.AddMarkupContent(194, "–z");
                    builder.AddContent(195, l.MaxZoom);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(196, "\n                    ");

                    // Grid set
                    builder.OpenElement(197, "td");
                    builder.OpenComponent<GridSetSelect>(198);
                    builder.AddComponentParameter(199, "Selected", gridSets);
                    // Every change in the child component is saved at once through SaveGridSets.
                    // There is no separate save button.
                    builder.AddComponentParameter(200, "SelectedChanged",
                        EventCallback.Factory.Create<List<string>>(this, sets => SaveGridSets(ws.Id, l, sets)));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(201, "\n                    ");

                    // Önbelleklenecek formatlar
                    builder.OpenElement(202, "td");
                    foreach (var f in Formats)
                    {
                        // With an empty CacheFormats list, every box is shown checked, matching
                        // the "all formats" meaning ToggleFormat uses.
                        bool isOn = l.CacheFormats.Count == 0 || l.CacheFormats.Contains(f, StringComparer.OrdinalIgnoreCase);
                        builder.OpenElement(203, "label");
                        builder.AddAttribute(204, "class", "ms-check");
                        builder.OpenElement(205, "input");
                        builder.AddAttribute(206, "type", "checkbox");
                        builder.AddAttribute(207, "checked", isOn);
                        builder.AddAttribute(208, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                            e => ToggleFormat(ws.Id, l, f, (bool?)e.Value ?? false)));
                        builder.CloseElement();
                        builder.AddMarkupContent(209, "\n                                ");
                        builder.OpenElement(210, "span");
                        builder.AddAttribute(211, "class", "ms-mono");
                        builder.AddContent(212, f);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    // The "hepsi (kısıtsız)" note appears only while no format list has been
                    // stored for the layer.
                    if (l.CacheFormats.Count == 0)
                    {
                        builder.OpenElement(213, "div");
                        builder.AddAttribute(214, "class", "ms-muted");
                        builder.AddAttribute(215, "style", "font-size:11px");
                        builder.AddContent(216, L["hepsi (kısıtsız)"]);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(217, "\n                    ");

                    // Önbellekteki piramitler
                    builder.OpenElement(218, "td");
                    // A layer with no matching pyramid shows "boş" instead of rows.
                    if (layerPyramids.Count == 0)
                    {
                        builder.OpenElement(219, "span");
                        builder.AddAttribute(220, "class", "ms-muted");
                        builder.AddContent(221, L["boş"]);
                        builder.CloseElement();
                    }
                    else
                    {
                        foreach (var p in layerPyramids)
                        {
                            builder.OpenElement(222, "div");
                            builder.AddAttribute(223, "class", "ms-pyr");
                            builder.OpenElement(224, "span");
                            builder.AddAttribute(225, "class", "ms-badge");
                            builder.AddContent(226, p.Format);
                            builder.CloseElement();
                            builder.AddMarkupContent(227, "\n                                    ");
                            builder.OpenElement(228, "span");
                            builder.AddAttribute(229, "class", "ms-mono");
                            builder.AddContent(230, GridLabel(p.GridSet));
                            builder.CloseElement();
                            builder.AddMarkupContent(231, "\n                                    ");
                            builder.OpenElement(232, "span");
                            builder.AddAttribute(233, "class", "ms-muted");
                            builder.AddContent(234, p.ZoomRange);
                            builder.CloseElement();
                            builder.AddMarkupContent(235, "\n                                    ");
                            builder.OpenElement(236, "span");
                            builder.AddAttribute(237, "class", "ms-pyr-num");
                            builder.AddContent(238, p.TileCount.ToString("N0"));
                            builder.AddContent(239, " ");
                            builder.AddContent(240, L["Tile"]);
                            builder.CloseElement();
                            builder.AddMarkupContent(241, "\n                                    ");
                            builder.OpenElement(242, "span");
                            builder.AddAttribute(243, "class", "ms-pyr-num");
                            builder.AddContent(244, Mb(p.SizeBytes));
                            builder.CloseElement();
                            builder.AddMarkupContent(245, "\n                                    ");
                            builder.OpenElement(246, "span");
                            builder.AddAttribute(247, "class", "ms-pyr-actions");
                            // The clear, copy and level controls are offered only for pyramids
                            // that hold at least one tile.
                            if (p.TileCount > 0)
                            {
                                builder.OpenElement(248, "button");
                                builder.AddAttribute(249, "class", "ms-btn ms-btn-sm ms-btn-danger");
                                builder.AddAttribute(250, "title", L["Sadece bu piramidi temizle"]);
                                builder.AddAttribute(251, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TruncateOne(ws.Id, l.Id, p)));
                                builder.AddContent(252, L["temizle"]);
                                builder.CloseElement();
                                if (_otherNodes.Count > 0)
                                {
                                    builder.OpenElement(253, "select");
                                    builder.AddAttribute(254, "class", "ms-input ms-input-sm");
                                    // The selected option's value is the target node id. The
                                    // placeholder's empty value is ignored by CopyToNode.
                                    builder.AddAttribute(255, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => CopyToNode(p, e.Value?.ToString())));
                                    builder.AddAttribute(256, "title", CopyHint);
                                    builder.OpenElement(257, "option");
                                    builder.AddAttribute(258, "value");
                                    builder.AddContent(259, L["node'a kopyala…"]);
                                    builder.CloseElement();
                                    foreach (var node in _otherNodes)
                                    {
                                        builder.OpenElement(260, "option");
                                        builder.AddAttribute(261, "value", node);
                                        builder.AddContent(262, node);
                                        builder.CloseElement();
                                    }
                                    builder.CloseElement();
                                }
                                builder.OpenElement(263, "details");
                                builder.AddAttribute(264, "style", "display:inline");
                                builder.OpenElement(265, "summary");
                                builder.AddAttribute(266, "class", "ms-muted");
                                builder.AddAttribute(267, "style", "display:inline;cursor:pointer");
                                builder.AddContent(268, L["seviyeler"]);
                                builder.CloseElement();
                                builder.AddMarkupContent(269, "\n                                            ");
                                builder.OpenElement(270, "span");
                                builder.AddAttribute(271, "class", "ms-mono ms-muted");
                                builder.AddAttribute(272, "style", "font-size:11px");
                                // Per-zoom tile counts of the cached pyramid, written as
                                // "z<level>:<count>" pairs separated by two spaces.
                                builder.AddContent(273, string.Join("  ", p.Levels.Select(kv => $"z{kv.Key}:{kv.Value}")));
                                builder.CloseElement();
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(274, "\n                    ");

                    // İşlemler
                    builder.OpenElement(275, "td");
                    builder.AddAttribute(276, "style", "vertical-align:top");
                    builder.OpenElement(277, "div");
                    builder.AddAttribute(278, "class", "ms-row-actions");
                    builder.OpenElement(279, "button");
                    builder.AddAttribute(280, "class", "ms-btn ms-btn-sm");
                    // Opens the seed form for this row and fills it from the layer's settings.
                    builder.AddAttribute(281, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenSeed(ws.Id, l)));
                    builder.AddMarkupContent(282, "Seed…");
                    builder.CloseElement();
                    builder.AddMarkupContent(283, "\n                        ");
                    builder.OpenElement(284, "button");
                    builder.AddAttribute(285, "class", "ms-btn ms-btn-sm ms-btn-danger");
                    // Clears the layer from both caches at once, with no confirmation step.
                    builder.AddAttribute(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Truncate(ws.Id, l.Id)));
                    builder.AddContent(287, L["Tümünü temizle"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    // Seed formu
                    if (_seedKey == key)
                    {
                        builder.OpenElement(288, "tr");
                        builder.OpenElement(289, "td");
                        builder.AddAttribute(290, "colspan", "5");
                        builder.AddAttribute(291, "style", "background:var(--ms-surface-2)");
                        builder.OpenElement(292, "div");
                        builder.AddAttribute(293, "class", "ms-seed-form");

                        builder.OpenElement(294, "label");
                        builder.AddAttribute(295, "class", "ms-field");
                        builder.OpenElement(296, "span");
                        builder.AddContent(297, L["Grid set"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(298, "\n                                    ");
                        builder.OpenElement(299, "select");
                        builder.AddAttribute(300, "class", "ms-input");
                        builder.AddAttribute(301, "value", BindConverter.FormatValue(_seedGridSet));
                        // Two-way binding: the binder writes the chosen id back into _seedGridSet,
                        // and SetUpdatesAttributeName tells Blazor that this event updates
                        // "value".
                        builder.AddAttribute(302, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _seedGridSet = v, _seedGridSet));
                        builder.SetUpdatesAttributeName("value");
                        // Only grid sets allowed for this layer are offered, each labelled with
                        // its id and SRID.
                        foreach (var g in GridSetRegistry.ForLayer(l.GridSetIds))
                        {
                            builder.OpenElement(303, "option");
                            builder.AddAttribute(304, "value", g.Id);
                            builder.AddContent(305, g.Id);
                            builder.AddContent(306, " (EPSG:");
                            builder.AddContent(307, g.Srid);
                            builder.AddContent(308, ")");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(309, "\n                                ");

                        builder.OpenElement(310, "label");
                        builder.AddAttribute(311, "class", "ms-field");
                        builder.OpenElement(312, "span");
                        builder.AddContent(313, L["Format"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(314, "\n                                    ");
                        builder.OpenElement(315, "span");
                        builder.OpenElement(316, "label");
                        builder.AddAttribute(317, "class", "ms-check");
                        builder.OpenElement(318, "input");
                        builder.AddAttribute(319, "type", "checkbox");
                        builder.AddAttribute(320, "checked", BindConverter.FormatValue(_fmtPng));
                        builder.AddAttribute(321, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => _fmtPng = v, _fmtPng));
                        builder.SetUpdatesAttributeName("checked");
                        builder.CloseElement();
                        builder.AddContent(322, " png");
                        builder.CloseElement();
                        builder.AddMarkupContent(323, "\n                                        ");
                        builder.OpenElement(324, "label");
                        builder.AddAttribute(325, "class", "ms-check");
                        builder.OpenElement(326, "input");
                        builder.AddAttribute(327, "type", "checkbox");
                        builder.AddAttribute(328, "checked", BindConverter.FormatValue(_fmtJpg));
                        builder.AddAttribute(329, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => _fmtJpg = v, _fmtJpg));
                        builder.SetUpdatesAttributeName("checked");
                        builder.CloseElement();
                        builder.AddContent(330, " jpg");
                        builder.CloseElement();
                        builder.AddMarkupContent(331, "\n                                        ");
                        builder.OpenElement(332, "label");
                        builder.AddAttribute(333, "class", "ms-check");
                        builder.OpenElement(334, "input");
                        builder.AddAttribute(335, "type", "checkbox");
                        builder.AddAttribute(336, "checked", BindConverter.FormatValue(_fmtMvt));
                        builder.AddAttribute(337, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => _fmtMvt = v, _fmtMvt));
                        builder.SetUpdatesAttributeName("checked");
                        builder.CloseElement();
                        builder.AddContent(338, " pbf");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(339, "\n                                ");

                        builder.OpenElement(340, "label");
                        builder.AddAttribute(341, "class", "ms-field");
                        builder.OpenElement(342, "span");
                        builder.AddContent(343, L["Min zoom"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(344, "\n                                    ");
                        builder.OpenElement(345, "input");
                        builder.AddAttribute(346, "class", "ms-input");
                        builder.AddAttribute(347, "type", "number");
                        builder.AddAttribute(348, "min", "0");
                        builder.AddAttribute(349, "max", "24");
                        builder.AddAttribute(350, "style", "width:80px");
                        builder.AddAttribute(351, "value", BindConverter.FormatValue(_seedMin, CultureInfo.InvariantCulture));
                        // The zoom inputs bind on oninput rather than onchange, so the total and
                        // the per-level table update on every keystroke.
                        builder.AddAttribute(352, "oninput", EventCallback.Factory.CreateBinder(this, (int v) => _seedMin = v, _seedMin, CultureInfo.InvariantCulture));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(353, "\n                                ");

                        builder.OpenElement(354, "label");
                        builder.AddAttribute(355, "class", "ms-field");
                        builder.OpenElement(356, "span");
                        builder.AddContent(357, L["Max zoom"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(358, "\n                                    ");
                        builder.OpenElement(359, "input");
                        builder.AddAttribute(360, "class", "ms-input");
                        builder.AddAttribute(361, "type", "number");
                        builder.AddAttribute(362, "min", "0");
                        builder.AddAttribute(363, "max", "24");
                        builder.AddAttribute(364, "style", "width:80px");
                        builder.AddAttribute(365, "value", BindConverter.FormatValue(_seedMax, CultureInfo.InvariantCulture));
                        builder.AddAttribute(366, "oninput", EventCallback.Factory.CreateBinder(this, (int v) => _seedMax = v, _seedMax, CultureInfo.InvariantCulture));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(367, "\n                                ");

                        builder.OpenElement(368, "label");
                        builder.AddAttribute(369, "class", "ms-field");
                        builder.OpenElement(370, "span");
                        builder.AddContent(371, L["Alan"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(372, "\n                                    ");
                        builder.OpenElement(373, "select");
                        builder.AddAttribute(374, "class", "ms-input");
                        builder.AddAttribute(375, "value", BindConverter.FormatValue(_seedExtent));
                        // The extent choice feeds SeedBbox, which both the estimate and the
                        // started job use, so the figure shown matches what is queued.
                        builder.AddAttribute(376, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _seedExtent = v, _seedExtent));
                        builder.SetUpdatesAttributeName("value");
                        builder.OpenElement(377, "option");
                        builder.AddAttribute(378, "value", "layer");
                        builder.AddContent(379, L["Katman yayılımı"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(380, "\n                                        ");
                        builder.OpenElement(381, "option");
                        builder.AddAttribute(382, "value", "world");
                        builder.AddContent(383, L["Grid set tamamı"]);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(384, "\n                                ");

                        builder.OpenElement(385, "div");
                        builder.AddAttribute(386, "class", "ms-field");
                        builder.OpenElement(387, "span");
                        builder.AddContent(388, L["Toplam"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(389, "\n                                    ");
                        builder.OpenElement(390, "span");
                        builder.AddAttribute(391, "class", "ms-mono");
                        // Live estimate with the same formula StartSeed checks against
                        // MaxSeedTiles. It shows 0 when no format is selected or the range is
                        // inverted.
                        builder.AddContent(392, Estimate(l).ToString("N0"));
                        builder.AddContent(393, " ");
                        builder.AddContent(394, L["Tile"]);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(395, "\n                                ");

                        builder.OpenElement(396, "div");
                        builder.AddAttribute(397, "class", "ms-row-actions");
                        builder.AddAttribute(398, "style", "align-self:end");
                        builder.OpenElement(399, "button");
                        builder.AddAttribute(400, "class", "ms-btn ms-btn-primary ms-btn-sm");
                        builder.AddAttribute(401, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartSeed(ws.Id, l, false)));
                        builder.AddContent(402, L["Seed başlat"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(403, "\n                                    ");
                        builder.OpenElement(404, "button");
                        builder.AddAttribute(405, "class", "ms-btn ms-btn-sm");
                        builder.AddAttribute(406, "title", L["Önce bu katmanın önbelleğini siler, sonra yeniden üretir"]);
                        // Reseed queues the same job with Truncate set. The tooltip tells the user
                        // the cache is cleared before regeneration.
                        builder.AddAttribute(407, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartSeed(ws.Id, l, true)));
                        builder.AddContent(408, "Reseed");
                        builder.CloseElement();
                        builder.AddMarkupContent(409, "\n                                    ");
                        builder.OpenElement(410, "button");
                        builder.AddAttribute(411, "class", "ms-btn ms-btn-sm");
                        // Closes the form without queuing anything. Form values remain until
                        // OpenSeed runs again.
                        builder.AddAttribute(412, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _seedKey = null));
                        builder.AddContent(413, L["Kapat"]);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(414, "\n\n                            ");

                        // Zoom seviyesi başına tile sayısı
                        builder.OpenElement(415, "table");
                        builder.AddAttribute(416, "class", "ms-table ms-levels");
                        builder.OpenElement(417, "thead");
                        builder.OpenElement(418, "tr");
                        builder.OpenElement(419, "th");
                        builder.AddContent(420, L["Zoom"]);
                        builder.CloseElement();
                        builder.OpenElement(421, "th");
                        builder.AddContent(422, L["Tile"]);
                        builder.CloseElement();
                        builder.OpenElement(423, "th");
                        builder.AddContent(424, L["Çözünürlük (birim/px)"]);
                        builder.CloseElement();
                        builder.OpenElement(425, "th");
                        builder.AddContent(426, L["Ölçek 1:"]);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(427, "\n                                ");
                        builder.OpenElement(428, "tbody");
                        // Per-level table: each row counts one zoom level times the format count.
                        // The format count is at least 1 here, so rows still show single-format
                        // counts when no box is checked, while Estimate shows 0. Levels stop at
                        // the grid set's MaxLevel; for example, min 0 and max 3 gives four rows.
                        var gs = GridSetRegistry.Resolve(_seedGridSet);
                        int fc = Math.Max(1, SeedFormats().Count);
                        for (int z = _seedMin; z <= Math.Min(_seedMax, gs.MaxLevel); z++)
                        {
                            long count = SeedWorker.CountTiles(SeedBbox(l), z, z, gs) * fc;
                            builder.OpenElement(429, "tr");
                            // The zoom cell is written as raw markup, with the level formatted in
                            // invariant culture.
                            builder.AddMarkupContent(430, "<td class=\"ms-mono\">z" + z.ToString(CultureInfo.InvariantCulture) + "</td>\n                                        ");
                            builder.OpenElement(431, "td");
                            builder.AddAttribute(432, "class", "ms-mono");
                            builder.AddContent(433, count.ToString("N0"));
                            builder.CloseElement();
                            builder.AddMarkupContent(434, "\n                                        ");
                            builder.OpenElement(435, "td");
                            builder.AddAttribute(436, "class", "ms-mono ms-muted");
                            // Resolution is printed with four significant digits and the scale
                            // denominator with thousands separators, both taken from the resolved
                            // grid set.
                            builder.AddContent(437, gs.Resolution(z).ToString("G4"));
                            builder.CloseElement();
                            builder.AddMarkupContent(438, "\n                                        ");
                            builder.OpenElement(439, "td");
                            builder.AddAttribute(440, "class", "ms-mono ms-muted");
                            builder.AddContent(441, gs.ScaleDenominator(z).ToString("N0"));
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // PMTiles dışa aktarma
        builder.OpenElement(442, "div");
        builder.AddAttribute(443, "class", "ms-panel");
        builder.AddAttribute(444, "style", "margin-top:16px");
        builder.OpenElement(445, "div");
        builder.AddAttribute(446, "class", "ms-panel-head");
        builder.OpenElement(447, "h2");
        builder.AddContent(448, L["PMTiles dışa aktarma"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(449, "\n    ");
        builder.OpenElement(450, "p");
        builder.AddAttribute(451, "class", "ms-muted");
        // The panel explains that the archive is a single file that can be served without a tile
        // server.
        builder.AddContent(452, L["Bir vektör katmanın karolarını tek dosyalık bir PMTiles arşivine yazar. Arşiv, statik bir sunucu, CDN ya da nesne depolamadan sunucusuz servis edilebilir."]);
        builder.CloseElement();
        builder.AddMarkupContent(453, "\n    ");
        builder.OpenElement(454, "div");
        builder.AddAttribute(455, "class", "ms-seed-form");

        builder.OpenElement(456, "label");
        builder.AddAttribute(457, "class", "ms-field");
        builder.OpenElement(458, "span");
        builder.AddContent(459, L["Katman"]);
        builder.CloseElement();
        builder.AddMarkupContent(460, "\n            ");
        builder.OpenElement(461, "select");
        builder.AddAttribute(462, "class", "ms-input");
        builder.AddAttribute(463, "value", BindConverter.FormatValue(_pmLayer));
        builder.AddAttribute(464, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _pmLayer = v, _pmLayer));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(465, "option");
        builder.AddAttribute(466, "value");
        builder.AddContent(467, L["— katman seç —"]);
        builder.CloseElement();
        foreach (var ws in Catalog.Workspaces)
        {
            // Every non-raster layer of every workspace is offered, including stopped layers that
            // the accordions hide.
            foreach (var layer in ws.Layers.Where(l => l.Kind != LayerKind.Raster))
            {
                builder.OpenElement(468, "option");
                builder.AddAttribute(469, "value", ws.Id + ":" + layer.Id);
                builder.AddContent(470, ws.Id);
                builder.AddContent(471, ":");
                builder.AddContent(472, layer.Id);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(473, "\n        ");

        builder.OpenElement(474, "label");
        builder.AddAttribute(475, "class", "ms-field");
        builder.OpenElement(476, "span");
        builder.AddContent(477, L["Min zoom"]);
        builder.CloseElement();
        builder.OpenElement(478, "input");
        builder.AddAttribute(479, "class", "ms-input");
        builder.AddAttribute(480, "type", "number");
        builder.AddAttribute(481, "min", "0");
        builder.AddAttribute(482, "max", "22");
        builder.AddAttribute(483, "style", "width:80px");
        builder.AddAttribute(484, "value", BindConverter.FormatValue(_pmMin, CultureInfo.InvariantCulture));
        // The PMTiles zoom inputs bind on onchange, so the value updates when the field is
        // committed, not on every keystroke.
        builder.AddAttribute(485, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => _pmMin = v, _pmMin, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(486, "\n        ");

        builder.OpenElement(487, "label");
        builder.AddAttribute(488, "class", "ms-field");
        builder.OpenElement(489, "span");
        builder.AddContent(490, L["Max zoom"]);
        builder.CloseElement();
        builder.OpenElement(491, "input");
        builder.AddAttribute(492, "class", "ms-input");
        builder.AddAttribute(493, "type", "number");
        builder.AddAttribute(494, "min", "0");
        builder.AddAttribute(495, "max", "22");
        builder.AddAttribute(496, "style", "width:80px");
        builder.AddAttribute(497, "value", BindConverter.FormatValue(_pmMax, CultureInfo.InvariantCulture));
        builder.AddAttribute(498, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => _pmMax = v, _pmMax, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(499, "\n        ");

        builder.OpenElement(500, "button");
        builder.AddAttribute(501, "class", "ms-btn ms-btn-primary");
        // The button is disabled until a layer has been picked.
        builder.AddAttribute(502, "disabled", string.IsNullOrEmpty(_pmLayer));
        builder.AddAttribute(503, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartPmExport));
        builder.AddContent(504, L["Dışa aktar"]);
        builder.CloseElement();
        builder.CloseElement();

        if (_pmMsg != null)
        {
            builder.OpenElement(505, "div");
            builder.AddAttribute(506, "class", "ms-inline-msg " + (_pmErr ? "err" : "ok"));
            builder.AddContent(507, _pmMsg);
            builder.CloseElement();
        }

        // The jobs table lists every export the service holds, so runs started by other users or
        // earlier sessions appear as well.
        if (PmExport.Jobs.Any())
        {
            builder.OpenElement(508, "table");
            builder.AddAttribute(509, "class", "ms-table");
            builder.AddAttribute(510, "style", "margin-top:8px");
            builder.OpenElement(511, "thead");
            builder.OpenElement(512, "tr");
            builder.OpenElement(513, "th");
            builder.AddContent(514, L["Katman"]);
            builder.CloseElement();
            builder.AddMarkupContent(515, "<th>Zoom</th>");
            builder.OpenElement(516, "th");
            builder.AddContent(517, L["Durum"]);
            builder.CloseElement();
            builder.OpenElement(518, "th");
            builder.AddContent(519, L["İlerleme"]);
            builder.CloseElement();
            builder.OpenElement(520, "th");
            builder.AddContent(521, L["Dosya"]);
            builder.CloseElement();
            builder.AddMarkupContent(522, "<th></th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(523, "\n            ");
            builder.OpenElement(524, "tbody");
            foreach (var j in PmExport.Jobs)
            {
                builder.OpenElement(525, "tr");
                builder.OpenElement(526, "td");
                builder.AddContent(527, j.Workspace);
                builder.AddContent(528, ":");
                builder.AddContent(529, j.Layer);
                builder.CloseElement();
                builder.AddMarkupContent(530, "\n                    ");
                builder.OpenElement(531, "td");
                builder.AddContent(532, j.MinZoom);
                builder.AddMarkupContent(533, "–");
                builder.AddContent(534, j.MaxZoom);
                builder.CloseElement();
                builder.AddMarkupContent(535, "\n                    ");
                builder.OpenElement(536, "td");
                builder.AddContent(537, j.State);
                builder.AddContent(538, " ");
                builder.AddContent(539, j.Error == null ? "" : "— " + j.Error);
                builder.CloseElement();
                builder.AddMarkupContent(540, "\n                    ");
                builder.OpenElement(541, "td");
                builder.AddAttribute(542, "style", "min-width:140px");
                builder.OpenElement(543, "div");
                builder.AddAttribute(544, "class", "ms-progress");
                builder.OpenElement(545, "div");
                builder.AddAttribute(546, "class", "ms-progress-bar");
                // Done is read with Interlocked.Read because the export updates it from another
                // thread, and a 64-bit read must not tear. A zero Total gives 0. Integer division
                // truncates, so 333 of 1,000 gives 33%.
                long percent = j.Total == 0 ? 0 : 100L * Interlocked.Read(ref j.Done) / j.Total;
                builder.AddAttribute(547, "style", "width:" + percent + "%");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(548, "\n                    ");
                builder.OpenElement(549, "td");
                // The download link and file size are shown only for finished jobs. The link
                // points at the API endpoint addressed by the job id.
                if (j.State == "done")
                {
                    builder.OpenElement(550, "a");
                    builder.AddAttribute(551, "href", "/api/tilecache/pmtiles/" + j.Id + "/download");
                    builder.AddContent(552, j.FileName);
                    builder.CloseElement();
                    builder.AddContent(553, " ");
                    builder.OpenElement(554, "span");
                    builder.AddAttribute(555, "class", "ms-muted");
                    builder.AddContent(556, "(");
                    // File size in whole KB using integer division. A missing size shows as 0.
                    builder.AddContent(557, (j.FileBytes ?? 0) / 1024);
                    builder.AddContent(558, " KB)");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(559, "\n                    ");
                builder.OpenElement(560, "td");
                // Cancel is offered only while the job is queued or running. The table redraws on
                // the next timer tick.
                if (j.State is "queued" or "running")
                {
                    builder.OpenElement(561, "button");
                    builder.AddAttribute(562, "class", "ms-btn ms-btn-sm");
                    builder.AddAttribute(563, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { PmExport.Cancel(j.Id); }));
                    builder.AddContent(564, L["İptal"]);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(565, "\n\n");
        // Page-local styles. The comment inside notes that overflow is left visible so the grid
        // set selector's dropdown is not clipped.
        builder.AddMarkupContent(566, "<style>\n    /* overflow gizlenmiyor: içindeki grid set seçicisinin açılır listesi kırpılırdı. */\n    .ms-ws-acc { padding:0; }\n    .ms-ws-head { display:flex; align-items:center; gap:10px; width:100%; padding:10px 14px; cursor:pointer;\n                  background:none; border:0; text-align:left; font:inherit; color:inherit; }\n    .ms-ws-head:hover { background:var(--ms-surface-2); }\n    .ms-ws-caret { width:12px; color:var(--ms-muted); }\n    .ms-kv { display:flex; justify-content:space-between; gap:12px; padding:3px 0; border-bottom:1px dashed var(--ms-border); }\n    .ms-pyr { display:flex; flex-wrap:wrap; align-items:center; gap:8px; font-size:12px; padding:2px 0; }\n    .ms-seed-form { display:flex; flex-wrap:wrap; gap:12px; align-items:end; padding:10px 4px; }\n    .ms-seed-form .ms-field { display:flex; flex-direction:column; gap:4px; font-size:12px; }\n    .ms-levels { max-width:520px; font-size:12px; margin:0 4px 10px; }\n    .ms-progress { height:8px; background:var(--ms-surface-2); border-radius:4px; overflow:hidden; }\n    .ms-progress-bar { height:100%; background:var(--ms-accent); transition:width .3s; }\n</style>");
    }

    /// <summary>
    /// Stops both timers when the component is removed, so no callback calls InvokeAsync or
    /// StateHasChanged on a page that is gone.
    /// </summary>
    public void Dispose()
    {
        _poll?.Dispose();
        _pmPoll?.Dispose();
    }
}
