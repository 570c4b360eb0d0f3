/*
 * Keeps rendered raster tiles in one SQLite MBTiles file per workspace, layer, grid set, format
 * and style, kept in a single cache directory. FilePath builds the lower-cased file name, and
 * Connect prepares the schema once per file and stamp. Get and Set then open short-lived
 * connections from the cached connection string. A stored 'ms_stamp' metadata value ties each file
 * to a caller-supplied stamp: a new stamp wipes the file's tiles. InvalidateLayer, PurgeBlank,
 * Describe and Empty work directly on the files found in the directory, and they drop or bypass
 * the cached connection strings.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Text;
using MapSystem.Core.Configuration;
using MapSystem.Rendering;
using MapSystem.Tiles.GridSets;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MapSystem.Tiles.Cache;

public sealed class SqliteRasterTileStore : IRasterTileStore
{
    private readonly string _dir;
    private readonly ILogger<SqliteRasterTileStore>? _logger;
    private readonly IRenderCache? _renderCache;
    /// <summary>
    /// Maps "filePath|stamp" to the connection string of a file already set up for that stamp, so
    /// the DDL and stamp check run once per key. Entries are removed here so the next Connect
    /// checks again.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _ready = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the file names already checked for legacy casing, so the directory scan runs at most
    /// once per name for this instance, even if the adoption failed.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _adopted = new(StringComparer.Ordinal);

    public SqliteRasterTileStore(IOptions<MapSystemCoreOptions> coreOptions, IOptions<TilesOptions> tileOptions, ILogger<SqliteRasterTileStore>? logger = null, IRenderCache? renderCache = null)
    {
        _logger = logger;
        _renderCache = renderCache;
        // A configured CacheDirectory takes precedence over the core data directory. Relative
        // paths resolve against the application base directory, not the current working directory.
        var configured = tileOptions.Value.CacheDirectory;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            _dir = Path.IsPathRooted(configured) ? configured : Path.Combine(AppContext.BaseDirectory, configured);
        }
        else
        {
            var dataDir = coreOptions.Value.DataDirectory;
            var root = Path.IsPathRooted(dataDir) ? dataDir : Path.Combine(AppContext.BaseDirectory, dataDir);
            _dir = Path.Combine(root, "tile-cache");
        }

        // Creating the directory up front means the later Directory.EnumerateFiles calls do not
        // throw for a missing folder.
        System.IO.Directory.CreateDirectory(_dir);
    }

    /// <summary>
    /// Matches by substring, ignoring case, so "image/jpeg" gives "jpg" and "image/webp" gives
    /// "webp". Any other format, including an unknown one, gives "png".
    /// </summary>
    private static string FormatTag(string format) =>
        format.Contains("jpeg", StringComparison.OrdinalIgnoreCase) || format.Contains("jpg", StringComparison.OrdinalIgnoreCase) ? "jpg"
        : format.Contains("webp", StringComparison.OrdinalIgnoreCase) ? "webp"
        : "png";

    private string FilePath(string ws, string layer, string gridSet, string format, string styleId)
    {
        // The style part is "__s" plus the slug. The cap below counts that prefix too, so longer
        // style ids share the first 64 characters.
        var st = string.IsNullOrEmpty(styleId) ? "" : "__s" + Slug(styleId);
        if (st.Length > 64) st = st[..64];
        // Lower-cased on disk: new pyramids are case-stable regardless of how the
        // slugified layer id is cased, and no two differently-cased writes disagree.
        var name = $"{Slug(ws)}__{Slug(layer)}__{Slug(gridSet)}__{FormatTag(format)}{st}".ToLowerInvariant() + ".mbtiles";
        var path = Path.Combine(_dir, name);
        AdoptLegacyCasing(path, name);
        return path;
    }

    /// Older files may carry a differently-cased name that the lower-cased lookup
    /// never matches. Such a file is adopted by renaming it (plus its -wal/-shm
    /// sidecars) so the pyramid is kept instead of being orphaned.
    private void AdoptLegacyCasing(string path, string name)
    {
        // Adoption is skipped when the exact-cased file already exists, so an existing lower-case
        // pyramid is never overwritten.
        if (!_adopted.TryAdd(name, 0) || File.Exists(path))
            return;
        try
        {
            // Picks a file whose name differs from the target only by letter case.
            var legacy = System.IO.Directory.EnumerateFiles(_dir, "*.mbtiles").FirstOrDefault(f =>
                string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(Path.GetFileName(f), name, StringComparison.Ordinal));
            if (legacy is null)
                return;
            // The main file moves without overwrite. The -wal and -shm sidecars are then moved
            // with overwrite so they stay paired with it.
            File.Move(legacy, path);
            foreach (var side in new[] { "-wal", "-shm" })
                if (File.Exists(legacy + side))
                    File.Move(legacy + side, path + side, true);
            _logger?.LogInformation("adopted legacy tile pyramid {Old} -> {New}", Path.GetFileName(legacy), name);
        }
        catch (Exception ex) { _logger?.LogDebug(ex, "legacy pyramid adoption failed for {Name}", name); }
    }

    private static (string Ws, string Layer, string GridSet, string Format, string? StyleId)?
        ParseFileName(string file)
    {
        // Splits the name on the "__" separators that FilePath writes. The parts come back as
        // slugs and in lower case, not as the caller's original ids.
        var parts = Path.GetFileNameWithoutExtension(file).Split("__");
        if (parts.Length < 4) return null;
        // A fifth part is taken as the style only when it starts with the 's' marker, and that
        // marker is stripped.
        string? style = parts.Length >= 5 && parts[4].StartsWith('s') ? parts[4][1..] : null;
        return (parts[0], parts[1], parts[2], parts[3], style);
    }

    private string Connect(string ws, string layer, string gridSet, string format, string styleId, long stamp)
    {
        var file = FilePath(ws, layer, gridSet, format, styleId);
        // The stamp is part of the key, so a new stamp skips the cache and reaches the stamp
        // comparison below.
        var key = file + "|" + stamp;
        if (_ready.TryGetValue(key, out var cs)) return cs;

        try
        {
            var csb = new SqliteConnectionStringBuilder { DataSource = file, Pooling = true };
            var connectionString = csb.ToString();
            using var cn = new SqliteConnection(connectionString);
            cn.Open();
            using (var ddl = cn.CreateCommand())
            {
                // WAL mode and the busy timeout let readers and writers from several connections
                // share the file. The INSERT OR IGNORE rows fill in metadata only the first time,
                // so existing values are kept. The interpolated values come from Slug and
                // FormatTag, so they hold only letters, digits, '-' and '_'.
                ddl.CommandText = $@"
PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
PRAGMA busy_timeout=5000;
CREATE TABLE IF NOT EXISTS metadata (name TEXT PRIMARY KEY, value TEXT);
CREATE TABLE IF NOT EXISTS tiles (
    zoom_level INTEGER NOT NULL, tile_column INTEGER NOT NULL, tile_row INTEGER NOT NULL,
    tile_data BLOB, PRIMARY KEY (zoom_level, tile_column, tile_row));
INSERT OR IGNORE INTO metadata(name,value) VALUES('name','{Slug(ws)}:{Slug(layer)}');
INSERT OR IGNORE INTO metadata(name,value) VALUES('format','{FormatTag(format)}');
INSERT OR IGNORE INTO metadata(name,value) VALUES('type','baselayer');
INSERT OR IGNORE INTO metadata(name,value) VALUES('version','1.0');
INSERT OR IGNORE INTO metadata(name,value) VALUES('ms_gridset','{Slug(gridSet)}');";
                ddl.ExecuteNonQuery();
            }

            using (var chk = cn.CreateCommand())
            {
                chk.CommandText = "SELECT value FROM metadata WHERE name='ms_stamp'";
                // A missing stamp (a new file) or a different one deletes every tile and then
                // records the caller's stamp. Changing the stamp therefore drops the whole
                // pyramid.
                if (chk.ExecuteScalar() is not string existing || existing != stamp.ToString())
                {
                    using var reset = cn.CreateCommand();
                    reset.CommandText = "DELETE FROM tiles; INSERT INTO metadata(name,value) VALUES('ms_stamp',$s) ON CONFLICT(name) DO UPDATE SET value=excluded.value;";
                    reset.Parameters.AddWithValue("$s", stamp.ToString());
                    reset.ExecuteNonQuery();
                }
            }

            // Only a successful setup is cached. A failure returns null without caching, so the
            // next call tries again.
            _ready[key] = connectionString;
            return connectionString;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "raster tile store init failed for {Ws}/{Layer}", ws, layer);
            // Callers treat null as "store unavailable": Get reports a miss and Set does nothing.
            return null!;
        }
    }

    public byte[]? Get(string workspaceId, string layerId, string gridSet, int z, int x, int y, string format, string styleId, long stamp)
    {
        var cs = Connect(workspaceId, layerId, gridSet, format, styleId, stamp);
        if (cs is null) return null;
        try
        {
            using var cn = new SqliteConnection(cs);
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT tile_data FROM tiles WHERE zoom_level=$z AND tile_column=$x AND tile_row=$y LIMIT 1";
            cmd.Parameters.AddWithValue("$z", z);
            cmd.Parameters.AddWithValue("$x", x);
            // Callers pass XYZ rows, and the file stores TMS rows as MBTiles expects. TmsRow
            // converts between the two.
            cmd.Parameters.AddWithValue("$y", TmsRow(z, y));
            // A missing row gives null, which is the same result as a failed read.
            return cmd.ExecuteScalar() as byte[];
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "raster tile read failed {Ws}/{Layer} {Z}/{X}/{Y}", workspaceId, layerId, z, x, y);
            return null;
        }
    }

    public void Set(string workspaceId, string layerId, string gridSet, int z, int x, int y, string format, string styleId, long stamp, byte[] data)
    {
        if (data is null || data.Length == 0) return;
        // Tiles a meta-block reaches past the matrix edge with (e.g. at zoom 0 and 1) are not stored.
        if (GridSetRegistry.Find(gridSet)?.IsValid(z, x, y) == false) return;
        var cs = Connect(workspaceId, layerId, gridSet, format, styleId, stamp);
        if (cs is null) return;
        try
        {
            using var cn = new SqliteConnection(cs);
            cn.Open();
            // busy_timeout is a per-connection setting, so each new connection sets it again
            // before writing.
            using (var wait = cn.CreateCommand()) { wait.CommandText = "PRAGMA busy_timeout=5000;"; wait.ExecuteNonQuery(); }
            using var cmd = cn.CreateCommand();
            // Upsert: a second write for the same tile replaces its data.
            // The row is written only while the file's stored stamp still equals the caller's.
            cmd.CommandText = @"INSERT INTO tiles(zoom_level, tile_column, tile_row, tile_data) SELECT $z,$x,$y,$d
WHERE EXISTS (SELECT 1 FROM metadata WHERE name='ms_stamp' AND value=$s)
ON CONFLICT(zoom_level, tile_column, tile_row) DO UPDATE SET tile_data=excluded.tile_data";
            cmd.Parameters.AddWithValue("$s", stamp.ToString());
            cmd.Parameters.AddWithValue("$z", z);
            cmd.Parameters.AddWithValue("$x", x);
            cmd.Parameters.AddWithValue("$y", TmsRow(z, y));
            cmd.Parameters.AddWithValue("$d", data);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "raster tile write failed {Ws}/{Layer} {Z}/{X}/{Y}", workspaceId, layerId, z, x, y);
        }
    }

    public void InvalidateLayer(string workspaceId, string layerId, string? gridSet = null, string? format = null)
    {
        try
        {
            // The prefix matches FilePath's lower-cased naming for every grid set, format and
            // style of the layer.
            var prefix = (Slug(workspaceId) + "__" + Slug(layerId) + "__").ToLowerInvariant();
            var wantGrid = gridSet is null ? null : Slug(gridSet);
            var wantFormat = format is null ? null : FormatTag(format);
            foreach (var file in System.IO.Directory.EnumerateFiles(_dir, prefix + "*.mbtiles"))
            {
                // Honor the requested grid/format bounds so only the matching
                // pyramids are truncated. Unparseable names fall back to the full truncate.
                if (ParseFileName(file) is { } parts)
                {
                    if (wantGrid is not null && !string.Equals(parts.GridSet, wantGrid, StringComparison.OrdinalIgnoreCase)) continue;
                    if (wantFormat is not null && !string.Equals(parts.Format, wantFormat, StringComparison.OrdinalIgnoreCase)) continue;
                }
                try { Empty(file); }
                catch (Exception ex) { _logger?.LogDebug(ex, "raster tile truncate failed for {File}", file); }
            }

            // All cached connection strings for the layer are dropped, even those for grids or
            // formats that were not truncated. Those files just repeat their setup check on next
            // use.
            foreach (var k in _ready.Keys.Where(k => k.Contains(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
                _ready.TryRemove(k, out _);
            // The in-memory meta-tiles in front of the store go too, so the next request or seed
            // renders and stores them again.
            _renderCache?.RemoveLayer(workspaceId, layerId);
            _logger?.LogInformation("raster tile cache truncated for {Ws}/{Layer}", workspaceId, layerId);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "raster tile truncate failed for {Ws}/{Layer}", workspaceId, layerId);
        }
    }

    /// <summary>
    /// Drops every tile in a (closed) pyramid file without deleting it, then
    /// vacuums the file and truncates its write-ahead log.
    /// </summary>
    internal static void Empty(string file)
    {
        // Pooling is off so the connection really closes after the cleanup instead of staying open
        // in the pool.
        var builder = new SqliteConnectionStringBuilder { DataSource = file, Pooling = false };
        using var cn = new SqliteConnection(builder.ToString());
        cn.Open();
        // The order matters: the delete first, then VACUUM to shrink the main file, then a
        // TRUNCATE checkpoint to reset the WAL file to zero length.
        foreach (var sql in new[] { "DELETE FROM tiles;", "VACUUM;", "PRAGMA wal_checkpoint(TRUNCATE);" })
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
    }

    public string Directory => _dir;

    /// Deletes blank cached tiles: a tile_data that is NULL or shorter than
    /// <paramref name="maxBytes"/> bytes.
    public (int Files, long Tiles) PurgeBlank(string? workspaceId = null, string? layerId = null, int maxBytes = 200)
    {
        var files = 0; long tiles = 0;
        // With only a workspace the prefix covers all of its layers. With no workspace every
        // pyramid is scanned, and a layer id alone is ignored.
        var prefix = workspaceId is null ? null
            : (layerId is null ? Slug(workspaceId) + "__" : Slug(workspaceId) + "__" + Slug(layerId) + "__").ToLowerInvariant();

        foreach (var file in System.IO.Directory.EnumerateFiles(_dir, "*.mbtiles"))
        {
            if (prefix is not null && !Path.GetFileName(file).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                var csb = new SqliteConnectionStringBuilder { DataSource = file, Pooling = false };
                using var cn = new SqliteConnection(csb.ToString());
                cn.Open();
                using var cmd = cn.CreateCommand();
                // With the default of 200, a 150-byte tile is deleted and a 200-byte tile is kept.
                cmd.CommandText = "PRAGMA busy_timeout=5000; DELETE FROM tiles WHERE tile_data IS NULL OR length(tile_data) < $n;";
                cmd.Parameters.AddWithValue("$n", maxBytes);
                var n = cmd.ExecuteNonQuery();
                // Files counts only the pyramids where at least one row was deleted.
                if (n > 0) { files++; tiles += n; }
            }
            catch (Exception ex) { _logger?.LogDebug(ex, "blank purge failed for {File}", file); }
        }
        // Clearing every cached connection string forces each file through Connect's setup and
        // stamp check again on next use.
        _ready.Clear();
        if (tiles > 0) _logger?.LogInformation("purged {Tiles} blank tiles from {Files} pyramid(s)", tiles, files);
        return (files, tiles);
    }

    public IReadOnlyList<CachePyramidInfo> Describe(string? workspaceId = null, string? layerId = null)
    {
        var list = new List<CachePyramidInfo>();
        try
        {
            foreach (var file in System.IO.Directory.EnumerateFiles(_dir, "*.mbtiles"))
            {
                // Names that do not split into at least four parts are left out of the listing.
                if (ParseFileName(file) is not { } parts) continue;
                if (workspaceId is not null && !string.Equals(parts.Ws, Slug(workspaceId), StringComparison.OrdinalIgnoreCase)) continue;
                if (layerId is not null && !string.Equals(parts.Layer, Slug(layerId), StringComparison.OrdinalIgnoreCase)) continue;

                var levels = LevelCounts(file);
                var tiles = levels.Values.Sum();
                // The reported size adds the WAL and shared-memory sidecars, which can hold data
                // not yet checkpointed into the main file.
                var bytes = Size(file) + Size(file + "-wal") + Size(file + "-shm");
                list.Add(new CachePyramidInfo(parts.Ws, parts.Layer, parts.GridSet, parts.Format, parts.StyleId,
                    tiles, bytes, file, levels));
            }
        }
        catch (Exception ex) { _logger?.LogDebug(ex, "raster cache listing failed"); }
        // An error during enumeration ends the loop early, and the pyramids gathered so far are
        // still returned.
        return list;
    }

    internal static IReadOnlyDictionary<int, long> LevelCounts(string file)
    {
        // Sorted by zoom level. If the query fails, the dictionary returned is empty or only
        // partly filled.
        var sorted = new SortedDictionary<int, long>();
        try
        {
            var csb = new SqliteConnectionStringBuilder { DataSource = file, Pooling = true };
            using var cn = new SqliteConnection(csb.ToString());
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT zoom_level, COUNT(*) FROM tiles GROUP BY zoom_level ORDER BY zoom_level";
            using var r = cmd.ExecuteReader();
            while (r.Read()) sorted[r.GetInt32(0)] = r.GetInt64(1);
        }
        catch { /* best effort */ }
        return sorted;
    }

    private static long Size(string path)
    {
        // A missing or unreadable file counts as 0 bytes.
        try { var fi = new FileInfo(path); return fi.Exists ? fi.Length : 0; }
        catch { return 0; }
    }

    /// <summary>
    /// Flips the row within the zoom level's 2^z rows. For z=2, y=0 gives 4-1-0 = 3, and y=3 gives
    /// 0.
    /// </summary>
    private static long TmsRow(int z, int y) => (1L << z) - 1 - y;

    private static string Slug(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            // Keeps letters, digits, '-' and '_' and turns every other character into '_', so
            // "EPSG:3857" becomes "EPSG_3857". Case is kept here; lower-casing happens in the
            // callers.
            sb.Append(char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_');
        }

        return sb.ToString();
    }
}
