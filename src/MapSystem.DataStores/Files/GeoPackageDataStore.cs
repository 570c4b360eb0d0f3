using System.Runtime.CompilerServices;
using MapSystem.Core.Domain;
using MapSystem.DataStores.Abstractions;
using MapSystem.DataStores.Projection;
using Microsoft.Data.Sqlite;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace MapSystem.DataStores.Files;

/// <summary>OGC GeoPackage file, read through SQLite. Its feature tables (gpkg_contents +
/// gpkg_geometry_columns) are the layers; geometry blobs are read with NetTopologySuite's GeoPackage
/// reader, filtered by the table's R-tree index where it has one, and reprojected from the layer's
/// CRS to the requested one. Read-only.</summary>
public sealed class GeoPackageDataStore : IDataStore, IExtentSource
{
    private readonly string _path;

    /// <summary>Creates the store over the GeoPackage file at <paramref name="path"/>.</summary>
    public GeoPackageDataStore(string path) => _path = path;

    /// <inheritdoc />
    public DataStoreCapabilities Capabilities { get; } = new() { NativePaging = true };

    /// <summary>Readable when the file exists and holds a GeoPackage contents table.</summary>
    public async Task<bool> TestConnectionAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_path)) return false;
        try
        {
            await using var conn = await OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM gpkg_contents";
            await cmd.ExecuteScalarAsync(ct);
            return true;
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    /// <summary>The feature tables with their geometry column, type and SRS id; none when the file is missing.</summary>
    public async Task<IReadOnlyList<DiscoveredLayer>> DiscoverLayersAsync(CancellationToken ct = default)
    {
        var list = new List<DiscoveredLayer>();
        if (!File.Exists(_path)) return list;
        await using var conn = await OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT c.table_name, g.column_name, g.geometry_type_name, g.srs_id
FROM gpkg_contents c JOIN gpkg_geometry_columns g ON g.table_name = c.table_name
WHERE c.data_type = 'features' ORDER BY 1";
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            list.Add(new DiscoveredLayer(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3)));
        return list;
    }

    /// <summary>The table's columns from its schema; the primary key is the identifier.</summary>
    public async Task<IReadOnlyList<AttributeField>> DescribeColumnsAsync(LayerConfig layer, CancellationToken ct = default)
    {
        var fields = new List<AttributeField>();
        if (!File.Exists(_path)) return fields;
        await using var conn = await OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({Quote(layer.SourceObject)})";
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var name = reader.GetString(1);
            if (name.Equals(layer.GeometryColumn, StringComparison.OrdinalIgnoreCase)) continue;
            fields.Add(new AttributeField { Name = name, DataType = LogicalType(reader.GetString(2)), IsIdentifier = reader.GetInt32(5) > 0 });
        }
        return fields;
    }

    private static string LogicalType(string sqlType) => sqlType.ToUpperInvariant() switch
    {
        "INTEGER" or "INT" or "MEDIUMINT" or "SMALLINT" or "TINYINT" => "int",
        "REAL" or "DOUBLE" or "FLOAT" => "double",
        "BOOLEAN" => "bool",
        "DATE" => "date",
        "DATETIME" => "datetime",
        _ => "string",
    };

    /// <summary>
    /// Features of the table: the bbox picks rows through the R-tree index when the table has one,
    /// and the exact envelope test follows; Offset and Limit page the matches.
    /// </summary>
    public async IAsyncEnumerable<FeatureRecord> QueryAsync(LayerConfig layer, FeatureQuery query,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (!File.Exists(_path)) yield break;
        if (!query.IgnoreMaxFeatures && layer.Vector?.MaxFeatures is { } max && max > 0)
            query.Limit = query.Limit > 0 ? Math.Min(query.Limit, max) : max;

        var layerWkt = layer.Srid == query.OutputSrid ? null : CrsRegistry.WktForEpsg(layer.Srid);
        var outWkt = layerWkt is null ? null : CrsRegistry.WktForEpsg(query.OutputSrid);
        // A bbox in the layer's CRS is compared before reprojection, one in another CRS (the output's) after.
        var env = query.Bbox is { } b ? new Envelope(b.MinX, b.MaxX, b.MinY, b.MaxY) : null;
        bool bboxInLayerCrs = query.Bbox?.Srid == layer.Srid;
        bool Misses(FeatureRecord r) => env is not null && (r.Geometry is null || !env.Intersects(r.Geometry.EnvelopeInternal));

        await using var conn = await OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        var table = Quote(layer.SourceObject);
        var rtree = "rtree_" + layer.SourceObject + "_" + layer.GeometryColumn;
        string where = "";
        if (env is not null && bboxInLayerCrs && await ExistsAsync(conn, rtree, ct))
        {
            where = $" WHERE rowid IN (SELECT id FROM {Quote(rtree)} WHERE minx <= $maxX AND maxx >= $minX AND miny <= $maxY AND maxy >= $minY)";
            cmd.Parameters.AddWithValue("$minX", env.MinX);
            cmd.Parameters.AddWithValue("$maxX", env.MaxX);
            cmd.Parameters.AddWithValue("$minY", env.MinY);
            cmd.Parameters.AddWithValue("$maxY", env.MaxY);
        }
        cmd.CommandText = $"SELECT rowid AS __fid, * FROM {table}{where}";
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var geoReader = new GeoPackageGeoReader();
        int skipped = 0, emitted = 0;
        while (await reader.ReadAsync(ct))
        {
            if (query.Limit > 0 && emitted >= query.Limit) break;
            var rec = new FeatureRecord { Id = reader.GetValue(0).ToString() };
            for (int i = 1; i < reader.FieldCount; i++)
            {
                var name = reader.GetName(i);
                if (name.Equals(layer.GeometryColumn, StringComparison.OrdinalIgnoreCase))
                {
                    if (!reader.IsDBNull(i)) rec.Geometry = geoReader.Read((byte[])reader.GetValue(i));
                }
                else if (!query.GeometryOnly)
                {
                    rec.Attributes[name] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }
            }
            if (bboxInLayerCrs && Misses(rec)) continue;
            if (rec.Geometry is { } g)
            {
                if (layerWkt is not null && outWkt is not null) CoordinateTransformer.TransformInPlace(g, layerWkt, outWkt);
                g.SRID = query.OutputSrid;
            }
            if (!bboxInLayerCrs && Misses(rec)) continue;
            if (skipped++ < query.Offset) continue;
            emitted++;
            yield return rec;
        }
    }

    /// <summary>A GeoPackage store has no native vector tiles.</summary>
    public Task<byte[]?> TryGetNativeMvtAsync(LayerConfig layer, int z, int x, int y,
        IReadOnlyList<string>? styleFields = null, CancellationToken ct = default)
        => Task.FromResult<byte[]?>(null);

    /// <summary>Union of the features' bounds in WGS84; null when there are none.</summary>
    public async Task<BoundingBox?> GetExtentWgs84Async(LayerConfig layer, CancellationToken ct = default)
    {
        var env = new Envelope();
        var all = new FeatureQuery { OutputSrid = 4326, Limit = 0, GeometryOnly = true, IgnoreMaxFeatures = true };
        await foreach (var rec in QueryAsync(layer, all, ct))
            if (rec.Geometry is not null) env.ExpandToInclude(rec.Geometry.EnvelopeInternal);
        return env.IsNull ? null : new BoundingBox(env.MinX, env.MinY, env.MaxX, env.MaxY, 4326);
    }

    /// <summary>Connections are opened per call, so nothing is held.</summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        await conn.OpenAsync(ct);
        return conn;
    }

    private static async Task<bool> ExistsAsync(SqliteConnection conn, string table, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE name = $name";
        cmd.Parameters.AddWithValue("$name", table);
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct)) > 0;
    }

    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
}
