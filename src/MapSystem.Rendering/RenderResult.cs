using System.Runtime.InteropServices;
using SkiaSharp;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Union;
using NetTopologySuite.IO;
using MapSystem.DataStores;
using MapSystem.Styles;
using MapSystem.Core;

namespace MapSystem.Rendering;

/// <param name="Content">Rendered image content (PNG bytes)</param>
/// <param name="ContentType">MIME type (e.g., "image/png")</param>
public sealed record RenderResult(byte[] Content, string ContentType);

/// <param name="WorkspaceId">Workspace containing the layer</param>
/// <param name="LayerId">Layer to render</param>
/// <param name="StyleId">Optional style override</param>
public sealed record LayerRenderSpec(string WorkspaceId, string LayerId, string? StyleId = null);
