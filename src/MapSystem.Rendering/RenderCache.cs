using System.Collections.Concurrent;
using System.Globalization;
using MapSystem.Core.Domain;

namespace MapSystem.Rendering;

public interface IRenderCache
{
    RenderResult? Get(string key);
    void Set(string key, RenderResult result);

    /// <summary>Drops one layer's meta-tiles, so a truncated layer is rendered (and stored) again.</summary>
    void RemoveLayer(string workspaceId, string layerId);

    /// <summary>Deterministic key: same BBOX + same data stamp = same bytes.</summary>
    public static string BuildKey(RenderRequest r, DateTimeOffset layerUpdatedUtc, string resolvedStyleId)
        => string.Create(CultureInfo.InvariantCulture,
            $"{r.WorkspaceId}/{r.LayerId}@{layerUpdatedUtc.UtcTicks}|{resolvedStyleId}|{r.Bbox}|{r.Width}x{r.Height}|{r.Transparent}|{r.BackgroundArgb}|{r.Format}|{r.AttributeFilter}");
}

public sealed class InMemoryRenderCache : IRenderCache
{
    private readonly ConcurrentDictionary<string, RenderResult> _entries = new();
    private readonly ConcurrentQueue<string> _order = new();
    private readonly int _capacity;

    public InMemoryRenderCache(int capacity = 2000) => _capacity = capacity;

    public RenderResult? Get(string key) => _entries.GetValueOrDefault(key);

    /// <summary>Removes the layer's meta-tile keys ("rtile|ws/layer@…").</summary>
    public void RemoveLayer(string workspaceId, string layerId)
    {
        foreach (var key in _entries.Keys)
            if (key.StartsWith($"rtile|{workspaceId}/{layerId}@", StringComparison.Ordinal)) _entries.TryRemove(key, out _);
    }

    public void Set(string key, RenderResult result)
    {
        // Only a newly added key is queued. A key that RemoveLayer dropped is queued again when it
        // comes back, so its older place may evict it early.
        if (_entries.TryAdd(key, result))
        {
            _order.Enqueue(key);
            // FIFO eviction: cheap and good enough for tile caches.
            while (_entries.Count > _capacity && _order.TryDequeue(out var oldest))
                _entries.TryRemove(oldest, out _);
        }
        else
        {
            // Overwriting keeps the key's original place in the queue.
            _entries[key] = result;
        }
    }
}

public static class RenderMath
{
    /// <summary>
    /// Half the Web Mercator world width in metres, equal to pi times 6378137; x = ±MercatorR
    /// corresponds to lon ±180.
    /// </summary>
    private const double MercatorR = 20037508.342789244; // [m]

    /// <summary>BBOX of the request, reprojected to WGS84.</summary>
    public static BoundingBox To4326(BoundingBox b)
    {
        if (b.Srid == 4326) return b;
        if (b.Srid == 3857)
        {
            var (minLon, minLat) = MetersToLonLat(b.MinX, b.MinY);
            var (maxLon, maxLat) = MetersToLonLat(b.MaxX, b.MaxY);
            return new BoundingBox(minLon, minLat, maxLon, maxLat, 4326);
        }
        // Any other CRS goes through the WKT registry + the coordinate
        // transformer: the four corners are reprojected to WGS84 and their
        // envelope is taken.
        if (DataStores.Projection.CrsRegistry.WktForEpsg(b.Srid) is { } sourceWkt)
        {
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            var any = false;
            foreach (var (x, y) in new[] { (b.MinX, b.MinY), (b.MaxX, b.MinY), (b.MinX, b.MaxY), (b.MaxX, b.MaxY) })
            {
                if (DataStores.Projection.CoordinateTransformer.TryTransformPoint(x, y, sourceWkt, DataStores.Projection.CoordinateTransformer.Wgs84Wkt, out var lon, out var lat))
                {
                    any = true;
                    minX = Math.Min(minX, lon); maxX = Math.Max(maxX, lon);
                    minY = Math.Min(minY, lat); maxY = Math.Max(maxY, lat);
                }
            }
            // If no corner transformed, control falls through to the final return.
            if (any) return new BoundingBox(minX, minY, maxX, maxY, 4326);
        }
        // Unknown CRS, or all corners failed: the coordinates are kept as they are and only
        // relabelled 4326.
        return new BoundingBox(b.MinX, b.MinY, b.MaxX, b.MaxY, 4326);
    }

    public static (double lon, double lat) MetersToLonLat(double x, double y)
    {
        var lon = x / MercatorR * 180.0;
        var lat = y / MercatorR * 180.0;
        // Inverse Mercator on the sphere: for example y = MercatorR gives a first lat of 180, and
        // this step maps it to about 85.0511.
        lat = 180.0 / Math.PI * (2 * Math.Atan(Math.Exp(lat * Math.PI / 180.0)) - Math.PI / 2);
        return (lon, lat);
    }

    public static double LonToMercX(double lon) => lon / 180.0 * MercatorR;
    public static double LatToMercY(double lat)
    {
        // The clamp limit is the latitude where y equals MercatorR, so the output stays inside the
        // square world; the poles would otherwise make Tan go to infinity.
        lat = Math.Clamp(lat, -85.05112878, 85.05112878);
        var r = lat * Math.PI / 180.0;
        return MercatorR / Math.PI * Math.Log(Math.Tan(Math.PI / 4 + r / 2));
    }

    /// <summary>Maps a point to pixel coordinates of the request (Y top-down).</summary>
    public static (float x, float y) ToPixel(double lon, double lat, BoundingBox bbox, int width, int height)
    {
        // A zero-width or zero-height bbox is replaced by 1 to avoid dividing by zero; the result
        // is then a plain offset, not a true scale.
        var w = bbox.Width == 0 ? 1 : bbox.Width;
        var h = bbox.Height == 0 ? 1 : bbox.Height;
        if (bbox.Srid == 3857)
        {
            var px = LonToMercX(lon);
            var py = LatToMercY(lat);
            // The Y axis is flipped because pixel rows grow downward while northing grows upward.
            return ((float)((px - bbox.MinX) / w * width), (float)((bbox.MaxY - py) / h * height));
        }
        // Other registry CRSs: reproject the WGS84 data point into the
        // request CRS via the WKT transformer — 3765/2180/3346 etc. all map
        // correctly instead of using degrees-against-meters math.
        if (bbox.Srid != 4326 && DataStores.Projection.CrsRegistry.WktForEpsg(bbox.Srid) is { } wkt)
        {
            if (DataStores.Projection.CoordinateTransformer.TryTransformPoint(lon, lat, DataStores.Projection.CoordinateTransformer.Wgs84Wkt, wkt, out var x, out var y))
                return ((float)((x - bbox.MinX) / w * width), (float)((bbox.MaxY - y) / h * height));
        }
        // Fallback for 4326 and for CRSs that are unknown or could not be transformed: degrees are
        // scaled linearly against the bbox.
        return ((float)((lon - bbox.MinX) / w * width), (float)((bbox.MaxY - lat) / h * height));
    }

    /// <summary>Expands bbox by N pixels on each side (for labels that must not be clipped).</summary>
    public static BoundingBox ExpandByPixels(BoundingBox bbox, int width, int height, int gutterPx)
    {
        // Map units per pixel times the gutter. For example, a 1000-unit-wide bbox at 500 px with
        // a gutter of 10 px grows by 20 units on each side.
        var gx = bbox.Width / Math.Max(width, 1) * gutterPx;
        var gy = bbox.Height / Math.Max(height, 1) * gutterPx;
        return new BoundingBox(bbox.MinX - gx, bbox.MinY - gy, bbox.MaxX + gx, bbox.MaxY + gy, bbox.Srid);
    }
}
