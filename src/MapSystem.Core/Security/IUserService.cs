using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MapSystem.Core.Security;

/// <summary>
/// Backend user store.
/// </summary>
public interface IUserService
{
    /// <summary>Returns the matching user when the credentials are valid, otherwise <c>null</c>.</summary>
    Task<AppUser?> ValidateAsync(string username, string password, CancellationToken ct = default);

    /// <summary>
    /// Lists every user in the store; the interface sets no order or paging, so callers must not
    /// rely on either.
    /// </summary>
    Task<IReadOnlyList<AppUser>> ListAsync(CancellationToken ct = default);

    /// <summary>Create-or-update a member with the given password and role.</summary>
    Task UpsertAsync(string username, string password, string role, CancellationToken ct = default);

    /// <summary>
    /// Removes the user with the given name.
    /// </summary>
    Task DeleteAsync(string username, CancellationToken ct = default);
}
