/*
 * Builds a default StyleConfig for one INSPIRE theme code. The code is resolved through
 * InspireThemes, and the theme's code and name give the style's id, its English and Turkish
 * titles, and a generated SLD document. The SLD is a single polygon rule whose fill color comes
 * from a fixed code-to-color table, and no state is kept between calls.
 */
using MapSystem.Core.Domain;

namespace MapSystem.Styles.Inspire;

/// <summary>
/// Provides default (theme level) INSPIRE style proposals with a color per theme.
/// </summary>
public sealed class InspireStyleLibrary
{
    /// <summary>
    /// Read from InspireThemes.All on every access; the library holds no state of its own.
    /// </summary>
    public IReadOnlyList<InspireTheme> Themes => InspireThemes.All;

    public StyleConfig CreateDefaultStyle(string themeCode)
    {
        // A code that Find cannot resolve fails fast with an ArgumentException naming the
        // parameter, so no style is built. For example, code "HY" would give the Id
        // "inspire-hy-default".
        var theme = InspireThemes.Find(themeCode)
                    ?? throw new ArgumentException($"Unknown INSPIRE theme code '{themeCode}'.", nameof(themeCode));
        return new StyleConfig
        {
            Id = $"inspire-{theme.Code.ToLowerInvariant()}-default",
            Title = new LocalizedText
            {
                ["en"] = $"INSPIRE {theme.Name} (default)",
                ["tr"] = $"INSPIRE {theme.Name} (varsayılan)"
            },
            IsInspireDefault = true,
            InspireTheme = theme.Code,
            Sld = GenerateDefaultSld(theme)
        };
    }

    /// <summary>
    /// Every theme gets the same template: one rule with one polygon symbolizer. Only the layer
    /// name, the style name and the fill color vary, while the fill opacity of 0.6 and the dark
    /// grey stroke 0.5 wide stay fixed.
    /// </summary>
    private static string GenerateDefaultSld(InspireTheme theme)
    {
        var color = ThemeColor(theme.Code);
        // Raw interpolated string: indentation up to the closing quotes is stripped, and single
        // braces mark the interpolated theme code, theme name and color.
        return $"""
                <?xml version="1.0" encoding="UTF-8"?>
                <StyledLayerDescriptor version="1.1.0"
                    xmlns="http://www.opengis.net/sld"
                    xmlns:se="http://www.opengis.net/se">
                  <NamedLayer>
                    <se:Name>inspire-{theme.Code}</se:Name>
                    <UserStyle>
                      <se:Name>INSPIRE {theme.Name}</se:Name>
                      <se:FeatureTypeStyle>
                        <se:Rule>
                          <se:PolygonSymbolizer>
                            <se:Fill>
                              <se:SvgParameter name="fill">{color}</se:SvgParameter>
                              <se:SvgParameter name="fill-opacity">0.6</se:SvgParameter>
                            </se:Fill>
                            <se:Stroke>
                              <se:SvgParameter name="stroke">#333333</se:SvgParameter>
                              <se:SvgParameter name="stroke-width">0.5</se:SvgParameter>
                            </se:Stroke>
                          </se:PolygonSymbolizer>
                        </se:Rule>
                      </se:FeatureTypeStyle>
                    </UserStyle>
                  </NamedLayer>
                </StyledLayerDescriptor>
                """;
    }

    /// <summary>
    /// Matching is exact and case-sensitive on the code, and several codes share one color. Any
    /// code not listed, for example "PS", gets the fallback "#4d79a7".
    /// </summary>
    private static string ThemeColor(string code) => code switch
    {
        "HY" or "OF" or "SR" => "#3a7bd5", // hydro
        "TN" => "#9e9e9e", // transport
        "BU" => "#c08552", // buildings
        "LU" or "LC" => "#7cb342", // land use / land cover
        "AU" or "AM" => "#8e7cc3", // admin units / area management
        "EL" => "#a1887f", // elevation
        _ => "#4d79a7"
    };
}
