/*
 * Shared helpers for the OGC endpoints. They split and build "workspace:layer" collection ids and
 * check them against a per-request workspace scope kept in HttpContext.Items. They set cache and
 * Server-Timing headers on tile responses and serve tile bytes under an xxHash3 ETag, so a
 * matching If-None-Match gets a 304. DimensionFilter and CombineFilters build SQL WHERE fragments
 * from time and elevation values, and NegotiateLanguage picks a workspace language from
 * Accept-Language.
 */
using System.Globalization;
using System.IO.Hashing;
using MapSystem.Core.Domain;
using MapSystem.Tiles;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace MapSystem.Ogc;

public static class OgcShared
{
    public const string ScopeItem = "MapSystem.WorkspaceScope";

    public static (string WorkspaceId, string LayerId)? ParseCollectionId(string collectionId)
    {
        // Only the first colon splits, so "a:b:c" gives ("a", "b:c"); a colon at index 0 or at the
        // end (":roads", "ws:") returns null, as does a token with no colon.
        var separator = collectionId.IndexOf(':');
        if (separator <= 0 || separator == collectionId.Length - 1)
        {
            return null;
        }

        return (collectionId[..separator], collectionId[(separator + 1)..]);
    }

    public static string CollectionId(string workspaceId, string layerId) => $"{workspaceId}:{layerId}";

    public static long CacheStamp(Workspace? workspace, LayerConfig layer, string? styleId)
    {
        // XOR-ing the style's ticks makes the stamp change when either the layer or its selected
        // style is updated; a style id the workspace cannot find leaves only the layer's ticks.
        var stamp = layer.UpdatedUtc.UtcTicks;
        if (!string.IsNullOrEmpty(styleId) && workspace?.FindStyle(styleId) is { } style)
        {
            stamp ^= style.UpdatedUtc.UtcTicks;
        }

        return stamp;
    }

    /// <summary>
    /// Yields null when no scope was stored or the stored item is not a string.
    /// </summary>
    public static string? Scope(HttpContext ctx) => ctx.Items.TryGetValue(ScopeItem, out var scoped) ? scoped as string : null;

    public static (string WorkspaceId, string LayerId)? ResolveScopedLayer(string token, string? scope)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        // Without a scope the token must be qualified, so "roads" alone gives null; with scope
        // "ws", "roads" becomes ("ws", "roads"), and "other:roads" is rejected because its
        // workspace differs ordinally from the scope.
        var parsed = ParseCollectionId(token);
        if (scope is null)
        {
            return parsed;
        }

        return parsed is null
            ? (scope, token.Trim())
            : string.Equals(parsed.Value.WorkspaceId, scope, StringComparison.Ordinal) ? parsed : null;
    }

    public static void SetTileCacheHeaders(HttpContext ctx) => ctx.Response.Headers.CacheControl = "public, max-age=3600";

    public static void SetTileResponseHeaders(HttpContext ctx, TileResult result)
    {
        SetTileCacheHeaders(ctx);
        // The "0.#" format with invariant culture turns 12.345 into "12.3", always with a dot
        // separator.
        var duration = result.DurationMs.ToString("0.#", CultureInfo.InvariantCulture);
        ctx.Response.Headers["Server-Timing"] = $"cache;desc=\"{(result.FromCache ? "hit" : "miss")}\", total;dur={duration}";
    }

    public static void SetImmutableTileResponseHeaders(HttpContext ctx, TileResult result)
    {
        // A one-year, immutable lifetime, unlike the one hour set by SetTileCacheHeaders; the
        // Server-Timing value is built the same way.
        ctx.Response.Headers.CacheControl = "public, max-age=31536000, immutable";
        var duration = result.DurationMs.ToString("0.#", CultureInfo.InvariantCulture);
        ctx.Response.Headers["Server-Timing"] = $"cache;desc=\"{(result.FromCache ? "hit" : "miss")}\", total;dur={duration}";
    }

    public static bool TryNotModified(HttpContext ctx, ReadOnlySpan<byte> payload)
    {
        // The tag is the 64-bit xxHash3 of the exact bytes being sent, as 16 quoted lowercase hex
        // digits, and it is set on the response even when the result is a 200.
        var hash = XxHash3.HashToUInt64(payload);
        var etag = $"\"{hash:x16}\"";
        ctx.Response.Headers.ETag = etag;
        var ifNoneMatch = ctx.Request.Headers.IfNoneMatch;
        if (ifNoneMatch.Count == 0)
        {
            return false;
        }

        foreach (var candidate in ifNoneMatch)
        {
            // A substring test, so a header listing several tags, or one carrying a W/ prefix,
            // still matches; "*" matches anything.
            if (candidate is "*" || (candidate?.Contains(etag, StringComparison.Ordinal) ?? false))
            {
                ctx.Response.StatusCode = StatusCodes.Status304NotModified;
                return true;
            }
        }

        return false;
    }

    public static IResult TileContent(HttpContext ctx, TileResult result)
    {
        var body = result.Content;
        if (result.ContentEncoding == "gzip")
        {
            // Vary is set in both branches so caches keep the gzip and plain variants apart; since
            // the ETag is hashed from the body actually sent, the two variants also get different
            // ETags.
            ctx.Response.Headers.Vary = "Accept-Encoding";
            if (ctx.Request.Headers.AcceptEncoding.ToString().Contains("gzip", StringComparison.OrdinalIgnoreCase))
            {
                ctx.Response.Headers.ContentEncoding = "gzip";
            }
            else
            {
                body = TileGzip.Decompress(body);
            }
        }

        return ConditionalBytes(ctx, body, result.ContentType);
    }

    public static IResult ConditionalBytes(HttpContext ctx, byte[] content, string contentType) =>
        TryNotModified(ctx, content) ? Results.StatusCode(StatusCodes.Status304NotModified) : Results.Bytes(content, contentType);

    /// <summary>
    /// Builds a SQL clause applying a time and/or elevation selection to a vector layer. A missing time falls
    /// back to the layer's default; a time of "current" applies no time selection.
    /// </summary>
    public static string? DimensionFilter(LayerConfig layer, string? time, string? elevation)
    {
        var v = layer.Vector;
        if (v is null)
        {
            return null;
        }

        var parts = new List<string>();
        // A blank time falls back to TimeDefault, and "current" in any case adds no time clause;
        // nothing is added when the layer has no time column or the domain builder returns null.
        var requestedTime = string.IsNullOrWhiteSpace(time) ? v.TimeDefault : time;
        if (!string.IsNullOrWhiteSpace(v.TimeColumn) && !string.Equals(requestedTime, "current", StringComparison.OrdinalIgnoreCase))
        {
            var filter = MapSystem.Core.Domain.DimensionFilter.Time(v.TimeColumn!, requestedTime);
            if (filter is not null)
            {
                parts.Add(filter);
            }
        }

        // Elevation has no "current" special case: any requested or default value goes to the
        // domain builder.
        var requestedElevation = string.IsNullOrWhiteSpace(elevation) ? v.ElevationDefault : elevation;
        if (!string.IsNullOrWhiteSpace(v.ElevationColumn))
        {
            var filter = MapSystem.Core.Domain.DimensionFilter.Elevation(v.ElevationColumn, requestedElevation);
            if (filter is not null)
            {
                parts.Add(filter);
            }
        }

        // Both clauses give "timeClause AND elevationClause"; none gives null.
        return parts.Count == 0 ? null : string.Join(" AND ", parts);
    }

    /// <summary>
    /// Each side is parenthesised so an OR inside one cannot bind across the AND, e.g. "a OR b" and
    /// "c" give "(a OR b) AND (c)"; if one side is empty, the other is returned unwrapped.
    /// </summary>
    public static string? CombineFilters(string? a, string? b) =>
        string.IsNullOrEmpty(a) ? (string.IsNullOrEmpty(b) ? null : b) :
        string.IsNullOrEmpty(b) ? a : $"({a}) AND ({b})";

    public static System.Text.Json.JsonSerializerOptions GeoJson { get; } = CreateGeoJson();

    private static System.Text.Json.JsonSerializerOptions CreateGeoJson() => new()
    {
        WriteIndented = false,
        Converters = { new NetTopologySuite.IO.Converters.GeoJsonConverterFactory() }
    };

    /// <summary>Pick the first requested language the workspace supports (matching the primary subtag too).</summary>
    public static string NegotiateLanguage(string? acceptLanguage, Workspace workspace)
    {
        if (string.IsNullOrWhiteSpace(acceptLanguage))
        {
            return workspace.DefaultLanguage;
        }

        // Entries are tried in header order, and any q-weight after ';' is dropped rather than
        // used to rank them. For "de-CH;q=0.9" the tag is "de-CH" and the base is "de"; the first
        // workspace language equal to either, ignoring case, wins.
        foreach (var part in acceptLanguage.Split(','))
        {
            var tag = part.Split(';')[0].Trim();
            if (tag.Length == 0)
            {
                continue;
            }

            var baseTag = tag.Split('-')[0];
            var match = workspace.Languages.FirstOrDefault(l => l.Equals(tag, StringComparison.OrdinalIgnoreCase) || l.Equals(baseTag, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                return match;
            }
        }

        return workspace.DefaultLanguage;
    }
}
