/*
 * Dashboard page that reads the catalog's workspaces once and totals their workspaces, layers,
 * published layers, data stores and styles into counters for display.
 */
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace MapSystem.Host.Components.Pages;

/// <summary>Yönetim paneli ana sayfası: özet metrikler + hızlı eylemler.</summary>
[Authorize(Roles = "Admin,Editor")]
[Route("/")]
public partial class Dashboard : ComponentBase
{
    [Inject] private ICatalog Catalog { get; set; } = default!;
    [Inject] private Localizer L { get; set; } = default!;

    private int _totalLayers;
    private int _publishedLayers;
    private int _dataStores;
    private int _styles;
    private int _workspaces;

    /// <summary>
    /// Runs once per component instance, so the counters are not refreshed if the catalog changes
    /// later.
    /// </summary>
    protected override void OnInitialized()
    {
        var ws = Catalog.Workspaces;
        _workspaces = ws.Count;
        _totalLayers = ws.Sum(w => w.Layers.Count);
        // Only layers with Published status count, e.g. two workspaces holding 3 and 2 layers with
        // one published each give 5 total and 2 published.
        _publishedLayers = ws.Sum(w => w.Layers.Count(l => l.Status == LayerStatus.Published));
        _dataStores = ws.Sum(w => w.DataStores.Count);
        _styles = ws.Sum(w => w.Styles.Count);
    }
}
