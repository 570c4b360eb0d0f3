using System.Collections.Concurrent;
using System.Security.Claims;
using MapSystem.Core.Security;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;

namespace MapSystem.Ogc;

/// <summary>
/// Cookie-auth endpoints for the login page and user administration. The app
/// itself is viewer-only, so sign-in lives here, separate from the API key system.
/// </summary>
public static class AuthApiEndpoints
{
    public static IEndpointRouteBuilder MapMapSystemAuthApi(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/auth").DisableAntiforgery();

        // A classic HTML <form> POST (antiforgery disabled on this group since we
        // don't render forms). Returning an IResult redirect is the reliable way to
        // navigate after a POST — location.replace()/assign() from a JS fetch was
        // being silently cancelled.
        group.MapPost("/login-form", async (HttpContext ctx, IUserService users) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var username = form["username"].ToString();
            // Per IP+username so one account can't be brute-forced and a shared
            // network's other users aren't locked out by one person's mistakes.
            var throttleKey = username + "|" + ctx.Connection.RemoteIpAddress;
            // Checked before the password is validated, so a locked key is turned away even with
            // the right password.
            if (LoginThrottle.IsLockedOut(throttleKey))
            {
                return Results.Redirect("/login?error=locked");
            }
            var user = await users.ValidateAsync(username, form["password"].ToString());
            if (user is null)
            {
                var locked = LoginThrottle.RegisterFailure(throttleKey);
                // Artificial delay on top of the lockout: every failure costs
                // the attacker real time too, not just after the threshold.
                await Task.Delay(300, ctx.RequestAborted);
                return Results.Redirect(locked ? "/login?error=locked" : "/login?error=1");
            }
            // Removes the entry, so the next failure starts a fresh window.
            LoginThrottle.Reset(throttleKey);
            var claims = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.Name, user.Username),
                new Claim(ClaimTypes.Role, user.Role),
            }, "Cookies");
            // The cookie outlives the browser session and expires 12 hours after sign-in.
            await ctx.SignInAsync("Cookies", new ClaimsPrincipal(claims), new AuthenticationProperties
            {
                IsPersistent = true,
                ExpiresUtc = DateTimeOffset.UtcNow.AddHours(12),
            });
            return Results.Redirect("/");
        }).RequireRateLimiting("auth");

        group.MapPost("/logout", async (HttpContext ctx) =>
        {
            await ctx.SignOutAsync("Cookies");
            return Results.Redirect("/login");
        });

        group.MapGet("/me", (HttpContext ctx) => Results.Json(new
        {
            authenticated = ctx.User.Identity?.IsAuthenticated ?? false,
            username = ctx.User.Identity?.Name,
            role = ctx.User.FindFirstValue(ClaimTypes.Role),
        }));

        // User management (Admin only)
        group.MapGet("/users", async (HttpContext ctx, IUserService users) =>
        {
            // Anonymous callers also fail IsInRole and get Forbid, not a challenge.
            if (!ctx.User.IsInRole("Admin")) return Results.Forbid();
            var all = await users.ListAsync();
            return Results.Json(all.Select(u => new { username = u.Username, role = u.Role }));
        });

        group.MapPost("/users", async (HttpContext ctx, IUserService users, UserDto dto) =>
        {
            if (!ctx.User.IsInRole("Admin")) return Results.Forbid();
            // Whitespace-only passwords are rejected, and the length rule counts UTF-16 chars.
            if (string.IsNullOrWhiteSpace(dto.Password) || dto.Password.Length < 6)
            {
                return Results.BadRequest("Password must be at least 6 characters.");
            }
            // Upsert means posting an existing username replaces its password and role.
            await users.UpsertAsync(dto.Username, dto.Password, dto.Role);
            return Results.Json(new { username = dto.Username, role = dto.Role });
        });

        group.MapDelete("/users/{username}", async (HttpContext ctx, IUserService users, string username) =>
        {
            if (!ctx.User.IsInRole("Admin")) return Results.Forbid();
            // Case-insensitive, so deleting your own account is refused under any casing. If the
            // caller has no name, this check never matches.
            if (string.Equals(username, ctx.User.Identity?.Name, StringComparison.OrdinalIgnoreCase))
            {
                return Results.BadRequest("You cannot delete your own account.");
            }
            await users.DeleteAsync(username);
            return Results.NoContent();
        });

        return app;
    }

    /// <summary>
    /// Per-key progressive lockout for login: after 5 consecutive failures the
    /// key can't sign in for 15 minutes. A success resets it. Entries decay
    /// after the window so old failures don't accumulate forever; a crude
    /// size cap keeps the dictionary from growing unbounded under spray.
    /// </summary>
    internal static class LoginThrottle
    {
        private static readonly TimeSpan Window = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan Lockout = TimeSpan.FromMinutes(15);
        private const int MaxFailures = 5;
        private static readonly ConcurrentDictionary<string, (int Count, DateTime WindowStart, DateTime? LockedUntil)> Entries = new();

        public static bool IsLockedOut(string key)
        {
            // An expired LockedUntil reads as unlocked, but the entry stays until the next
            // failure, a Reset or a Clear.
            return Entries.TryGetValue(key, out var e)
                && e.LockedUntil is { } until
                && until > DateTime.UtcNow;
        }

        /// <summary>Records a failed attempt; returns whether the key is now locked out.</summary>
        public static bool RegisterFailure(string key)
        {
            var now = DateTime.UtcNow;
            // Restarts the count at 1 and clears any lock once more than Window has passed since
            // the first failure of the run. Otherwise the count grows, and the attempt that brings
            // it to MaxFailures sets LockedUntil to now + Lockout. Example: failures at minutes 0,
            // 2, 4, 6 and 8 lock the key until minute 23.
            var e = Entries.AddOrUpdate(key,
                _ => (1, now, null),
                (_, cur) => now - cur.WindowStart > Window
                    ? (1, now, null)
                    : (cur.Count + 1, cur.WindowStart, cur.Count + 1 >= MaxFailures ? now + Lockout : cur.LockedUntil));
            // Past 10,000 keys every entry is dropped, which resets all counts and lockouts
            // together.
            if (Entries.Count > 10_000) Entries.Clear();
            // Compares against the `now` taken before the update, so a lock set by this same call
            // counts as active.
            return e.LockedUntil is { } until && until > now;
        }

        public static void Reset(string key) => Entries.TryRemove(key, out _);
    }

    public sealed record UserDto(string Username, string Password, string Role);
}
