using System.Collections.Concurrent;
using MapSystem.DataStores.Projection;

namespace MapSystem.Tiles.GridSets;

/// <summary>
/// The catalogue of <see cref="GridSet"/>s the tile endpoints understand,
/// keyed by OGC grid-set id.
///
/// <para>Two kinds of entry</para>
/// <list type="bullet">
///   <item><description>A small set of <b>well-known</b> grid sets with
///         established canonical tile origins (<see cref="WellKnown"/>).
///         These follow the OGC <c>WebMercatorQuad</c> / <c>WorldCRS84Quad</c>
///         family, so tiles cached by any compliant client line up.</description></item>
///   <item><description>Any other catalogued EPSG CRS, which
///         <see cref="ForEpsg"/> turns into a global grid set on demand.
///         These use the CRS's own projected/geographic extent; they give
///         consistent, cacheable tiles, but their tile origins are not the
///         canonical ones a third-party OGC client would assume — which is
///         inherent to serving that CRS at all.</description></item>
/// </list>
///
/// <para>Only <b>global</b> grid sets are supported (a fixed level-0 matrix,
/// LODs doubling).</para>
/// </summary>
public static class GridSetRegistry
{
    /// <summary>Deepest LOD published for a derived (non well-known) grid set.
    /// Matches the well-known grid sets.</summary>
    public const int DerivedMaxLevel = 22;

    /// <summary>
    /// Only the well-known sets are listed; derived EPSG grid sets are built on demand and never
    /// enumerated here.
    /// </summary>
    public static IReadOnlyList<GridSet> All => WellKnown;

    /// <summary>The canonical default: Web Mercator (EPSG:3857).</summary>
    public static GridSet Default => WebMercatorQuad;

    // Canonical 20037508.342789244 m half-extent of the Web-Mercator square.
    public static readonly GridSet WebMercatorQuad = new GridSet(
        "WebMercatorQuad", "Web Mercator (EPSG:3857)", 3857, "urn:ogc:def:crs:EPSG::3857",
        -20037508.342789244, -20037508.342789244, 20037508.342789244, 20037508.342789244,
        256, 22, 1, 1, 1.0);

    // Two root tiles side by side at level 0; metres per degree at the equator.
    public static readonly GridSet WorldCrs84Quad = new GridSet(
        "WorldCRS84Quad", "Geographic (EPSG:4326 / CRS:84)", 4326, "urn:ogc:def:crs:OGC:1.3:CRS84",
        -180.0, -90.0, 180.0, 90.0,
        256, 22, 2, 1, CrsCatalog.MetresPerDegree);

    /// <summary>
    /// Shares the Web-Mercator square bounds with WebMercatorQuad; only the SRID and URN differ.
    /// </summary>
    public static readonly GridSet WorldMercatorWgs84Quad = new GridSet(
        "WorldMercatorWGS84Quad", "World Mercator (EPSG:3395)", 3395, "urn:ogc:def:crs:EPSG::3395",
        -20037508.342789244, -20037508.342789244, 20037508.342789244, 20037508.342789244,
        256, 22, 1, 1, 1.0);

    public static readonly IReadOnlyList<GridSet> WellKnown =
        new[] { WebMercatorQuad, WorldCrs84Quad, WorldMercatorWgs84Quad };

    // WMS 1.1.1 names Web-Mercator "EPSG:900913" (and legacy GeoWebCache used
    // "EPSG:102100"); both resolve to the canonical Web-Mercator grid set.
    private static readonly Dictionary<string, GridSet> Named = BuildNamed();

    private static Dictionary<string, GridSet> BuildNamed()
    {
        // Case-insensitive, so "epsg:3857" and "webmercatorquad" hit the same entries.
        var d = new Dictionary<string, GridSet>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in WellKnown) d[g.Id] = g;
        // Common aliases → canonical web-mercator.
        var webMercator = WebMercatorQuad;
        d["EPSG:3857"]        = webMercator;
        d["EPSG:900913"]      = webMercator;
        d["EPSG:102100"]      = webMercator;
        // Both GoogleMapsCompatible spellings alias the 22-level Web-Mercator set, matching its
        // maximum level of 22.
        d["GoogleMapsCompatible"]       = webMercator;
        d["urn:ogc:def:crs:EPSG::3857"] = webMercator;
        d["GoogleMapsCompatible:22"]    = webMercator;
        // World CRS84: historic EPSG:4326 maps axis-order-agnostically here
        // (we don't negotiate axis order from CRS URNs; bbox is always
        // lon/lat). Accept the URN spellings real clients use.
        var crs84 = WorldCrs84Quad;
        d["EPSG:4326"]                  = crs84;
        d["CRS:84"]                     = crs84;
        d["CRS84"]                      = crs84;
        d["GlobalCRS84Quad"]            = crs84;
        d["urn:ogc:def:crs:EPSG::4326"] = crs84;
        d["urn:ogc:def:crs:OGC:1.3:CRS84"] = crs84;
        // World Mercator: accept URN.
        var worldMercator = WorldMercatorWgs84Quad;
        d["EPSG:3395"]                  = worldMercator;
        d["urn:ogc:def:crs:EPSG::3395"] = worldMercator;
        return d;
    }

    /// <summary>
    /// Holds null results too, so an unservable code is looked up in the catalogue only once.
    /// </summary>
    private static readonly ConcurrentDictionary<int, GridSet> Derived = new();

    /// <summary>
    /// Canonical <see cref="GridSet"/> for an id, or <c>null</c> if the id names
    /// nothing we can serve. A blank id yields <see cref="Default"/>. Recognises
    /// the well-known ids, common aliases, EPSG URNs and <c>EPSG:n</c> codes
    /// (via <see cref="ForEpsg"/>).
    /// </summary>
    public static GridSet? Find(string? id)
    {
        // A missing or blank id means the default, never an unknown one; Find returns null only
        // for a non-blank token that resolves to nothing.
        if (string.IsNullOrWhiteSpace(id)) return Default;
        var token = id.Trim();
        // Named ids are checked first, so aliases like EPSG:900913 never reach the numeric EPSG
        // path.
        if (Named.TryGetValue(token, out var g)) return g;
        // Any token ending in digits is read as an EPSG code, e.g. "urn:ogc:def:crs:EPSG::2154"
        // gives 2154 and "foo27700" gives 27700.
        if (ParseEpsg(token) is { } epsg) return ForEpsg(epsg);
        return null;
    }

    /// <summary>
    /// Resolve any html-wms-style <c>crs=</c> or html-wmts
    /// <c>tileMatrixSet=</c> token to a servable <see cref="GridSet"/>,
    /// falling back to <see cref="Default"/> when the token names an unknown
    /// grid set.
    ///
    /// <para>Accepts:</para>
    /// <list type="bullet">
    ///   <item>OGC named grid sets (<c>WebMercatorQuad</c>,
    ///         <c>WorldCRS84Quad</c>, <c>WorldMercatorWGS84Quad</c>)
    ///         and the common WMTS/WMS aliases like <c>GoogleMapsCompatible:22</c>.</item>
    ///   <item>EPSG URNs (<c>urn:ogc:def:crs:EPSG::3857</c>,
    ///         <c>urn:ogc:def:crs:OGC:1.3:CRS84</c>,
    ///         <c>urn:ogc:def:crs:EPSG::4326</c>) — the axis-order-less
    ///         form OGC clients actually send.</item>
    ///   <item>Short EPSG code form (<c>EPSG:&lt;n&gt;</c>) for any CRS in
    ///         the built-in catalogue (WFS-style callers).</item>
    /// </list>
    /// </summary>
    public static GridSet Resolve(string? id) => Find(id) ?? Default;

    /// <summary>Grid set for any catalogued EPSG code, built once and cached;
    /// <c>null</c> if the code can't be served.</summary>
    public static GridSet? ForEpsg(int epsg) => Derived.GetOrAdd(epsg, Build);

    /// <summary>
    /// Every grid set a client may select: the well-known OGC sets first, then
    /// each catalogued EPSG CRS as <c>EPSG:&lt;epsg&gt;</c> (served via
    /// <see cref="ForEpsg"/>, project-native).
    /// </summary>
    public static IEnumerable<GridSetOption> Selectable()
    {
        foreach (var g in WellKnown)
            yield return new GridSetOption(g.Id, g.Title, g.Srid, WellKnown: true);
        foreach (var c in CrsCatalog.All)
            yield return new GridSetOption($"EPSG:{c.Epsg}", c.Name, c.Epsg, WellKnown: false);
    }

    /// <summary>
    /// The grid sets a layer advertises, from its configured
    /// <c>supportedCrs</c>/<c>tileMatrixSets</c>. Same config -> id resolution as
    /// <see cref="Find"/> (well-known ids, aliases, <c>EPSG:n</c>, URNs), so the
    /// advertised set round-trips a GetTile approval. Falls back to the
    /// web-mercator default only when nothing configured resolves.
    /// </summary>
    public static IReadOnlyList<GridSet> ForLayer(System.Collections.Generic.IEnumerable<string>? configured)
    {
        // Unresolvable entries are dropped silently, and aliases that resolve to the same grid set
        // collapse to one by Id.
        var resolved = configured?
            .Select(Find)
            .Where(g => g is not null)
            .Select(g => g!)
            .DistinctBy(g => g.Id)
            .ToList();
        // The default is added only when nothing resolved; it is not appended to a non-empty list.
        return resolved is { Count: > 0 } ? resolved : [Default];
    }

    /// <returns>the EPSG code in a trailing numeric run, or <c>null</c>.</returns>
    private static int? ParseEpsg(string token)
    {
        // Takes the trailing digit run only, e.g. "EPSG:3857" gives "3857"; a token with no
        // trailing digits yields an empty string that fails to parse.
        var digits = new string(token.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
        // Zero is rejected; a digit run too long for int also fails to parse and gives null.
        return int.TryParse(digits, out var epsg) && epsg > 0 ? epsg : null;
    }

    /// <summary>Build a grid set for any catalogued EPSG code.</summary>
    private static GridSet? Build(int epsg)
    {
        // Web Mercator and its legacy aliases.
        if (epsg is 3857 or 102100 or 900913) return WebMercatorQuad;
        // Geographic shortcuts with canonical extents.
        if (epsg == 4326) return WorldCrs84Quad;
        // These codes bypass the catalogue so they always get the canonical well-known grids, even
        // when the catalogue has no entry for them.
        if (epsg == 3395) return WorldMercatorWgs84Quad;

        if (CrsCatalog.Find(epsg) is not { } c) return null;

        double minX, minY, maxX, maxY;
        if (c.Geographic)
        {
            if (!c.HasArea)
            {
                // A geographic CRS with no area is treated as covering the whole globe.
                minX = -180; minY = -90; maxX = 180; maxY = 90;
            }
            else
            {
                minX = c.West; minY = c.South; maxX = c.East; maxY = c.North;
            }
            // A world geographic CRS gets the canonical lat/lon grid so its tile
            // origins match the OGC WorldCRS84Quad family.
            if (minX <= -179.9 && maxX >= 179.9 && minY <= -89.9 && maxY >= 89.9)
                return WorldCrs84Quad with
                {
                    Id = $"EPSG:{epsg}", Title = c.Name, Srid = epsg,
                    CrsUrn = $"urn:ogc:def:crs:EPSG::{epsg}",
                };
        }
        else
        {
            // A projected CRS needs a known lon/lat area to project; without one no grid can be
            // sized.
            if (!c.HasArea) return null;   // no round-trip area -> can't size a grid
            if (ProjectArea(epsg, c) is not { } box) return null;
            (minX, minY, maxX, maxY) = box;
        }

        double dx = maxX - minX, dy = maxY - minY;
        // A degenerate or inverted area cannot form a grid.
        if (dx <= 0 || dy <= 0) return null;
        // The longer side sets a square extent centred on the area, e.g. a 400×200 box centred at
        // (0,0) becomes -200..200 on both axes, keeping tiles square with a 1×1 level-0 matrix.
        double size = Math.Max(dx, dy);             // square the world tile
        double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
        minX = cx - size / 2; maxX = cx + size / 2;
        minY = cy - size / 2; maxY = cy + size / 2;

        var id = $"EPSG:{epsg}";
        return new GridSet(
            Id: id,
            Title: c.Name,
            Srid: epsg,
            CrsUrn: $"urn:ogc:def:crs:EPSG::{epsg}",
            minX, minY, maxX, maxY,
            256,
            DerivedMaxLevel,
            1, 1,
            c.Geographic ? CrsCatalog.MetresPerDegree : CrsCatalog.MetersPerUnit(epsg));
    }

    /// <summary>
    /// Project the entry's lon/lat area (the catalogue's, or an extent given in its place),
    /// sampled on a 9×9 grid, into the CRS to get a projected bbox. Returns null if the CRS
    /// has no WKT or projects to nothing.
    /// </summary>
    internal static (double minX, double minY, double maxX, double maxY)? ProjectArea(
        int epsg, CrsEntry c)
    {
        var wkt = CrsRegistry.WktForEpsg(epsg);
        if (string.IsNullOrEmpty(wkt)) return null;
        // Corner samples are given in EPSG:4326 lon/lat, matching the catalogue's
        // West/South/East/North.
        var src = CrsRegistry.WktForEpsg(4326);

        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        bool any = false;
        const int steps = 8;
        // Nine samples per axis (0..8) catch bulges between corners, since a projected edge can
        // curve beyond the projected corners.
        for (int i = 0; i <= steps; i++)
        for (int j = 0; j <= steps; j++)
        {
            var lon = c.West + (c.East - c.West) * i / steps;
            var lat = c.South + (c.North - c.South) * j / steps;
            // Points that fail to transform or come out non-finite are skipped rather than failing
            // the whole area.
            if (!CoordinateTransformer.TryTransformPoint(lon, lat, src, wkt, out var px, out var py)) continue;
            if (double.IsNaN(px) || double.IsNaN(py) || double.IsInfinity(px) || double.IsInfinity(py)) continue;
            any = true;
            if (px < minX) minX = px; if (px > maxX) maxX = px;
            if (py < minY) minY = py; if (py > maxY) maxY = py;
        }
        // Null unless at least one point projected and the box has positive width and height.
        return any && maxX > minX && maxY > minY ? (minX, minY, maxX, maxY) : null;
    }
}

/// <summary>A selectable grid set for GetCapabilities' <c>&lt;TileMatrixSet&gt;</c>.</summary>
/// <param name="WellKnown">True for an OGC-named grid set whose canonical
/// tile origin matches the standard (what third-party clients expect);
/// false for a catalogue CRS served under its own <c>EPSG:n</c> id.</param>
public sealed record GridSetOption(string Id, string Name, int Epsg, bool WellKnown)
{
    /// <summary>What a picker shows for the grid set: its id, name and CRS.</summary>
    public string Label => $"{Id} — {Name} (EPSG:{Epsg})";
}
