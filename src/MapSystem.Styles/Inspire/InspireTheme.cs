namespace MapSystem.Styles.Inspire;

/// <summary>One INSPIRE data theme: its two-letter code, English name and annex (I, II or III).</summary>
/// <param name="Code">Stable two-letter theme code, e.g. "HY".</param>
/// <param name="Name">English theme name.</param>
/// <param name="Annex">INSPIRE annex the theme belongs to: "I", "II" or "III".</param>
public sealed record InspireTheme(string Code, string Name, string Annex);
