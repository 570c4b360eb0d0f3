using Microsoft.AspNetCore.DataProtection;

namespace MapSystem.Core.Catalog;

/// <summary>
/// Protects catalog secrets (data-store connection strings) with the host's Data-Protection key
/// ring, so the catalog files never hold them in plain text.
/// </summary>
public sealed class DataProtectionSecretProtector : ISecretProtector
{
    private readonly IDataProtector _protector;

    /// <summary>Creates the protector from the host's key ring.</summary>
    public DataProtectionSecretProtector(IDataProtectionProvider provider) =>
        _protector = provider.CreateProtector("MapSystem.Catalog.Secrets");

    /// <summary>An empty secret stays empty; anything else is encrypted.</summary>
    public string Protect(string plaintext) => string.IsNullOrEmpty(plaintext) ? plaintext : _protector.Protect(plaintext);

    /// <summary>Throws when the key ring cannot decrypt the blob.</summary>
    public string Unprotect(string ciphertext) => string.IsNullOrEmpty(ciphertext) ? ciphertext : _protector.Unprotect(ciphertext);
}
