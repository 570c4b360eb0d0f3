/*
 * Renders a StyleConfig either as style JSON for a given source and layer, or as SLD.
 */
using MapSystem.Core.Domain;

namespace MapSystem.Styles
{
    public interface IStyleService
    {
        string GetStyleJson(StyleConfig style, string sourceName, string sourceLayer);
        string GetSld(StyleConfig style);
    }
}
