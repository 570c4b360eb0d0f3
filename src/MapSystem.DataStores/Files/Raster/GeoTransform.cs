namespace MapSystem.DataStores.Files.Raster;

/// <summary>
/// Affine world-file style 6-parameter transform describing how lon/lat map onto a saved image.
/// Modeled loosely on OGR's GetGeoTransform() layout.
/// </summary>
/// <param name="A">Column pitch — horizontal world units per pixel column step.</param>
/// <param name="B">Row pitch — horizontal world units per pixel row step (0 for north-up data).</param>
/// <param name="C">World X at pixel (col=0, row=0) — the origin's horizontal coordinate.</param>
/// <param name="D">Vertical world units per pixel column step (0 for north-up data).</param>
/// <param name="E">Row pitch — vertical world units per pixel row step. Negative for north-up data because row 0 is at the top.</param>
/// <param name="F">World Y at pixel (col=0, row=0) — the origin's vertical coordinate.</param>
public readonly record struct GeoTransform(
    double A, double B, double C,
    double D, double E, double F)
{
    /// <summary>Builds a north-up transform (no rotation/skew) from origin + positive pixel size.</summary>
    public static GeoTransform NorthUp(double originX, double originY, double pixelW, double pixelH) =>
        new(pixelW, 0.0, originX, 0.0, -Math.Abs(pixelH), originY);

    /// <summary>Maps a fractional pixel (col,row) to world coordinates (lon/lat or projected easting/northing).</summary>
    public (double X, double Y) ToWorld(double col, double row) =>
        (A * col + B * row + C, D * col + E * row + F);

    /// <summary>
    /// Inverts <see cref="ToWorld"/>; returns false when the transform is singular (zero determinant).
    /// Solves the 2x2 linear system directly (Cramer's rule).
    /// </summary>
    public bool ToPixel(double x, double y, out double col, out double row)
    {
        // For example, NorthUp(100, 50, 0.5, 0.5) gives A=0.5 and E=-0.5, so det is -0.25. World
        // point (101, 49) then inverts to col 2, row 2, and ToWorld(2, 2) gives (101, 49) back.
        var det = A * E - B * D;
        // Out parameters must be assigned even on failure, so they are zeroed here. Callers must
        // rely on the false return rather than on these zeros.
        if (Math.Abs(det) < 1e-15) { col = row = 0.0; return false; }
        var dx = x - C;
        var dy = y - F;
        col = (E * dx - B * dy) / det;
        row = (-D * dx + A * dy) / det;
        return true;
    }
}
