/*
 * Converts between SLD and style JSON, binding JSON output to a source and layer.
 */
namespace MapSystem.Styles
{
    public interface IStyleConverter
    {
        string SldToStyleJson(string sld, string sourceName, string sourceLayer);
        string StyleJsonToSld(string styleJson);
    }
}
