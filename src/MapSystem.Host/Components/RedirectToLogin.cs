/*
 * As soon as it initializes, sends the browser to /login with a forced full page load.
 */
using Microsoft.AspNetCore.Components;

namespace MapSystem.Host.Components
{
    public class RedirectToLogin : ComponentBase
    {
        [Inject] NavigationManager Nav { get; set; } = null!;
        [Inject] Localizer L { get; set; } = null!;
        protected override void OnInitialized() => Nav.NavigateTo("/login", true);
    }
}
