using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace MapSystem.Ogc.Ows;

/// <summary>
/// Translates an OGC Filter Encoding 2.0
/// <c>&lt;fes:Filter&gt;</c> tree into (a) a CQL
/// <c>WHERE</c> fragment for the non-spatial predicates, and (b) a bbox/CRS
/// box taken from <c>fes:BBOX</c>.
/// </summary>
/// <remarks>
/// <para>
/// Field identifiers are emitted double-quoted (e.g. <c>"EXP_YR"</c>) with embedded double quotes
/// stripped, and literals are emitted inline via <see cref="Literal"/>: numbers bare, text
/// single-quoted with embedded single quotes doubled.
/// </para>
/// <para>
/// Supported predicates: comparison, PropertyIsNull/Nil, PropertyIsBetween, PropertyIsLike,
/// And/Or/Not, BBOX and ResourceId. Any other predicate is reported <c>OperationNotSupported</c>.
/// </para>
/// </remarks>
internal static class FesFilter
{
    /// <summary>The FES 2.0 namespace.</summary>
    public static readonly XNamespace Fes = "http://www.opengis.net/fes/2.0";
    /// <summary>
    /// Used both to recognise gml:Envelope inside fes:BBOX and to decide whether a ValueReference
    /// prefix maps to GML, in which case the "gml:" prefix is kept.
    /// </summary>
    private static readonly XNamespace Gml = "http://www.opengis.net/gml/3.2";

    /// <summary>The six comparison element local names and their CQL operator.</summary>
    public static readonly (string Element, string Op)[] Comparisons =
    [
        ("PropertyIsEqualTo", "="),
        ("PropertyIsNotEqualTo", "<>"),
        ("PropertyIsLessThan", "<"),
        ("PropertyIsGreaterThan", ">"),
        ("PropertyIsLessThanOrEqualTo", "<="),
        ("PropertyIsGreaterThanOrEqualTo", ">=")
    ];

    /// <summary>Standard GML properties recognised on every feature type.</summary>
    public static readonly string[] GmlStandardProperties =
    [
        "gml:name", "gml:description", "gml:identifier", "gml:boundedBy"
    ];

    /// <summary>
    /// Translate a filter element. <paramref name="error"/> is set (and the result is null)
    /// on any invalid or unsupported filter so the caller can raise an exception before executing.
    /// </summary>
    public static Result Translate(XElement filter, out (string Code, string Message, string Locator)? error)
    {
        // Every return path leaves error either null (success) or set with a null result, so
        // callers test error rather than the result.
        error = null;
        var rids = new List<string>();
        string? bbox = null;

        // A filter without child elements carries no selection criteria.
        var children = filter.Elements().ToList();
        // An empty filter yields no CQL, no box and an empty rid list, so the query runs
        // unrestricted.
        if (children.Count == 0)
        {
            return new Result(null, null, rids);
        }

        var sb = new StringBuilder();
        foreach (var child in children)
        {
            // ResourceId children go only into the rid list and never into the CQL, so ids and
            // predicates at the top level are kept apart for the caller to combine.
            if (child.Name == Fes + "ResourceId")
            {
                var v = (string?)child.Attribute("rid");
                if (string.IsNullOrWhiteSpace(v))
                {
                    error = ("InvalidParameterValue", "fes:ResourceId requires a 'rid' attribute.", "ResourceId");
                    return null!;
                }
                rids.Add(v);
                continue;
            }
            // bbox is passed by ref so a BBOX nested under And still reaches the result (under
            // Or/Not it is refused); when several appear, the last one visited wins.
            var sqlFragment = Node(child, ref bbox, out var childErr);
            if (childErr != null)
            {
                error = childErr;
                return null!;
            }
            if (sqlFragment != null)
            {
                // Top-level predicates are ANDed, e.g. two comparisons give "A = 1 AND B = 2".
                sb.Append(sb.Length > 0 ? " AND " : "").Append(sqlFragment);
            }
        }

        // An empty builder maps to null Cql, so "no condition" is null and never an empty string.
        return new Result(sb.Length == 0 ? null : sb.ToString(), bbox, rids);
    }

    /// <summary>
    /// A translated filter: the CQL fragment for non-spatial predicates, a "minx,miny,maxx,maxy[,srs]"
    /// box taken from fes:BBOX, and the rid values collected from ResourceId.
    /// </summary>
    public sealed record Result(string? Cql, string? Bbox, List<string> ResourceIds);

    /// <summary>
    /// Returns null with no error when the element contributes nothing to the CQL (a BBOX, or an
    /// empty And/Or/Not); callers must skip such nulls rather than treat them as failures.
    /// </summary>
    private static string? Node(XElement e, ref string? bbox, out (string Code, string Message, string Locator)? error)
    {
        error = null;
        var local = e.Name.LocalName;

        switch (local)
        {
            case "And":
            case "Or":
                if (local == "Or" && e.Descendants(Fes + "BBOX").Any())
                {
                    error = ("OperationNotSupported", "fes:BBOX inside fes:Or is not supported.", "BBOX");
                    return null;
                }
                var parts = new List<string>();
                foreach (var c in e.Elements())
                {
                    // The first child error aborts the whole group and is passed up unchanged.
                    var p = Node(c, ref bbox, out error);
                    if (error != null) { return null; }
                    if (p != null) { parts.Add(p); }
                }
                // An And/Or whose children all dropped out (e.g. only a BBOX) yields nothing, so
                // "()" is never emitted.
                if (parts.Count == 0) { return null; }
                // Parenthesised so the group keeps its meaning when ANDed with siblings at the top
                // level.
                return "(" + string.Join(local == "And" ? " AND " : " OR ", parts) + ")";

            case "Not":
            {
                // Only the first child is negated; further children are ignored.
                var first = e.Elements().FirstOrDefault();
                if (first is null) { return null; }
                if (first.DescendantsAndSelf(Fes + "BBOX").Any())
                {
                    error = ("OperationNotSupported", "fes:BBOX inside fes:Not is not supported.", "BBOX");
                    return null;
                }
                var inner = Node(first, ref bbox, out error);
                if (error != null) { return null; }
                // A BBOX under NOT is reported unsupported above, so it is never applied unnegated.
                return inner is null ? null : "NOT (" + inner + ")";
            }

            case "PropertyIsNull":
            case "PropertyIsNil":
            {
                var prop = ValueReference(e);
                if (prop is null) { error = MissingRef(local); return null; }
                return Quote(prop) + " IS NULL";
            }

            case "PropertyIsBetween":
            {
                var prop = ValueReference(e);
                var lower = e.Element(Fes + "LowerBoundary")?.Value.Trim();
                var upper = e.Element(Fes + "UpperBoundary")?.Value.Trim();
                if (prop is null || lower is null || upper is null)
                {
                    error = ("InvalidParameterValue",
                        "PropertyIsBetween requires ValueReference, LowerBoundary and UpperBoundary.", local);
                    return null;
                }
                // Inclusive on both ends, e.g. bounds 10 and 20 give "(\"X\" >= 10 AND \"X\" <=
                // 20)"; the property is quoted twice because it appears in both halves.
                return $"({Quote(prop)} >= {Literal(lower)} AND {Quote(prop)} <= {Literal(upper)})";
            }

            case "PropertyIsLike":
            {
                var prop = ValueReference(e);
                var literal = e.Element(Fes + "Literal")?.Value;
                if (prop is null || literal is null) { error = MissingRef(local); return null; }

                // Defaults apply only when an attribute is absent; an attribute given as empty
                // string disables that wildcard in ToSqlPattern.
                var wild = (string?)e.Attribute("wildCard") ?? "*";
                var single = (string?)e.Attribute("singleChar") ?? "?";
                var esc = (string?)e.Attribute("escapeChar") ?? "\\";
                // Only the exact value "false" (any case) switches to ILIKE; a missing or other
                // value keeps LIKE.
                var caseInsensitive = string.Equals((string?)e.Attribute("matchCase"), "false", StringComparison.OrdinalIgnoreCase);
                var op = caseInsensitive ? "ILIKE" : "LIKE";
                // FES wildCard/singleChar → SQL % / _; a character after escapeChar is copied verbatim.
                var pattern = ToSqlPattern(literal, wild, single, esc, out var wildcards);
                // The filter grammar's LIKE has no escape, so a % or _ meant literally would act as
                // a wildcard: a pattern without wildcards is then compared for equality, and any
                // other is refused rather than matching more rows.
                if (pattern.Count(c => c is '%' or '_') > wildcards)
                {
                    if (wildcards == 0 && !caseInsensitive) { return $"{Quote(prop)} = {Literal(pattern)}"; }
                    error = ("OperationNotSupported", local + " with a literal % or _ is not supported for this pattern.", local);
                    return null;
                }
                return $"{Quote(prop)} {op} {Literal(pattern)}";
            }

            case "BBOX":
            {
                var env = e.Descendants(Gml + "Envelope").FirstOrDefault();
                // Corners need at least two values; any extra values beyond the first two are
                // dropped.
                var lower = env?.Element(Gml + "lowerCorner")?.Value.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var upper = env?.Element(Gml + "upperCorner")?.Value.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (lower == null || lower.Length < 2 || upper == null || upper.Length < 2)
                {
                    error = ("InvalidParameterValue", "fes:BBOX requires a gml:Envelope with lowerCorner/upperCorner.", "BBOX");
                    return null;
                }
                // The corner values are passed through in the order the client supplied them;
                // no axis reordering is applied here.
                var srs = (string?)env?.Attribute("srsName");
                // Example: lowerCorner "1 2", upperCorner "3 4", srsName S gives "1,2,3,4,S";
                // without srsName the fifth item is omitted.
                bbox = $"{lower[0]},{lower[1]},{upper[0]},{upper[1]}" + (string.IsNullOrWhiteSpace(srs) ? "" : "," + srs);
                return null; // carried in Bbox, not the CQL fragment
            }

            default:
                foreach (var (element, op) in Comparisons)
                {
                    // The element must match one of the six comparison names; otherwise falling
                    // out of the loop reports it unsupported.
                    if (local != element) { continue; }
                    var prop = ValueReference(e);
                    var litEl = e.Element(Fes + "Literal");
                    var literal = litEl?.Value;
                    if (prop is null || literal is null) { error = MissingRef(local); return null; }
                    // A literal with child elements or a gml:boundedBy operand is not a scalar.
                    if (litEl!.HasElements || prop == "gml:boundedBy")
                    {
                        error = ("OperationProcessingFailed",
                            local + ": operands must be scalar values (got a geometry/envelope).", local);
                        return null;
                    }
                    // A non-numeric text comparison under matchCase="false" is only supported for
                    // equality/inequality with a literal free of % and _, emitted as (NOT) ILIKE.
                    if (string.Equals((string?)e.Attribute("matchCase"), "false", StringComparison.OrdinalIgnoreCase)
                        && !double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    {
                        // Ordering comparisons cannot be made case-insensitive this way, so only =
                        // and <> are translated.
                        var eqCi = op == "=" || op == "<>";
                        // % and _ would act as wildcards under ILIKE, so literals containing them
                        // are rejected instead of matching more rows.
                        if (eqCi && literal.IndexOfAny(['%', '_']) < 0)
                        {
                            return $"{Quote(prop)} {(op == "=" ? "" : "NOT ")}ILIKE {Literal(literal)}";
                        }

                        error = ("OperationNotSupported",
                            local + " with matchCase='false' is not supported for this literal.", local);
                        return null;
                    }
                    // Numeric-looking literals are emitted bare, so a text column compared with
                    // "42" is compared against a number.
                    return $"{Quote(prop)} {op} {Literal(literal)}";
                }
                error = ("OperationNotSupported", $"Filter predicate '{local}' is not supported.", local);
                return null;
        }
    }

    private static (string Code, string Message, string Locator) MissingRef(string name) =>
        ("InvalidParameterValue", name + " requires fes:ValueReference (and a literal where applicable).", name);

    /// <summary>Resolve fes:ValueReference (XPath-ish path, may carry a namespace prefix) to a bare field name.</summary>
    private static string? ValueReference(XElement e)
    {
        var vrEl = e.Element(Fes + "ValueReference");
        var vr = vrEl?.Value.Trim();
        if (string.IsNullOrWhiteSpace(vr)) { return null; }
        // Only the last path step is used, e.g. "ms:road/ms:name" resolves to "name".
        var last = vr.Split('/').Last().Trim();
        var colon = last.IndexOf(':');
        if (colon < 0) { return last; }
        // GML properties keep a "gml:" prefix; any other prefix is stripped.
        return vrEl!.GetNamespaceOfPrefix(last[..colon]) == Gml ? "gml:" + last[(colon + 1)..] : last[(colon + 1)..];
    }

    /// <summary>
    /// Double-quote a field identifier for embedding in the CQL predicate, stripping any
    /// embedded double quotes.
    /// </summary>
    private static string Quote(string field) => "\"" + field.Replace("\"", "") + "\"";

    /// <summary>Emit a scalar literal: a bare numeric literal for a numeric operand, otherwise quoted text.</summary>
    private static string Literal(string value)
    {
        // Parsed with the invariant culture and float style, so "1.5" and "1e3" stay bare
        // regardless of server locale.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
            ? value
            : "'" + value.Replace("'", "''") + "'";
    }

    /// <summary>
    /// Translate an FES wildcard pattern into SQL LIKE wildcards (% and _); <paramref name="wildcards"/>
    /// counts those written.
    /// </summary>
    private static string ToSqlPattern(string pattern, string wild, string single, string esc, out int wildcards)
    {
        wildcards = 0;
        var sb = new StringBuilder();
        for (var i = 0; i < pattern.Length; i++)
        {
            // An escape at the very end of the pattern has nothing to protect and falls through to
            // be treated as an ordinary character.
            if (esc.Length > 0 && pattern.AsSpan(i).StartsWith(esc.AsSpan()) && i + esc.Length < pattern.Length)
            {
                // The escaped character is copied as-is; the caller deals with a % or _ copied so.
                sb.Append(pattern[i + esc.Length]);
                i += esc.Length;
                continue;
            }
            if (wild.Length > 0 && pattern.AsSpan(i).StartsWith(wild.AsSpan()))
            {
                sb.Append('%');
                wildcards++;
                // Minus one because the loop's own increment moves past the last matched
                // character.
                i += wild.Length - 1;
                continue;
            }
            if (single.Length > 0 && pattern.AsSpan(i).StartsWith(single.AsSpan()))
            {
                sb.Append('_');
                wildcards++;
                i += single.Length - 1;
                continue;
            }
            sb.Append(pattern[i]);
        }
        return sb.ToString();
    }
}
