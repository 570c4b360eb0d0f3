/*
 * Immutable extent of min/max coordinates tagged with an SRID that defaults to 4326, offering
 * preset world extents, size helpers and a validity check.
 */
namespace MapSystem.Core.Domain;

/// <summary>
/// Geographic bounding box (extent) in a given SRID.
/// </summary>
public readonly record struct BoundingBox(
    double MinX, double MinY,
    double MaxX, double MaxY,
    int Srid = 4326)
{
    public static BoundingBox World { get; } = new(-180, -90, 180, 90);
    /// <summary>
    /// Passes SRID 3857 explicitly, while World takes the default 4326.
    /// </summary>
    public static BoundingBox WebMercatorWorld { get; } = new(-20037508.342789244, -20037508.342789244,
                                                               20037508.342789244, 20037508.342789244, 3857);

    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
    /// <summary>
    /// Zero width or height still counts as valid, so a single-point box passes.
    /// </summary>
    public bool IsValid => MaxX >= MinX && MaxY >= MinY;

    public override string ToString() => $"[{MinX},{MinY},{MaxX},{MaxY}] EPSG:{Srid}";
}
