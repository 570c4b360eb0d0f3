using Microsoft.Data.Sqlite;

namespace MapSystem.Tiles.Archives;

/// <summary>Reads tiles from an MBTiles file (SQLite, <c>tiles</c> table with TMS rows), read-only.</summary>
public sealed class MbTilesArchive : ITileArchive
{
    private readonly string _connectionString;

    /// <summary>Opens the MBTiles file read-only; throws <see cref="FileNotFoundException"/> when it is missing.</summary>
    public MbTilesArchive(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("MBTiles archive not found.", path);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = true,
        }.ToString();
    }

    /// <inheritdoc />
    public async Task<byte[]> GetTileAsync(int z, int x, int y, CancellationToken ct = default)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT tile_data FROM tiles WHERE zoom_level=$z AND tile_column=$x AND tile_row=$y LIMIT 1";
        cmd.Parameters.AddWithValue("$z", z);
        cmd.Parameters.AddWithValue("$x", x);
        // MBTiles rows count from the south (TMS); requests count from the north.
        cmd.Parameters.AddWithValue("$y", (1L << z) - 1 - y);
        return await cmd.ExecuteScalarAsync(ct) as byte[] ?? [];
    }

    /// <summary>Releases the pooled connections of this file, so it can be moved or deleted.</summary>
    public void Dispose()
    {
        using var conn = new SqliteConnection(_connectionString);
        SqliteConnection.ClearPool(conn);
    }
}
