using MapSystem.Core.Domain;

namespace MapSystem.Core.Catalog;

/// <summary>
/// Source of truth for the catalog (JSON files on the data directory mount).
/// </summary>
public interface ICatalogStore
{
    /// <summary>
    /// One catalogue file that was present but could not be loaded. Surfaced so
    /// the health endpoint can report it instead of serving a silently
    /// incomplete catalogue, and so the file is never regenerated blank on top
    /// of the preserved evidence.
    /// </summary>
    IReadOnlyList<CatalogLoadProblem> Problems => [];
    /// <summary>
    /// Implementations may return only the files that loaded; the ones that failed are listed in
    /// Problems.
    /// </summary>
    Task<IReadOnlyList<Workspace>> LoadAllAsync(CancellationToken ct = default);
    /// <summary>
    /// FileCatalogStore throws CatalogSchemaTooNewException when the stored file has a newer schema
    /// than this build.
    /// </summary>
    Task SaveWorkspaceAsync(Workspace workspace, CancellationToken ct = default);
    /// <summary>
    /// Expected to succeed whether or not the workspace exists.
    /// </summary>
    Task DeleteWorkspaceAsync(string workspaceId, CancellationToken ct = default);
}

/// <summary>
/// An uncaught encryption failure must not become the service's error surface:
/// if the Data-Protection key ring cannot unprotect a stored secret, drivers
/// would otherwise receive "Specified decryption key is not available" as the
/// connection string, leaking an internal key-name. Callers are expected to
/// catch this and report a service-level configuration error instead.
/// </summary>
public interface ISecretProtector
{
    /// <summary>
    /// Whatever Protect returns is written to disk verbatim as the stored secret.
    /// </summary>
    string Protect(string plaintext);
    string Unprotect(string ciphertext);
}

/// <summary>
/// Test/no-crypto fallback. Secrets round-trip verbatim; only for in-memory
/// dev setups, never wired for a store-backed host.
/// </summary>
public sealed class NoOpSecretProtector : ISecretProtector
{
    /// <summary>
    /// Secrets are written in plain text with this protector.
    /// </summary>
    public string Protect(string plaintext) => plaintext;
    public string Unprotect(string ciphertext) => ciphertext;
}
