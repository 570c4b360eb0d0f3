using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace MapSystem.Ogc.Ows;

/// <summary>
/// Translates a WFS 2.0 KVP XML POST body into the governed query the WFS engine serves, so that
/// <c>POST /wfs</c> has the same effect as the equivalent KVP <c>GET /wfs</c>. Because it produces
/// the same projected feature path, a POST is subject to exactly the same projection,
/// authorization, paging, and satisfiability rules as the matching GET - nothing is evaluated a
/// second time or differently. POST exists for requests too long to express on a URL, not as a
/// separate processing path.
/// </summary>
internal static class WfsXmlPost
{
    /// <summary>The local name of the body's root element (the operation), or <c>null</c> for a non-XML body.</summary>
    public static string? RootName(XDocument doc) => doc.Root?.Name.LocalName;

    /// <summary>
    /// Converts a WFS 2.0 XML operation into a query collection, or <c>null</c> when the operation or
    /// a construct is unsupported, with <paramref name="error"/> reporting why.
    /// </summary>
    public static IQueryCollection? ToQuery(XDocument doc, out (string Code, string Message, string? Locator)? error)
    {
        // Assumes the caller has already confirmed the body is XML with a root element; RootName
        // returns null for a rootless document, but this dereference would throw.
        error = null;
        var root = doc.Root!;
        var op = root.Name.LocalName;

        // Keys are case-insensitive so a stored-query parameter named "count" overwrites COUNT
        // rather than sitting beside it as a second key.
        var p = new Dictionary<string, StringValues>(StringComparer.OrdinalIgnoreCase)
        {
            ["SERVICE"] = (string?)root.Attribute("service") ?? "WFS",
            ["VERSION"] = (string?)root.Attribute("version") ?? "2.0.0",
            ["REQUEST"] = op,
        };
        Put(p, "OUTPUTFORMAT", (string?)root.Attribute("outputFormat"));
        Put(p, "COUNT", (string?)root.Attribute("count"));
        Put(p, "STARTINDEX", (string?)root.Attribute("startIndex"));
        Put(p, "RESULTTYPE", (string?)root.Attribute("resultType"));
        // Unlike the Put calls, an empty valueReference attribute is still passed on, so an
        // explicitly empty value reaches the engine instead of vanishing.
        if (root.Attribute("valueReference") is { } vr) p["VALUEREFERENCE"] = vr.Value;

        if (op.Equals("DescribeFeatureType", StringComparison.OrdinalIgnoreCase))
        {
            // Matched by local name only, so TypeName elements are accepted in any namespace or
            // none.
            var names = root.Elements().Where(e => e.Name.LocalName == "TypeName")
                .Select(e => WfsNamespaces.ResolveTypeName(e.Value.Trim(), e))
                .Where(v => v.Length > 0).ToList();
            if (names.Count > 0) p["TYPENAMES"] = string.Join(',', names);
            return new QueryCollection(p);
        }
        if (op.Equals("GetCapabilities", StringComparison.OrdinalIgnoreCase))
        {
            return new QueryCollection(p);
        }

        // ListStoredQueries / DescribeStoredQueries are identity-free catalog reads: the optional
        // repeated <wfs:StoredQueryId> elements narrow the response to the named queries (the KVP
        // form passes them as one comma-separated STOREDQUERY_ID parameter).
        if (op.Equals("ListStoredQueries", StringComparison.OrdinalIgnoreCase)
            || op.Equals("DescribeStoredQueries", StringComparison.OrdinalIgnoreCase))
        {
            var ids = root.Elements().Where(e => e.Name.LocalName == "StoredQueryId")
                .Select(e => e.Value.Trim()).ToList();
            if (ids.Count > 0) p["STOREDQUERY_ID"] = string.Join(',', ids);
            return new QueryCollection(p);
        }

        // Stored queries: a request may carry a wfs:StoredQuery (id + Parameters) in place of
        // wfs:Query expressions. Parameters map onto their KVP spellings.
        var storedQuery = root.Elements(Wfs + "StoredQuery").FirstOrDefault();
        if (storedQuery != null)
        {
            // A StoredQuery with no id still sets STOREDQUERY_ID, to an empty string, so the
            // request stays on the stored-query path.
            p["STOREDQUERY_ID"] = (string?)storedQuery.Attribute("id") ?? "";
            foreach (var par in storedQuery.Elements(Wfs + "Parameter"))
            {
                var name = (string?)par.Attribute("name");
                // Parameter names are copied verbatim as KVP keys and can replace SERVICE,
                // VERSION, REQUEST or any root attribute already set; later duplicates win.
                if (!string.IsNullOrEmpty(name)) p[name] = par.Value.Trim();
            }
            return new QueryCollection(p);
        }

        // wfs:Query expressions. WFS 2.0 namespaces them (wfs:Query); accept either form.
        var queries = root.Elements(Wfs + "Query").ToList();
        // Falls back to any element named Query, in any namespace, only when no namespaced
        // wfs:Query exists.
        if (queries.Count == 0) queries = root.Elements().Where(e => e.Name.LocalName == "Query").ToList();
        if (queries.Count == 0)
        {
            // With no Query, any other first child is rejected as an unsupported query expression;
            // an empty root yields only the root-level parameters.
            var unknown = root.Elements().FirstOrDefault();
            if (unknown != null)
            {
                error = ("OperationNotSupported",
                    $"Query expression '{unknown.Name.LocalName}' is not supported; use wfs:Query.", unknown.Name.LocalName);
                return null;
            }
            return new QueryCollection(p);
        }

        // typeNames is checked before typeName, and entries from every Query are merged, e.g. "a:x
        // b:y" and "a:z" give "a:x,b:y,a:z".
        var typeNames = queries.SelectMany(qy => ((string?)qy.Attribute("typeNames")
                ?? (string?)qy.Attribute("typeName") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(t => WfsNamespaces.ResolveTypeName(t, qy)))
            .Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
        if (typeNames.Count > 0) p["TYPENAMES"] = string.Join(',', typeNames);

        // SRSNAME, SORTBY and the filter come only from the first Query; later queries add only
        // their type names.
        var firstQuery = queries[0];
        Put(p, "SRSNAME", (string?)firstQuery.Attribute("srsName"));

        // Sorting: fes:SortBy is <fes:SortProperty> -> <fes:ValueReference> (+ <fes:SortOrder>);
        // map each key onto the SORTBY KVP grammar: <ValueReference> [" " asc|desc].
        var sortBy = firstQuery.Elements(Fes + "SortBy").FirstOrDefault();
        if (sortBy != null)
        {
            var keys = new List<string>();
            foreach (var sp in sortBy.Elements(Fes + "SortProperty"))
            {
                var path = sp.Elements(Fes + "ValueReference").FirstOrDefault()?.Value.Trim();
                if (string.IsNullOrEmpty(path)) continue;
                var order = sp.Elements(Fes + "SortOrder").FirstOrDefault()?.Value.Trim();
                // SortOrder text is passed through unchecked; a key with no order leaves the
                // default direction to the SORTBY grammar.
                keys.Add(string.IsNullOrEmpty(order) ? path : path + " " + order);
            }
            if (keys.Count > 0) p["SORTBY"] = string.Join(',', keys);
        }

        var filter = firstQuery.Elements(Fes + "Filter").FirstOrDefault();
        if (filter != null)
        {
            // A failed translation returns null with error set by Translate, so no partial query
            // is produced.
            var f = FesFilter.Translate(filter, out error);
            if (f == null) return null;
            if (f.Cql is { Length: > 0 } cql) p["CQL_FILTER"] = cql;
            if (f.Bbox is { Length: > 0 } bbox) p["BBOX"] = bbox;
            if (f.ResourceIds.Count > 0) p["RESOURCEID"] = string.Join(',', f.ResourceIds);
        }
        return new QueryCollection(p);
    }

    private static readonly XNamespace Wfs = "http://www.opengis.net/wfs/2.0";
    private static readonly XNamespace Fes = "http://www.opengis.net/fes/2.0";

    private static void Put(Dictionary<string, StringValues> p, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) p[key] = value;
    }
}
