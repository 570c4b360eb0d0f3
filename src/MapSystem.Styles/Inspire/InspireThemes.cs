using System;
using System.Collections.Generic;
using System.Linq;

namespace MapSystem.Styles.Inspire
{
    /// <summary>
    /// A small, dependency-free reference list of INSPIRE annex themes, each identified by a
    /// two-letter code and its annex, so a style can carry its INSPIRE theme identifier.
    /// </summary>
    public static class InspireThemes
    {
        /// <summary>
        /// All INSPIRE annex themes: annex 1 first, then annex 2, then annex 3.
        /// </summary>
        public static IReadOnlyList<InspireTheme> All { get; } = new[]
        {
            // Annex 1 — reference themes.
            new InspireTheme("RS", "Coordinate reference systems", "I"),
            new InspireTheme("GG", "Geographical grid systems", "I"),
            new InspireTheme("GN", "Geographical names", "I"),
            new InspireTheme("AU", "Administrative units", "I"),
            new InspireTheme("AD", "Addresses", "I"),
            new InspireTheme("CP", "Cadastral parcels", "I"),
            new InspireTheme("TN", "Transport networks", "I"),
            new InspireTheme("HY", "Hydrography", "I"),
            new InspireTheme("PS", "Protected sites", "I"),

            // Annex 2 — thematic themes.
            new InspireTheme("EL", "Elevation", "II"),
            new InspireTheme("LC", "Land cover", "II"),
            new InspireTheme("OI", "Orthoimagery", "II"),
            new InspireTheme("GE", "Geology", "II"),

            // Annex 3 — thematic themes.
            new InspireTheme("SU", "Statistical units", "III"),
            new InspireTheme("BU", "Buildings", "III"),
            new InspireTheme("SO", "Soil", "III"),
            new InspireTheme("LU", "Land use", "III"),
            new InspireTheme("HH", "Human health and safety", "III"),
            new InspireTheme("US", "Utility and governmental services", "III"),
            new InspireTheme("EF", "Environmental monitoring facilities", "III"),
            new InspireTheme("PF", "Production and industrial facilities", "III"),
            new InspireTheme("AF", "Agricultural and aquaculture facilities", "III"),
            new InspireTheme("PD", "Population distribution — demography", "III"),
            new InspireTheme("AM", "Area management/restriction/regulation zones", "III"),
            new InspireTheme("NZ", "Natural risk zones", "III"),
            new InspireTheme("AC", "Atmospheric conditions", "III"),
            new InspireTheme("MF", "Meteorological geographical features", "III"),
            new InspireTheme("OF", "Oceanographic geographical features", "III"),
            new InspireTheme("SR", "Sea regions", "III"),
            new InspireTheme("BR", "Bio-geographical regions", "III"),
            new InspireTheme("HB", "Habitats and biotopes", "III"),
            new InspireTheme("SD", "Species distribution", "III"),
            new InspireTheme("ER", "Energy resources", "III"),
            new InspireTheme("MR", "Mineral resources", "III"),
        };

        /// <summary>Look up a theme by its stable two-letter code (case-insensitive); <c>null</c> if unknown.</summary>
        public static InspireTheme? Find(string code) =>
            All.FirstOrDefault(t => string.Equals(t.Code, code, StringComparison.OrdinalIgnoreCase));
    }
}
