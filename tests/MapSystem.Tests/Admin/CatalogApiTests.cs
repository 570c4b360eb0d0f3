/*
 * Drives the admin REST API end to end through an in-memory host. Each test builds its own
 * MapSystemFactory, signs in an admin client and publishes a point layer named points in workspace
 * city, then calls the endpoints. Every test disposes its factory when it ends. Replies are read
 * as JsonElement, so the assertions check JSON property names and values rather than typed models.
 * The Sld constant supplies one red point rule, used both as an inline style body and as a body to
 * import.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using MapSystem.Tests.Support;
using Xunit;

namespace MapSystem.Tests.Admin;

/// <summary>The REST configuration, styles and metadata APIs over a published layer.</summary>
public sealed class CatalogApiTests
{
    /// <summary>
    /// One NamedLayer points with a single Rule that draws a red circle PointSymbolizer of size 8.
    /// The import test expects a rule count of 1 for it, and the config test looks for
    /// PointSymbolizer in the stored copy.
    /// </summary>
    internal const string Sld = """
        <StyledLayerDescriptor version="1.0.0" xmlns="http://www.opengis.net/sld" xmlns:ogc="http://www.opengis.net/ogc">
          <NamedLayer><Name>points</Name><UserStyle><FeatureTypeStyle><Rule>
            <PointSymbolizer><Graphic><Mark><WellKnownName>circle</WellKnownName>
              <Fill><CssParameter name="fill">#ff0000</CssParameter></Fill></Mark><Size>8</Size></Graphic></PointSymbolizer>
          </Rule></FeatureTypeStyle></UserStyle></NamedLayer>
        </StyledLayerDescriptor>
        """;

    [Fact]
    public async Task Rest_config_reads_layers_styles_and_groups_and_reloads()
    {
        using var factory = new MapSystemFactory();
        // The client from AdminClient.Create is refused reload with 403 below, while this one is
        // allowed, so the two carry different rights.
        var admin = await AdminClient.SignedInAdminAsync(factory);
        await AdminClient.PublishPointLayerAsync(admin, factory, "city");
        // The style and group are created before the reads. Their POST results are not checked
        // here, so a failed create only shows up in a later assertion.
        await admin.PostAsJsonAsync("/api/workspaces/city/styles", new { id = "red", sld = Sld });
        await admin.PostAsJsonAsync("/api/workspaces/city/layergroups", new { id = "all", layerIds = new[] { "points" } });

        // The count stays 1 after a style and a group are added, so only layers add to layerCount.
        Assert.Equal(1, (await admin.GetFromJsonAsync<JsonElement>("/api/about/version")).GetProperty("layerCount").GetInt32());
        Assert.Equal("running", (await admin.GetFromJsonAsync<JsonElement>("/api/about/status")).GetProperty("status").GetString());
        // Layers list under workspace-qualified ids, so the single layer appears as city:points.
        Assert.Equal("city:points", (await admin.GetFromJsonAsync<JsonElement>("/api/layers"))[0].GetProperty("id").GetString());
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/workspaces/city/layers/points")).StatusCode);
        Assert.True((await admin.GetFromJsonAsync<JsonElement>("/api/workspaces/city/styles/red")).GetProperty("hasSld").GetBoolean());
        Assert.Contains("PointSymbolizer", await admin.GetStringAsync("/api/workspaces/city/styles/red/sld"));
        Assert.Equal("points", (await admin.GetFromJsonAsync<JsonElement>("/api/workspaces/city/layergroups/all"))
            .GetProperty("layerIds")[0].GetString());

        // A client without an admin sign-in must get 403 Forbidden from reload.
        Assert.Equal(HttpStatusCode.Forbidden, (await AdminClient.Create(factory).PostAsync("/api/reload", null)).StatusCode);
        // The reload reply carries reloaded true, and the listing afterwards must still hold
        // city:points.
        Assert.True((await (await admin.PostAsync("/api/reload", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("reloaded").GetBoolean());
        Assert.Contains("\"city:points\"", await admin.GetStringAsync("/api/layers"));
    }

    [Fact]
    public async Task Styles_api_stores_icons_imports_styles_and_sets_the_default()
    {
        using var factory = new MapSystemFactory();
        var admin = await AdminClient.SignedInAdminAsync(factory);
        await AdminClient.PublishPointLayerAsync(admin, factory, "city");

        // A fixed PNG as raw bytes; the round trip below compares it byte for byte.
        var png = Convert.FromHexString("89504E470D0A1A0A0000000D4948445200000001000000010806000000" +
            "1F15C4890000000D49444154789C6360000002000154A24F5D0000000049454E44AE426082");
        var icon = new ByteArrayContent(png);
        icon.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        // The multipart field is named file, with the file name pin.png. The id in the reply is
        // the handle for the public /style-icons route.
        var upload = await admin.PostAsync("/api/style-icons", new MultipartFormDataContent { { icon, "file", "pin.png" } });
        var iconId = (await upload.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        // Fetched with a client that has no sign-in, and the bytes must match exactly.
        Assert.Equal(png, await AdminClient.Create(factory).GetByteArrayAsync("/style-icons/" + iconId));

        // The style is created with no sld, so each import below fills the same style red in turn.
        await admin.PostAsJsonAsync("/api/workspaces/city/styles", new { id = "red" });
        var sld = await admin.PostAsync("/api/workspaces/city/styles/red/import-sld", new StringContent(Sld, Encoding.UTF8, "application/xml"));
        // The import reply counts the rules it parsed, and Sld has one Rule.
        Assert.Equal(1, (await sld.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("rules").GetInt32());
        const string gl = """{"version":8,"layers":[{"id":"p","type":"circle","paint":{"circle-color":"#00ff00","circle-radius":4}}]}""";
        // Only the 200 status is checked for the GL import. StringContent without a media type is
        // sent as text/plain.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/workspaces/city/styles/red/import-glstyle", new StringContent(gl))).StatusCode);
        // YSLD is YAML, so the newlines and indentation in this string carry its structure: one
        // feature style, one rule and one point mark.
        const string ysld = "name: red\nfeature-styles:\n- rules:\n  - symbolizers:\n    - point:\n        size: 6\n        symbols:\n        - mark:\n            shape: circle\n            fill-color: '#0000ff'\n";
        Assert.Equal(1, (await (await admin.PostAsync("/api/workspaces/city/styles/red/import-ysld", new StringContent(ysld)))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("rules").GetInt32());

        // Setting the default style is a POST with no body; the layer listing then reports
        // defaultStyleId red.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/workspaces/city/layers/points/style/red", null)).StatusCode);
        Assert.Equal("red", (await admin.GetFromJsonAsync<JsonElement>("/api/workspaces/city/layers"))[0].GetProperty("defaultStyleId").GetString());

        // Takes the first theme code the server lists, so the test does not fix a code of its own.
        var theme = (await admin.GetFromJsonAsync<JsonElement>("/api/inspire/themes"))[0].GetProperty("code").GetString();
        var inspire = await admin.PostAsync($"/api/workspaces/city/styles/inspire/{theme}", null);
        Assert.Equal(HttpStatusCode.OK, inspire.StatusCode);
    }

    [Fact]
    public async Task Metadata_api_publishes_iso19139()
    {
        using var factory = new MapSystemFactory();
        var admin = await AdminClient.SignedInAdminAsync(factory);
        await AdminClient.PublishPointLayerAsync(admin, factory, "city");

        // published is sent as false so that the publish call below is what turns it true.
        var put = await admin.PutAsJsonAsync("/api/workspaces/city/layers/points/metadata",
            new { contactOrganisation = "City Survey", keywords = new[] { "points" }, topicCategory = "location", published = false });
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        var published = await (await admin.PostAsync("/api/workspaces/city/layers/points/metadata/publish", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(published.GetProperty("published").GetBoolean());

        // The export is parsed as XML below; the layer's qualified id city:points must appear as a
        // gco:CharacterString.
        var xml = await admin.GetStringAsync("/api/workspaces/city/layers/points/metadata/iso19139");
        Assert.Contains("gmd:MD_Metadata", xml);
        Assert.Contains("City Survey", xml);
        Assert.Contains("<gco:CharacterString>city:points</gco:CharacterString>", xml);
        // The data identification lists its language before its topic category, as the ISO 19139 schema orders them.
        var identification = System.Xml.Linq.XDocument.Parse(xml).Descendants().Single(e => e.Name.LocalName == "MD_DataIdentification");
        // SkipWhile drops the elements before language and Take(3) keeps it plus the next two, so
        // topicCategory and extent must follow it directly. If language were missing, the sequence
        // would be empty and the assertion would fail.
        Assert.Equal(["language", "topicCategory", "extent"], identification.Elements().Select(e => e.Name.LocalName).SkipWhile(n => n != "language").Take(3));
    }
}
