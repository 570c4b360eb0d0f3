/*
 * Runs each style importer on an inline document and checks the map style it yields: rule titles,
 * filters, zoom limits taken from scale denominators, and fill, line, point and label symbols. The
 * SLD, GL style JSON and YSLD importers are called through static Import methods. The INSPIRE
 * library and the style service come from the dependency container of a MapSystemFactory host. The
 * service tests convert both ways, SLD to GL style JSON and GL style JSON back to SLD, and read
 * the SLD result again with SldMapStyleImporter, so one importer checks the other converter's
 * output.
 */
using System.Text.Json;
using MapSystem.Core.Domain;
using MapSystem.Styles;
using MapSystem.Styles.Gl;
using MapSystem.Styles.Inspire;
using MapSystem.Styles.Sld;
using MapSystem.Styles.Ysld;
using MapSystem.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MapSystem.Tests.Styles;

/// <summary>SLD, GL style and YSLD documents import into map styles; INSPIRE themes give default styles.</summary>
public sealed class StyleImportTests
{
    /// <summary>
    /// Shared by the first SLD test and the service round trip. It has one rule with an And filter,
    /// a max scale, and a polygon fill plus stroke, then an unfiltered rule with a square point
    /// mark.
    /// </summary>
    private const string Sld = """
        <StyledLayerDescriptor version="1.1.0" xmlns="http://www.opengis.net/sld"
            xmlns:se="http://www.opengis.net/se" xmlns:ogc="http://www.opengis.net/ogc">
          <NamedLayer><se:Name>water</se:Name>
            <UserStyle><se:Name>Water bodies</se:Name>
              <se:FeatureTypeStyle>
                <se:Rule>
                  <se:Name>Big lakes</se:Name>
                  <ogc:Filter><ogc:And>
                    <ogc:PropertyIsEqualTo><ogc:PropertyName>kind</ogc:PropertyName><ogc:Literal>lake</ogc:Literal></ogc:PropertyIsEqualTo>
                    <ogc:PropertyIsGreaterThan><ogc:PropertyName>area</ogc:PropertyName><ogc:Literal>10</ogc:Literal></ogc:PropertyIsGreaterThan>
                  </ogc:And></ogc:Filter>
                  <se:MaxScaleDenominator>4367830</se:MaxScaleDenominator>
                  <se:PolygonSymbolizer>
                    <se:Fill><se:SvgParameter name="fill">#ff0000</se:SvgParameter><se:SvgParameter name="fill-opacity">0.8</se:SvgParameter></se:Fill>
                    <se:Stroke><se:SvgParameter name="stroke">#000000</se:SvgParameter><se:SvgParameter name="stroke-width">2</se:SvgParameter></se:Stroke>
                  </se:PolygonSymbolizer>
                </se:Rule>
                <se:Rule>
                  <se:PointSymbolizer><se:Graphic>
                    <se:Mark><se:WellKnownName>square</se:WellKnownName><se:Fill><se:SvgParameter name="fill">#00ff00</se:SvgParameter></se:Fill></se:Mark>
                    <se:Size>10</se:Size>
                  </se:Graphic></se:PointSymbolizer>
                </se:Rule>
              </se:FeatureTypeStyle>
            </UserStyle>
          </NamedLayer>
        </StyledLayerDescriptor>
        """;

    [Fact]
    public void Sld_imports_rules_with_filter_scale_and_symbolizers()
    {
        var style = SldMapStyleImporter.Import(Sld);

        Assert.Equal("Water bodies", style.Name);
        Assert.Equal(2, style.Rules!.Count);
        var lakes = style.Rules[0];
        Assert.Equal("Big lakes", lakes.Title);
        // The two OGC comparisons come back as one parenthesized text filter joined by AND, with
        // the string literal quoted and the number bare. Parsing it and matching a feature with
        // area 12 shows StyleFilter can read that text.
        Assert.Equal("(kind = 'lake' AND area > 10)", lakes.Filter);
        Assert.True(StyleFilter.Parse(lakes.Filter)!.Matches(new Dictionary<string, object?> { ["kind"] = "lake", ["area"] = 12 }));
        // A max scale denominator limits how far out a rule shows, so it sets MinZoom (4367830
        // gives 7) and leaves MaxZoom unset.
        Assert.Equal(7, lakes.MinZoom);
        Assert.Null(lakes.MaxZoom);
        // The fill and the stroke of the one PolygonSymbolizer go to separate Fill and Line
        // symbols, with fill-opacity 0.8 and stroke-width 2 read as numbers.
        Assert.Equal(("#ff0000", 0.8), (lakes.Fill!.Color, lakes.Fill.Opacity));
        Assert.Equal(("#000000", 2.0), (lakes.Line!.Color, lakes.Line.Width));
        var points = style.Rules[1];
        Assert.Null(points.Filter);
        // The mark's Size is a diameter, so 10 becomes a radius of 5, and the WellKnownName
        // becomes the point shape.
        Assert.Equal(("square", "#00ff00", 5.0), (points.Point!.Shape, points.Point.Color, points.Point.Radius));
    }

    /// <summary>
    /// GL style input gives one flat style rather than rules. Each layer type sets its own symbol:
    /// fill, line, circle and symbol layers set Fill, Line, Point and Label.
    /// </summary>
    [Fact]
    public void Gl_style_imports_fill_line_circle_and_label()
    {
        var style = GlStyleMapStyleImporter.Import("""
            {"version":8,"name":"roads","layers":[
              {"id":"a","type":"fill","paint":{"fill-color":"rgba(0,82,204,0.5)"}},
              {"id":"b","type":"line","paint":{"line-color":"#112233","line-width":3,"line-dasharray":[2,1]}},
              {"id":"c","type":"circle","paint":{"circle-color":"#445566","circle-radius":4}},
              {"id":"d","type":"symbol","layout":{"text-field":["get","name"],"text-size":14}}]}
            """);

        Assert.Equal("roads", style.Name);
        // The rgba color splits into a hex color and an opacity: 0, 82 and 204 give 00, 52 and cc,
        // and alpha 0.5 becomes the fill opacity.
        Assert.Equal(("#0052cc", 0.5), (style.Fill!.Color, style.Fill.Opacity));
        Assert.Equal(("#112233", 3.0), (style.Line!.Color, style.Line.Width));
        Assert.Equal([2.0, 1.0], style.Line.Dash);
        Assert.Equal(("#445566", 4.0), (style.Point!.Color, style.Point.Radius));
        // A ["get","name"] expression in text-field gives the property name as the label field.
        Assert.Equal(("name", 14.0), (style.Label!.Field, style.Label.Size));
    }

    [Fact]
    public void Ysld_imports_rules_with_filter_scale_line_and_mark()
    {
        var style = YsldMapStyleImporter.Import("""
            name: roads
            feature-styles:
            - rules:
              - name: wide
                filter: ${lanes > 2}
                scale: [min, 545978.7734375]
                symbolizers:
                - line:
                    stroke-color: '#ff0000'
                    stroke-width: 4
                    stroke-dasharray: '5 2'
              - name: poi
                symbolizers:
                - point:
                    size: 8
                    symbols:
                    - mark:
                        shape: triangle
                        fill-color: '#00ff00'
            """);

        Assert.Equal("roads", style.Name);
        Assert.Equal(2, style.Rules!.Count);
        var wide = style.Rules[0];
        // The ${ } wrapper is stripped and the expression is kept as written.
        Assert.Equal(("wide", "lanes > 2"), (wide.Title, wide.Filter));
        // In scale: [min, x] the second value is the max denominator. 545978.7734375 is about one
        // eighth of the SLD test's 4367830, which is three zoom steps further in, so MinZoom is 10
        // where that test got 7.
        Assert.Equal((10, null), (wide.MinZoom, wide.MaxZoom));
        Assert.Equal(("#ff0000", 4.0), (wide.Line!.Color, wide.Line.Width));
        Assert.Equal([5.0, 2.0], wide.Line.Dash);
        // Point size 8 halves to radius 4, as in SLD. The shape and fill come from the mark under
        // symbols.
        Assert.Equal(("triangle", "#00ff00", 4.0), (style.Rules[1].Point!.Shape, style.Rules[1].Point!.Color, style.Rules[1].Point!.Radius));
    }

    [Fact]
    public void Inspire_theme_gives_its_default_style_and_unknown_theme_is_rejected()
    {
        // The library is resolved from the host's container, so it runs with the services the
        // program itself registers.
        using var factory = new MapSystemFactory();
        var library = factory.Services.GetRequiredService<InspireStyleLibrary>();

        // The theme code is passed in lower case and comes back upper case in InspireTheme and
        // lower case inside the id.
        var style = library.CreateDefaultStyle("hy");

        Assert.Equal("inspire-hy-default", style.Id);
        Assert.True(style.IsInspireDefault);
        Assert.Equal("HY", style.InspireTheme);
        Assert.Contains("Hydrography", style.Title["en"]);
        // The default style carries its look as SLD text, so importing that text is how the test
        // reads the theme's fill.
        var fill = SldMapStyleImporter.Import(style.Sld!).Rules![0].Fill!;
        Assert.Equal(("#3a7bd5", 0.6), (fill.Color, fill.Opacity));
        // An unknown theme code throws rather than giving an empty style.
        Assert.Throws<ArgumentException>(() => library.CreateDefaultStyle("XX"));
    }

    [Fact]
    public void Sld_label_takes_its_font_size_and_own_fill_and_a_hatch_adds_no_outline()
    {
        const string sld = """
            <StyledLayerDescriptor version="1.1.0" xmlns="http://www.opengis.net/sld"
                xmlns:se="http://www.opengis.net/se" xmlns:ogc="http://www.opengis.net/ogc">
              <NamedLayer><se:Name>parcels</se:Name>
                <UserStyle><se:Name>Parcels</se:Name>
                  <se:FeatureTypeStyle>
                    <se:Rule>
                      <se:PolygonSymbolizer><se:Fill><se:GraphicFill><se:Graphic>
                        <se:Mark><se:WellKnownName>shape://slash</se:WellKnownName>
                          <se:Stroke><se:SvgParameter name="stroke">#0000ff</se:SvgParameter><se:SvgParameter name="stroke-width">3</se:SvgParameter></se:Stroke></se:Mark>
                        <se:Size>8</se:Size>
                      </se:Graphic></se:GraphicFill></se:Fill></se:PolygonSymbolizer>
                    </se:Rule>
                    <se:Rule>
                      <se:TextSymbolizer>
                        <se:Label><ogc:PropertyName>name</ogc:PropertyName></se:Label>
                        <se:Font><se:SvgParameter name="font-size">16</se:SvgParameter></se:Font>
                        <se:Halo><se:Radius>2</se:Radius><se:Fill><se:SvgParameter name="fill">#ffffff</se:SvgParameter></se:Fill></se:Halo>
                        <se:Fill><se:SvgParameter name="fill">#112233</se:SvgParameter></se:Fill>
                      </se:TextSymbolizer>
                    </se:Rule>
                  </se:FeatureTypeStyle>
                </UserStyle>
              </NamedLayer>
            </StyledLayerDescriptor>
            """;

        var style = SldMapStyleImporter.Import(sld);
        var hatch = style.Rules![0];
        Assert.Equal(("slash", "#0000ff"), (hatch.Fill!.Pattern, hatch.Fill.Color));
        // The mark's Stroke only draws the hatch lines, so the rule gets no outline Line.
        Assert.Null(hatch.Line);
        var label = style.Rules[1].Label!;
        // The label color comes from the TextSymbolizer's own Fill, not from the Halo's fill,
        // which sets Halo instead. The font-size parameter gives Size.
        Assert.Equal(("name", "#112233", 16.0, "#ffffff"), (label.Field, label.Color, label.Size, label.Halo));

        using var factory = new MapSystemFactory();
        var service = factory.Services.GetRequiredService<IStyleService>();
        using var json = JsonDocument.Parse(service.GetStyleJson(new StyleConfig { Id = "parcels", Sld = sld }, "src", "parcels"));
        // The label is the second rule, and the test expects its symbol layer at index 1 of the
        // generated layers.
        var symbol = json.RootElement.GetProperty("layers")[1];
        Assert.Equal(16, symbol.GetProperty("layout").GetProperty("text-size").GetDouble());
        Assert.Equal("#112233", symbol.GetProperty("paint").GetProperty("text-color").GetString());

        // A GL style whose text-field is plain text converts to SLD without that label.
        var plainText = new StyleConfig { Id = "gl", LegacyStyleJson = """{"name":"gl","layers":[{"type":"symbol","layout":{"text-field":"{name}"}},{"type":"line","paint":{"line-color":"#123456"}}]}""" };
        // Assert.Single checks that the only rule left is the line one.
        var back = SldMapStyleImporter.Import(service.GetSld(plainText));
        Assert.Equal("#123456", Assert.Single(back.Rules!).Line!.Color);
    }

    [Fact]
    public void Style_service_converts_sld_to_style_json_and_back()
    {
        using var factory = new MapSystemFactory();
        var service = factory.Services.GetRequiredService<IStyleService>();
        var sldStyle = new StyleConfig { Id = "water", Sld = Sld };

        // The second and third arguments become source and source-layer on the generated layers;
        // the style config itself names neither.
        var text = service.GetStyleJson(sldStyle, "src", "water");
        using var json = JsonDocument.Parse(text);

        var fill = json.RootElement.GetProperty("layers")[0];
        Assert.Equal(("fill", "src", "water"), (fill.GetProperty("type").GetString(), fill.GetProperty("source").GetString(), fill.GetProperty("source-layer").GetString()));
        Assert.Equal("#ff0000", fill.GetProperty("paint").GetProperty("fill-color").GetString());
        // The SLD's scale limit comes back as minzoom 7.
        Assert.Equal(7, fill.GetProperty("minzoom").GetInt32());
        // A second call with other names shows that the source layer comes from the call, not from
        // the stored style.
        using var other = JsonDocument.Parse(service.GetStyleJson(sldStyle, "base", "lakes"));
        Assert.Equal("lakes", other.RootElement.GetProperty("layers")[0].GetProperty("source-layer").GetString());

        // A config with only LegacyStyleJson and no Sld still gives SLD through GetSld, and the
        // line color and width survive the trip.
        var glOnly = new StyleConfig { Id = "gl", LegacyStyleJson = """{"name":"gl","layers":[{"type":"line","paint":{"line-color":"#123456","line-width":2}}]}""" };
        var back = SldMapStyleImporter.Import(service.GetSld(glOnly));
        Assert.Equal(("#123456", 2.0), (back.Rules![0].Line!.Color, back.Rules[0].Line!.Width));
    }
}
