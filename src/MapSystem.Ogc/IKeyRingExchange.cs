using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.Extensions.Options;

namespace MapSystem.Ogc;

/// <summary>Hands the data-protection key ring between cluster nodes, so cookies signed on one node read on another.</summary>
public interface IKeyRingExchange
{
    /// <summary>Every key-ring element, as XML text.</summary>
    string[] Export();

    /// <summary>Stores the elements this node does not hold yet (matched by key id).</summary>
    void Import(string[] elements);
}

/// <summary><see cref="IKeyRingExchange"/> over the key repository that data protection is configured with.</summary>
public sealed class KeyRingExchange : IKeyRingExchange
{
    private readonly IOptions<KeyManagementOptions> _options;

    /// <summary>Uses the key repository set in the key-management options.</summary>
    public KeyRingExchange(IOptions<KeyManagementOptions> options) => _options = options;

    /// <inheritdoc />
    public string[] Export() =>
        _options.Value.XmlRepository!.GetAllElements().Select(e => e.ToString(SaveOptions.DisableFormatting)).ToArray();

    /// <inheritdoc />
    public void Import(string[] elements)
    {
        var repository = _options.Value.XmlRepository!;
        var known = repository.GetAllElements().Select(e => (string?)e.Attribute("id")).ToHashSet();
        foreach (var text in elements)
        {
            var element = XElement.Parse(text);
            var id = (string?)element.Attribute("id");
            if (known.Add(id)) repository.StoreElement(element, "key-" + id);
        }
    }
}
