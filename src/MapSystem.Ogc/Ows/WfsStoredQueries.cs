using System.Text;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;

namespace MapSystem.Ogc.Ows;

/// <summary>
/// WFS 2.0 Stored Query support. The server exposes one stored query,
/// <c>urn:ogc:def:query:OGC-WFS::GetFeatureById</c> — fetch a single feature by its resource identifier, the
/// usual way a viewer's feature info resolves a selected feature to the server's canonical copy. This holds the
/// constant and the static discovery documents.
/// </summary>
internal static class WfsStoredQueries
{
    public const string GetFeatureById = "urn:ogc:def:query:OGC-WFS::GetFeatureById";

    private const string Wfs = "http://www.opengis.net/wfs/2.0";

    /// <summary>ListStoredQueriesResponse — the available stored queries (here just GetFeatureById).</summary>
    public static string ListResponse()
    {
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine($"<wfs:ListStoredQueriesResponse xmlns:wfs=\"{Wfs}\">");
        sb.AppendLine($"  <wfs:StoredQuery id=\"{GetFeatureById}\">");
        sb.AppendLine("    <wfs:Title>Get feature by identifier</wfs:Title>");
        sb.AppendLine("  </wfs:StoredQuery>");
        sb.AppendLine("</wfs:ListStoredQueriesResponse>");
        return sb.ToString();
    }

    /// <summary>DescribeStoredQueriesResponse — the GetFeatureById query's parameters (its one <c>id</c>).</summary>
    public static string DescribeResponse()
    {
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine($"<wfs:DescribeStoredQueriesResponse xmlns:wfs=\"{Wfs}\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
        sb.AppendLine($"  <wfs:StoredQueryDescription id=\"{GetFeatureById}\">");
        sb.AppendLine("    <wfs:Title>Get feature by identifier</wfs:Title>");
        sb.AppendLine("    <wfs:Abstract>Returns the single feature whose resource identifier equals the 'id' parameter.</wfs:Abstract>");
        sb.AppendLine("    <wfs:Parameter name=\"id\" type=\"xsd:string\"/>");
        // The query expression is private and names no feature types, because the layer comes from
        // the id value at request time.
        sb.AppendLine("    <wfs:QueryExpressionText isPrivate=\"true\" language=\"urn:ogc:def:queryLanguage:OGC-WFS::WFS_QueryExpression\" returnFeatureTypes=\"\"/>");
        sb.AppendLine("  </wfs:StoredQueryDescription>");
        sb.AppendLine("</wfs:DescribeStoredQueriesResponse>");
        return sb.ToString();
    }

    /// <summary>
    /// Resolve a GetFeatureById <c>id</c> (the form <c>{layerId}.{fid}</c>) to the WFS layer it points at,
    /// or <c>null</c>. We match the <c>{layerId}</c> part against layers that have <see cref="ServiceProtocols.Wfs"/>
    /// enabled. Only the layer is resolved here.
    /// <para>
    /// <paramref name="scope"/> follows the owning service's binding: <c>null</c> searches every WFS layer;
    /// a scoped call searches only that workspace's, so a feature id minted under one
    /// workspace can't resolve a layer in another.
    /// </para>
    /// </summary>
    public static ResolvedLayer? ResolveByFeatureId(ICatalog catalog, string? scope, string featureId)
    {
        // The last dot splits layer from feature id, so a layer id that itself holds dots, like
        // "ws:a.b.17", still yields "ws:a.b"; a leading dot or none gives no layer.
        int dot = featureId.LastIndexOf('.');
        if (dot <= 0)
            return null;

        string layerId = featureId[..dot];
        foreach (ResolvedLayer layer in catalog.LayersWithProtocol(ServiceProtocols.Wfs))
        {
            // Scope is checked before the id, so a layer with a matching id in another workspace
            // is skipped, never returned.
            if (scope is not null && layer.Workspace.Id != scope)
                continue;
            // Matching is ordinal and case-sensitive, and the first matching layer in catalog
            // order wins.
            if (string.Equals(layer.Layer.Id, layerId, StringComparison.Ordinal))
                return layer;
        }
        return null;
    }
}
