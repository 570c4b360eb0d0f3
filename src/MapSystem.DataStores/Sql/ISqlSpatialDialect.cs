using System.Data.Common;
using MapSystem.Core.Domain;
using MapSystem.DataStores.Abstractions;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

namespace MapSystem.DataStores.Sql;

/// <summary>
/// Vendor-specific behaviour for a spatial database engine. The shared query/paging logic of
/// <see cref="SqlSpatialDataStore"/> relies on this abstraction; each engine supplies its connection type,
/// geometry SQL dialect, parameter syntax and (optionally) native vector tile generation.
/// </summary>
public interface ISqlSpatialDialect
{
    DataStoreKind Kind { get; }
    DataStoreCapabilities Capabilities { get; }

    /// <summary>Parameter name prefix (e.g. <c>@</c> for SqlClient/PostGIS, <c>:</c> for Oracle).</summary>
    string ParamPrefix => "@";

    DbConnection CreateConnection(string connectionString);

    void BuildFeatureCommand(DbCommand cmd, LayerConfig layer, FeatureQuery query);

    string QuoteIdentifier(string name);

    /// <summary>SQL expression turning a geometry WKB byte[] parameter into a geometry with SRID, e.g.
    /// <c>ST_SetSRID(ST_GeomFromWKB(@wkb), @srid::int)</c>.</summary>
    string GeometryFromWkbExpression(string wkbParam, string sridParam);

    /// <summary>Optional INSERT suffix, e.g. "RETURNING id". Null when the engine has no such clause.</summary>
    string? InsertReturningClause(string quotedIdColumn) => null;

    bool TryBuildNativeMvtCommand(DbCommand cmd, LayerConfig layer, int z, int x, int y,
        IReadOnlyList<string>? styleFields = null);

    void BuildDiscoverCommand(DbCommand cmd, string? schema);

    /// <summary>True when ST_Transform / ST_SetSRID are supported so outputSrid/reprojectTo can be honoured.</summary>
    bool ReprojectsServerSide => true;

    /// <summary>SQL returning the raw WKT for a given SRID; null when the dialect provides none.</summary>
    string? SridWktQuery => null;

    /// <summary>Builds a command returning the layer extent in EPSG:4326; false when not supported.</summary>
    bool TryBuildExtentCommand(DbCommand cmd, LayerConfig layer) => false;
}

/// <summary>Helpers shared by every dialect: hydrating a command with typed parameters and resolving layer
/// columns and FROM sources.</summary>
public static class DialectSupport
{
    public static void AddParam(this DbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }

    /// <summary>All fields that are not the geometry column (i.e. attribute columns).</summary>
    public static IEnumerable<AttributeField> AttributeColumns(this LayerConfig layer)
        => layer.Fields.Where(f => !f.IsGeometry && !string.Equals(f.Name, layer.GeometryColumn,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>Identifier column used as feature_id (defaults to the first declared identifier field).</summary>
    public static string? IdColumn(this LayerConfig layer)
        => layer.Fields.FirstOrDefault(f => f.IsIdentifier)?.Name;

    /// <summary>FROM source expression — either the table/view or a parenthesised SQL view (virtual source).</summary>
    public static string FromClause(this LayerConfig layer, string alias = "", bool oracleAlias = false)
    {
        if (string.IsNullOrWhiteSpace(layer.SqlQuery)) return alias.Length == 0 ? layer.SourceObject : layer.SourceObject + " " + alias;
        var inner = ValidateSqlView(layer.SqlQuery!);
        var a = alias.Length == 0 ? "_q" : alias;
        return oracleAlias ? "(" + inner + ") " + a : "(" + inner + ") AS " + a;
    }

    /// <summary>Ensures a SQL view is a single SELECT (no multiple statements, no ';').</summary>
    public static string ValidateSqlView(string sql)
    {
        var t = sql.Trim().TrimEnd(';').Trim();
        if (t.Contains(';')) throw new ArgumentException("SQL view must be a single statement (no ';').");
        if (!t.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase) &&
            !t.StartsWith("WITH", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("SQL view must be a SELECT (or WITH ... SELECT) statement.");
        return t;
    }
}

/// <summary>
/// Oracle Spatial dialect on ODP.NET Managed Driver. Geometries are stored as SDO_GEOMETRY; queries use
/// SDO_ANYINTERACT / SDO_CS.TRANSFORM / SDO_UTIL.TO_WKBGEOMETRY returning the geometry column as a WKB BLOB.
/// No native MVT is offered.
/// </summary>
public sealed class OracleDialect : ISqlSpatialDialect
{
    public DataStoreKind Kind => DataStoreKind.Oracle;

    public string ParamPrefix => ":";

    public DataStoreCapabilities Capabilities { get; } = new()
    {
        NativeMvt = false,
        Reprojection = true,
        Transactions = true,
    };

    public DbConnection CreateConnection(string connectionString) => new OracleConnection(connectionString);

    public void BuildFeatureCommand(DbCommand cmd, LayerConfig layer, FeatureQuery query)
    {
        if (cmd is OracleCommand oc) oc.BindByName = true;

        string geom = Quote(layer.GeometryColumn);
        string idCol = layer.IdColumn() is { } id ? Quote(id) : "NULL";
        var attrCols = string.Join(", ", layer.AttributeColumns().Select(f => Quote(f.Name)));

        string selectList = (query.GeometryOnly ? "" : query.AllAttributes ? "t.*," : string.IsNullOrEmpty(attrCols) ? "" : attrCols + ",") ;
        string fromExpr = query.AllAttributes ? layer.FromClause("t", oracleAlias: true) : layer.FromClause(oracleAlias: true);

        // Simplification is applied before the reprojection, as in the PostGIS dialect.
        string takenGeom = query.SimplifyTolerance > 0
            ? $"SDO_UTIL.SIMPLIFY({geom}, :simplify)" : geom;

        bool noReproject = query.OutputSrid == layer.Srid;
        string wrappedGeom = noReproject
            ? $"SDO_UTIL.TO_WKBGEOMETRY({takenGeom})"
            : $"SDO_UTIL.TO_WKBGEOMETRY(SDO_CS.TRANSFORM({takenGeom}, :outSrid))";

        string where = $@"(:hasBbox = 0
 OR SDO_ANYINTERACT({geom},
      SDO_CS.TRANSFORM(
        SDO_GEOMETRY(2003, :bboxSrid, NULL,
          SDO_ELEM_INFO_ARRAY(1, 1003, 3),
          SDO_ORDINATE_ARRAY(:minX, :minY, :maxX, :maxY)), :layerSrid)) = 'TRUE'){SqlFilter.AndClause(layer.Vector?.AttributeFilter)}{SqlFilter.QueryAndClause(query.AttributeFilter)}";

        // `decimate` mode (GeometryOnly + DecimateGrid > 0): group points into a `grid`×`grid` (source-CRS units)
        // cell grid and return ONE representative point per occupied cell — an aggregated spatial sample, not the
        // raw points. `ROUND(x/grid)*grid` is the snap-to-grid equivalent of PostGIS ST_SnapToGrid on the SDO
        // X/Y scalars; the subquery's `ROWNUM <= :limit` caps the result.
        var bbox = query.Bbox;
        if (query.GeometryOnly && query.DecimateGrid > 0 && noReproject)
        {
            string gx = $"ROUND(t.{geom}.SDO_POINT.X / :grid) * :grid";
            string gy = $"ROUND(t.{geom}.SDO_POINT.Y / :grid) * :grid";
            cmd.CommandText = $@"SELECT * FROM (
    SELECT SDO_UTIL.TO_WKBGEOMETRY(
             SDO_GEOMETRY(2001, :gridSrid, SDO_POINT_TYPE({gx}, {gy}, NULL), NULL, NULL)) AS geom_wkb
    FROM {layer.FromClause("t", oracleAlias: true)}
    WHERE {where}
    GROUP BY ROUND(t.{geom}.SDO_POINT.X / :grid), ROUND(t.{geom}.SDO_POINT.Y / :grid)
) WHERE ROWNUM <= :limit";
            cmd.AddParam("grid", query.DecimateGrid);
            cmd.AddParam("gridSrid", layer.Srid); // grid point built in source CRS
        }
        else
        {
            cmd.CommandText = $@"SELECT {idCol} AS feature_id,
       {selectList}
       {wrappedGeom} AS geom_wkb
FROM {fromExpr}
WHERE {where}
  AND ROWNUM <= :limit";
        }

        // bbox is transformed to the layer CRS; the geometry to the requested output CRS when it differs.
        if (!noReproject) cmd.AddParam("outSrid", query.OutputSrid);
        cmd.AddParam("layerSrid", layer.Srid);
        cmd.AddParam("hasBbox", bbox is null ? 0 : 1);
        cmd.AddParam("bboxSrid", bbox?.Srid ?? layer.Srid);
        cmd.AddParam("minX", bbox?.MinX ?? 0);
        cmd.AddParam("minY", bbox?.MinY ?? 0);
        cmd.AddParam("maxX", bbox?.MaxX ?? 0);
        cmd.AddParam("maxY", bbox?.MaxY ?? 0);
        cmd.AddParam("limit", query.Limit);
        if (query.SimplifyTolerance > 0) cmd.AddParam("simplify", query.SimplifyTolerance);
    }

    public bool TryBuildNativeMvtCommand(DbCommand cmd, LayerConfig layer, int z, int x, int y,
        IReadOnlyList<string>? styleFields = null) => false;

    public void BuildDiscoverCommand(DbCommand cmd, string? schema)
    {
        if (string.IsNullOrWhiteSpace(schema))
        {
            cmd.CommandText =
"SELECT TABLE_NAME AS name,\n       COLUMN_NAME AS geom,\n       CAST(NULL AS VARCHAR2(32)) AS geomtype,\n       SRID\nFROM USER_SDO_GEOM_METADATA\nORDER BY 1";
            return;
        }

        cmd.CommandText =
"SELECT (OWNER || '.' || TABLE_NAME) AS name,\n       COLUMN_NAME AS geom,\n       CAST(NULL AS VARCHAR2(32)) AS geomtype,\n       SRID\nFROM ALL_SDO_GEOM_METADATA\nWHERE OWNER = :schema\nORDER BY 1";
        cmd.AddParam("schema", schema.ToUpperInvariant());
    }

    public string QuoteIdentifier(string name) => Quote(name);

    public string GeometryFromWkbExpression(string wkbParam, string sridParam)
        => $"SDO_GEOMETRY({wkbParam}, {sridParam})";

    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
}

/// <summary>
/// PostGIS dialect. Queries use the && bounding-box operator, ST_Transform and ST_AsBinary / ST_AsTWKB; tile
/// generation uses ST_AsMVT + ST_AsMVTGeom, with point layers left unclipped so features in the tile margin stay.
/// </summary>
public sealed class PostGisDialect : ISqlSpatialDialect
{
    public DataStoreKind Kind => DataStoreKind.PostGis;

    public DataStoreCapabilities Capabilities { get; } = new()
    {
        NativeMvt = true,
        Reprojection = true,
        Transactions = true,
        NativeTwkb = true,
        NativePaging = true,
    };

    public DbConnection CreateConnection(string connectionString)
    {
        // Automatic preparation lets hot parameterised queries reuse server-side prepared statements.
        var builder = new NpgsqlConnectionStringBuilder(connectionString);
        if (builder.MaxAutoPrepare == 0) builder.MaxAutoPrepare = 32;
        if (builder.AutoPrepareMinUsages <= 1) builder.AutoPrepareMinUsages = 2;
        return new NpgsqlConnection(builder.ConnectionString);
    }

    public void BuildFeatureCommand(DbCommand cmd, LayerConfig layer, FeatureQuery query)
    {
        string geom = Quote(layer.GeometryColumn);
        string idCol = layer.IdColumn() is { } id ? Quote(id) : "NULL";
        var attrCols = layer.AttributeColumns().Select(f => f.Name).ToList();
        var cols = query.Properties.Count > 0
            ? attrCols.Where(n => query.Properties.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList()
            : attrCols;
        var attrList = string.Join(", ", cols.Select(Quote));
        string selectList = (query.GeometryOnly ? "" : query.AllAttributes ? "*, " : string.IsNullOrEmpty(attrList) ? "" : attrList + ",");

        string takenGeom = query.OutputSrid == layer.Srid ? geom : $"ST_Transform({geom}, @outSrid)";
        if (query.SimplifyTolerance > 0)
            takenGeom = $"ST_Simplify({takenGeom}, @simplify, true)";

        // TWKB (Tiny WKB) is a delta/scale-compressed WKB variant — PostGIS native, and the client
        // (NetTopologySuite.IO.TinyWKB) decodes it directly. When the query is simplified,
        // the output is serialised as TWKB with precision derived from the simplify tolerance, which makes
        // low-detail responses noticeably smaller than plain WKB.
        bool useTwkb = UseTwkb(query, out int twkbPrecision);
        string selectGeom = useTwkb ? $"ST_AsTWKB({takenGeom}, {twkbPrecision}) AS geom_twkb" : $"ST_AsBinary({takenGeom}) AS geom_wkb";

        string where = $"(@hasBbox = FALSE OR {geom} && ST_Transform(ST_MakeEnvelope(@minX, @minY, @maxX, @maxY, @bboxSrid), @layerSrid))" + SqlFilter.AndClause(layer.Vector?.AttributeFilter) + SqlFilter.QueryAndClause(query.AttributeFilter);

        // `decimate` mode (GeometryOnly + DecimateGrid > 0): group points into a `grid`×`grid` (output-CRS units)
        // cell grid and return ONE representative point per occupied cell — an aggregated spatial sample, not the
        // raw points. `LIMIT @limit` is a hard cap on the cell count.
        var bbox = query.Bbox;
        if (query.GeometryOnly && query.DecimateGrid > 0)
        {
            // ST_SnapToGrid(g, grid) collapses each point to its grid-cell origin — GROUP BY on the snapped
            // geometry yields one row per occupied cell.
            string snapped = $"ST_SnapToGrid({takenGeom}, @grid)";
            cmd.CommandText = $@"SELECT ST_AsBinary({snapped}) AS geom_wkb
FROM {layer.FromClause()}
WHERE {where}
GROUP BY {snapped}
LIMIT @limit OFFSET @offset";
            cmd.AddParam("grid", query.DecimateGrid);
        }
        else if (query.GroupByAttributes && !query.GeometryOnly && !query.AllAttributes && attrList.Length > 0)
        {
            // features sharing the same attribute values are merged: one row per group, geometries collected
            string selectGeomG = useTwkb ? $"ST_AsTWKB(ST_Collect({takenGeom}), {twkbPrecision}) AS geom_twkb" : "ST_AsBinary(ST_Collect(" + takenGeom + ")) AS geom_wkb";
            cmd.CommandText = $@"SELECT NULL AS feature_id,
       {attrList},
       {selectGeomG}
FROM {layer.FromClause()}
WHERE {where}
GROUP BY {attrList}
ORDER BY {attrList}
LIMIT @limit OFFSET @offset";
        }
        else
        {
                    cmd.CommandText = $@"SELECT {idCol} AS feature_id,
       {selectList}
       {selectGeom}
FROM {layer.FromClause()}
WHERE {where}
LIMIT @limit OFFSET @offset";
        }

        cmd.AddParam("outSrid", query.OutputSrid);
        cmd.AddParam("hasBbox", bbox is not null);
        cmd.AddParam("minX", bbox?.MinX ?? 0);
        cmd.AddParam("minY", bbox?.MinY ?? 0);
        cmd.AddParam("maxX", bbox?.MaxX ?? 0);
        cmd.AddParam("maxY", bbox?.MaxY ?? 0);
        cmd.AddParam("bboxSrid", bbox?.Srid ?? 4326);
        cmd.AddParam("layerSrid", layer.Srid);
        cmd.AddParam("limit", query.Limit);
        cmd.AddParam("offset", query.Offset);
        if (query.SimplifyTolerance > 0) cmd.AddParam("simplify", query.SimplifyTolerance);
    }

    public bool TryBuildNativeMvtCommand(DbCommand cmd, LayerConfig layer, int z, int x, int y,
        IReadOnlyList<string>? styleFields = null)
    {
        string geom = Quote(layer.GeometryColumn);
        // one pixel of a 4096-unit tile at this zoom, in EPSG:3857 metres
        double simplify = 40075016.686 / (Math.Pow(2, z) * 4096);
        string layerFilter = SqlFilter.AndClause(layer.Vector?.AttributeFilter);

        // Below the attribute zoom only the columns referenced by the style are carried.
        int propMinZoom = layer.Vector?.AttributeMinZoom ?? 12;
        var attrNames = layer.AttributeColumns().Select(f => f.Name).ToList();
        bool withAttributes = z >= propMinZoom;
        var styleCols = withAttributes || styleFields is null || styleFields.Count <= 0
            ? new List<string>()
            : attrNames.Where(c => styleFields.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();

        var quotedCols = (withAttributes ? attrNames : styleCols).Select(Quote).ToList();
        string colList = string.Join(", ", quotedCols);
        string colPrefix = string.IsNullOrEmpty(colList) ? "" : colList + ",";
        bool isPoint = (layer.GeometryType ?? "").ToUpperInvariant().Contains("POINT");

        if (isPoint && !withAttributes)
        {
            // thinned points: one point per grid cell, keeping the first value of each style column
            string aggCols = styleCols.Count == 0 ? "" :
                string.Join("", styleCols.Select(c => ", (array_agg(t." + Quote(c) + "))[1] AS " + Quote(c)));
            string outerCols = styleCols.Count == 0 ? "" :
                string.Join("", styleCols.Select(c => "d." + Quote(c) + ", "));
            cmd.CommandText = $@"WITH bounds AS (SELECT ST_TileEnvelope(@z, @x, @y) AS geom),
     bbuf   AS (SELECT ST_Expand(ST_TileEnvelope(@z, @x, @y), @margin) AS geom),
mvtgeom AS (
    -- clip_geom=false: kenar bandindaki (bbuf-margin) noktalar tile'da KALIR;
    -- istemci komsu tile'in kirptigi kare yarisini cizerek dikissiz birlesir.
    SELECT ST_AsMVTGeom(d.g, bounds.geom, 4096, 256, false) AS geom,
           {outerCols}NULL::int AS _placeholder
    FROM (
        SELECT ST_SnapToGrid(ST_Transform(t.{geom}, 3857), @grid) AS g{aggCols}
        FROM {layer.FromClause("t")}, bbuf
        WHERE t.{geom} && ST_Transform(bbuf.geom, @layerSrid){layerFilter}
        GROUP BY ST_SnapToGrid(ST_Transform(t.{geom}, 3857), @grid)
        LIMIT @mvtLimit
    ) d, bounds
)
SELECT ST_AsMVT(mvtgeom, @layerName) FROM mvtgeom";
            cmd.AddParam("grid", 120225050.058 / (Math.Pow(2, z) * 256));
        }
        else if (isPoint)
        {
            // detailed points: one exemplar per grid cell with all attribute columns
            cmd.CommandText = $@"WITH bounds AS (SELECT ST_TileEnvelope(@z, @x, @y) AS geom),
     bbuf   AS (SELECT ST_Expand(ST_TileEnvelope(@z, @x, @y), @margin) AS geom),
     picked AS (
        SELECT DISTINCT ON (ST_SnapToGrid(ST_Transform(t.{geom}, 3857), @grid))
               ST_Transform(t.{geom}, 3857) AS _g, {colPrefix} 0 AS _ph
        FROM {layer.FromClause("t")}, bbuf
        WHERE t.{geom} && ST_Transform(bbuf.geom, @layerSrid){layerFilter}
        ORDER BY ST_SnapToGrid(ST_Transform(t.{geom}, 3857), @grid)
        LIMIT @mvtLimit
     ),
mvtgeom AS (
    SELECT ST_AsMVTGeom(picked._g, bounds.geom, 4096, 256, false) AS geom,
           {colPrefix} NULL::int AS _placeholder
    FROM picked, bounds
)
SELECT ST_AsMVT(mvtgeom, @layerName) FROM mvtgeom";
            cmd.AddParam("grid", 80150033.372 / (Math.Pow(2, z) * 256));
        }
        else
        {
            // lines and polygons: simplified to about one tile pixel
            cmd.CommandText = $@"WITH bounds AS (SELECT ST_TileEnvelope(@z, @x, @y) AS geom),
     bbuf   AS (SELECT ST_Expand(ST_TileEnvelope(@z, @x, @y), @margin) AS geom),
mvtgeom AS (
    SELECT ST_AsMVTGeom(ST_Simplify(ST_Transform(t.{geom}, 3857), @simplify), bounds.geom) AS geom,
           {colPrefix}
           NULL::int AS _placeholder
    FROM {layer.FromClause("t")}, bounds, bbuf
    WHERE t.{geom} && ST_Transform(bbuf.geom, @layerSrid){layerFilter}
    LIMIT @mvtLimit
)
SELECT ST_AsMVT(mvtgeom, @layerName) FROM mvtgeom";
            cmd.AddParam("simplify", simplify);
        }

        cmd.AddParam("z", z);
        cmd.AddParam("x", x);
        cmd.AddParam("y", y);
        cmd.AddParam("layerSrid", layer.Srid);
        cmd.AddParam("layerName", layer.Id);
        // margin: 1/16 of a tile width
        cmd.AddParam("margin", 40075016.686 / Math.Pow(2, z) / 16);
        cmd.AddParam("mvtLimit", layer.Vector?.MaxFeatures ?? 1000000);
        return true;
    }

    public void BuildDiscoverCommand(DbCommand cmd, string? schema)
    {
        string schemaFilter = string.IsNullOrWhiteSpace(schema) ? "" : "WHERE f_table_schema = @schema";
        cmd.CommandText =
"SELECT (f_table_schema || '.' || f_table_name) AS name,\n       f_geometry_column AS geom,\n       type AS geomtype,\n       srid\nFROM geometry_columns\n" + schemaFilter + "\nORDER BY 1";
        if (!string.IsNullOrWhiteSpace(schema)) cmd.AddParam("schema", schema);
    }

    public bool TryBuildExtentCommand(DbCommand cmd, LayerConfig layer)
    {
        string geom = Quote(layer.GeometryColumn);
        string geom4326 = layer.Srid == 4326 ? geom : $"ST_Transform({geom}, 4326)";
        string layerFilter = SqlFilter.AndClause(layer.Vector?.AttributeFilter);
        cmd.CommandText = $@"SELECT ST_XMin(e), ST_YMin(e), ST_XMax(e), ST_YMax(e)
FROM (SELECT ST_Extent({geom4326}) AS e FROM {layer.FromClause()} WHERE TRUE{layerFilter}) x";
        return true;
    }

    /// <summary>TWKB is used for simplified queries; precision follows the simplify tolerance (0..7 digits).</summary>
    private static bool UseTwkb(FeatureQuery query, out int precision)
    {
        precision = 0;
        if (query.SimplifyTolerance <= 0) return false;
        precision = (int)Math.Ceiling(-Math.Log10(query.SimplifyTolerance)) + 1;
        precision = Math.Clamp(precision, 0, 7);
        return true;
    }

    public string QuoteIdentifier(string name) => Quote(name);

    public string GeometryFromWkbExpression(string wkbParam, string sridParam)
        => $"ST_SetSRID(ST_GeomFromWKB({wkbParam}), {sridParam}::int)";

    public string? InsertReturningClause(string quotedIdColumn) => "RETURNING " + quotedIdColumn;

    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
}

/// <summary>Checks raw attribute filter expressions before they are appended to a WHERE clause.</summary>
public static class SqlFilter
{
    /// <summary>Returns the trimmed filter, or null when it is empty, too long, or contains ';' or comments.</summary>
    public static string? Sanitize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var t = raw.Trim();
        if (t.Length > 2000) return null;
        if (t.Contains(';')) return null;
        if (t.Contains("--") || t.Contains("/*") || t.Contains("*/")) return null;
        return t;
    }

    /// <summary>" AND (filter)" for a usable filter, otherwise an empty string.</summary>
    public static string AndClause(string? raw)
    {
        var filter = Sanitize(raw);
        return filter != null ? " AND (" + filter + ")" : string.Empty;
    }

    /// <summary>
    /// <see cref="AndClause"/> for a request's filter, which must also be one expression of the
    /// attribute filter grammar (<see cref="StyleFilter"/>), so it cannot close the parenthesis it is
    /// wrapped in or carry a subquery; otherwise an empty string.
    /// </summary>
    public static string QueryAndClause(string? raw) => StyleFilter.TryParse(raw, out _) ? AndClause(raw) : string.Empty;
}
