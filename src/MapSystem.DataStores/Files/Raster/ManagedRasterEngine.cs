/*
 * Serves raster windows and extents from files decoded entirely in managed code, using whichever
 * IRasterReader the registry returns for the path. ReadWindow and Wgs84Extent both go through
 * GetOrLoad. It keeps one decoded RasterImage per path and modification time in a process-wide
 * cache. The callers then either warp that image to the requested box or project its corners.
 * Inspect only probes headers and does not touch the cache.
 */
namespace MapSystem.DataStores.Files.Raster;

using MapSystem.Core.Text;
using MapSystem.Core.Domain;
using MapSystem.DataStores.Files.Raster;
using System.Collections.Concurrent;

public sealed class ManagedRasterEngine : IRasterEngine
{
    public string Name => "Managed";

    public bool CanOpen(string path) => File.Exists(path) && RasterReaderRegistry.Find(path) != null;

    public RasterChecks Inspect(string path)
    {
        // Relies on a reader being registered for this path; Probe reads headers only.
        var info = RasterReaderRegistry.Find(path)!.Probe(path);
        // The CRS counts as known if there is an EPSG geokey or resolved WKT, which includes a
        // sidecar .prj.
        bool located = info.Epsg.HasValue || info.CrsWkt != null;
        return new RasterChecks(located, info.Width, info.Height, 4, located, info.Epsg, true, 0,
            OverviewsRecommended: false, Engine: Name,
            Message: located ? null : UiText.T("Koordinat sistemi belirsiz (.prj/geokey yok) — WGS84 varsayılıyor.",
                                              "Coordinate system unknown (no .prj/geokey) — assuming WGS84."));
    }

    /// <summary>
    /// Nothing to prepare, because this engine generates no overviews.
    /// </summary>
    public void Prepare(string path) { }

    public RasterTile? ReadWindow(string path, BoundingBox bbox, int width, int height, RasterSettings? options = null)
    {
        if (!CanOpen(path))
            return null;
        var img = GetOrLoad(path);
        return RasterWarp.Warp(img, bbox, width, height);
    }

    public BoundingBox? Wgs84Extent(string path, RasterSettings? options = null)
    {
        if (!CanOpen(path))
            return null;
        var img = GetOrLoad(path);
        // 4 köşeyi native → WGS84; kaba extent
        var gt = img.Transform;
        // Pixel-space corners of the full image; each is transformed to native coordinates and
        // then to lon/lat.
        var corners = new[] { (0.0, 0.0), (img.Width, 0.0), (0.0, img.Height), (img.Width, img.Height) };
        double minLon = double.MaxValue, minLat = double.MaxValue, maxLon = double.MinValue, maxLat = double.MinValue;
        bool any = false;
        foreach (var (px, py) in corners)
        {
            var (mx, my) = gt.ToWorld(px, py);
            // Corners whose CRS cannot be resolved or transformed are skipped, and the box is
            // built from the rest. Null is returned only when no corner succeeds.
            if (!RasterCrs.NativeToLonLat(mx, my, img.Epsg, img.CrsWkt, out var lon, out var lat))
                continue;
            any = true;
            minLon = Math.Min(minLon, lon); maxLon = Math.Max(maxLon, lon);
            minLat = Math.Min(minLat, lat); maxLat = Math.Max(maxLat, lat);
        }
        if (!any)
            return null;
        return new BoundingBox(minLon, minLat, maxLon, maxLat, 4326);
    }

    /// <summary>Decode cache; dosya değişirse (mtime) eski kopya atılır.</summary>
    private static readonly ConcurrentDictionary<string, Lazy<RasterImage>> Cache = new();

    private static RasterImage GetOrLoad(string path)
    {
        // Including the last-write ticks in the key means an edited file misses the cache and is
        // decoded again.
        string key = $"{path}|{File.GetLastWriteTimeUtc(path).Ticks}";
        // ExecutionAndPublication makes concurrent callers for the same key share one Load instead
        // of decoding in parallel.
        var lazy = Cache.GetOrAdd(key, _ => new Lazy<RasterImage>(
            () => RasterReaderRegistry.Find(path)!.Load(path), LazyThreadSafetyMode.ExecutionAndPublication));
        // Aynı dosyanın eski (farklı mtime) kopyaları kalmış olabilir; anahtar farklıysa at.
        foreach (var stale in Cache.Keys)
            if (stale != key && stale.StartsWith(path + "|", StringComparison.Ordinal))
                Cache.TryRemove(stale, out _);
        // The Lazy fetched above stays usable even if another thread has since removed its key.
        return lazy.Value;
    }
}
