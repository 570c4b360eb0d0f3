namespace MapSystem.Core.Security;

/// <summary>A user of the admin UI and API.</summary>
public sealed class AppUser
{
    /// <summary>Login name.</summary>
    public required string Username { get; init; }

    /// <summary>Role name, e.g. "Admin", "Editor" or "Viewer".</summary>
    public required string Role { get; init; }
}
