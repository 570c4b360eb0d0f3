/*
 * Builds the INSPIRE ExtendedCapabilities fragment that OWS capabilities documents embed.
 * DatasetIdentifier chooses a code and namespace for each layer, ResolveLanguage maps a requested
 * language onto a workspace tag, and WriteExtendedCapabilities appends the XML to a StringBuilder
 * the caller owns, escaping free text through XmlEscape. The Languages table is shared by both
 * language paths: it maps workspace tags to INSPIRE three-letter codes and marks which tags may
 * appear in the supported-language list. Callers should check Enabled first, because the writer
 * dereferences the workspace's INSPIRE settings without a null check.
 */
using System.Text;
using System.Linq;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;

namespace MapSystem.Ogc.Ows;

/// <summary>
/// INSPIRE ExtendedCapabilities support shared by the OWS services —
/// namespaces http://inspire.ec.europa.eu/schemas/inspire_vs/1.0
/// and .../inspire_dls/1.0.
/// </summary>
internal static class InspireSupport
{
    /// <summary>
    /// The written elements use the inspire_common prefix but never declare it, so the enclosing
    /// document must bind that prefix to CommonNs and bind the service prefix to VsNs or DlsNs.
    /// </summary>
    public const string CommonNs = "http://inspire.ec.europa.eu/schemas/common/1.0";
    public const string VsNs = "http://inspire.ec.europa.eu/schemas/inspire_vs/1.0";
    public const string DlsNs = "http://inspire.ec.europa.eu/schemas/inspire_dls/1.0";
    public const string VsSchema = "https://inspire.ec.europa.eu/schemas/inspire_vs/1.0/inspire_vs.xsd";
    public const string DlsSchema = "https://inspire.ec.europa.eu/schemas/inspire_dls/1.0/inspire_dls.xsd";

    /// <summary>INSPIRE language code of each supported language
    /// (e.g. English=eng German=ger Italian=ita Spanish=spa
    /// French=fre Greek=gre Dutch=dut); the flag marks the EU set used
    /// for the supported languages list.</summary>
    private static readonly Dictionary<string, (string Code, bool Eu)> Languages =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["tr"] = ("tur", false), ["en"] = ("eng", true), ["de"] = ("ger", true),
            ["fr"] = ("fre", true), ["it"] = ("ita", true), ["es"] = ("spa", true),
            ["nl"] = ("dut", true), ["pt"] = ("por", true), ["pl"] = ("pol", true),
            ["el"] = ("gre", true), ["bg"] = ("bul", true), ["cs"] = ("cze", true),
            ["da"] = ("dan", true), ["et"] = ("est", true), ["fi"] = ("fin", true),
            ["hr"] = ("hrv", true), ["hu"] = ("hun", true), ["ga"] = ("gle", true),
            ["lv"] = ("lav", true), ["lt"] = ("lit", true), ["mt"] = ("mlt", true),
            ["ro"] = ("rum", true), ["sk"] = ("slo", true), ["sl"] = ("slv", true),
            ["sv"] = ("swe", true), ["is"] = ("ice", true), ["no"] = ("nor", true),
        };

    /// <summary>Spatial data set identifier per layer
    /// (<c>inspire_common:Code</c> + optional
    /// <c>inspire_common:Namespace</c>).</summary>
    public static (string Code, string Namespace) DatasetIdentifier(
        ResolvedLayer r, string fallbackNamespace)
    {
        // Metadata may be null; each lookup below then takes its fallback.
        var md = r.Layer.Metadata;
        // A missing metadata object, a null code or a whitespace-only code all fall back to the
        // layer id, so the result always has a code.
        var code = string.IsNullOrWhiteSpace(md?.ResourceIdentifierCode)
            ? r.Layer.Id : md!.ResourceIdentifierCode!;
        // Namespace precedence is the layer metadata, then the workspace INSPIRE settings, then
        // the caller's fallback. Blank values at each level are skipped.
        var ns = !string.IsNullOrWhiteSpace(md?.ResourceIdentifierNamespace)
            ? md!.ResourceIdentifierNamespace!
            : !string.IsNullOrWhiteSpace(r.Workspace.Inspire?.IdentifierNamespace)
                ? r.Workspace.Inspire!.IdentifierNamespace!
                : fallbackNamespace;
        return (code, ns);
    }
    /// <summary>true when INSPIRE extended capabilities are enabled.</summary>
    public static bool Enabled(Workspace? ws) => ws?.Inspire is { Enabled: true };

    /// <summary>A requested language resolved against the workspace's
    /// supported languages (by tag or INSPIRE code); falls back to
    /// the default language.</summary>
    public static string ResolveLanguage(Workspace ws, string? requested)
    {
        // A null or blank request goes straight to the default language.
        if (!string.IsNullOrWhiteSpace(requested))
        {
            var req = requested.Trim();
            // The match follows ws.Languages order, and the first hit returns the workspace's own
            // spelling of the tag. For example, "GER" against ["en","de"] returns "de" through the
            // table code "ger". A tag that is missing from the table can match only by its tag.
            foreach (var l in ws.Languages)
                if (l.Equals(req, StringComparison.OrdinalIgnoreCase)
                    || (Languages.TryGetValue(l, out var m)
                        && m.Code.Equals(req, StringComparison.OrdinalIgnoreCase)))
                    return l;
        }
        // The default is returned as configured and is not checked against ws.Languages.
        return ws.DefaultLanguage;
    }

    /// <summary>Writes
    /// <c>&lt;{prefix}:ExtendedCapabilities&gt;</c> for INSPIRE View/
    /// Download Services.</summary>
    public static void WriteExtendedCapabilities(StringBuilder sb, string indent,
        string prefix, string serviceType, string mandatoryKeyword,
        string serviceUrl, Workspace ws, string responseLang,
        DateTimeOffset metadataDate,
        System.Collections.Generic.IEnumerable<(string Code, string? Namespace)>? datasets = null)
    {
        // Throws NullReferenceException when INSPIRE settings are absent, because the suppression
        // only silences the compiler.
        var ic = ws.Inspire!;
        // Only EU-flagged table entries are kept, so "tr" and unknown tags are dropped. This
        // guarantees that every later Code lookup finds its key, since the table ignores case.
        var supported = ws.Languages.Where(l => Languages.TryGetValue(l, out var m) && m.Eu).ToList();
        string Code(string l) => Languages[l].Code;
        // An empty list becomes English, so the DefaultLanguage element is never empty.
        if (supported.Count == 0) supported.Add("en");
        // For example, Languages ["tr","de"] with default "tr" gives supported ["de"], and "de"
        // becomes the advertised default.
        var defaultLang = supported.Contains(ws.DefaultLanguage, StringComparer.OrdinalIgnoreCase)
            ? ws.DefaultLanguage : supported[0];
        // A response language outside the supported list falls back to the advertised default.
        var response = supported.Contains(responseLang, StringComparer.OrdinalIgnoreCase)
            ? responseLang : defaultLang;
        // A date-only UTC string, reused for both DateOfLastRevision and MetadataDate.
        var date = metadataDate.UtcDateTime.ToString("yyyy-MM-dd");
        sb.AppendLine($"{indent}<{prefix}:ExtendedCapabilities>");
        sb.AppendLine($"{indent}  <inspire_common:ResourceLocator><inspire_common:URL>{XmlEscape(serviceUrl)}</inspire_common:URL><inspire_common:MediaType>application/xml</inspire_common:MediaType></inspire_common:ResourceLocator>");
        sb.AppendLine($"{indent}  <inspire_common:ResourceType>service</inspire_common:ResourceType>");
        sb.AppendLine($"{indent}  <inspire_common:TemporalReference><inspire_common:DateOfLastRevision>{date}</inspire_common:DateOfLastRevision></inspire_common:TemporalReference>");
        sb.AppendLine($"{indent}  <inspire_common:Conformity>");
        sb.AppendLine($"{indent}    <inspire_common:Specification><inspire_common:Title>COMMISSION REGULATION (EC) No 976/2009 of 19 October 2009 implementing Directive 2007/2/EC of the European Parliament and of the Council as regards the Network Services</inspire_common:Title><inspire_common:DateOfPublication>2009-10-20</inspire_common:DateOfPublication></inspire_common:Specification>");
        sb.AppendLine($"{indent}    <inspire_common:Degree>notEvaluated</inspire_common:Degree>");
        sb.AppendLine($"{indent}  </inspire_common:Conformity>");
        // Missing contact fields are replaced with fixed placeholder values so that the elements
        // are never empty.
        sb.AppendLine($"{indent}  <inspire_common:MetadataPointOfContact><inspire_common:OrganisationName>{XmlEscape(ic.ContactOrganisation ?? "MapSystem")}</inspire_common:OrganisationName><inspire_common:EmailAddress>{XmlEscape(ic.ContactEmail ?? "admin@localhost")}</inspire_common:EmailAddress></inspire_common:MetadataPointOfContact>");
        sb.AppendLine($"{indent}  <inspire_common:MetadataDate>{date}</inspire_common:MetadataDate>");
        // serviceType and mandatoryKeyword are written without escaping, so callers must pass
        // values that are already safe as XML.
        sb.AppendLine($"{indent}  <inspire_common:SpatialDataServiceType>{serviceType}</inspire_common:SpatialDataServiceType>");
        sb.AppendLine($"{indent}  <inspire_common:MandatoryKeyword><inspire_common:KeywordValue>{mandatoryKeyword}</inspire_common:KeywordValue></inspire_common:MandatoryKeyword>");
        sb.AppendLine($"{indent}  <inspire_common:SupportedLanguages>");
        sb.AppendLine($"{indent}    <inspire_common:DefaultLanguage><inspire_common:Language>{Code(defaultLang)}</inspire_common:Language></inspire_common:DefaultLanguage>");
        // The default language is left out here so that it appears only once, under
        // DefaultLanguage.
        foreach (var l in supported.Where(l => !l.Equals(defaultLang, StringComparison.OrdinalIgnoreCase)))
            sb.AppendLine($"{indent}    <inspire_common:SupportedLanguage><inspire_common:Language>{Code(l)}</inspire_common:Language></inspire_common:SupportedLanguage>");
        sb.AppendLine($"{indent}  </inspire_common:SupportedLanguages>");
        sb.AppendLine($"{indent}  <inspire_common:ResponseLanguage><inspire_common:Language>{Code(response)}</inspire_common:Language></inspire_common:ResponseLanguage>");
        // Dataset identifiers are optional. A blank namespace omits the Namespace element and
        // leaves only the Code.
        if (datasets is not null)
            foreach (var (code, nsNs) in datasets)
                sb.AppendLine($"{indent}  <{prefix}:SpatialDataSetIdentifier><inspire_common:Code>{XmlEscape(code)}</inspire_common:Code>{(string.IsNullOrWhiteSpace(nsNs) ? "" : "<inspire_common:Namespace>" + XmlEscape(nsNs) + "</inspire_common:Namespace>")}</{prefix}:SpatialDataSetIdentifier>");
        sb.AppendLine($"{indent}</{prefix}:ExtendedCapabilities>");
    }

    /// <summary>
    /// Null becomes an empty string. SecurityElement.Escape replaces &lt;, &gt;, &amp;, " and '.
    /// </summary>
    internal static string XmlEscape(string? s) => System.Security.SecurityElement.Escape(s ?? "") ?? "";
}
