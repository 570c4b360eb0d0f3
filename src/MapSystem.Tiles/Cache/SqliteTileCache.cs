using System.Collections.Concurrent;
using System.Data.Common;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MapSystem.Core.Configuration;

namespace MapSystem.Tiles.Cache;

/// <summary>
/// Per-(workspace, layer) SQLite tile container with <c>metadata</c> and
/// <c>tiles</c> tables consistent with MBTiles 1.3. Located at
/// <c>{CacheDirectory}/{workspaceId}__{layerId}.mbtiles</c>, or under
/// <c>{DataDirectory}/tile-cache</c> when no cache directory is configured,
/// so tools like QGIS / mbutil can open the file directly. Tile rows are
/// stored in TMS order, as MBTiles expects.
/// </summary>
public sealed class SqliteTileCache : ITileCache
{
    private readonly string _dir;
    private readonly ILogger<SqliteTileCache>? _logger;
    /// <summary>
    /// Maps each resolved file path to its connection string. An entry means schema setup has
    /// already succeeded for that file, so setup runs once per path. Keys are case-insensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _ready = new(StringComparer.OrdinalIgnoreCase);

    public SqliteTileCache(IOptions<MapSystemCoreOptions> coreOptions, IOptions<TilesOptions> tileOptions,
        ILogger<SqliteTileCache>? logger = null)
    {
        _logger = logger;
        var configured = tileOptions.Value.CacheDirectory;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // Relative paths are resolved against the application base directory rather than the
            // current working directory.
            _dir = Path.IsPathRooted(configured)
                ? configured
                : Path.Combine(AppContext.BaseDirectory, configured);
        }
        else
        {
            var data = coreOptions.Value.DataDirectory;
            var root = Path.IsPathRooted(data) ? data : Path.Combine(AppContext.BaseDirectory, data);
            _dir = Path.Combine(root, "tile-cache");
        }
        Directory.CreateDirectory(_dir);
    }

    /// <summary>
    /// For example, workspace "ws 1" and layer "roads.v2" give "ws_1__roads_v2.mbtiles" inside the
    /// cache folder.
    /// </summary>
    public string FilePathFor(string workspaceId, string layerId)
        => Path.Combine(_dir, Slug(workspaceId) + "__" + Slug(layerId) + ".mbtiles");

    private string ConnectionString(string workspaceId, string layerId)
    {
        var path = FilePathFor(workspaceId, layerId);
        // ConcurrentDictionary may run this factory more than once under contention. The script is
        // repeatable because it uses IF NOT EXISTS and INSERT OR IGNORE. If setup throws, nothing
        // is stored, so the next call tries again.
        return _ready.GetOrAdd(path, static p =>
        {
            var b = new SqliteConnectionStringBuilder { DataSource = p, Pooling = true }.ToString();
            using var conn = new SqliteConnection(b);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // WAL lets readers continue while a write is in progress. busy_timeout makes a locked
            // database wait up to 5000 ms instead of failing at once.
            cmd.CommandText =
@"PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
PRAGMA busy_timeout=5000;
CREATE TABLE IF NOT EXISTS metadata (name TEXT PRIMARY KEY, value TEXT);
CREATE TABLE IF NOT EXISTS tiles (
    zoom_level INTEGER NOT NULL,
    tile_column INTEGER NOT NULL,
    tile_row INTEGER NOT NULL,
    tile_data BLOB,
    PRIMARY KEY (zoom_level, tile_column, tile_row)
);
INSERT OR IGNORE INTO metadata(name,value) VALUES('format','pbf');
INSERT OR IGNORE INTO metadata(name,value) VALUES('type','overlay');
INSERT OR IGNORE INTO metadata(name,value) VALUES('version','1.0');";
            cmd.ExecuteNonQuery();
            return b;
        });
    }

    public async Task<byte[]?> GetAsync(TileRequest request, CancellationToken ct = default)
    {
        // Filtered tiles never read from this cache (they are ephemeral).
        if (request.Filter is not null) return null;
        try
        {
            // A failure in first-time schema setup surfaces here too, and the catch below turns it
            // into a miss.
            await using var conn = new SqliteConnection(ConnectionString(request.WorkspaceId, request.LayerId));
            await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT tile_data FROM tiles WHERE zoom_level=$z AND tile_column=$x AND tile_row=$y LIMIT 1";
            cmd.Parameters.AddWithValue("$z", request.Z);
            cmd.Parameters.AddWithValue("$x", request.X);
            cmd.Parameters.AddWithValue("$y", TmsRow(request.Z, request.Y));
            var value = await cmd.ExecuteScalarAsync(ct);
            // A stored NULL blob counts as a hit with an empty tile. Only a missing row gives
            // null, which the caller treats as a miss.
            return value switch
            {
                byte[] bytes => bytes,
                DBNull => Array.Empty<byte>(),
                _ => null
            };
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "sqlite tile cache read failed for {Ws}/{Layer}", request.WorkspaceId, request.LayerId);
            // Returning null on any error lets the caller render the tile fresh instead of failing
            // the request.
            return null;
        }
    }

    public async Task SetAsync(TileRequest request, byte[] content, CancellationToken ct = default)
    {
        if (request.Filter is not null) return;
        try
        {
            await using var conn = new SqliteConnection(ConnectionString(request.WorkspaceId, request.LayerId));
            await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText =
@"INSERT INTO tiles(zoom_level, tile_column, tile_row, tile_data) VALUES($z,$x,$y,$d)
ON CONFLICT(zoom_level, tile_column, tile_row) DO UPDATE SET tile_data=excluded.tile_data";
            cmd.Parameters.AddWithValue("$z", request.Z);
            cmd.Parameters.AddWithValue("$x", request.X);
            cmd.Parameters.AddWithValue("$y", TmsRow(request.Z, request.Y));
            cmd.Parameters.AddWithValue("$d", content);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "sqlite tile cache write failed for {Ws}/{Layer}", request.WorkspaceId, request.LayerId);
        }
    }

    public async Task InvalidateLayerAsync(string workspaceId, string layerId, CancellationToken ct = default)
    {
        var path = FilePathFor(workspaceId, layerId);
        // If the file was never created, there is nothing to clear.
        if (!File.Exists(path)) return;
        try
        {
            await Task.Run(() => SqliteRasterTileStore.Empty(path), ct);
            _logger?.LogInformation("tile cache truncated for {Ws}/{Layer} ({File})", workspaceId, layerId, Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "sqlite tile cache truncate failed for {Ws}/{Layer}", workspaceId, layerId);
        }
    }

    /// <summary>
    /// This converts an XYZ row to a TMS row. For example, z=3 and y=1 give (8 - 1) - 1 = 6. The 1L
    /// keeps the shift in 64-bit.
    /// </summary>
    private static long TmsRow(int z, int y) => (1L << z) - 1 - y;

    /// <summary>
    /// Every character except a letter, digit, '-' or '_' becomes '_', so the output has the same
    /// length as the input.
    /// </summary>
    private static string Slug(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
            sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
        return sb.ToString();
    }
}
