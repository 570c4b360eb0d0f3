namespace MapSystem.DataStores.Projection;

/// <summary>
/// A coordinate reference system entry with bounds metadata.
/// </summary>
/// <param name="Geographic">True for a lon/lat CRS, false for a projected CRS.</param>
/// <param name="West">WGS84 bounding box in degrees (West, South, East, North). All zero when the database did not provide the extent.</param>
public readonly record struct CrsEntry(
    int Epsg,
    string Name,
    bool Geographic = false,
    double West = 0,
    double South = 0,
    double East = 0,
    double North = 0)
{
    /// <summary>Display label: "EPSG:XXXXX — Name".</summary>
    public string Label => $"EPSG:{Epsg} — {Name}";

    /// <summary>Whether or not this entry has meaningful area bounds.</summary>
    public bool HasArea => East > West && North > South;
}
