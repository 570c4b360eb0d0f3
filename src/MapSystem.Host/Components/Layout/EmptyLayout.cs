/*
 * Layout that writes the routed page's Body straight into the output, with no shell, navigation or
 * other markup around it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MapSystem.Host.Components.Layout
{
    public class EmptyLayout : LayoutComponentBase
    {
        [Microsoft.AspNetCore.Components.Inject]
        Localizer L { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, Body);
    }
}
