/*
 * Positional record holding layer names, bounding box, Srid, pixel size and render options for one
 * request.
 */
namespace MapSystem.Ogc;

public sealed record RenderBandRequest(
    string[] Layers,
    double MinX,
    double MinY,
    double MaxX,
    double MaxY,
    int Srid,
    int Width,
    int Height,
    bool Transparent,
    string? AttributeFilter,
    bool SingleLayerFastPath = false
);
