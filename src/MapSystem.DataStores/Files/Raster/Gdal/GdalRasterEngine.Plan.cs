using MapSystem.Core.Domain;

namespace MapSystem.DataStores.Files.Raster.Gdal;

using OSGeo.GDAL;

/// <summary>
/// Render planı: bant seçimi, kontrast germe, NoData, alfa bandı, palet ve saydam renk.
/// </summary>
public sealed partial class GdalRasterEngine
{
    private static RenderPlan BuildPlan(Dataset src, RasterSettings? options)
    {
        int count = src.RasterCount;
        Band first = src.GetRasterBand(1);

        int alphaBand = 0;
        for (int i = 1; i <= count && alphaBand == 0; i++)
            if (src.GetRasterBand(i).GetRasterColorInterpretation() == ColorInterp.GCI_AlphaBand)
                alphaBand = i;

        // A NoData value set on the layer overrides the one the file declares.
        double noData;
        bool hasNoData = options?.NoDataValue is not null;
        if (hasNoData)
            noData = options!.NoDataValue!.Value;
        else
        {
            first.GetNoDataValue(out noData, out int has);
            hasNoData = has != 0;
        }
        bool hasTc = TryParseColor(options?.TransparentColor, out byte tcR, out byte tcG, out byte tcB);

        // Palette: one LUT entry (r,g,b,a) per colour table entry.
        if (first.GetRasterColorInterpretation() == ColorInterp.GCI_PaletteIndex && first.GetRasterColorTable() is { } table && table.GetCount() > 0)
        {
            int n = table.GetCount();
            var lut = new byte[n * 4];
            for (int i = 0; i < n; i++)
            {
                var e = table.GetColorEntry(i);
                lut[i * 4] = (byte)e.c1; lut[i * 4 + 1] = (byte)e.c2; lut[i * 4 + 2] = (byte)e.c3; lut[i * 4 + 3] = (byte)e.c4;
            }
            return new RenderPlan(RenderMode.Palette, new[] { 1 }, new[] { 0d }, new[] { 1d }, hasNoData, noData,
                alphaBand, lut, n, hasTc, tcR, tcG, tcB);
        }

        // Bands chosen on the layer, else the first three data bands, else the first as grey.
        int dataBands = count - (alphaBand > 0 ? 1 : 0);
        int[] bands = options is { BandRed: int r, BandGreen: int g, BandBlue: int b } ? new[] { r, g, b }
                    : dataBands >= 3 ? new[] { 1, 2, 3 } : new[] { 1 };

        // Contrast: None keeps values as they are; Manual uses the layer's range (statistics when it
        // is incomplete); Auto stretches the statistics range of non-byte bands only.
        var contrast = options?.Contrast ?? RasterContrast.Auto;
        var min = new double[bands.Length];
        var scale = new double[bands.Length];
        for (int k = 0; k < bands.Length; k++)
        {
            Band band = src.GetRasterBand(bands[k]);
            double lo = 0, hi = 255;
            if (contrast == RasterContrast.Manual && options!.StretchMin is double smin && options.StretchMax is double smax)
            { lo = smin; hi = smax; }
            else if (contrast == RasterContrast.Manual || (contrast == RasterContrast.Auto && band.DataType != DataType.GDT_Byte))
                TryStats(band, out lo, out hi);
            min[k] = lo;
            scale[k] = hi > lo ? 255d / (hi - lo) : 1d;
        }
        return new RenderPlan(bands.Length == 3 ? RenderMode.Rgb : RenderMode.Gray, bands, min, scale, hasNoData, noData,
            alphaBand, Array.Empty<byte>(), 0, hasTc, tcR, tcG, tcB);
    }
}
