/*
 * Reads vector features from a remote WFS server over HTTP. Each request builds a key-value query
 * string, appends it to the configured base URL, and sends it through a named "cascade" client
 * that carries the optional Authorization header. Discovery parses the GetCapabilities XML by
 * local element names, so namespace prefixes do not matter. A query sends one GetFeature request
 * for GeoJSON in EPSG:4326, deserializes the whole body, and streams the records.
 * TryGetNativeMvtAsync always returns null.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using MapSystem.Core.Domain;
using MapSystem.DataStores.Abstractions;
using NetTopologySuite.Features;
using NetTopologySuite.IO;
using NetTopologySuite.IO.Converters;

namespace MapSystem.DataStores.Cascade;

public sealed class WfsCascadeDataStore : IDataStore, IAsyncDisposable
{
  /// <summary>
  /// Shared by every query: property names match case-insensitively, and the NetTopologySuite
  /// factory reads GeoJSON geometries and features.
  /// </summary>
  private static readonly JsonSerializerOptions GeoJson = CreateGeoJson();
  private readonly string _baseUrl;
  private readonly string? _authHeader;
  private readonly string _version;
  private readonly IHttpClientFactory _httpFactory;

  public DataStoreCapabilities Capabilities { get; } = DataStoreCapabilities.VectorOnly;

  public WfsCascadeDataStore(string baseUrl, IHttpClientFactory httpFactory, string? authHeader = null, string? version = null)
  { _baseUrl = baseUrl.Trim(); _httpFactory = httpFactory; _authHeader = authHeader; _version = string.IsNullOrWhiteSpace(version) ? "2.0.0" : version; }
  private HttpClient Client() { var c = _httpFactory.CreateClient("cascade"); if (!string.IsNullOrWhiteSpace(_authHeader)) c.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", _authHeader); return c; }
  /// <summary>
  /// For a base ending in "?map=a", "SERVICE=WFS" is joined with "&amp;". For a base with no '?',
  /// it is joined with "?".
  /// </summary>
  private string Url(string kv) => _baseUrl + (_baseUrl.Contains('?') ? "&" : "?") + kv;

  /// <summary>
  /// Returns true only for a 2xx reply. Network errors surface as exceptions, not as false.
  /// </summary>
  public async Task<bool> TestConnectionAsync(CancellationToken ct = default)
    => (await Client().GetAsync(Url("SERVICE=WFS&VERSION=" + _version + "&REQUEST=GetCapabilities"), ct)).IsSuccessStatusCode;

  public async Task<IReadOnlyList<DiscoveredLayer>> DiscoverLayersAsync(CancellationToken ct = default)
  {
    var xml = System.Xml.Linq.XDocument.Parse(await Client().GetStringAsync(Url("SERVICE=WFS&VERSION=" + _version + "&REQUEST=GetCapabilities"), ct));
    var list = new List<DiscoveredLayer>();
    foreach (var ft in xml.Descendants().Where(e => e.Name.LocalName == "FeatureType"))
    {
      var name = ft.Elements().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value;
      if (string.IsNullOrWhiteSpace(name)) continue;
      // WFS 2.0 names this element DefaultCRS and older versions name it DefaultSRS. Every layer
      // is reported with the geometry name "geom".
      var crs = ft.Elements().FirstOrDefault(e => e.Name.LocalName is "DefaultCRS" or "DefaultSRS")?.Value;
      list.Add(new DiscoveredLayer(name!, "geom", null, ParseEpsg(crs), "cascading WFS"));
    }
    return list;
  }

  public async IAsyncEnumerable<FeatureRecord> QueryAsync(LayerConfig layer, FeatureQuery query, [EnumeratorCancellation] CancellationToken ct = default)
  {
    var typeName = string.IsNullOrWhiteSpace(layer.SourceObject) ? layer.Id : layer.SourceObject!;
    // A Limit of 0 or less becomes 50000, and 2_000_000 is clamped to 1_000_000.
    var count = Math.Clamp(query.Limit <= 0 ? 50000 : query.Limit, 1, 1_000_000);
    var url = $"SERVICE=WFS&VERSION={_version}&REQUEST=GetFeature&TYPENAMES={Uri.EscapeDataString(typeName)}&COUNT={count}&SRSNAME=EPSG:4326&OUTPUTFORMAT={Uri.EscapeDataString("application/json")}";
    // The box is lon/lat, so it is sent as CRS84: a WFS 2.0 server reads an explicit EPSG:4326
    // box latitude first.
    if (query.Bbox is { } b)
      url += $"&BBOX={Inv(b.MinX)},{Inv(b.MinY)},{Inv(b.MaxX)},{Inv(b.MaxY)},urn:ogc:def:crs:OGC:1.3:CRS84";

    using var response = await Client().GetAsync(Url(url), HttpCompletionOption.ResponseHeadersRead, ct);
    response.EnsureSuccessStatusCode();
    // The full body is buffered even though only the headers are awaited first.
    var json = await response.Content.ReadAsStringAsync(ct);

    FeatureCollection features;
    // Malformed JSON ends the sequence with no records instead of throwing.
    try { features = JsonSerializer.Deserialize<FeatureCollection>(json, GeoJson) ?? new FeatureCollection(); }
    catch (JsonException) { yield break; }
    int emitted = 0;
    foreach (var feature in features)
    {
      // Cancellation stops the loop quietly rather than throwing.
      if (ct.IsCancellationRequested) break;
      if (feature.Geometry is null) continue;
      var record = new FeatureRecord { Geometry = feature.Geometry };
      var attrs = feature.Attributes;
      if (attrs is not null)
        foreach (var name in attrs.GetNames())
          if (!string.Equals(name, "geometry", StringComparison.OrdinalIgnoreCase))
            record.Attributes[name] = attrs[name];
      yield return record;
      // Features without geometry are skipped and do not count toward the cap.
      if (++emitted >= count) break;
    }
  }

  public Task<byte[]?> TryGetNativeMvtAsync(LayerConfig layer, int z, int x, int y, IReadOnlyList<string>? styleFields = null, CancellationToken ct = default) => Task.FromResult<byte[]?>(null);

  private static JsonSerializerOptions CreateGeoJson() => new()
  {
    PropertyNameCaseInsensitive = true,
    Converters = { new GeoJsonConverterFactory() }
  };
  private static int? ParseEpsg(string? crs)
  {
    if (string.IsNullOrWhiteSpace(crs)) return null;
    // "urn:ogc:def:crs:EPSG::3857" splits into parts, and the last part that parses above 1000
    // gives 3857.
    var tail = crs.Split(':', '/').LastOrDefault(p => int.TryParse(p, out var n) && n > 1000);
    return tail is null ? null : int.Parse(tail);
  }
  /// <summary>
  /// The invariant culture keeps a '.' decimal separator, so a comma never breaks the BBOX list.
  /// </summary>
  private static string Inv(double v) => v.ToString(CultureInfo.InvariantCulture);
  public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
