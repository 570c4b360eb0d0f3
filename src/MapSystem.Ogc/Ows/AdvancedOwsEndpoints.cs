/*
 * Serves two OGC key-value-pair services over GET: a WPS endpoint that lists and describes
 * geoprocesses from the ProcessRegistry, and a CSW endpoint that publishes catalogue metadata as
 * XML. Each handler reads the REQUEST query parameter without regard to case and hands off to a
 * builder. The builder writes the XML by hand into a StringBuilder and passes text from the
 * registry or catalogue through Escape. CSW output comes from two sources in each workspace:
 * hand-authored layers filtered by IsDiscoverable, and rows that CatalogTemplateService produces
 * for published catalogue templates. Both CSW operations apply the tenant scope from
 * OgcShared.Scope, so workspaces whose id differs from it are skipped or hidden.
 */
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Ogc.Metadata;
using MapSystem.Ogc.Processes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MapSystem.Ogc.Ows;

/// <summary>
/// Advanced OGC protocols: WPS 2.0 (geoprocessing) and CSW 2.0.2 (catalogue).
/// </summary>
public static class AdvancedOwsEndpoints
{
    /// <summary>
    /// Registers the /wps and /csw GET routes on the given builder and returns that same builder so
    /// that calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapAdvancedOws(this IEndpointRouteBuilder app)
    {
        // WPS 2.0 (KVP) – geoprocessing execution.
        app.MapGet("/wps", (HttpContext ctx, ProcessRegistry registry) =>
        {
            // A missing REQUEST parameter yields an empty string, which falls through to
            // GetCapabilities; lowercasing makes GetCapabilities, GETCAPABILITIES and
            // getcapabilities equivalent.
            string request = (ctx.Request.Query["REQUEST"].ToString() ?? "").ToLowerInvariant();
            // Only capabilities and process descriptions are served here; Execute gets a 501 with
            // a JSON hint naming the OGC API Processes POST route, and any other REQUEST value
            // gets a 400.
            return request switch
            {
                "getcapabilities" or "" => Results.Content(WpsCapabilities(registry), "application/xml"),
                "describeprocess" => DescribeProcess(registry, ctx.Request.Query["IDENTIFIER"].ToString()),
                "execute" => Results.Json(new
                {
                    message = "Synchronous KVP Execute is not offered.",
                    hint = "POST /ogc/processes/{id}/execution (OGC API Processes)"
                }, statusCode: 501),
                _ => Results.BadRequest("Unsupported WPS REQUEST.")
            };
        });

        // CSW 2.0.2 – discovery (only valid / approved resources).
        app.MapGet("/csw", async (HttpContext ctx, ICatalog catalog, CatalogTemplateService templates, CancellationToken ct) =>
        {
            IQueryCollection query = ctx.Request.Query;
            // Dispatch works as in /wps, so an absent or empty REQUEST returns capabilities;
            // GetRecords takes its free-text filter from Q, and GetRecordById takes ID and an
            // optional OUTPUTSCHEMA.
            string request = (query["REQUEST"].ToString() ?? "").ToLowerInvariant();
            return request switch
            {
                "getcapabilities" or "" => Results.Content(CswCapabilities(), "application/xml"),
                "getrecords" => Results.Content(await CswRecordsAsync(catalog, templates, query["Q"].ToString(), OgcShared.Scope(ctx), ct), "application/xml"),
                "getrecordbyid" => await CswRecordByIdAsync(ctx, catalog, templates, query["ID"].ToString(), query["OUTPUTSCHEMA"].ToString(), ct),
                _ => Results.BadRequest("Unsupported CSW REQUEST.")
            };
        });

        return app;
    }

    // Only valid AND approved resources are discoverable.
    internal static bool IsDiscoverable(LayerConfig layer)
    {
        // A layer needs Published status, and its metadata approval flag is checked only when
        // metadata exists, so a layer with null Metadata counts as approved.
        return layer.Status == LayerStatus.Published && (layer.Metadata?.Published ?? true);
    }

    private static string WpsCapabilities(ProcessRegistry registry)
    {
        System.Text.StringBuilder sb = new();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<wps:Capabilities xmlns:wps=\"http://www.opengis.net/wps/2.0\" xmlns:ows=\"http://www.opengis.net/ows/2.0\" version=\"2.0.0\">");
        sb.AppendLine("  <ows:ServiceIdentification><ows:Title>MapSystem Processing Service</ows:Title><ows:ServiceType>WPS</ows:ServiceType></ows:ServiceIdentification>");
        sb.AppendLine("  <wps:Contents>");
        // Writes one ProcessSummary for each registered process, in the registry's enumeration
        // order; an empty registry yields an empty Contents element.
        foreach (IGeoProcess process in registry.All)
        {
            sb.AppendLine("    <wps:ProcessSummary>");
            sb.AppendLine($"      <ows:Title>{Escape(process.Title)}</ows:Title>");
            sb.AppendLine($"      <ows:Identifier>{Escape(process.Id)}</ows:Identifier>");
            sb.AppendLine("    </wps:ProcessSummary>");
        }
        sb.AppendLine("  </wps:Contents>");
        sb.AppendLine("</wps:Capabilities>");
        return sb.ToString();
    }

    private static IResult DescribeProcess(ProcessRegistry registry, string id)
    {
        // An absent IDENTIFIER gives an empty id; the lookup ignores case, and an unknown id
        // returns a plain 404 rather than an XML exception report.
        IGeoProcess? p = registry.Find(id);
        if (p is null)
        {
            return Results.NotFound();
        }
        System.Text.StringBuilder sb = new();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<wps:ProcessOfferings xmlns:wps=\"http://www.opengis.net/wps/2.0\" xmlns:ows=\"http://www.opengis.net/ows/2.0\">");
        sb.AppendLine("  <wps:ProcessOffering>");
        sb.AppendLine($"    <wps:Process><ows:Title>{Escape(p.Title)}</ows:Title><ows:Identifier>{Escape(p.Id)}</ows:Identifier>");
        foreach (ProcessInput i in p.Inputs)
        {
            // The input's Type string is written into ows:Title, and Required is not represented,
            // whereas the JSON description route reports it as minOccurs.
            sb.AppendLine($"      <wps:Input><ows:Identifier>{Escape(i.Name)}</ows:Identifier><ows:Title>{Escape(i.Type)}</ows:Title></wps:Input>");
        }
        sb.AppendLine("    </wps:Process>");
        sb.AppendLine("  </wps:ProcessOffering>");
        sb.AppendLine("</wps:ProcessOfferings>");
        return Results.Content(sb.ToString(), "application/xml");
    }

    private static string CswCapabilities()
    {
        // Returns a fixed document holding service identification only; it lists no operations or
        // filter capabilities.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
               "<csw:Capabilities xmlns:csw=\"http://www.opengis.net/cat/csw/2.0.2\" xmlns:ows=\"http://www.opengis.net/ows\" version=\"2.0.2\">\n" +
               "  <ows:ServiceIdentification>\n" +
               "    <ows:Title>MapSystem Catalogue Service</ows:Title>\n" +
               "    <ows:ServiceType>CSW</ows:ServiceType>\n" +
               "    <ows:ServiceTypeVersion>2.0.2</ows:ServiceTypeVersion>\n" +
               "  </ows:ServiceIdentification>\n" +
               "</csw:Capabilities>";
    }

    /// <summary>
    /// CSW returns geospatial metadata of VALID and APPROVED resources only.
    /// </summary>
    private static async Task<string> CswRecordsAsync(ICatalog catalog, CatalogTemplateService templates, string? q, string? scope, CancellationToken ct)
    {
        // Records are appended in two passes, hand-authored layers first and template rows second,
        // so layer records always come before template records; there is no paging or result
        // count.
        System.Text.StringBuilder sb = new();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<csw:GetRecordsResponse xmlns:csw=\"http://www.opengis.net/cat/csw/2.0.2\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:dct=\"http://purl.org/dc/terms/\">");
        sb.AppendLine("  <csw:SearchResults>");
        // Hand-authored resources.
        foreach (Workspace ws in catalog.Workspaces)
        {
            foreach (LayerConfig layer in ws.Layers.Where(IsDiscoverable))
            {
                // When a tenant scope is set, layers from any other workspace are skipped; a null
                // scope leaves every workspace visible.
                if (scope is not null && ws.Id != scope) continue; // tenant scope
                string title = layer.Title.Resolve(ws.DefaultLanguage, "tr");
                // Q is a case-insensitive substring match against the layer id or the resolved
                // title, so Q=road matches the id "roads" or the title "Main Roads"; an empty Q
                // keeps every discoverable layer.
                if (!string.IsNullOrEmpty(q) && !(layer.Id.Contains(q, StringComparison.OrdinalIgnoreCase) || title.Contains(q, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                sb.AppendLine("    <csw:Record>");
                // The identifier takes the form "workspace:layer", e.g. "city:roads", which is the
                // form GetRecordById passes to OgcShared.ParseCollectionId.
                sb.AppendLine($"      <dc:identifier>{Escape(ws.Id + ":" + layer.Id)}</dc:identifier>");
                sb.AppendLine($"      <dc:title>{Escape(title)}</dc:title>");
                sb.AppendLine($"      <dct:abstract>{Escape(layer.Abstract.Resolve(ws.DefaultLanguage, "tr"))}</dct:abstract>");
                // Null metadata or a null keyword list produces no dc:subject elements.
                foreach (string kw in layer.Metadata?.Keywords ?? [])
                {
                    sb.AppendLine($"      <dc:subject>{Escape(kw)}</dc:subject>");
                }
                sb.AppendLine("      <dc:type>dataset</dc:type>");
                sb.AppendLine("    </csw:Record>");
            }
        }
        // Catalog-driven resources (build-mode CSW queryables).
        foreach (Workspace ws in catalog.Workspaces)
        {
            if (scope is not null && ws.Id != scope) continue;
            // Only templates flagged Published contribute; their rows are fetched one template at
            // a time, each fetch awaited in turn and given the request's cancellation token.
            foreach (CatalogTemplateConfig tpl in ws.CatalogTemplates.Where(t => t.Published))
            {
                IReadOnlyList<TemplateRecord> records = await templates.GetRecordsAsync(ws, tpl, ct);
                foreach (TemplateRecord rec in records)
                {
                    // The first field with the Title role names the record; without one, every row
                    // of the template shares the template's own Title.
                    string title = rec.First(CatalogFieldRole.Title) ?? tpl.Title;
                    // Unlike the layer pass, Q here matches the title or the record id, and other
                    // fields are not searched.
                    if (!string.IsNullOrEmpty(q) && !(title.Contains(q, StringComparison.OrdinalIgnoreCase)
                                                      || rec.Id.Contains(q, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    sb.AppendLine("    <csw:Record>");
                    sb.AppendLine($"      <dc:identifier>{Escape(rec.Id)}</dc:identifier>");
                    sb.AppendLine($"      <dc:title>{Escape(title)}</dc:title>");
                    foreach ((string fieldTitle, CatalogFieldRole role, string value) in rec.Fields)
                    {
                        // Maps field roles to Dublin Core terms; Title and any unmapped role are
                        // left out, since the title was already written above.
                        string? dcTerm = role switch
                        {
                            CatalogFieldRole.Abstract => "dct:abstract",
                            CatalogFieldRole.Subject => "dc:subject",
                            CatalogFieldRole.Creator => "dc:creator",
                            CatalogFieldRole.Publisher => "dc:publisher",
                            CatalogFieldRole.Identifier => "dc:identifier",
                            _ => null
                        };
                        if (dcTerm is not null)
                        {
                            // A non-empty field title is prefixed to the value: a field titled
                            // "Owner" with value "North District" becomes "Owner: North District".
                            sb.AppendLine($"      <{dcTerm}>{Escape(!string.IsNullOrEmpty(fieldTitle) ? fieldTitle + ": " + value : value)}</{dcTerm}>");
                        }
                    }
                    if (rec.Extent is BoundingBox e)
                    {
                        // The ows namespace is declared inline because the response root does not
                        // declare it, and Inv keeps a coordinate such as 29.5 written as "29.5"
                        // whatever the server culture.
                        sb.AppendLine($"      <ows:BoundingBox xmlns:ows=\"http://www.opengis.net/ows\"><ows:LowerCorner>{Inv(e.MinX)} {Inv(e.MinY)}</ows:LowerCorner><ows:UpperCorner>{Inv(e.MaxX)} {Inv(e.MaxY)}</ows:UpperCorner></ows:BoundingBox>");
                    }
                    sb.AppendLine("      <dc:type>dataset</dc:type>");
                    sb.AppendLine("    </csw:Record>");
                }
            }
        }
        sb.AppendLine("  </csw:SearchResults>");
        sb.AppendLine("</csw:GetRecordsResponse>");
        return sb.ToString();
    }

    /// <summary>
    /// Formats with the invariant culture so that the decimal separator is always a dot, which
    /// space-separated XML coordinate lists require.
    /// </summary>
    private static string Inv(double v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static async Task<IResult> CswRecordByIdAsync(HttpContext ctx, ICatalog catalog, CatalogTemplateService templates, string id, string? outputSchema, CancellationToken ct)
    {
        string? scope = OgcShared.Scope(ctx);
        // Catalog-driven resource: "{ws}:tpl:{tpl}:{row}"
        string[] templParts = id.Split(':');
        // An id such as "city:tpl:parcels:42" splits into city, tpl, parcels and 42; four or more
        // parts with "tpl" second select the template branch, and any other id is treated as a
        // layer id.
        if (templParts.Length >= 4 && templParts[1] == "tpl")
        {
            Workspace? ws = catalog.GetWorkspace(templParts[0]);
            CatalogTemplateConfig? tpl = ws?.FindCatalogTemplate(templParts[2]);
            if (ws is null || tpl is null || !tpl.Published)
            {
                return Results.NotFound();
            }
            // An out-of-scope workspace returns the same 404 as a missing one, so a scoped caller
            // cannot tell whether the record exists in another workspace.
            if (scope is not null && ws.Id != scope)
            {
                return Results.NotFound();
            }
            // All rows of the template are loaded and compared against the whole requested id, so
            // a row is found only when its Id equals that full string.
            IReadOnlyList<TemplateRecord> records = await templates.GetRecordsAsync(ws, tpl, ct);
            TemplateRecord? rec = records.FirstOrDefault(r => r.Id == id);
            if (rec is null)
            {
                return Results.NotFound();
            }
            System.Text.StringBuilder sb = new();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<csw:GetRecordByIdResponse xmlns:csw=\"http://www.opengis.net/cat/csw/2.0.2\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:dct=\"http://purl.org/dc/terms/\">");
            sb.AppendLine("  <csw:Record>");
            sb.AppendLine($"    <dc:identifier>{Escape(rec.Id)}</dc:identifier>");
            sb.AppendLine($"    <dc:title>{Escape(rec.First(CatalogFieldRole.Title) ?? tpl.Title)}</dc:title>");
            // Only Abstract and Subject fields are written here, fewer roles than GetRecords maps;
            // the abstract is written without its label, while a subject keeps its label prefix.
            foreach ((string label, CatalogFieldRole role, string value) in rec.Fields)
            {
                if (role == CatalogFieldRole.Abstract)
                {
                    sb.AppendLine($"    <dct:abstract>{Escape(value)}</dct:abstract>");
                }
                else if (role == CatalogFieldRole.Subject)
                {
                    sb.AppendLine($"    <dc:subject>{Escape(!string.IsNullOrEmpty(label) ? label + ": " + value : value)}</dc:subject>");
                }
            }
            sb.AppendLine("    <dc:type>dataset</dc:type>");
            sb.AppendLine("  </csw:Record>");
            sb.AppendLine("</csw:GetRecordByIdResponse>");
            return Results.Content(sb.ToString(), "application/xml");
        }

        (string workspaceId, string layerId)? ids = OgcShared.ParseCollectionId(id);
        ResolvedLayer? resolved = ids is null ? null : catalog.ResolveLayer(ids.Value.workspaceId, ids.Value.layerId);
        // A layer that resolves but is not discoverable gets the same 404 as an unknown id, so
        // unpublished or unapproved layers stay hidden.
        if (resolved is null || !IsDiscoverable(resolved.Layer))
        {
            return Results.NotFound();
        }
        if (scope is not null && resolved.Workspace.Id != scope)
        {
            return Results.NotFound();
        }
        // CSW 2.0.2 GetRecordById can request ISO 19139 output (gmd:MD_Metadata).
        if (!string.IsNullOrEmpty(outputSchema) && (outputSchema.Contains("gmd", StringComparison.OrdinalIgnoreCase) || outputSchema.Contains("isotc211", StringComparison.OrdinalIgnoreCase)))
        {
            // OUTPUTSCHEMA is matched by substring, ignoring case; the base URL handed to
            // Iso19139Writer is rebuilt from the request's scheme and host only.
            string baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
            return Results.Content(Iso19139Writer.Write(resolved, baseUrl), "application/xml");
        }
        // The default Dublin Core record echoes the requested id exactly as received and carries
        // no keywords or extent.
        return Results.Content("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
            "<csw:GetRecordByIdResponse xmlns:csw=\"http://www.opengis.net/cat/csw/2.0.2\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:dct=\"http://purl.org/dc/terms/\">\n" +
            "  <csw:Record>\n" +
            $"    <dc:identifier>{Escape(id)}</dc:identifier>\n" +
            $"    <dc:title>{Escape(resolved.Layer.Title.Resolve(resolved.Workspace.DefaultLanguage, "tr"))}</dc:title>\n" +
            $"    <dct:abstract>{Escape(resolved.Layer.Abstract.Resolve(resolved.Workspace.DefaultLanguage, "tr"))}</dct:abstract>\n" +
            "    <dc:type>dataset</dc:type>\n" +
            "  </csw:Record>\n" +
            "</csw:GetRecordByIdResponse>", "application/xml");
    }

    /// <summary>
    /// SecurityElement.Escape replaces ampersands, angle brackets, quotes and apostrophes with XML
    /// entities; a null input becomes an empty string.
    /// </summary>
    private static string Escape(string s) => System.Security.SecurityElement.Escape(s ?? "") ?? "";
}
