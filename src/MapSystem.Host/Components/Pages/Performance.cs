/*
 * Renders a performance dashboard for Admin or Editor users, combining process CPU and memory from
 * `ResourceGovernor` with per-layer tile statistics from `TileStats`. `OnInitialized` takes a
 * first snapshot, then starts a timer that replaces the snapshot and re-renders every 3 seconds.
 * `BuildRenderTree` shows four metric cards, then either an empty-state message or a table with
 * one row per layer. The cards derive total requests and overall cache hit from the same snapshot
 * the table uses, so the figures always agree. `Dispose` stops the timer.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using MapSystem.Core.Runtime;
using MapSystem.Tiles.Diagnostics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MapSystem.Host.Components.Pages;

/// <summary>Performans / darboğaz panosu.</summary>
/// <remarks>
/// Süreç kaynakları + katman bazında tile gecikmesi (p50/p95/p99) ve cache-hit. Veri
/// <see cref="TileStats"/> yaşayan özetinden geliyor.
/// </remarks>
[Authorize(Roles = "Admin,Editor")]
[Route("/performance")]
public class Performance : ComponentBase, IDisposable
{
    [Inject] private ResourceGovernor Governor { get; set; } = null!;
    [Inject] private TileStats Stats { get; set; } = null!;
    [Inject] private Localizer L { get; set; } = null!;

    /// <summary>
    /// Replaced as a whole on each refresh and never modified in place. Starting from an empty
    /// array means the sums below are 0 before any snapshot.
    /// </summary>
    private IReadOnlyList<LayerTileStats> _rows = System.Array.Empty<LayerTileStats>();
    /// <summary>
    /// Fires on a thread-pool thread. It lives until `Dispose`.
    /// </summary>
    private Timer? _refresh;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The numeric sequence arguments are fixed literals the renderer uses to diff between
        // refreshes. Keep them unique and unchanged when adding elements; repeated rows in the
        // loop reuse the same numbers by design.
        builder.OpenElement(0, "h1");
        builder.AddAttribute(1, "class", "ms-page-title");
        builder.AddContent(2, L["Performans / Darboğaz Panosu"]);
        builder.CloseElement();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "ms-card-grid");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "ms-metric");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "ms-metric-label");
        builder.AddContent(10, L["Node CPU"]);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n        ");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "ms-metric-value");
        // Formatted with one decimal under the current culture, so the decimal separator follows
        // the UI culture.
        builder.AddContent(14, Governor.CpuPercent.ToString("0.0"));
        builder.AddContent(15, "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n    ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "ms-metric");
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "ms-metric-label");
        builder.AddContent(21, L["Node RAM"]);
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n        ");
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "ms-metric-value");
        builder.AddContent(25, Governor.MemoryPercent.ToString("0.0"));
        builder.AddContent(26, "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n    ");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "ms-metric");
        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "class", "ms-metric-label");
        builder.AddContent(32, L["Toplam İstek"]);
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n        ");
        builder.OpenElement(34, "span");
        builder.AddAttribute(35, "class", "ms-metric-value");
        // Sums requests over all rows in the current snapshot.
        builder.AddContent(36, _rows.Sum(r => r.Requests));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n    ");

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "ms-metric");
        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "ms-metric-label");
        builder.AddContent(42, L["Cache Hit"]);
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n        ");
        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "class", "ms-metric-value");
        builder.AddContent(46, OverallHit());
        builder.AddContent(47, "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n\n");

        builder.OpenElement(49, "section");
        builder.AddAttribute(50, "class", "ms-panel");
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "ms-panel-head");
        builder.OpenElement(53, "h2");
        builder.AddContent(54, L["Katman Bazında Tile Gecikmesi"]);
        builder.AddContent(55, " ");
        builder.OpenElement(56, "span");
        builder.AddAttribute(57, "class", "ms-muted");
        builder.AddContent(58, L["(kuyruk gecikmesi — p50/p95/p99)"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // Shown until `TileStats` reports at least one layer; the text is split around a literal
        // `Server-Timing` code element.
        if (_rows.Count == 0)
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "ms-empty");
            builder.AddContent(61, L["Henüz tile isteği yok. Harita görüntüleyicide gezindikçe ya da seeding çalıştıkça burada katman bazında gecikme ve cache-hit istatistikleri birikir. Her tile yanıtındaki"]);
            builder.AddMarkupContent(62, "\n            ");
            // Inserted as raw markup and not localized, because it names an HTTP header.
            builder.AddMarkupContent(63, "<code>Server-Timing</code> ");
            builder.AddContent(64, L["başlığıyla istek kırılımı tarayıcı DevTools'ta da görünür."]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(65, "table");
            builder.AddAttribute(66, "class", "ms-table");
            builder.OpenElement(67, "thead");
            builder.OpenElement(68, "tr");
            builder.OpenElement(69, "th");
            builder.AddContent(70, L["Katman"]);
            builder.CloseElement();
            builder.OpenElement(71, "th");
            builder.AddContent(72, L["İstek"]);
            builder.CloseElement();
            builder.OpenElement(73, "th");
            builder.AddContent(74, L["Cache Hit"]);
            builder.CloseElement();
            // The percentile headers are raw markup and are not passed through the localizer.
            builder.AddMarkupContent(75, "<th>p50</th>");
            builder.AddMarkupContent(76, "<th>p95</th>");
            builder.AddMarkupContent(77, "<th>p99</th>");
            builder.OpenElement(78, "th");
            builder.AddContent(79, L["Maks"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(80, "\n            ");
            builder.OpenElement(81, "tbody");
            // Rows appear in the order `Snapshot` returns them; no sorting happens here.
            foreach (var row in _rows)
            {
                builder.OpenElement(82, "tr");
                builder.OpenElement(83, "td");
                builder.AddAttribute(84, "class", "ms-mono");
                builder.AddContent(85, row.Layer);
                builder.CloseElement();
                builder.AddMarkupContent(86, "\n                    ");
                builder.OpenElement(87, "td");
                builder.AddContent(88, row.Requests);
                builder.CloseElement();
                builder.AddMarkupContent(89, "\n                    ");
                builder.OpenElement(90, "td");
                builder.OpenElement(91, "span");
                // Thresholds for the cache-hit chip: 80 or more is ok, 50 up to below 80 is warn,
                // below 50 is error. For example, 65 gives "ms-chip-warn" and exactly 80 gives
                // "ms-chip-ok".
                builder.AddAttribute(92, "class", "ms-chip " + (row.CacheHitPercent >= 80 ? "ms-chip-ok" : row.CacheHitPercent >= 50 ? "ms-chip-warn" : "ms-chip-err"));
                builder.AddContent(93, "%");
                builder.AddContent(94, row.CacheHitPercent);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(95, "\n                    ");
                builder.OpenElement(96, "td");
                builder.AddContent(97, row.P50Ms);
                builder.AddContent(98, " ms");
                builder.CloseElement();
                builder.AddMarkupContent(99, "\n                    ");
                builder.OpenElement(100, "td");
                builder.AddContent(101, row.P95Ms);
                builder.AddContent(102, " ms");
                builder.CloseElement();
                builder.AddMarkupContent(103, "\n                    ");
                builder.OpenElement(104, "td");
                builder.OpenElement(105, "span");
                // Only the p99 cell gets a colour chip; p50, p95 and max are shown plain.
                builder.AddAttribute(106, "class", "ms-chip " + P99Class(row.P99Ms));
                builder.AddContent(107, row.P99Ms);
                builder.AddContent(108, " ms");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(109, "\n                    ");
                builder.OpenElement(110, "td");
                builder.AddAttribute(111, "class", "ms-muted");
                builder.AddContent(112, row.MaxMs);
                builder.AddContent(113, " ms");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        _rows = Stats.Snapshot();
        // First fires 3 seconds after creation, then every 3 seconds, matching the initial
        // snapshot taken just above.
        _refresh = new Timer(_ => InvokeAsync(() =>
        {
            _rows = Stats.Snapshot();
            StateHasChanged();
        }), null, System.TimeSpan.FromSeconds(3), System.TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// Weights each layer by its request count instead of averaging the per-layer percentages. For
    /// example, 100 requests with 90 hits plus 300 with 150 hits gives 240/400 = 60.0, not the 70 a
    /// plain average of 90% and 50% would give.
    /// </summary>
    private double OverallHit()
    {
        var req = _rows.Sum(r => r.Requests);
        // With no requests it returns 0 instead of dividing by zero. Otherwise the result is
        // rounded to one decimal.
        return req == 0 ? 0 : System.Math.Round(100d * _rows.Sum(r => r.CacheHits) / req, 1);
    }

    /// <summary>
    /// Below 50 ms is ok, 50 up to below 200 ms is warn, 200 ms or more is error. Exactly 50
    /// already counts as warn.
    /// </summary>
    private static string P99Class(double p99) =>
        p99 < 50 ? "ms-chip-ok" : p99 < 200 ? "ms-chip-warn" : "ms-chip-err";

    /// <summary>
    /// Stops further refreshes; the null check covers disposal before `OnInitialized` created the
    /// timer.
    /// </summary>
    public void Dispose() => _refresh?.Dispose();
}
