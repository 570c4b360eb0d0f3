/*
 * Renders the application shell: a sidebar with the brand and NavMenu, a top bar with a mobile
 * menu toggle, a search box, language links, a theme toggle and a sign-in-dependent user area, and
 * a main region that holds the routed Body. Two flags control the mobile drawer and the user
 * dropdown. A handler subscribed in OnInitialized and removed in Dispose closes both whenever the
 * location changes. The theme lives in _theme: after the first interactive render it is read from
 * browser localStorage and applied through the JS function msSetTheme, and toggling it writes the
 * new value back.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MapSystem.Host.Components.Layout
{
    public class MainLayout : LayoutComponentBase, IDisposable
    {
        [Inject] NavigationManager Nav { get; set; } = null!;
        [Inject] IJSRuntime JS { get; set; } = null!;
        [Inject] Localizer L { get; set; } = null!;

        /// <summary>
        /// True while the mobile drawer is open: the hamburger button toggles it, and a backdrop
        /// click or a navigation clears it.
        /// </summary>
        private bool _navOpen;
        private bool _userMenuOpen;
        /// <summary>
        /// Only ever "light" or "dark". It starts as "light", so any render before
        /// OnAfterRenderAsync restores a saved value shows the light theme.
        /// </summary>
        private string _theme = "light";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "ms-shell");
            // The theme is exposed on the shell root so stylesheets can switch on it.
            builder.AddAttribute(2, "data-theme", _theme);

            builder.OpenElement(3, "aside");
            builder.AddAttribute(4, "class", "ms-sidebar " + (_navOpen ? "open" : ""));
            builder.AddMarkupContent(5, "<div class=\"ms-brand\"><img class=\"ms-brand-logo\" src=\"logo.svg\" alt=\"MapSystem\" width=\"28\" height=\"28\">\n            <span class=\"ms-brand-name\">MapSystem</span></div>\n        ");
            builder.OpenComponent<NavMenu>(6);
            builder.CloseComponent();
            builder.CloseElement();

            // The backdrop exists only while the drawer is open. Because the callback is created
            // with this component as receiver, Blazor re-renders after the click without an
            // explicit StateHasChanged.
            if (_navOpen)
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "ms-drawer-backdrop");
                builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _navOpen = false; }));
                builder.CloseElement();
            }

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "ms-main");

            builder.OpenElement(12, "header");
            builder.AddAttribute(13, "class", "ms-topbar");

            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "class", "ms-icon-btn ms-only-mobile");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNav));
            builder.AddAttribute(17, "aria-label", L["Menü"]);
            // Blazor needs an explicit string here, so the flag is written as "true" or "false"
            // for screen readers.
            builder.AddAttribute(18, "aria-expanded", _navOpen ? "true" : "false");
            builder.AddMarkupContent(19, "☰");
            builder.CloseElement();
            builder.AddMarkupContent(20, "\n\n            ");

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "ms-topbar-actions");

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "ms-search");
            builder.OpenElement(25, "input");
            builder.AddAttribute(26, "type", "search");
            builder.AddAttribute(27, "placeholder", L["Katman, kaynak, servis ara…"]);
            builder.AddAttribute(28, "aria-label", L["Ara"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n\n                ");

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "ms-lang");
            builder.OpenElement(32, "a");
            // Each language link goes to set-culture and carries the current page as redirect, so
            // switching language returns the user to the same place.
            builder.AddAttribute(33, "href", CultureHref("tr"));
            builder.AddAttribute(34, "title", L["Türkçe"]);
            builder.AddAttribute(35, "lang", "tr");
            // Blazor omits an attribute whose value is null, so only the link for the active
            // language carries aria-current.
            builder.AddAttribute(36, "aria-current", Localizer.IsEnglish ? null : "true");
            builder.AddContent(37, "TR");
            builder.CloseElement();
            builder.AddMarkupContent(38, "\n                    ");
            builder.AddMarkupContent(39, "<span>·</span>\n                    ");
            builder.OpenElement(40, "a");
            builder.AddAttribute(41, "href", CultureHref("en"));
            builder.AddAttribute(42, "title", "English");
            builder.AddAttribute(43, "lang", "en");
            builder.AddAttribute(44, "aria-current", Localizer.IsEnglish ? "true" : null);
            builder.AddContent(45, "EN");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(46, "\n\n                ");

            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "class", "ms-icon-btn");
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleThemeAsync));
            builder.AddAttribute(50, "title", L["Açık/koyu tema"]);
            builder.AddAttribute(51, "aria-label", L["Tema"]);
            // Shows a moon while dark and a sun otherwise, so the icon reflects the current state.
            builder.AddContent(52, _theme == "dark" ? "☾" : "☀");
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n\n                ");

            // AuthorizeView chooses the Authorized or NotAuthorized fragment from the cascaded
            // authentication state, which Routes supplies through CascadingAuthenticationState.
            builder.OpenComponent<AuthorizeView>(54);
            builder.AddAttribute(55, "Authorized", (RenderFragment<AuthenticationState>)(context => menu =>
            {
                menu.OpenElement(56, "div");
                menu.AddAttribute(57, "class", "ms-user-menu");

                menu.OpenElement(58, "button");
                menu.AddAttribute(59, "class", "ms-user");
                menu.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleUserMenu));
                // Identity.Name may be null; the title attribute is then left out.
                menu.AddAttribute(61, "title", context.User.Identity?.Name);
                menu.OpenElement(62, "div");
                menu.AddAttribute(63, "class", "ms-avatar");
                menu.AddContent(64, Initial(context.User.Identity?.Name));
                menu.CloseElement();
                menu.AddMarkupContent(65, "\n                                ");
                menu.OpenElement(66, "div");
                menu.AddAttribute(67, "class", "ms-user-meta");
                menu.OpenElement(68, "span");
                menu.AddAttribute(69, "class", "ms-user-name");
                menu.AddContent(70, context.User.Identity?.Name);
                menu.CloseElement();
                menu.AddMarkupContent(71, "\n                                    ");
                menu.OpenElement(72, "span");
                menu.AddAttribute(73, "class", "ms-label");
                menu.AddContent(74, Role(context));
                menu.CloseElement();
                menu.CloseElement();
                menu.AddMarkupContent(75, "\n                                ");
                menu.OpenElement(76, "span");
                menu.AddAttribute(77, "class", "ms-user-caret");
                menu.AddContent(78, _userMenuOpen ? "▴" : "▾");
                menu.CloseElement();
                menu.CloseElement();

                // The dropdown is rendered only while open. Sign-out is a real POST form to
                // /api/auth/logout, so it leaves the page instead of navigating on the client.
                if (_userMenuOpen)
                {
                    menu.OpenElement(79, "div");
                    menu.AddAttribute(80, "class", "ms-user-dropdown");
                    menu.OpenElement(81, "form");
                    menu.AddAttribute(82, "method", "post");
                    menu.AddAttribute(83, "action", "/api/auth/logout");
                    menu.OpenElement(84, "button");
                    menu.AddAttribute(85, "class", "ms-dropdown-item");
                    menu.AddAttribute(86, "type", "submit");
                    menu.AddContent(87, L["Çıkış"]);
                    menu.CloseElement();
                    menu.CloseElement();
                    menu.CloseElement();
                }

                // Closes the ms-user-menu wrapper opened at the start of this fragment.
                menu.CloseElement();
            }));
            builder.AddAttribute(88, "NotAuthorized", (RenderFragment<AuthenticationState>)(_ => login =>
            {
                login.OpenElement(89, "a");
                login.AddAttribute(90, "class", "ms-btn ms-btn-sm");
                login.AddAttribute(91, "href", "/login");
                login.AddContent(92, L["Giriş"]);
                login.CloseElement();
            }));
            builder.CloseComponent();

            // These two closes end ms-topbar-actions and then the header.
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(93, "\n\n        ");

            builder.OpenElement(94, "main");
            builder.AddAttribute(95, "class", "ms-content");
            builder.AddContent(96, Body);
            builder.CloseElement();

            // These closes end ms-main and then the outer ms-shell, in that order.
            builder.CloseElement();
            builder.CloseElement();
        }

        void ToggleNav() => _navOpen = !_navOpen;

        protected override void OnInitialized()
        {
            // Must be paired with the unsubscribe in Dispose, or the NavigationManager would keep
            // calling into a layout that is gone.
            Nav.LocationChanged += OnLocationChanged;
        }

        void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            // Returns early when nothing is open, which avoids a re-render on every navigation.
            if (!_navOpen && !_userMenuOpen) return;
            _navOpen = false;
            _userMenuOpen = false;
            // The event can be raised outside the renderer's context, so StateHasChanged is
            // marshalled through InvokeAsync. The returned task is discarded.
            _ = InvokeAsync(StateHasChanged);
        }

        public void Dispose()
        {
            Nav.LocationChanged -= OnLocationChanged;
        }

        private void ToggleUserMenu() => _userMenuOpen = !_userMenuOpen;

        private string CultureHref(string culture)
        {
            var redirect = "/" + Nav.ToBaseRelativePath(Nav.Uri);
            return $"set-culture?culture={culture}&redirect={redirect}";
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // JS interop is only usable once the component has rendered interactively, so the
            // saved theme is loaded once, on the first render.
            if (!firstRender) return;
            // If localStorage or msSetTheme throws a JSException, the error is swallowed and the
            // in-memory theme stays as it is.
            try
            {
                var saved = await JS.InvokeAsync<string?>("localStorage.getItem", "ms-theme");
                // Only "dark" or "light" are accepted. Null or any other stored value is ignored,
                // and an unchanged value avoids an extra render.
                if (saved is "dark" or "light" && saved != _theme)
                {
                    _theme = saved;
                    // A change made in OnAfterRenderAsync does not trigger a render by itself, so
                    // one is requested here.
                    StateHasChanged();
                }
                // Runs even when nothing was restored, so the page is always told the theme in
                // effect.
                await JS.InvokeVoidAsync("msSetTheme", _theme);
            }
            catch (JSException)
            {
            }
        }

        private async Task ToggleThemeAsync()
        {
            // The flag flips before the JS calls, so the re-render after the click shows the new
            // icon even if storage fails.
            _theme = _theme == "light" ? "dark" : "light";
            try
            {
                // Persists the choice first so the next first render restores it, then applies it.
                await JS.InvokeVoidAsync("localStorage.setItem", "ms-theme", _theme);
                await JS.InvokeVoidAsync("msSetTheme", _theme);
            }
            catch (JSException)
            {
            }
        }

        /// <summary>
        /// For example "alice" gives "A", and a null or empty name gives "?".
        /// </summary>
        private static string Initial(string? name) =>
            string.IsNullOrEmpty(name) ? "?" : char.ToUpperInvariant(name[0]).ToString();

        /// <summary>
        /// Uses the first role claim found, or an empty string when the user has none.
        /// </summary>
        private static string Role(AuthenticationState ctx) =>
            ctx.User.FindFirst(ClaimTypes.Role)?.Value ?? "";
    }
}
