using System.Text;
using System.Text.RegularExpressions;
using MapSystem.Core.Domain;
using MapSystem.DataStores.Abstractions;
using Microsoft.Extensions.Logging;

namespace MapSystem.Ogc.Metadata;

/// <summary>
/// Turns the features of a layer into catalogue records according to a <c>catalogTemplate</c>.
///
/// - no group-by: each feature becomes its own record;
/// - a group-by column: the features are collected under their attribute value and one record is made
///   per group.
///
/// The field rules reference the source's attributes, either as a single column or through a small
/// template language that glues literals to attribute values.
/// </summary>
public sealed class CatalogTemplateService
{
    private readonly IDataStoreFactory _stores;
    private readonly ILogger<CatalogTemplateService> _log;

    /// <summary>The materialised result of <see cref="Build"/>, per template and source, with a short lifetime.
    ///
    /// Held for a minute, so the rows are read once rather than on every request.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string,
        (DateTime At, List<TemplateRecord> Records)> _cache = new();
    private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(60);

    public CatalogTemplateService(IDataStoreFactory stores, ILogger<CatalogTemplateService> log)
    {
        _stores = stores; _log = log;
    }

    /// <summary>The records for one template, queried from its source.</summary>
    public async Task<List<TemplateRecord>> GetRecordsAsync(Workspace ws, CatalogTemplateConfig template,
        CancellationToken ct = default)
    {
        // A template whose layer or data store is missing yields no records rather than an error;
        // the result is not cached.
        var layer = ws.FindLayer(template.LayerId);
        var store = layer is null ? null : ws.FindDataStore(layer.DataStoreId);
        if (layer is null || store is null) return new();

        // Keyed on the layer and the template as well as the workspace — two templates would
        // otherwise hand each other's result back.
        var cacheKey = $"{ws.Id}|{template.Id}|{template.UpdatedUtc.UtcTicks}|{layer.UpdatedUtc.UtcTicks}";
        // An entry older than the minute is not removed here, only overwritten once the source has
        // been read again.
        if (_cache.TryGetValue(cacheKey, out var hit) && DateTime.UtcNow - hit.At < Ttl) return hit.Records;

        var features = new List<FeatureRecord>();
        try
        {
            // Every feature, in WGS 84 — the record extents are written with SRID 4326.
            var ds = _stores.Open(store);
            // The query limit and the count check below both cap the read at one million features,
            // so a larger layer gives a partial result.
            await foreach (var f in ds.QueryAsync(layer, new FeatureQuery { OutputSrid = 4326, Limit = 1_000_000 }, ct))
            {
                features.Add(f);
                // Safety valve: a template is for metadata, and metadata describes a collection, not every
                // feature of it.
                if (features.Count >= 1_000_000) break;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failing source gives an empty list that is not cached, so the next request tries
            // the source again.
            _log.LogWarning(ex, "Catalogue template {Ws}/{Tpl}: the source could not be queried.",
                ws.Id, template.Id);
            return new();
        }

        var built = Build(ws.Id, template, features);
        // Clearing the whole cache once it passes 256 keys bounds memory, since entries for
        // changed templates or layers are never removed one by one.
        if (_cache.Count > 256) _cache.Clear();
        _cache[cacheKey] = (DateTime.UtcNow, built);
        return built;
    }

    /// <summary>The records a collection of features yields — grouped or not.</summary>
    public static List<TemplateRecord> Build(string workspaceId, CatalogTemplateConfig template,
        IEnumerable<FeatureRecord> features)
    {
        var filter = StyleFilter.Parse(template.Filter);
        var list = new List<TemplateRecord>();

        if (!string.IsNullOrWhiteSpace(template.GroupBy))
        {
            // Group: one record per distinct group-by value, whose extent covers all of it.
            var groups = new Dictionary<string, (FeatureRecord First, double X0, double Y0, double X1, double Y1, int N)>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var f in features)
            {
                if (filter is not null && !filter.Matches(f.Attributes)) continue;
                // Group keys compare case-insensitively, so "North" and "north" fall into one
                // group, whose fields come from whichever feature arrived first.
                var key = ValueOf(f, template.GroupBy)?.ToString();
                // Features with a missing or blank group-by value belong to no group and are
                // dropped.
                if (string.IsNullOrWhiteSpace(key)) continue;
                var env = f.Geometry?.EnvelopeInternal;
                if (groups.TryGetValue(key, out var g))
                {
                    // A feature without geometry still counts towards N but leaves the group's
                    // extent unchanged.
                    if (env is not null)
                        g = (g.First, Math.Min(g.X0, env.MinX), Math.Min(g.Y0, env.MinY),
                             Math.Max(g.X1, env.MaxX), Math.Max(g.Y1, env.MaxY), g.N + 1);
                    else g = g with { N = g.N + 1 };
                    groups[key] = g;
                }
                else groups[key] = env is not null
                    ? (f, env.MinX, env.MinY, env.MaxX, env.MaxY, 1)
                    : (f, double.NaN, double.NaN, double.NaN, double.NaN, 1);
            }
            // Ordering by key makes the MaxRecords cut and the record order repeatable from one
            // call to the next.
            foreach (var (key, g) in groups.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (list.Count >= template.MaxRecords) break;
                BoundingBox? ext = double.IsNaN(g.X0) ? null : new BoundingBox(g.X0, g.Y0, g.X1, g.Y1, 4326);
                // The slug becomes part of the record id, so two group values that slug alike,
                // such as "A B" and "a-b", give the same id.
                list.Add(new TemplateRecord(RecordId(workspaceId, template.Id, Slug(key)),
                    ResolveFields(template, g.First, key), ext, g.N));
            }
        }
        else
        {
            // No group: one record per feature.
            var n = 0;
            foreach (var f in features)
            {
                // The cap is checked before the filter, so filtered-out features do not count
                // against MaxRecords.
                if (list.Count >= template.MaxRecords) break;
                if (filter is not null && !filter.Matches(f.Attributes)) continue;
                var env = f.Geometry?.EnvelopeInternal;
                BoundingBox? ext = env is null ? null
                    : new BoundingBox(env.MinX, env.MinY, env.MaxX, env.MaxY, 4326);
                // The fallback counter n counts only features that passed the filter, so an id
                // without a feature id depends on the filter.
                list.Add(new TemplateRecord(RecordId(workspaceId, template.Id, f.Id ?? n.ToString()),
                    ResolveFields(template, f, null), ext, 1));
                n++;
            }
        }
        return list;
    }

    public static string RecordId(string ws, string templateId, string suffix) => $"{ws}:tpl:{templateId}:{suffix}";

    private static IReadOnlyList<(string Name, CatalogFieldRole Role, string Value)> ResolveFields(
        CatalogTemplateConfig t, FeatureRecord f, string? groupValue)
    {
        var list = new List<(string Name, CatalogFieldRole Role, string Value)>(t.Fields.Count + 1);
        foreach (var field in t.Fields)
        {
            var value = ResolveValue(field, f);
            // Blank values are left out entirely, so a record carries only the fields that
            // resolved to text.
            if (!string.IsNullOrWhiteSpace(value)) list.Add((field.Name, field.Role, value));
        }
        // Every record needs a Title — when the template does not supply one, the template title (with the
        // group value, when there is one) stands in rather than every template having to spell it out.
        if (list.All(x => x.Role != CatalogFieldRole.Title))
            list.Insert(0, (t.Title, CatalogFieldRole.Title, groupValue is null ? t.Title : t.Title + " — " + groupValue));
        return list;
    }

    /// <summary>A field's value for a feature — its <see cref="CatalogFieldConfig.Text">template</see> wins
    /// over a single <see cref="CatalogFieldConfig.Column">column</see>; null when there is neither (the field is
    /// a constant). <c>{Attr}</c> placeholders for attributes the feature lacks become empty.</summary>
    public static string? ResolveValue(CatalogFieldConfig field, FeatureRecord f)
    {
        if (!string.IsNullOrWhiteSpace(field.Text))
            return Placeholder.Replace(field.Text, m => ValueOf(f, m.Groups[1].Value)?.ToString() ?? "");
        if (!string.IsNullOrWhiteSpace(field.Column)) return ValueOf(f, field.Column)?.ToString();
        return null;
    }

    private static object? ValueOf(FeatureRecord f, string column)
        => f.Attributes.TryGetValue(column, out var v) ? v : null;

    private static readonly Regex Placeholder = new(@"\{([A-Za-z_][A-Za-z0-9_]*)\}", RegexOptions.Compiled);

    private static string Slug(string s)
    {
        var sb = new StringBuilder(s.Length);
        // Every character that is not a letter or digit becomes '-', so "Zone 3/B" gives
        // "zone-3-b"; only the leading and trailing dashes are removed.
        foreach (var c in s) sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-');
        return sb.ToString().Trim('-');
    }
}
