using System.Globalization;

namespace MapSystem.Core.Text;

/// <summary>Picks the Turkish or English form of a message by the current UI culture.</summary>
public static class UiText
{
    /// <summary>Returns <paramref name="tr"/> under a Turkish UI culture, otherwise <paramref name="en"/>.</summary>
    public static string T(string tr, string en) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr" ? tr : en;
}
