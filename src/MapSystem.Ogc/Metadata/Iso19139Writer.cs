/*
 * Builds an ISO 19139 XML metadata record for one resolved layer and returns it as a string. Write
 * gathers the workspace, the layer and its metadata. It then assembles the identification section,
 * an optional distribution section and an optional lineage section under one MD_Metadata root.
 * Each small helper turns one piece of metadata into a gmd element, or returns null when that
 * piece is empty. XElement ignores null children, so an absent part leaves no element behind.
 */
using System.Globalization;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using System.Xml.Linq;

namespace MapSystem.Ogc.Metadata;

/// <summary>
/// Writes a layer's metadata as an ISO 19115 / ISO 19139 document — the interoperability format the
/// <c>gmd</c> namespace names, the one catalogue clients (INSPIRE discovery services, GeoNetwork,
/// national spatial data infrastructures) can ingest.
///
/// The layer's metadata is the authored part: title, abstract, keywords, contact, the geographic
/// bounding box derived from the layer extent, and the distribution section that points back at the
/// OGC endpoints this server serves.
/// </summary>
public static class Iso19139Writer
{
    /// <summary>
    /// Structural elements go in the gmd namespace, while plain values are wrapped in gco types
    /// such as CharacterString, Decimal and Date.
    /// </summary>
    private static readonly XNamespace Gmd = "http://www.isotc211.org/2005/gmd";
    private static readonly XNamespace Gco = "http://www.isotc211.org/2005/gco";

    public static string Write(ResolvedLayer resolved, string? baseUrl = null)
    {
        var ws = resolved.Workspace;
        var layer = resolved.Layer;
        // A layer without metadata gets a fresh MetadataConfig, so the helpers below read its
        // defaults rather than dereferencing null.
        var meta = layer.Metadata ?? new MetadataConfig();
        var lang = ws.DefaultLanguage;
        // For example, workspace "w1" and layer "roads" give "w1:roads". The same string is the
        // fileIdentifier and the last segment of the OGC API collection link.
        var identifier = $"{ws.Id}:{layer.Id}";
        // A layer with no extent is described with BoundingBox.World instead of omitting the
        // bounding box.
        var extent = layer.Extent ?? BoundingBox.World;

        // The creation date disappears when CreatedUtc is null, and the revision date falls back
        // to the layer's UpdatedUtc. The box maps MinX to west, MaxX to east, MinY to south and
        // MaxY to north.
        XElement identificationInfo = new XElement(Gmd + "identificationInfo",
            new XElement(Gmd + "MD_DataIdentification",
                new XElement(Gmd + "citation", new XElement(Gmd + "CI_Citation",
                    new XElement(Gmd + "title", Str(layer.Title.Resolve(lang, "tr"))),
                    DateElement("creation", meta.CreatedUtc),
                    DateElement("revision", meta.RevisedUtc ?? layer.UpdatedUtc))),
                new XElement(Gmd + "abstract", Str(layer.Abstract.Resolve(lang, "tr"))),
                PointOfContact(meta),
                Keywords(meta),
                Constraints(meta),
                new XElement(Gmd + "language", Str(lang)),
                TopicCategory(meta),
                new XElement(Gmd + "extent", new XElement(Gmd + "EX_Extent",
                    new XElement(Gmd + "geographicElement", new XElement(Gmd + "EX_GeographicBoundingBox",
                        new XElement(Gmd + "westBoundLongitude", Dec(extent.MinX)),
                        new XElement(Gmd + "eastBoundLongitude", Dec(extent.MaxX)),
                        new XElement(Gmd + "southBoundLatitude", Dec(extent.MinY)),
                        new XElement(Gmd + "northBoundLatitude", Dec(extent.MaxY))))))));

        // Without a base URL there is no distribution section. Otherwise it lists three links: the
        // collection path built from the identifier, and the WMS and WMTS GetCapabilities
        // requests.
        XElement? distribution = baseUrl is null ? null : new XElement(Gmd + "distributionInfo",
            new XElement(Gmd + "MD_Distribution", new XElement(Gmd + "transferOptions",
                new XElement(Gmd + "MD_DigitalTransferOptions",
                    OnlineResource(baseUrl + "/ogc/collections/" + identifier, "OGC API"),
                    OnlineResource(baseUrl + "/wms?REQUEST=GetCapabilities", "OGC:WMS"),
                    OnlineResource(baseUrl + "/wmts?REQUEST=GetCapabilities", "OGC:WMTS")))));

        // Lineage is written only when a non-empty statement exists.
        XElement? lineage = string.IsNullOrEmpty(meta.Lineage) ? null
            : new XElement(Gmd + "dataQualityInfo", new XElement(Gmd + "DQ_DataQuality",
                new XElement(Gmd + "lineage", new XElement(Gmd + "LI_Lineage",
                    new XElement(Gmd + "statement", Str(meta.Lineage))))));

        // The xmlns attributes on the root let every child use the gmd and gco prefixes. The
        // dateStamp is the time of writing, so repeated calls on different days differ.
        var doc = new XDocument(new XElement(Gmd + "MD_Metadata",
            new XAttribute(XNamespace.Xmlns + "gmd", Gmd),
            new XAttribute(XNamespace.Xmlns + "gco", Gco),
            new XElement(Gmd + "fileIdentifier", Str(identifier)),
            new XElement(Gmd + "language", Str(lang)),
            new XElement(Gmd + "hierarchyLevel",
                new XElement(Gmd + "MD_ScopeCode", new XAttribute("codeListValue", "dataset"), "dataset")),
            new XElement(Gmd + "dateStamp", new XElement(Gco + "Date", DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))),
            identificationInfo, distribution, lineage));
        return doc.ToString();
    }

    /// <summary>
    /// Null becomes an empty CharacterString, so the element is still written.
    /// </summary>
    private static XElement Str(string? value) => new(Gco + "CharacterString", value ?? "");
    /// <summary>
    /// The invariant culture keeps the decimal separator a dot whatever the server's culture.
    /// </summary>
    private static XElement Dec(double value) => new(Gco + "Decimal", value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Only the calendar date is kept, in the offset's own date. The type appears both as
    /// codeListValue and as text.
    /// </summary>
    private static XElement? DateElement(string type, DateTimeOffset? date) => date is null ? null
        : new XElement(Gmd + "date", new XElement(Gmd + "CI_Date",
            new XElement(Gmd + "date", new XElement(Gco + "Date", date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))),
            new XElement(Gmd + "dateType", new XElement(Gmd + "CI_DateTypeCode",
                new XAttribute("codeListValue", type), type))));

    /// <summary>
    /// The contact is written only when an organisation is set. An email without an organisation is
    /// dropped.
    /// </summary>
    private static XElement? PointOfContact(MetadataConfig meta) =>
        string.IsNullOrEmpty(meta.ContactOrganisation) ? null
        : new XElement(Gmd + "pointOfContact", new XElement(Gmd + "CI_ResponsibleParty",
            new XElement(Gmd + "organisationName", Str(meta.ContactOrganisation)),
            string.IsNullOrEmpty(meta.ContactEmail) ? null
                : new XElement(Gmd + "contactInfo", new XElement(Gmd + "CI_Contact", new XElement(Gmd + "address",
                    new XElement(Gmd + "CI_Address", new XElement(Gmd + "electronicMailAddress", Str(meta.ContactEmail)))))),
            new XElement(Gmd + "role", new XElement(Gmd + "CI_RoleCode",
                new XAttribute("codeListValue", "pointOfContact"), "pointOfContact"))));

    /// <summary>
    /// All keywords share one MD_Keywords block, one keyword element each.
    /// </summary>
    private static XElement? Keywords(MetadataConfig meta) =>
        meta.Keywords.Count == 0 ? null : new XElement(Gmd + "descriptiveKeywords", new XElement(Gmd + "MD_Keywords",
            meta.Keywords.Select(k => new XElement(Gmd + "keyword", Str(k)))));

    private static XElement? Constraints(MetadataConfig meta) =>
        string.IsNullOrEmpty(meta.UseConstraints) ? null : new XElement(Gmd + "resourceConstraints",
            new XElement(Gmd + "MD_LegalConstraints", new XElement(Gmd + "otherConstraints", Str(meta.UseConstraints))));

    /// <summary>
    /// The topic code is written as bare text, not inside a CharacterString.
    /// </summary>
    private static XElement? TopicCategory(MetadataConfig meta) =>
        string.IsNullOrEmpty(meta.TopicCategory) ? null
        : new XElement(Gmd + "topicCategory", new XElement(Gmd + "MD_TopicCategoryCode", meta.TopicCategory));

    /// <summary>
    /// The protocol label is written as a CharacterString next to the URL.
    /// </summary>
    private static XElement OnlineResource(string url, string protocol) => new(Gmd + "onLine",
        new XElement(Gmd + "CI_OnlineResource",
            new XElement(Gmd + "linkage", new XElement(Gmd + "URL", url)),
            new XElement(Gmd + "protocol", Str(protocol))));
}
