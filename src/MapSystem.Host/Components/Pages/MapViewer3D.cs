/*
 * Shows a 3D map page that lists every layer the catalog serves over OGC API Features and draws
 * them through a browser-side `mapSystem3d` script module. `OnInitialized` builds one view-model
 * per layer and picks a starting centre. After the first render, `OnAfterRenderAsync` creates the
 * scene, then loads each layer one after another, re-rendering the panel as each finishes. Every
 * JS call after that passes the scene handle returned by `initScene`, and the toggle, focus and
 * dispose calls do nothing while that handle is null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MapSystem.Host.Components.Pages;

/// <summary>3D harita görüntüleyici.</summary>
/// <remarks>
/// Yayındaki veri API katmanları OGC Features uçlarından yüklenip sahneye bindirilir.
/// Panel üzerindeki "Verilere odakla" ile kamera tüm veriye uçar, katman kutusunu
/// işaretlemek o katmana uçar.
/// </remarks>
[Route("/map3d")]
public class MapViewer3D : ComponentBase, IAsyncDisposable
{
    [Inject] private ICatalog Catalog { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private Localizer L { get; set; } = null!;

    /// <summary>
    /// Set once, by `mapSystem3d.initScene`; it stays null if every attempt fails.
    /// </summary>
    private string? _handle;
    private readonly List<LayerVm> _layers = new();
    /// <summary>
    /// Starting centre as (Lon, Lat). `OnInitialized` replaces it with the middle of the first
    /// layer extent it finds.
    /// </summary>
    private (double Lon, double Lat) _center = (35d, 39d);

    private sealed class LayerVm
    {
        public required string CollectionId { get; init; }
        public required string Title { get; init; }
        /// <summary>
        /// Set after the load attempt whether it succeeded or failed. Until then the checkbox is
        /// disabled and the row shows "…" instead of a count.
        /// </summary>
        public bool Loaded { get; set; }
        public int FeatureCount { get; set; }
        public bool Visible { get; set; } = true;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ms-map-screen");
        // The element id "map3d" is the container name passed to `initScene`, so both strings must
        // stay the same.
        builder.AddMarkupContent(2, "<div id=\"map3d\" class=\"ms-map\"></div>\n\n    ");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "ms-map-panel");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "ms-map-panel-head");
        builder.AddContent(7, L["3D Katmanlar"]);
        builder.CloseElement();
        if (_layers.Count == 0)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "ms-map-panel-empty");
            builder.AddContent(10, L["Yayında katman yok."]);
            builder.CloseElement();
        }
        else
        {
            foreach (var l in _layers)
            {
                builder.OpenElement(11, "label");
                builder.AddAttribute(12, "class", "ms-layer-row");
                builder.OpenElement(13, "input");
                builder.AddAttribute(14, "type", "checkbox");
                builder.AddAttribute(15, "checked", l.Visible);
                builder.AddAttribute(16, "disabled", !l.Loaded);
                // Each row's handler captures its own `l`, so a change event updates and shows or
                // hides only that row's layer.
                builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(l, e)));
                builder.CloseElement();
                builder.AddMarkupContent(18, "\n                    ");
                builder.OpenElement(19, "span");
                builder.AddContent(20, l.Title);
                builder.AddContent(21, " ");
                builder.AddContent(22, l.Loaded ? $"({l.FeatureCount})" : "…");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "ms-map-panel-actions");
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "class", "ms-btn ms-btn-sm");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Focus));
            builder.AddContent(28, L["Verilere odakla"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        foreach (var r in Catalog.LayersWithProtocol(MapSystem.Core.Domain.ServiceProtocols.OgcApiFeatures))
        {
            _layers.Add(new LayerVm
            {
                CollectionId = $"{r.Workspace.Id}:{r.Layer.Id}",
                Title = r.Layer.Title.Resolve(Localizer.UiLang, r.Workspace.DefaultLanguage) is { Length: > 0 } t
                    ? t : r.Layer.Id
            });
            // Only changes the centre while it still holds its starting value, so the first layer
            // with an extent wins. For example, MinX 26, MaxX 45, MinY 36, MaxY 42 gives (35.5,
            // 39), and later layers leave it alone.
            if (r.Layer.Extent is { } e && (_center.Lon == 35 && _center.Lat == 39))
                _center = ((e.MinX + e.MaxX) / 2, (e.MinY + e.MaxY) / 2);
        }
    }

    // Sahne başlatma birkaç kez, küçük gecikmelerle denenir.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        // Makes up to 20 attempts and waits 250 ms after each `JSException`, which is roughly 5
        // seconds of waiting before giving up.
        for (var attempt = 0; attempt < 20 && _handle is null; attempt++)
        {
            try { _handle = await JS.InvokeAsync<string>("mapSystem3d.initScene", "map3d", _center.Lon, _center.Lat); }
            catch (JSException) { await Task.Delay(250); }
        }
        // Without a scene, no layer is ever loaded, so every checkbox stays disabled.
        if (_handle is null) return;

        foreach (var l in _layers)
        {
            // Each request asks for at most 20000 features.
            var src = "/ogc/collections/" + l.CollectionId + "/items?limit=20000";
            try { l.FeatureCount = await JS.InvokeAsync<int>("mapSystem3d.loadLayer", _handle, l.CollectionId, src, "#0052cc"); }
            catch (JSException) { l.FeatureCount = 0; }
            l.Loaded = true;
            // Re-renders after each layer so counts appear one by one instead of all at the end.
            StateHasChanged();
        }
        // Runs only after every layer has been tried, so the camera frames all data that loaded.
        await JS.InvokeVoidAsync("mapSystem3d.focusData", _handle);
    }

    private async Task Toggle(LayerVm layer, ChangeEventArgs e)
    {
        // Anything other than a boxed `true` counts as unchecked.
        layer.Visible = e.Value is true;
        if (_handle is null) return;
        await JS.InvokeVoidAsync("mapSystem3d.setLayerVisible", _handle, layer.CollectionId, layer.Visible);
        // Turning a layer on also flies the camera to it; turning it off only hides it.
        if (layer.Visible)
            await JS.InvokeVoidAsync("mapSystem3d.focusLayer", _handle, layer.CollectionId);
    }

    private async Task Focus()
    {
        if (_handle is not null) await JS.InvokeVoidAsync("mapSystem3d.focusData", _handle);
    }

    public async ValueTask DisposeAsync()
    {
        // Only a lost browser connection is swallowed; any other JS error during dispose
        // propagates.
        if (_handle is not null)
            try { await JS.InvokeVoidAsync("mapSystem3d.dispose", _handle); } catch (JSDisconnectedException) { }
    }
}
