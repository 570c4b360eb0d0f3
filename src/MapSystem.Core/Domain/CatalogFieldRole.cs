using System.Text.Json;

namespace MapSystem.Core.Domain;

/// <summary>
/// Tags a metadata field with the role it plays in a catalogue record.
/// </summary>
public enum CatalogFieldRole
{
    Title,
    Abstract,
    Subject,
    Creator,     // data provider / institution
    Publisher,
    Identifier   // resource id, access id, language, metadata link...
}
