/*
 * Renders the sidebar navigation as one NavLink per entry of a fixed table, each showing an icon
 * and a label passed through L. The loop gives every entry its own render region, and the empty
 * href is treated as the home link.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace MapSystem.Host.Components.Layout
{
    public class NavMenu : ComponentBase
    {
        [Microsoft.AspNetCore.Components.Inject]
        Localizer L { get; set; } = null!;

        /// <summary>
        /// Hrefs are relative. Label is the key handed to L, and Icon is inserted into markup as
        /// is.
        /// </summary>
        private static readonly (string Href, string Icon, string Label)[] Items =
        {
            ("", "▦", "Genel Bakış"),
            ("map", "◍", "Harita"),
            ("map3d", "◈", "Harita (3D)"),
            ("workspaces", "▣", "Çalışma Alanları"),
            ("layers", "▤", "Kaynaklar & Katmanlar"),
            ("styles", "◇", "Stiller"),
            ("services", "⇄", "Servisler"),
            ("catalog-services", "☰", "Katalog Servisleri"),
            ("tile-cache", "▩", "Tile Önbelleği"),
            ("processes", "↯", "Süreçler"),
            ("api-docs", "✎", "API Dokümanları"),
            ("cluster", "◫", "Cluster & Node'lar"),
            ("performance", "◰", "Performans"),
            ("settings", "⚙", "Ayarlar & Güvenlik"),
        };

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "nav");
            builder.AddAttribute(1, "class", "ms-nav");
            for (var i = 0; i < Items.Length; i++)
            {
                var item = Items[i];
                // Each iteration opens its own region, so the fixed sequence numbers used inside
                // the loop can repeat from item to item without confusing the diff.
                builder.OpenRegion(2);
                // The whitespace goes only between items, never before the first.
                if (i > 0) builder.AddMarkupContent(0, "\n    ");
                builder.OpenComponent<NavLink>(1);
                builder.AddComponentParameter(2, "class", "ms-nav-item");
                builder.AddComponentParameter(3, "href", item.Href);
                // NavLink matches by prefix by default, and an empty href would prefix-match every
                // page, so the home entry requires an exact match.
                if (item.Href.Length == 0) builder.AddComponentParameter(4, "Match", NavLinkMatch.All);
                builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddMarkupContent(0, "<span class=\"ms-nav-ico\">" + item.Icon + "</span> ");
                    content.AddContent(1, L[item.Label]);
                }));
                builder.CloseComponent();
                builder.CloseRegion();
            }
            builder.CloseElement();
        }
    }
}
