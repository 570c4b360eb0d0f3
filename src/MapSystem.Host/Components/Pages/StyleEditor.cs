/*
 * Redirects admins and editors from a workspace layer to the style designer for that layer's
 * default style, creating and linking a minimal style first when the layer has none.
 * OnInitializedAsync does the lookup, writes and navigation. BuildRenderTree only shows a title
 * plus either the error set during initialization or a redirecting notice. A missing workspace or
 * layer stops the flow before any write.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;

namespace MapSystem.Host.Components.Pages;

/// <summary>
/// Bir katmanın varsayılan stilini açar (yoksa güvenli minimal bir stil
/// oluşturur) ve stil tasarımcıya yönlendirir:
/// <c>styles/style/{ws}/{id}?layer={katman}</c>.
/// </summary>
[Authorize(Roles = "Admin,Editor")]
[Route("/styles/edit/{Ws}/{Layer}")]
public class StyleEditor : ComponentBase
{
    /// <summary>
    /// Set only when the workspace or layer lookup fails; while non-null the render shows the error
    /// branch with a link back to the style list.
    /// </summary>
    private string? _error;

    /// <summary>Yeni stil için varsayılan tanım.</summary>
    private const string DefaultDoc =
        "{\"fill\":{\"color\":\"#0052cc\",\"opacity\":0.35},"
        + "\"line\":{\"color\":\"#0052cc\",\"width\":1.5},"
        + "\"point\":{\"color\":\"#0052cc\",\"radius\":3}}";

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ICatalogWriter Writer { get; set; } = null!;
    [Inject] private ICatalog Catalog { get; set; } = null!;
    [Inject] private Localizer L { get; set; } = null!;
    [Parameter] public string Ws { get; set; } = "";
    [Parameter] public string Layer { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h1");
        builder.AddAttribute(1, "class", "ms-page-title");
        builder.AddContent(2, L["Stil Tasarımcısı"]);
        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "ms-empty");
            builder.AddContent(5, _error);
            builder.AddMarkupContent(6, "\n        ");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "style", "margin-top:10px");
            builder.OpenElement(9, "a");
            builder.AddAttribute(10, "class", "ms-btn");
            builder.AddAttribute(11, "href", "styles");
            builder.AddContent(12, L["Stiller"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "ms-empty");
        builder.AddContent(15, L["Stil tasarımcısına yönlendiriliyor…"]);
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        var ws = Catalog.GetWorkspace(Ws);
        var layer = ws?.FindLayer(Layer);
        if (ws is null || layer is null)
        {
            _error = $"{L["Katman bulunamadı:"]} {Ws} / {Layer}";
            return;
        }

        var styleId = layer.DefaultStyleId;
        // A default style id counts only if that style still exists in the workspace; an empty or
        // dangling id falls through to creating a new style.
        if (!string.IsNullOrEmpty(styleId) && ws.FindStyle(styleId) is not null)
        {
            // replace: true swaps the history entry, so going back skips this redirect page.
            Nav.NavigateTo($"styles/style/{Ws}/{styleId}?layer={Layer}", forceLoad: false, replace: true);
            return;
        }

        // Yok → minimal stil oluştur, katmana bağla, ardından açıp tasarla.
        var baseId = Slug(Layer + "-style");
        var newId = baseId;
        // Suffixes are always appended to baseId, so collisions try "roads-a-style-2", then
        // "roads-a-style-3", and so on until an id is free.
        for (var n = 2; ws.FindStyle(newId) is not null; n++) newId = $"{baseId}-{n}";
        await Writer.UpsertStyleAsync(Ws, new StyleConfig
        {
            Id = newId,
            Title = new LocalizedText { ["tr"] = layer.Title.Resolve("tr", "tr") is { Length: > 0 } t ? t : Layer },
            Definition = DefaultDoc,
            UpdatedUtc = DateTimeOffset.UtcNow,
        });
        // The style is written before the layer is updated, so if the style write throws, the
        // layer is never saved pointing at it.
        layer.DefaultStyleId = newId;
        // The Contains check prevents listing the same style id twice.
        if (!layer.StyleIds.Contains(newId)) layer.StyleIds.Add(newId);
        layer.UpdatedUtc = DateTimeOffset.UtcNow;
        await Writer.UpsertLayerAsync(Ws, layer);
        Nav.NavigateTo($"styles/style/{Ws}/{newId}?layer={Layer}", forceLoad: false, replace: true);
    }

    /// <summary>
    /// Every non-letter, non-digit character becomes '-', and only leading and trailing dashes are
    /// trimmed, so "a  b" yields "a--b" and a symbol-only layer name gives baseId "style".
    /// </summary>
    private static string Slug(string s) =>
        new string(((s ?? "").Trim()).Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray()).Trim('-');
}
