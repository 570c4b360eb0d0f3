using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using MapSystem.Core.Domain;

namespace MapSystem.Styles;

/// <summary>Renders style definitions in the two forms clients request.</summary>
public sealed class StyleService : IStyleService
{
    private readonly IStyleConverter _converter;
    private readonly ILogger<StyleService> _logger;
    private readonly ConcurrentDictionary<(string Sld, string SourceName, string SourceLayer), string> _jsonCache = new();

    public StyleService(IStyleConverter converter, ILogger<StyleService> logger)
    {
        _converter = converter;
        _logger = logger;
    }

    public string GetStyleJson(StyleConfig style, string sourceName, string sourceLayer)
    {
        // Native GL style: return as-is.
        if (!string.IsNullOrEmpty(style.LegacyStyleJson))
            return style.LegacyStyleJson!;

        if (!string.IsNullOrEmpty(style.Sld))
        {
            // Caches the converted JSON per SLD, source name and source layer so later requests
            // with the same arguments return it directly.
            return _jsonCache.GetOrAdd((style.Sld!, sourceName, sourceLayer),
                k => _converter.SldToStyleJson(k.Sld, k.SourceName, k.SourceLayer));
        }

        _logger.LogWarning("Style {Style} has neither GL-style nor SLD content.", style.Id);
        // An empty version-8 style with no layers, so clients still receive a parseable document
        // when neither format is present.
        return "{\"version\":8,\"layers\":[]}";
    }

    public string GetSld(StyleConfig style)
    {
        if (!string.IsNullOrEmpty(style.Sld)) return style.Sld!;
        if (!string.IsNullOrEmpty(style.LegacyStyleJson))
        {
            // The reverse conversion ignores source name and layer; the result is written back so
            // later SLD requests skip conversion.
            string sld = _converter.StyleJsonToSld(style.LegacyStyleJson!);
            style.Sld = sld;
            return sld;
        }
        // An empty SLD 1.1.0 root element rather than null, so callers always get a well-formed
        // document.
        return "<StyledLayerDescriptor xmlns=\"http://www.opengis.net/sld\" version=\"1.1.0\"/>";
    }
}
