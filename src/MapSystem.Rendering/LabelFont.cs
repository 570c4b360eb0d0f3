using SkiaSharp;

namespace MapSystem.Rendering;

/// <summary>
/// The label typeface for every text surface, bundled as an embedded resource so every host draws labels
/// with the same glyphs instead of falling back to whatever fonts it has installed.
/// </summary>
public static class LabelFont
{
    /// <summary>Lazy: loads once on first use. SKTypeface.Default is the last-resort fallback.</summary>
    private static readonly Lazy<SKTypeface> _typeface = new(Load);

    public static SKTypeface Typeface => _typeface.Value;

    /// <summary>
    /// Any failure to read or parse the embedded font yields SKTypeface.Default, so callers always
    /// get a usable typeface and never see an exception.
    /// </summary>
    private static SKTypeface Load()
    {
        try
        {
            using Stream? s = typeof(LabelFont).Assembly.GetManifestResourceStream("MapSystem.Rendering.Fonts.HankenGrotesk-Medium.ttf");
            if (s is not null)
            {
                using SKData data = SKData.Create(s)!;
                SKTypeface? tf = SKTypeface.FromData(data);
                // FromData returns null for data it cannot parse as a font; that case also falls
                // back to the default.
                if (tf is not null) return tf;
            }
        }
        catch { /* fall through to the host default */ }
        return SKTypeface.Default;
    }
}
