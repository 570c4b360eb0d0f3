/*
 * Serves a remote WMS as a raster source. Layer discovery reads the GetCapabilities XML, and
 * ReadWindow sends a GetMap request for a bounding box and decodes the PNG reply into an RGBA
 * RasterTile. Each request builds its URL by appending key-value pairs to the configured base URL.
 * It is sent through the named "cascade" HttpClient, with the Authorization header added when one
 * is configured. Vector queries yield nothing and native MVT answers null, and the version string
 * picks between the WMS 1.3 parameter forms and the older ones.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using MapSystem.Core.Domain;
using MapSystem.DataStores.Abstractions;
using MapSystem.DataStores.Files.Raster;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace MapSystem.DataStores.Cascade;

/// <summary>
/// Cascading WMS data access: treats a remote WMS as a raster data source. GetMap is served as a
/// native raster window the same as a local GeoTIFF. No vector features are returned. Read-only.
/// </summary>
public sealed class WmsCascadeDataStore : IDataStore, IRasterDataStore
{
    /// <summary>
    /// Only Raster is set, so callers see no MVT, paging, reprojection or transaction support.
    /// </summary>
    public DataStoreCapabilities Capabilities { get; } = new() { Raster = true };

    private readonly string _baseUrl, _authHeader, _version;
    private readonly IHttpClientFactory _httpFactory;

    public WmsCascadeDataStore(string baseUrl, IHttpClientFactory httpFactory, string? authHeader = null, string? version = null)
    {
        _baseUrl = baseUrl.Trim(); _httpFactory = httpFactory; _authHeader = authHeader;
        // A blank version falls back to 1.3.0, which ReadWindow then treats as the 1.3 parameter
        // form.
        _version = string.IsNullOrWhiteSpace(version) ? "1.3.0" : version;
    }

    private HttpClient Client()
    {
        var c = _httpFactory.CreateClient("cascade");
        // The header value is sent as given, with no format check; a blank header means requests
        // go out without authorization.
        if (!string.IsNullOrWhiteSpace(_authHeader)) c.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", _authHeader);
        return c;
    }

    /// <summary>
    /// Joins with '&amp;' when the base URL already carries a query, so a base ending in '?map=a'
    /// gets '&amp;SERVICE=...' rather than a second '?'.
    /// </summary>
    private string Url(string kv) => _baseUrl + (_baseUrl.Contains('?') ? "&" : "?") + kv;

    public async Task<bool> TestConnectionAsync(CancellationToken ct = default)
        => (await Client().GetAsync(Url($"SERVICE=WMS&VERSION={_version}&REQUEST=GetCapabilities"), ct)).IsSuccessStatusCode;

    public async Task<IReadOnlyList<DiscoveredLayer>> DiscoverLayersAsync(CancellationToken ct = default)
    {
        var xml = XDocument.Parse(await Client().GetStringAsync(Url($"SERVICE=WMS&VERSION={_version}&REQUEST=GetCapabilities"), ct));
        var list = new List<DiscoveredLayer>();
        // Matching on the local name accepts both namespaced and plain capabilities documents, and
        // nested Layer elements are visited too.
        foreach (var l in xml.Descendants().Where(e => e.Name.LocalName == "Layer"))
        {
            // Only a direct Name child counts, so layers without a name are skipped; every
            // reported layer is labelled EPSG:4326.
            var name = l.Elements().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value;
            if (!string.IsNullOrWhiteSpace(name)) list.Add(new DiscoveredLayer(name!, "", "raster", 4326, "cascading WMS"));
        }
        return list;
    }

    /// <summary>A cascaded WMS yields no vector features.</summary>
    public async IAsyncEnumerable<FeatureRecord> QueryAsync(LayerConfig layer, FeatureQuery query, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The await only makes this a valid async iterator; the sequence ends at once.
        await Task.CompletedTask;
        yield break;
    }

    public Task<byte[]?> TryGetNativeMvtAsync(LayerConfig layer, int z, int x, int y, IReadOnlyList<string>? styleFields = null, CancellationToken ct = default)
        => Task.FromResult<byte[]?>(null);

    public RasterTile? ReadWindow(LayerConfig layer, BoundingBox bbox, int width, int height)
    {
        // Falls back to the layer id when no source object is configured.
        string name = string.IsNullOrWhiteSpace(layer.SourceObject) ? layer.Id : layer.SourceObject;
        bool v13 = _version.StartsWith("1.3");
        string crsKey = v13 ? "CRS=EPSG:4326" : "SRS=EPSG:4326";
        // WMS 1.3 with EPSG:4326 uses latitude-first axis order, so minX 10, minY 50, maxX 11,
        // maxY 51 is sent as 50,10,51,11; older versions keep the x,y order.
        string bboxParam = v13 ? $"{Inv(bbox.MinY)},{Inv(bbox.MinX)},{Inv(bbox.MaxY)},{Inv(bbox.MaxX)}" : $"{Inv(bbox.MinX)},{Inv(bbox.MinY)},{Inv(bbox.MaxX)},{Inv(bbox.MaxY)}";
        string kv = $"SERVICE=WMS&VERSION={_version}&REQUEST=GetMap&LAYERS={Uri.EscapeDataString(name)}&STYLES=&{crsKey}&BBOX={bboxParam}&WIDTH={width}&HEIGHT={height}&FORMAT=image/png&TRANSPARENT=TRUE";
        try
        {
            // Blocks on the async calls because ReadWindow itself is synchronous.
            using var resp = Client().GetAsync(Url(kv)).GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode) return null;
            var bytes = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            using var img = Image.Load<Rgba32>(bytes);
            // Uses the decoded image's own size, which can differ from the requested width and
            // height.
            int w = img.Width, h = img.Height;
            // Four bytes per pixel in RGBA order; for example, 256×256 gives 262144 bytes.
            var rgba = new byte[w * h * 4];
            img.CopyPixelDataTo(rgba);
            return new RasterTile(w, h, rgba);
        }
        catch (HttpRequestException)         { return null; }
        catch (TaskCanceledException)        { return null; }
        catch (InvalidOperationException)    { return null; }
        catch (UnknownImageFormatException)  { return null; }
    }

    /// <summary>
    /// A valid configured extent is returned as is; otherwise the whole world is assumed.
    /// </summary>
    public BoundingBox? GetWgs84Extent(LayerConfig layer) => layer.Extent is { IsValid: true } extent ? extent : BoundingBox.World;

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator in URL coordinates whatever the process
    /// locale is.
    /// </summary>
    private static string Inv(double v) => v.ToString(CultureInfo.InvariantCulture);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
