using MapSystem.Core.Domain;

namespace MapSystem.Rendering;

/// <summary>One map image to render: a layer, its style and the bbox/size/format of the image.</summary>
/// <param name="WorkspaceId">Workspace containing the layer</param>
/// <param name="LayerId">Layer to render</param>
/// <param name="Bbox">Requested extent, in its own SRID</param>
/// <param name="Width">Image width in pixels</param>
/// <param name="Height">Image height in pixels</param>
/// <param name="StyleId">Optional style override; null uses the layer's default style</param>
/// <param name="Format">Output MIME type (e.g. "image/png")</param>
/// <param name="Transparent">Transparent background; wins over <paramref name="BackgroundArgb"/></param>
/// <param name="InlineStyleJson">One-shot MapStyle JSON that replaces the catalog style; such renders are not cached</param>
/// <param name="AttributeFilter">Attribute filter handed to the data store</param>
/// <param name="BackgroundArgb">Opaque background colour (ARGB); null = white</param>
public sealed record RenderRequest(string WorkspaceId, string LayerId, BoundingBox Bbox, int Width, int Height,
    string? StyleId = null, string Format = "image/png", bool Transparent = true,
    string? InlineStyleJson = null, string? AttributeFilter = null, uint? BackgroundArgb = null);
