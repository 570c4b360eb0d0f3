/*
 * Builds SQL Server T-SQL and its parameters for reading features from a geometry column and for
 * listing spatial columns in the catalog. It also opens SqlClient connections. BuildFeatureCommand
 * picks one of two command texts: a grid-decimation query that returns one snapped point per
 * occupied cell, or a plain row query. Both share one WHERE filter and the limit and bbox
 * parameters added at the end. Layer column names are bracket-quoted before they enter the text.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.SqlClient;
using MapSystem.DataStores.Abstractions;
using MapSystem.Core.Domain;

namespace MapSystem.DataStores.Sql;

/// <summary>
/// SQL Server dialect (geometry/geography, STIntersects, STAsBinary).
/// </summary>
public sealed class SqlServerDialect : ISqlSpatialDialect
{
    public DataStoreKind Kind => DataStoreKind.SqlServer;
    public DataStoreCapabilities Capabilities { get; } = new()
    {
        NativeMvt = false,
        Reprojection = false,
        Transactions = true,
    };
    public bool ReprojectsServerSide => false;
    public string SridWktQuery => "SELECT TOP 1 well_known_text FROM sys.spatial_reference_systems WHERE authorized_spatial_reference_id = @epsg";

    public DbConnection CreateConnection(string connectionString) => new SqlConnection(connectionString);

    public void BuildFeatureCommand(DbCommand cmd, LayerConfig layer, FeatureQuery query)
    {
        var geom = Quote(layer.GeometryColumn);
        var idCol = DialectSupport.IdColumn(layer);
        var idSelect = idCol is null ? "NULL" : Quote(idCol);
        var attrCols = string.Join(", ", DialectSupport.AttributeColumns(layer).Select(f => Quote(f.Name)));
        // Geometry-only queries select no attributes; otherwise the choice is "*, " or the quoted
        // column list, and each form ends in a comma so the following geometry line still parses.
        var attrSelect = query.GeometryOnly ? "" : query.AllAttributes ? "*, " : string.IsNullOrEmpty(attrCols) ? "" : attrCols + ",";
        // The @simplify parameter is added at the end under the same positive-tolerance test, so
        // the text and its parameters stay in step.
        var geomExpr = query.SimplifyTolerance > 0
            ? $"{geom}.Reduce(@simplify)"
            : geom;

        // With no bbox, @hasBbox is 0 and @bboxWkt still holds a valid empty polygon, so the
        // spatial constructor always gets parseable text.
        var filter =
            $"(@hasBbox = 0 OR {geom}.STIntersects(geometry::STGeomFromText(@bboxWkt, @bboxSrid)) = 1)" +
            SqlFilter.AndClause(layer.Vector?.AttributeFilter) +
            SqlFilter.QueryAndClause(query.AttributeFilter);

        // Snapping uses raw layer coordinates, so it is only valid when no reprojection is
        // requested. Example with grid 10: X 123 gives FLOOR(12.3)*10 = 120.
        if (query.GeometryOnly && query.DecimateGrid > 0 && query.OutputSrid == layer.Srid)
        {
            cmd.CommandText =
                $"SELECT TOP (@limit)\n" +
                $"       geometry::Point(FLOOR({geom}.STX / @grid) * @grid, FLOOR({geom}.STY / @grid) * @grid, @gridSrid).STAsBinary() AS geom_wkb\n" +
                $"FROM {DialectSupport.FromClause(layer, "", false)}\n" +
                $"WHERE {filter}\n" +
                $"GROUP BY FLOOR({geom}.STX / @grid), FLOOR({geom}.STY / @grid)";
            // The grid parameters are added only here because only this command text references
            // them.
            DialectSupport.AddParam(cmd, "grid", query.DecimateGrid);
            DialectSupport.AddParam(cmd, "gridSrid", layer.Srid);
        }
        else
        {
            cmd.CommandText =
                $"SELECT TOP (@limit)\n" +
                $"       {idSelect} AS feature_id,\n" +
                $"       {attrSelect}\n" +
                $"       {geomExpr}.STAsBinary() AS geom_wkb\n" +
                $"FROM {DialectSupport.FromClause(layer, "", false)}\n" +
                $"WHERE {filter}";
        }

        var bbox = query.Bbox;
        DialectSupport.AddParam(cmd, "limit", query.Limit);
        DialectSupport.AddParam(cmd, "hasBbox", bbox is null ? 0 : 1);
        DialectSupport.AddParam(cmd, "bboxWkt", bbox is null ? "POLYGON EMPTY" : EnvelopeWkt(bbox.Value));
        // With no bbox, the SRID falls back to the layer's SRID.
        DialectSupport.AddParam(cmd, "bboxSrid", bbox?.Srid ?? layer.Srid);
        if (query.SimplifyTolerance > 0) DialectSupport.AddParam(cmd, "simplify", query.SimplifyTolerance);
    }

    public bool TryBuildNativeMvtCommand(DbCommand cmd, LayerConfig layer, int z, int x, int y,
        IReadOnlyList<string>? styleFields = null) => false;

    public void BuildDiscoverCommand(DbCommand cmd, string? schema)
    {
        // SQL Server geometry/geography catalog.
        var schemaFilter = string.IsNullOrWhiteSpace(schema) ? "" : "AND SCHEMA_NAME(o.schema_id) = @schema";
        // The o.type values 'U' and 'V' limit results to user tables and views. The srid column is
        // NULL because SQL Server stores the SRID on each value, not on the column.
        cmd.CommandText =
            "SELECT (SCHEMA_NAME(o.schema_id) + '.' + o.name) AS name,\n" +
            "       c.name AS geom,\n" +
            "       t.name AS geomtype,\n" +
            "       CAST(NULL AS int) AS srid\n" +
            "FROM sys.columns c\n" +
            "JOIN sys.objects o ON o.object_id = c.object_id\n" +
            "JOIN sys.types t ON t.user_type_id = c.user_type_id\n" +
            "WHERE t.name IN ('geometry','geography') AND o.type IN ('U','V')\n" + schemaFilter + "\nORDER BY 1";
        // @schema is added only when the filter text uses it.
        if (!string.IsNullOrWhiteSpace(schema)) DialectSupport.AddParam(cmd, "schema", schema);
    }

    /// <summary>
    /// Invariant formatting keeps dot decimal separators regardless of culture, and the ring closes
    /// back on its first corner.
    /// </summary>
    private static string EnvelopeWkt(BoundingBox b) =>
        FormattableString.Invariant(
            $"POLYGON(({b.MinX} {b.MinY}, {b.MaxX} {b.MinY}, {b.MaxX} {b.MaxY}, {b.MinX} {b.MaxY}, {b.MinX} {b.MinY}))");

    public string QuoteIdentifier(string name) => Quote(name);

    public string GeometryFromWkbExpression(string wkbParam, string sridParam) =>
        $"geometry::STGeomFromWKB({wkbParam}, {sridParam})";

    /// <summary>
    /// Closing brackets are doubled, so a]b becomes [a]]b] and stays one identifier.
    /// </summary>
    private static string Quote(string identifier) => "[" + identifier.Replace("]", "]]") + "]";
}
