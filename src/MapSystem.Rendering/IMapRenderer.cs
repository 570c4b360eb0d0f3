using MapSystem.Core.Domain;
using MapSystem.DataStores.Abstractions;
using MapSystem.Styles;

namespace MapSystem.Rendering;

public interface IMapRenderer
{
    /// <summary>
    /// The returned RenderResult carries the encoded image for the request.
    /// </summary>
    Task<RenderResult> RenderAsync(RenderRequest request, CancellationToken ct = default);

    /// <summary>Standalone legend image of a layer's style — style + all rules.</summary>
    Task<RenderResult> RenderLegendAsync(string workspaceId, string layerId,
        string? styleId = null, CancellationToken ct = default);

    /// <summary>A layer group (workspace + group id) as ONE image — members bottom→top in the given bbox/size.</summary>
    Task<RenderResult> RenderGroupAsync(string workspaceId, string groupId, BoundingBox bbox,
        int width, int height, string format = "image/png", bool transparent = true,
        string? attributeFilter = null, CancellationToken ct = default);

    /// <summary>Several layers in one bbox/size, first entry = bottom.</summary>
    Task<RenderResult> RenderCompositeAsync(IReadOnlyList<LayerRenderSpec> layers,
        BoundingBox bbox, int width, int height,
        string format = "image/png", bool transparent = true,
        string? attributeFilter = null, CancellationToken ct = default);
}
