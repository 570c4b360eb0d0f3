/*
 * Root routing tree. It wraps the Router in CascadingAuthenticationState so that
 * AuthorizeRouteView and AuthorizeView below it receive the sign-in state. Matched routes render
 * through AuthorizeRouteView with MainLayout as the default layout, and users without access get
 * RedirectToLogin. FocusOnNavigate moves focus to the page's first h1 after each navigation.
 * Unmatched URLs show a localized not-found message inside MainLayout.
 */
using MapSystem.Host.Components.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace MapSystem.Host.Components
{
    public class Routes : ComponentBase
    {
        [Microsoft.AspNetCore.Components.Inject]
        Localizer L { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CascadingAuthenticationState>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(router =>
            {
                router.OpenComponent<Router>(2);
                // Routable components are discovered by scanning the assembly that contains App.
                router.AddComponentParameter(3, "AppAssembly", typeof(App).Assembly);
                router.AddAttribute(4, "Found", (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)(routeData => found =>
                {
                    found.OpenComponent<AuthorizeRouteView>(5);
                    found.AddComponentParameter(6, "RouteData", routeData);
                    found.AddComponentParameter(7, "DefaultLayout", typeof(MainLayout));
                    // This applies when a matched page requires authorization the current user
                    // lacks. RedirectToLogin then forces a full load of /login.
                    found.AddAttribute(8, "NotAuthorized", (RenderFragment<AuthenticationState>)(_ => denied =>
                    {
                        denied.OpenComponent<RedirectToLogin>(9);
                        denied.CloseComponent();
                    }));
                    found.CloseComponent();
                    found.AddMarkupContent(10, "\n            ");
                    found.OpenComponent<FocusOnNavigate>(11);
                    found.AddComponentParameter(12, "RouteData", routeData);
                    found.AddComponentParameter(13, "Selector", "h1");
                    found.CloseComponent();
                }));
                router.AddAttribute(14, "NotFound", (RenderFragment)(missing =>
                {
                    // No route data exists for an unknown URL, so LayoutView applies MainLayout
                    // explicitly to keep the shell around the message.
                    missing.OpenComponent<LayoutView>(15);
                    missing.AddComponentParameter(16, "Layout", typeof(MainLayout));
                    missing.AddAttribute(17, "ChildContent", (RenderFragment)(content =>
                    {
                        content.OpenElement(18, "div");
                        content.AddAttribute(19, "class", "ms-empty");
                        content.AddContent(20, L["Sayfa bulunamadı."]);
                        content.CloseElement();
                    }));
                    missing.CloseComponent();
                }));
                router.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
