/*
 * Drives a four-step page that registers a data source and publishes layers from it. The steps
 * are: pick a kind, enter connection or file details, review the discovered layers, then choose
 * settings and save. Form input lives in private string fields, and BuildConfig with
 * ComposeConnectionString turns it into a DataStoreConfig. The injected factory opens that config
 * for connection tests, layer discovery, column description and extent detection. Saving first
 * resolves or creates the workspace and upserts the store, then upserts each selected layer (or
 * one SQL-defined layer) with shared metadata, protocols, settings and style, and navigates to the
 * layers list. A store id in the query loads that store and runs discovery at once, landing on the
 * review step.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using MapSystem.Core.Catalog;
using MapSystem.Core.Configuration;
using MapSystem.Core.Domain;
using MapSystem.DataStores.Abstractions;
using MapSystem.DataStores.Files.Raster;
using Microsoft.Extensions.Options;

namespace MapSystem.Host.Components.Pages;

/// <summary>Adım adım veri kaynağı sihirbazı: tip → bağlantı → katmanlar → ayarlar
/// (bul → seç → ad ver → kaydet ve yayınla). Bağlantı testi + keşif runtime'da
/// (yayın kesintisiz).</summary>
[Authorize(Roles = "Admin,Editor")]
[Route("/connect")]
public partial class DataSourceWizard : ComponentBase
{
    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] ICatalog Catalog { get; set; } = default!;
    [Inject] ICatalogWriter Writer { get; set; } = default!;
    [Inject] IOptions<MapSystemCoreOptions> CoreOptions { get; set; } = default!;
    [Inject] IDataStoreFactory DataStores { get; set; } = default!;
    [Inject] Localizer L { get; set; } = default!;

    /// <summary>
    /// Workspace id from the query string; when set it replaces the "default" starting value of
    /// _workspaceId, which is used to look up an edited store and, in edit mode, as the save
    /// target.
    /// </summary>
    [Parameter, SupplyParameterFromQuery] public string? Ws { get; set; }

    /// <summary>Varolan kaynak düzenlenirken (/connect?ws=...&amp;store=...).</summary>
    [Parameter, SupplyParameterFromQuery] public string? Store { get; set; }

    /// <summary>
    /// Pages in order; _step selects the page shown. Pick moves to Configure, a successful
    /// DiscoverAsync moves to Review, and ProceedToSettings or ProceedToSettingsSql moves to
    /// Settings.
    /// </summary>
    private enum Step { PickKind, Configure, Review, Settings }

    private sealed record ProtoChoice(ServiceProtocols Proto, string Label);

    /// <summary>
    /// KindName looks up a card by Kind with First, so any kind assigned to _kind needs an entry in
    /// _kinds or that lookup throws.
    /// </summary>
    private record KindCard(DataStoreKind Kind, string Name, string Icon, bool NativeMvt);

    private readonly KindCard[] _kinds =
    {
        new(DataStoreKind.PostGis, "PostGIS", "🐘", true),
        new(DataStoreKind.SqlServer, "SQL Server", "🗄", false),
        new(DataStoreKind.Oracle, "Oracle", "🅾", false),
        new(DataStoreKind.GeoPackage, "GeoPackage", "📦", false),
        new(DataStoreKind.Shapefile, "Shapefile", "🗂", false),
        new(DataStoreKind.Cog, "Raster", "🖼", false),
        new(DataStoreKind.WfsProxy, "Cascading WFS", "🔗", false),
        new(DataStoreKind.WmsProxy, "Cascading WMS", "🖥", false),
    };

    /// <summary>
    /// Extensions that mark an uploaded file as the main data file. Companion files such as .dbf,
    /// .prj or world files are saved but never chosen as the path. The check uses the lower-cased
    /// extension, so .TIF also matches.
    /// </summary>
    private static readonly string[] MainExts =
    {
        ".tif", ".tiff", ".img", ".jp2", ".j2k", ".pdf", ".ntf", ".nitf", ".dem", ".asc", ".hgt",
        ".ecw", ".sid", ".png", ".jpg", ".jpeg", ".bmp", ".webp", ".gpkg", ".shp",
    };

    private Step _step = Step.PickKind;
    private DataStoreKind _kind = DataStoreKind.PostGis;
    /// <summary>
    /// A blank store id becomes "source" in BuildConfig.
    /// </summary>
    private string _storeId = "";
    /// <summary>
    /// Holds the stored connection string of an edited source; ComposeConnectionString reuses it
    /// while both host and file path are left empty.
    /// </summary>
    private string _connectionString = "";
    /// <summary>
    /// Connection parts for the database kinds; a blank _maxPool adds no pool setting to the
    /// composed string.
    /// </summary>
    private string _host = "", _port = "", _database = "", _username = "", _password = "", _maxPool = "";
    /// <summary>
    /// For file and cascade kinds this text is used directly as the connection string;
    /// UploadFilesAsync also fills it.
    /// </summary>
    private string _filePath = "";
    private string _schema = "";
    private string _cascadeVersion = "";
    private string _cascadeAuth = "";

    /// <summary>
    /// File kinds and cascade kinds take their connection string from _filePath; the database kinds
    /// compose one from host, port, database and credentials.
    /// </summary>
    private bool IsFileKind => _kind is DataStoreKind.Shapefile or DataStoreKind.GeoPackage or DataStoreKind.Cog;
    private bool IsCascadeKind => _kind is DataStoreKind.WfsProxy or DataStoreKind.WmsProxy;

    /// <summary>
    /// Pick copies this into _port, and ComposeConnectionString falls back to it when the port box
    /// is blank; other kinds get an empty string.
    /// </summary>
    private string DefaultPort => _kind switch
    {
        DataStoreKind.PostGis => "5432",
        DataStoreKind.SqlServer => "1433",
        DataStoreKind.Oracle => "1521",
        _ => "",
    };

    /// <summary>
    /// The Oracle kind labels the database box as a service name because its composed string places
    /// that value after //host:port/.
    /// </summary>
    private string DbFieldLabel => _kind == DataStoreKind.Oracle ? L["Servis adı"] : L["Veritabanı"];

    private string SchemaPlaceholder => _kind switch
    {
        DataStoreKind.PostGis => "public",
        DataStoreKind.SqlServer => "dbo",
        DataStoreKind.Oracle => L["(kullanıcı/şema)"],
        _ => "",
    };

    private string FilePlaceholder => _kind switch
    {
        DataStoreKind.GeoPackage => Localizer.IsEnglish ? @"C:\data\city.gpkg" : @"C:\veri\sehir.gpkg",
        DataStoreKind.Cog => Localizer.IsEnglish ? @"C:\data\orthophoto.tif" : @"C:\veri\ortofoto.tif",
        _ => Localizer.IsEnglish ? @"C:\data\roads.shp" : @"C:\veri\yollar.shp",
    };

    // Raster ayarları (katman oluşturulunca uygulanır).
    // Boş = ingest'te/keşifte dosyadan otomatik algılanır.
    private string _rNoData = "";
    private string _rTransColor = "";      // #RRGGBB
    /// <summary>
    /// Parsed case-insensitively into enums by BuildRasterSettings; text that does not match falls
    /// back to Bilinear and Auto.
    /// </summary>
    private string _rResampling = "Bilinear";
    private string _rContrast = "Auto";
    private string _rMin = "", _rMax = "";
    private string _rEpsg = "";
    private string _rBandR = "", _rBandG = "", _rBandB = "";

    // Vektör ayarları (veritabanı/dosya kaynağı). Katmana uygulanır.
    private string _vEpsg = "", _vMax = "", _vFilter = "", _vAttrZoom = "";
    /// <summary>
    /// _uploading is true while UploadFilesAsync runs, and _uploadErr marks _uploadMsg as an error
    /// text rather than a success note.
    /// </summary>
    private string _uploadMsg; private bool _uploadErr, _uploading;
    // Katman özeti + anahtar sözcükler: keşfedilen/SQL tüm katmanlara
    // uygulanır (boş = uygulanmaz). MinZoom/MaxZoom boş = varsayılan (0/22).
    private string _cAbstract = "", _cKeywords = "", _cMinZoom = "", _cMaxZoom = "";
    /// <summary>
    /// Starting protocol sets for new layers. ToggleProto adds or clears single flags, and the save
    /// assigns one of the two sets by layer kind. The coverage protocols are offered for rasters
    /// but start unchecked.
    /// </summary>
    private ServiceProtocols _cProtoVec = ServiceProtocols.OgcApiTiles | ServiceProtocols.OgcApiFeatures
        | ServiceProtocols.Wfs | ServiceProtocols.Wmts | ServiceProtocols.OgcApiMaps | ServiceProtocols.Wms;
    private ServiceProtocols _cProtoRas = ServiceProtocols.OgcApiTiles | ServiceProtocols.Wmts
        | ServiceProtocols.OgcApiMaps | ServiceProtocols.Wms;

    /// <summary>
    /// Checkbox options per layer kind. Rasters add OGC API Coverages and WCS, while vectors offer
    /// feature services and separate MVT tiles from server-rendered WMTS.
    /// </summary>
    private IEnumerable<ProtoChoice> ProtocolChoices(LayerKind kind) => kind == LayerKind.Raster
        ? new ProtoChoice[] { new(ServiceProtocols.OgcApiTiles, "Tile (OGC API)"),
            new(ServiceProtocols.Wmts, "WMTS"),
            new(ServiceProtocols.OgcApiMaps, "OGC API Maps"), new(ServiceProtocols.Wms, "WMS"),
            new(ServiceProtocols.OgcApiCoverages, "OGC API Coverages"),
            new(ServiceProtocols.Wcs, "WCS") }
        : new ProtoChoice[] { new(ServiceProtocols.OgcApiTiles, L["Vektör tile / MVT (OGC API Tiles)"]),
            new(ServiceProtocols.OgcApiFeatures, "OGC API Features"), new(ServiceProtocols.Wfs, "WFS"),
            new(ServiceProtocols.Wmts, L["WMTS (sunucu render)"]),
            new(ServiceProtocols.OgcApiMaps, "OGC API Maps"), new(ServiceProtocols.Wms, "WMS") };

    /// <summary>
    /// Only a boolean true counts as checked, so any other value clears the flag. For example,
    /// unticking WMS on the raster list turns Tiles|Wmts|Maps|Wms into Tiles|Wmts|Maps.
    /// </summary>
    private void ToggleProto(bool raster, ServiceProtocols p, ChangeEventArgs e)
    {
        bool on = e.Value is true;
        if (raster)
        {
            if (on) _cProtoRas |= p; else _cProtoRas &= ~p;
        }
        else
        {
            if (on) _cProtoVec |= p; else _cProtoVec &= ~p;
        }
    }

    /// <summary>
    /// Text that does not parse is ignored; max features is kept only when positive and attribute
    /// zoom only when zero or more.
    /// </summary>
    private VectorSettings? BuildVectorSettings()
    {
        var v = new VectorSettings();
        if (int.TryParse(_vEpsg, out var e)) v.DeclaredEpsg = e;
        if (int.TryParse(_vMax, out var m) && m > 0) v.MaxFeatures = m;
        if (int.TryParse(_vAttrZoom, out var az) && az >= 0) v.AttributeMinZoom = az;
        if (!string.IsNullOrWhiteSpace(_vFilter)) v.AttributeFilter = _vFilter.Trim();
        // Returns null when none of EPSG, max features or filter was set, so the layer then
        // carries no vector settings object; for example, _vMax "0", no EPSG and a blank filter
        // give null.
        return (v.DeclaredEpsg is not null || v.MaxFeatures is not null || v.AttributeFilter is not null) ? v : null;
    }

    /// <summary>
    /// Always returns an object, because resampling and contrast always receive a value.
    /// </summary>
    private RasterSettings? BuildRasterSettings()
    {
        var v = new RasterSettings();
        // Floating values are parsed with the invariant culture and NumberStyles.Any, so "12.5"
        // reads as 12.5 whatever the UI culture; the integer fields use the current culture. Empty
        // or unparsable text leaves a property unset.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (double.TryParse(_rNoData, System.Globalization.NumberStyles.Any, inv, out var nd))
            v.NoDataValue = nd;
        if (!string.IsNullOrWhiteSpace(_rTransColor))
            v.TransparentColor = _rTransColor.Trim();
        v.Resampling = Enum.TryParse<RasterResampling>(_rResampling, true, out var re) ? re : RasterResampling.Bilinear;
        v.Contrast = Enum.TryParse<RasterContrast>(_rContrast, true, out var co) ? co : RasterContrast.Auto;
        if (double.TryParse(_rMin, System.Globalization.NumberStyles.Any, inv, out var smin)) v.StretchMin = smin;
        if (double.TryParse(_rMax, System.Globalization.NumberStyles.Any, inv, out var smax)) v.StretchMax = smax;
        if (int.TryParse(_rEpsg, out var epsg)) v.DeclaredEpsg = epsg;
        if (int.TryParse(_rBandR, out var br)) v.BandRed = br;
        if (int.TryParse(_rBandG, out var bg)) v.BandGreen = bg;
        if (int.TryParse(_rBandB, out var bb)) v.BandBlue = bb;
        return v;
    }

    /// <summary>
    /// Accept filter for the file input; the raster and shapefile lists include sidecar files so
    /// they can be uploaded together with the main file.
    /// </summary>
    private string UploadAccept => _kind switch
    {
        DataStoreKind.Cog => ".tif,.tiff,.img,.jp2,.j2k,.pdf,.ntf,.nitf,.dem,.asc,.hgt,.png,.jpg,.jpeg,.bmp,.webp,.tfw,.jgw,.pgw,.wld,.prj,.ovr",
        DataStoreKind.Shapefile => ".shp,.dbf,.shx,.prj,.cpg,.qix,.sbn,.sbx",
        DataStoreKind.GeoPackage => ".gpkg",
        _ => "*",
    };

    /// <summary>
    /// Copies up to 50 selected browser files into the uploads folder under the configured data
    /// directory. If one has a main extension, its full path goes into _filePath for the connection
    /// step.
    /// </summary>
    private async Task UploadFilesAsync(InputFileChangeEventArgs e)
    {
        _uploading = true; _uploadErr = false; _uploadMsg = null;
        // Requests a render so the busy state shows while files are being copied.
        await InvokeAsync(StateHasChanged);
        try
        {
            var dir = Path.GetFullPath(Path.Combine(CoreOptions.Value.DataDirectory, "uploads"));
            Directory.CreateDirectory(dir);
            // Ana dosya: ana veri uzantısına sahip ilk dosya.
            string main = null;
            int count = 0;
            foreach (var f in e.GetMultipleFiles(50))
            {
                // Only the file-name part is kept, so any folder parts in the browser-supplied
                // name are dropped and each upload lands directly in the uploads folder.
                // File.Create overwrites a same-named file there.
                var safe = Path.GetFileName(f.Name);
                var dest = Path.Combine(dir, safe);
                // Each read stream allows up to 5 GiB (5 × 1024³ bytes), and the content is
                // streamed to disk with CopyToAsync.
                await using (var fs = File.Create(dest))
                await using (var src = f.OpenReadStream(5L * 1024 * 1024 * 1024))
                    await src.CopyToAsync(fs);
                count++;
                // The first match wins. For roads.dbf, roads.shp, roads.shx in that order, main is
                // roads.shp, because .dbf is not in MainExts.
                if (main is null && MainExts.Contains(Path.GetExtension(safe).ToLowerInvariant()))
                    main = dest;
            }
            if (main is not null)
            {
                _filePath = main;
                _uploadMsg = $"{count} {L["dosya yüklendi"]} → {main}";
            }
            else
            {
                // No file qualified as main (for example only .dbf and .prj were sent), so
                // _filePath keeps its earlier value.
                _uploadMsg = $"{count} {L["dosya yüklendi; ana veri dosyasının yolunu yukarı yazın."]}";
            }
        }
        catch (Exception ex)
        {
            // Files copied before the failure remain on disk, and _filePath is unchanged because
            // it is only set after the loop.
            _uploadErr = true; _uploadMsg = L["Yükleme hatası:"] + " " + ex.Message;
        }
        finally
        {
            _uploading = false;
        }
    }

    /// <summary>
    /// True only after OnInitializedAsync found the store named in the query; it lets
    /// ComposeConnectionString keep the stored connection string.
    /// </summary>
    private bool _existing;
    private bool _busy;
    private bool _ok;
    /// <summary>
    /// The SQL-layer path reports through _sqlErr and _sqlMsg, separate from the _ok and _message
    /// pair used by the discovery flow.
    /// </summary>
    private bool _sqlErr;
    private string _message, _sqlMsg;
    private string _sqlLayerId = "";
    private string _sqlText = "";
    private string _sqlGeomCol = "geom";
    private string _sqlSrid = "4326";
    private bool _sqlMode;

    /// <summary>
    /// Filled by DiscoverAsync. _selected holds the chosen source names case-insensitively, and
    /// SaveAsync walks _discovered filtered by it, so layers are written in discovery order.
    /// </summary>
    private readonly List<DiscoveredLayer> _discovered = new();
    private readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);
    private string _workspaceId = "default";

    /// <summary>
    /// Dropdown value meaning a new workspace; ResolveWorkspaceAsync then builds it from _newWsId
    /// and _newWsTitle.
    /// </summary>
    private const string NewWsToken = "__new__";
    private string _wsSelection = "default";
    private string _newWsId = "", _newWsTitle = "";

    /// <summary>
    /// Shows "Title (id)" when the title resolves to non-blank text in the UI language or the
    /// workspace default, otherwise only the id.
    /// </summary>
    private static string WsLabel(Workspace w) =>
        w.Title.Resolve(Localizer.UiLang, w.DefaultLanguage) is var t && !string.IsNullOrWhiteSpace(t)
            ? $"{t} ({w.Id})" : w.Id;

    protected override async Task OnInitializedAsync()
    {
        if (!string.IsNullOrWhiteSpace(Ws)) _workspaceId = Ws!;
        // For a new source the dropdown starts on "default" if that workspace exists, otherwise on
        // the first workspace, otherwise on the new-workspace option when the catalog has none.
        if (string.IsNullOrWhiteSpace(Store))
            _wsSelection = Catalog.GetWorkspace("default") is not null
                ? "default"
                : Catalog.Workspaces.FirstOrDefault()?.Id ?? NewWsToken;

        if (string.IsNullOrWhiteSpace(Store)) return; // yeni akış: tip seçimi ile başla

        // An unknown workspace or store id leaves the page on the kind step with _existing false.
        var existing = Catalog.GetWorkspace(_workspaceId)?.FindDataStore(Store);
        if (existing is null) return;

        // Varolan kaynak → aynı sihirbaz (tip + bağlantı dolu).
        _kind = existing.Kind;
        _storeId = existing.Id;
        _connectionString = existing.ConnectionString;
        // Only these three option keys are read back, matching what BuildConfig writes: schema for
        // database kinds, version and authHeader for cascade kinds.
        if (existing.Options.TryGetValue("schema", out var sch)) _schema = sch;
        if (existing.Options.TryGetValue("version", out var ver)) _cascadeVersion = ver;
        if (existing.Options.TryGetValue("authHeader", out var auth)) _cascadeAuth = auth;
        _existing = true;
        // Host and path are still empty here, so BuildConfig reuses the stored connection string
        // for discovery.
        await DiscoverAsync(); // kesintisiz: bağlan, keşfet, Review adımına geç
    }

    private string KindName => _kinds.First(k => k.Kind == _kind).Name;

    /// <summary>
    /// Resets the port to the kind's default on every pick, so a port typed for one kind does not
    /// carry over to another.
    /// </summary>
    private void Pick(DataStoreKind k) { _kind = k; _port = DefaultPort; _step = Step.Configure; _message = null; }
    /// <summary>
    /// Returns to the kind step without clearing the fields already entered.
    /// </summary>
    private void Back() { _step = Step.PickKind; _message = null; }

    /// <summary>
    /// Called for every test, discovery and save, so each of them uses the form as it currently
    /// stands.
    /// </summary>
    private DataStoreConfig BuildConfig()
    {
        var cfg = new DataStoreConfig
        {
            Id = string.IsNullOrWhiteSpace(_storeId) ? "source" : _storeId.Trim(),
            Kind = _kind,
            ConnectionString = ComposeConnectionString(),
        };
        if (!IsFileKind && !IsCascadeKind && !string.IsNullOrWhiteSpace(_schema))
            cfg.Options["schema"] = _schema.Trim();
        if (IsCascadeKind)
        {
            if (!string.IsNullOrWhiteSpace(_cascadeVersion)) cfg.Options["version"] = _cascadeVersion.Trim();
            if (!string.IsNullOrWhiteSpace(_cascadeAuth)) cfg.Options["authHeader"] = _cascadeAuth.Trim();
        }
        return cfg;
    }

    private string ComposeConnectionString()
    {
        // Edit mode keeps the saved connection string until the user types a host or a path;
        // filling either switches to a freshly composed string.
        if (_existing && string.IsNullOrWhiteSpace(_host) && string.IsNullOrWhiteSpace(_filePath))
            return _connectionString; // Options değişti, bağlantı aynı
        // The same path box supplies the connection string for both file and cascade kinds,
        // trimmed.
        if (IsFileKind || IsCascadeKind) return _filePath.Trim();

        var host = _host.Trim();
        var port = string.IsNullOrWhiteSpace(_port) ? DefaultPort : _port.Trim();
        var db = _database.Trim();
        var user = _username.Trim();
        var pool = _maxPool.Trim();
        // Example for the PostGis kind: host db1, blank port, database gis gives
        // Host=db1;Port=5432;Database=gis; followed by the user and password pairs from
        // Layers.ConnectionPair, plus ;Maximum Pool Size=N only when a pool size was entered. The
        // password is used untrimmed, unlike the other parts.
        return _kind switch
        {
            DataStoreKind.PostGis =>
                $"Host={host};Port={port};Database={db};{Layers.ConnectionPair("Username", user)};{Layers.ConnectionPair("Password", _password)}"
                + (pool.Length > 0 ? $";Maximum Pool Size={pool}" : ""),
            DataStoreKind.SqlServer =>
                $"Server={host},{port};Database={db};{Layers.ConnectionPair("User Id", user)};{Layers.ConnectionPair("Password", _password)};TrustServerCertificate=True"
                + (pool.Length > 0 ? $";Max Pool Size={pool}" : ""),
            DataStoreKind.Oracle =>
                $"{Layers.ConnectionPair("User Id", user)};{Layers.ConnectionPair("Password", _password)};Data Source=//{host}:{port}/{db}"
                + (pool.Length > 0 ? $";Max Pool Size={pool}" : ""),
            _ => "",
        };
    }
    /// <summary>
    /// Opens a store from the current form and reports whether TestConnectionAsync returned true;
    /// an exception counts as a failure and its message is shown.
    /// </summary>
    private async Task TestAsync()
    {
        _busy = true; _message = null;
        try
        {
            _ok = await DataStores.Open(BuildConfig()).TestConnectionAsync();
            _message = _ok ? L["Bağlantı başarılı."] : L["Bağlantı kurulamadı."];
        }
        catch (Exception ex) { _ok = false; _message = L["Hata:"] + " " + ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Clears earlier results and selections first, so a repeated discovery never mixes two layer
    /// lists. On success it moves to Review; on failure it stays on the current step and shows the
    /// error.
    /// </summary>
    private async Task DiscoverAsync()
    {
        _busy = true; _message = null;
        _discovered.Clear(); _selected.Clear();
        try
        {
            _discovered.AddRange(await DataStores.Open(BuildConfig()).DiscoverLayersAsync());
            _ok = true;
            _step = Step.Review;
        }
        catch (Exception ex) { _ok = false; _message = L["Katmanlar getirilemedi:"] + " " + ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Per source name, the display title and the service id the user entered, keyed
    /// case-insensitively like _selected; neither dictionary is cleared by a new discovery.
    /// </summary>
    private readonly Dictionary<string, string> _names = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _ids = new(StringComparer.OrdinalIgnoreCase);
    private string NameFor(string src) => _names.TryGetValue(src, out var n) ? n : src;
    /// <summary>
    /// A missing or blank entered id falls back to the slug of the source name.
    /// </summary>
    private string IdFor(string src) => _ids.TryGetValue(src, out var i) && !string.IsNullOrWhiteSpace(i)
        ? i : Slug(src);

    /// <summary>
    /// Checking a layer seeds its title with the source name and its id with the slug, without
    /// overwriting values already entered; unchecking keeps those entries.
    /// </summary>
    private void ToggleSelect(string name, ChangeEventArgs e)
    {
        if (e.Value is true)
        {
            _selected.Add(name);
            if (!_names.ContainsKey(name)) _names[name] = name; // öneri: boşken kaynak adı
            if (!_ids.ContainsKey(name)) _ids[name] = Slug(name);
        }
        else _selected.Remove(name);
    }

    /// <summary>
    /// Checks, in this order: that something is selected, that no title is blank, that no id slugs
    /// to empty, and that the slugs are unique. The first failure sets the message and stays on
    /// Review.
    /// </summary>
    private void ProceedToSettings()
    {
        _message = null;
        if (_selected.Count == 0)
        { _ok = false; _message = L["En az bir katman seçin."]; return; }
        if (_selected.Any(n => string.IsNullOrWhiteSpace(NameFor(n))))
        { _ok = false; _message = L["Görünen ad boş olamaz."]; return; }
        if (_selected.Any(n => string.IsNullOrWhiteSpace(Slug(IdFor(n)))))
        { _ok = false; _message = L["Katman adı (servis) boş olamaz."]; return; }
        var slugs = _selected.Select(n => Slug(IdFor(n))).ToList();
        // Uniqueness is tested on slugs, case-insensitively, so ids "Roads" and "roads!" both
        // become "roads" and are rejected.
        if (slugs.Count != slugs.Distinct(StringComparer.OrdinalIgnoreCase).Count())
        { _ok = false; _message = L["Katman adları (servis) benzersiz olmalı."]; return; }
        _sqlMode = false;
        _step = Step.Settings;
    }

    /// <summary>Seçili katmanlar için kaynak + katmanları kaydet.</summary>
    private async Task SaveAsync()
    {
        _busy = true; _message = null;
        try
        {
            // Repeats the ProceedToSettings checks against the current entries before anything is
            // written.
            if (_selected.Any(n => string.IsNullOrWhiteSpace(NameFor(n))))
            { _ok = false; _message = L["Seçili katmanların görünen adı boş olamaz."]; _busy = false; return; }
            if (_selected.Any(n => string.IsNullOrWhiteSpace(Slug(IdFor(n)))))
            { _ok = false; _message = L["Seçili katmanların adı (servis) boş olamaz."]; _busy = false; return; }
            var slugs = _selected.Select(n => Slug(IdFor(n))).ToList();
            if (slugs.Count != slugs.Distinct(StringComparer.OrdinalIgnoreCase).Count())
            { _ok = false; _message = L["Katman adları (servis) benzersiz olmalı."]; _busy = false; return; }

            // Workspace and store are written before any layer, so each DataStoreId refers to a
            // saved store. If a later layer fails, the layers already upserted stay saved.
            var storeCfg = await EnsureWorkspaceAndStoreAsync();

            foreach (var d in _discovered.Where(d => _selected.Contains(d.Name)))
            {
                // Discovery marks rasters with a geometry type of "raster" in any letter case;
                // these layers get no geometry column or type.
                bool isRaster = string.Equals(d.GeometryType, "raster", StringComparison.OrdinalIgnoreCase);
                // A vector SRID comes from the entered EPSG if it parses, else from discovery,
                // else 4326. Rasters use the discovered SRID or 4326. The title is stored under
                // the "tr" key.
                var layer = new LayerConfig
                {
                    Id = Slug(IdFor(d.Name)),
                    Title = new LocalizedText { ["tr"] = NameFor(d.Name).Trim() },
                    Kind = isRaster ? LayerKind.Raster : LayerKind.Vector,
                    DataStoreId = storeCfg.Id,
                    SourceObject = d.Name,
                    GeometryColumn = isRaster ? "" : d.GeometryColumn,
                    GeometryType = isRaster ? null : d.GeometryType,
                    Srid = (!isRaster && int.TryParse(_vEpsg, out var vs)) ? vs : (d.Srid ?? 4326),
                    Protocols = isRaster ? _cProtoRas : _cProtoVec,
                    Status = LayerStatus.Published,
                };
                // Raster layers always get a settings object, while vector layers may get null
                // from BuildVectorSettings.
                if (isRaster) layer.Raster = BuildRasterSettings();
                else layer.Vector = BuildVectorSettings();
                ApplyCommon(layer);
                // The extent is detected after settings and common values are applied, so
                // detection sees the layer as it will be saved.
                layer.Extent = await DetectExtentAsync(storeCfg, layer);
                if (!isRaster)
                {
                    // Tipler (özellik listesi) — kaynak erişilemezse atlanır.
                    try { layer.Fields = (await DataStores.Open(storeCfg).DescribeColumnsAsync(layer)).ToList(); } catch { }
                    // The style is applied per layer, so an SLD import creates one style for each
                    // selected vector layer, and raster layers get none.
                    await ApplyStyleAsync(layer);
                }
                await Writer.UpsertLayerAsync(_workspaceId, layer);
            }
            // Navigation happens only after every selected layer was upserted; on an error the
            // page stays and shows the message.
            Nav.NavigateTo("/layers");
        }
        catch (Exception ex) { _ok = false; _message = L["Kaydedilemedi:"] + " " + ex.Message; _busy = false; }
    }

    /// <summary>Çalışma alanını çözer (gerekirse oluşturur) ve kaynağı kaydeder.</summary>
    private async Task<DataStoreConfig> EnsureWorkspaceAndStoreAsync()
    {
        // The workspace must be resolved first because the store is upserted into _workspaceId,
        // which this assignment sets.
        _workspaceId = await ResolveWorkspaceAsync();
        var storeCfg = BuildConfig();
        await Writer.UpsertDataStoreAsync(_workspaceId, storeCfg);
        return storeCfg;
    }

    private async Task<string> ResolveWorkspaceAsync()
    {
        // Editing saves into the workspace from the query; a new source uses the dropdown choice.
        if (!string.IsNullOrWhiteSpace(Store)) return _workspaceId; // var olan alana kaydet
        if (_wsSelection == NewWsToken)
        {
            // The id is the slug of the entered id or of "calisma-alani". For example, "Şehir
            // Verisi" gives "şehir-verisi", since char.IsLetterOrDigit keeps non-ASCII letters. An
            // existing workspace with that id is reused and its title is left as it is.
            var wsId = Slug(string.IsNullOrWhiteSpace(_newWsId) ? "calisma-alani" : _newWsId);
            var wsTitle = string.IsNullOrWhiteSpace(_newWsTitle) ? wsId : _newWsTitle.Trim();
            if (Catalog.GetWorkspace(wsId) is null)
                await Writer.UpsertWorkspaceAsync(new Workspace { Id = wsId, Title = new LocalizedText { ["tr"] = wsTitle } });
            return wsId;
        }
        // A selected workspace missing from the catalog is created with only its id.
        if (Catalog.GetWorkspace(_wsSelection) is null)
            await Writer.UpsertWorkspaceAsync(new Workspace { Id = _wsSelection });
        return _wsSelection;
    }

    /// <summary>Katman için kaynaktan gerçek veri extent'i (yalnız geometri
    /// çekilir → hızlı), WGS84. Boşsa null.</summary>
    private async Task<BoundingBox?> DetectExtentAsync(DataStoreConfig storeCfg, LayerConfig layer)
    {
        try
        {
            // Tries three sources in order: the raster header through IRasterDataStore, then an
            // exact extent from IExtentSource, then a scan of the feature geometries.
            var store = DataStores.Open(storeCfg);
            // Raster: dosya başlığından.
            if (layer.Kind == LayerKind.Raster && store is IRasterDataStore rs)
            {
                await Task.CompletedTask;
                return rs.GetWgs84Extent(layer);
            }
            // Kaynağın kendi sınırı (veri kopyalanmadan).
            if (store is IExtentSource es && await es.GetExtentWgs84Async(layer) is { } exact) return exact;
            // Starting the minimums at MaxValue and the maximums at MinValue makes the first
            // envelope set all four bounds.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            int count = 0;
            // Reads at most 50000 features, reprojected to EPSG:4326, so for larger sources the
            // box covers only the features read.
            await foreach (var rec in store.QueryAsync(layer,
                new FeatureQuery { OutputSrid = 4326, Limit = 50000, GeometryOnly = true }))
            {
                if (rec.Geometry is null) continue;
                var env = rec.Geometry.EnvelopeInternal;
                if (env.MinX < minX) minX = env.MinX;
                if (env.MinY < minY) minY = env.MinY;
                if (env.MaxX > maxX) maxX = env.MaxX;
                if (env.MaxY > maxY) maxY = env.MaxY;
                count++;
            }
            // With no non-null geometry the result is null. For example, points (1,2) and (3,0)
            // give the box (1,0,3,2).
            return count == 0 ? null : new BoundingBox(minX, minY, maxX, maxY, 4326);
        }
        catch { return null; } // extent opsiyonel — başarısızlık akışı durdurmaz
    }

    /// <summary>Katman özeti + anahtar sözcükler + min/max zoom —
    /// keşfedilen ve SQL katmanlarının tamamına.</summary>
    private void ApplyCommon(LayerConfig layer)
    {
        // A blank abstract leaves the layer's abstract untouched. Keywords are split on commas
        // with empty entries dropped, so "a, ,b" gives [a, b]. Zooms are clamped to 0–28, so 30
        // becomes 28.
        if (!string.IsNullOrWhiteSpace(_cAbstract))
            layer.Abstract = new LocalizedText { ["tr"] = _cAbstract.Trim() };
        var kw = _cKeywords.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
        // Metadata is created only when there are keywords to store in it.
        if (kw.Count > 0) (layer.Metadata ??= new MetadataConfig()).Keywords = kw;
        if (int.TryParse(_cMinZoom, out var minZoom)) layer.MinZoom = Math.Clamp(minZoom, 0, 28);
        if (int.TryParse(_cMaxZoom, out var maxZoom)) layer.MaxZoom = Math.Clamp(maxZoom, 0, 28);
    }

    // ---------------- SQL field (join/filtre/hesaplanmış kolon) ----------------

    private void ProceedToSettingsSql()
    {
        // Requires only an id and the SQL text; the query is not run at this step.
        _sqlMsg = null;
        if (string.IsNullOrWhiteSpace(_sqlLayerId) || string.IsNullOrWhiteSpace(_sqlText))
        { _sqlErr = true; _sqlMsg = L["Katman id ve SQL sorgusu gerekli."]; return; }
        // Marks the Settings step as belonging to the SQL layer rather than to the discovered
        // layers.
        _sqlMode = true;
        _step = Step.Settings;
    }

    /// <summary>
    /// Same pipeline as SaveAsync, but for one vector layer whose source is a SQL query. The raw id
    /// text becomes the title and its slug becomes the id.
    /// </summary>
    private async Task SaveSqlLayerAsync()
    {
        _busy = true; _sqlMsg = null; _sqlErr = false;
        try
        {
            var storeCfg = await EnsureWorkspaceAndStoreAsync();

            // An unparsable SRID falls back to 4326 and a blank geometry column to "geom".
            var layer = new LayerConfig
            {
                Id = Slug(_sqlLayerId),
                Title = new LocalizedText { ["tr"] = _sqlLayerId },
                Kind = LayerKind.Vector,
                DataStoreId = storeCfg.Id,
                SqlQuery = _sqlText,
                GeometryColumn = string.IsNullOrWhiteSpace(_sqlGeomCol) ? "geom" : _sqlGeomCol.Trim(),
                Srid = int.TryParse(_sqlSrid, out var s) ? s : 4326,
                Protocols = _cProtoVec,
                Status = LayerStatus.Published,
            };
            layer.Vector = BuildVectorSettings();
            ApplyCommon(layer);
            layer.Extent = await DetectExtentAsync(storeCfg, layer);
            try { layer.Fields = (await DataStores.Open(storeCfg).DescribeColumnsAsync(layer)).ToList(); } catch { }
            await ApplyStyleAsync(layer);
            await Writer.UpsertLayerAsync(_workspaceId, layer);
            Nav.NavigateTo("/layers");
        }
        catch (Exception ex) { _sqlErr = true; _sqlMsg = L["Kaydedilemedi:"] + " " + ex.Message; }
        finally { _busy = false; }
    }
    /// <summary>
    /// Auto stores no style, Existing assigns a style id from the workspace, and Sld creates a
    /// style from an imported file.
    /// </summary>
    private enum StyleMode { Auto, Existing, Sld }
    private StyleMode _styleMode = StyleMode.Auto;
    private string _styleExistingId = "";
    /// <summary>
    /// _styleSldJson holds the imported definition serialized as JSON and _styleSldRaw the original
    /// SLD text; both are cleared at the start of each import.
    /// </summary>
    private string _styleSldJson, _styleSldRaw, _styleMsg;
    private bool _styleErr;

    private void SetStyleMode(StyleMode mode)
    { _styleMode = mode; _styleMsg = null; _styleErr = false; }

    /// <summary>
    /// Lists the styles of the workspace chosen in the dropdown, or of the edited store's own
    /// workspace when editing. Returns an empty list when that workspace does not exist yet.
    /// </summary>
    private List<StyleConfig> WorkspaceStyles() =>
        (string.IsNullOrEmpty(_wsSelection) ? null
            : Catalog.GetWorkspace(string.IsNullOrWhiteSpace(Store) ? _wsSelection : _workspaceId)?.Styles)
        ?? new List<StyleConfig>();

    /// <summary>
    /// Reads up to 20 MiB of SLD text and imports it. Both stored forms are assigned only after
    /// Import returns, so a failed import leaves them null.
    /// </summary>
    private async Task LoadSldAsync(InputFileChangeEventArgs e)
    {
        _styleMsg = null; _styleErr = false; _styleSldJson = null; _styleSldRaw = null;
        try
        {
            using var stream = e.File.OpenReadStream(20 * 1024 * 1024);
            using var reader = new StreamReader(stream);
            var sld = await reader.ReadToEndAsync();
            var def = MapSystem.Styles.Sld.SldMapStyleImporter.Import(sld);
            _styleSldRaw = sld;
            _styleSldJson = System.Text.Json.JsonSerializer.Serialize(def);
            // The rule count is only used for the status message; a null rule list counts as zero.
            var n = def.Rules?.Count ?? 0;
            _styleMsg = $"{e.File.Name}: {n} {L["kural okundu."]}";
        }
        catch (Exception ex) { _styleErr = true; _styleMsg = L["İçe aktarma hatası:"] + " " + ex.Message; }
    }

    /// <summary>Seçilen moda göre katmanın stilini çözer: mevcut id'ye atama, yeni
    /// SLD stili oluşturup atama veya hiçbir şey (varsayılan mavi).</summary>
    private async Task ApplyStyleAsync(LayerConfig layer)
    {
        string styleId;
        switch (_styleMode)
        {
            // Existing mode with no id chosen, or Sld mode without a successful import, falls to
            // default, and the layer gets no style.
            case StyleMode.Existing when !string.IsNullOrWhiteSpace(_styleExistingId):
                styleId = _styleExistingId;
                break;
            case StyleMode.Sld when !string.IsNullOrEmpty(_styleSldJson):
                // The style id derives from the layer id, so layer "roads" gets "roads-style", and
                // saving again upserts the same style.
                styleId = Slug(layer.Id + "-style");
                await Writer.UpsertStyleAsync(_workspaceId, new StyleConfig
                {
                    Id = styleId,
                    Title = new LocalizedText { ["tr"] = layer.Id },
                    Definition = _styleSldJson,
                    Sld = _styleSldRaw,
                    UpdatedUtc = DateTimeOffset.UtcNow,
                });
                break;
            default:
                return; // Auto: stil kaydı yok, katman yerleşik mavi stille yayınlanır
        }
        layer.DefaultStyleId = styleId;
        // The id is added to StyleIds only once, so applying a style again to the same layer does
        // not duplicate it.
        if (!layer.StyleIds.Contains(styleId)) layer.StyleIds.Add(styleId);
    }

    /// <summary>
    /// Lower-cases letters and digits, turns every other character into '-', then trims dashes from
    /// both ends while inner runs stay. So "My  Layer!" becomes "my--layer". Input made only of
    /// symbols gives an empty string, which the layer-selection checks reject.
    /// </summary>
    private static string Slug(string name)
    {
        var s = new string(name.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray());
        return s.Trim('-');
    }
}
