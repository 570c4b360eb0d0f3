using System.Security.Claims;
using MapSystem.Core.Catalog;
using Microsoft.AspNetCore.Http;

namespace MapSystem.Ogc;

/// <summary>
/// Workspace-scoped authorisation: site admins manage everything; otherwise the caller's role IN THAT WORKSPACE
/// (as reported by the workspace's RoleOf) decides who can manage or just view it.
/// So one user can be an Editor in one workspace and have no access to another.
/// </summary>
public static class WorkspaceAccess
{
    /// <summary>Can the caller manage (create/update/delete layers and edit) this workspace?</summary>
    public static bool CanManage(ClaimsPrincipal user, ICatalog catalog, string workspaceId)
    {
        // A site-wide Admin role overrides any per-workspace role, including none.
        if (user.IsInRole("Admin")) { return true; }
        // An unknown workspace, or a caller with no name, leaves role null, and null never matches
        // below, so the answer is no.
        var role = catalog.GetWorkspace(workspaceId)?.RoleOf(user.Identity?.Name);
        // Only workspace roles Admin and Editor may manage, compared case-insensitively; any other
        // role can at most view.
        return string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase)
            || string.Equals(role, "Editor", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Can the caller view this workspace (it has a role in it, or they're a site admin)?</summary>
    public static bool CanView(ClaimsPrincipal user, ICatalog catalog, string workspaceId)
    {
        if (user.IsInRole("Admin")) { return true; }
        // Any non-null role grants viewing, including roles that aren't recognised for managing. A
        // missing workspace gives null, which means no access.
        return catalog.GetWorkspace(workspaceId)?.RoleOf(user.Identity?.Name) is not null;
    }

    /// <summary>403 when the caller can't manage the workspace; otherwise null.</summary>
    public static IResult? RequireManage(HttpContext ctx, ICatalog catalog, string workspaceId)
        => CanManage(ctx.User, catalog, workspaceId) ? null : Results.Forbid();
}
