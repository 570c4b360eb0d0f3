using System.Globalization;

namespace MapSystem.Core.Domain;

/// <summary>Per-layer raster reading and display settings.</summary>
public sealed class RasterSettings
{
    /// <summary>EPSG code used when the file declares no coordinate system.</summary>
    public int? DeclaredEpsg { get; set; }

    /// <summary>Pixel value drawn transparent.</summary>
    public double? NoDataValue { get; set; }

    /// <summary>CSS colour drawn transparent.</summary>
    public string? TransparentColor { get; set; }

    /// <summary>Resampling used when the image is scaled.</summary>
    public RasterResampling Resampling { get; set; } = RasterResampling.Bilinear;

    /// <summary>Contrast stretch mode.</summary>
    public RasterContrast Contrast { get; set; } = RasterContrast.Auto;

    /// <summary>Lower bound of a manual stretch.</summary>
    public double? StretchMin { get; set; }

    /// <summary>Upper bound of a manual stretch.</summary>
    public double? StretchMax { get; set; }

    /// <summary>Band shown as red (1-based).</summary>
    public int? BandRed { get; set; }

    /// <summary>Band shown as green (1-based).</summary>
    public int? BandGreen { get; set; }

    /// <summary>Band shown as blue (1-based).</summary>
    public int? BandBlue { get; set; }

    /// <summary>Text that changes whenever a setting that alters the rendered pixels changes; used in cache keys.</summary>
    public string Signature() => string.Join('|',
        DeclaredEpsg?.ToString(CultureInfo.InvariantCulture), NoDataValue?.ToString("R", CultureInfo.InvariantCulture),
        TransparentColor, Resampling, Contrast,
        StretchMin?.ToString("R", CultureInfo.InvariantCulture), StretchMax?.ToString("R", CultureInfo.InvariantCulture),
        BandRed?.ToString(CultureInfo.InvariantCulture), BandGreen?.ToString(CultureInfo.InvariantCulture),
        BandBlue?.ToString(CultureInfo.InvariantCulture));
}

/// <summary>Per-layer vector query, dimension and overview settings.</summary>
public sealed class VectorSettings
{
    /// <summary>EPSG code used when the source declares no coordinate system.</summary>
    public int? DeclaredEpsg { get; set; }

    /// <summary>Most features read for one request.</summary>
    public int? MaxFeatures { get; set; }

    /// <summary>Smallest zoom from which attributes are sent with the features.</summary>
    public int? AttributeMinZoom { get; set; }

    /// <summary>Attribute predicate applied to every query of the layer.</summary>
    public string? AttributeFilter { get; set; }

    /// <summary>Column that holds the time dimension.</summary>
    public string? TimeColumn { get; set; }

    /// <summary>Time value used when a request names none.</summary>
    public string? TimeDefault { get; set; }

    /// <summary>Column that holds the elevation dimension.</summary>
    public string? ElevationColumn { get; set; }

    /// <summary>Elevation value used when a request names none.</summary>
    public string? ElevationDefault { get; set; }

    /// <summary>Overview mode; null means automatic.</summary>
    public OverviewMode? OverviewMode { get; set; }

    /// <summary>Overview lifetime in seconds; null uses the system default.</summary>
    public int? OverviewTtlSeconds { get; set; }

    /// <summary>Smallest zoom served from the overview.</summary>
    public int? OverviewMinZoom { get; set; }

    /// <summary>Largest zoom served from the overview.</summary>
    public int? OverviewMaxZoom { get; set; }
}
