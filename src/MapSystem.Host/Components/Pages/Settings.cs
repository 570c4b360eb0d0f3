/*
 * An admin-only settings page whose panels (system info, resource budget, backup and restore,
 * users, audit log) are all rendered on every pass; the one matching `_tab` is shown and the rest
 * are hidden with `display:none`. `OnInitializedAsync` loads the saved settings, the current
 * user's name, the user list and any staged restore, then starts a two-second timer that
 * re-renders the live CPU, RAM and GPU gauges. A restore is a two-step flow. `InspectBackupAsync`
 * copies the upload to a temporary file and parses its manifest. `StageRestoreAsync` then needs
 * that kept file, its name and the manifest, so it can only follow a successful inspection. The
 * budget and user actions share one busy flag, the audit log loads only when its tab or refresh
 * button is used, and `Dispose` stops the timer and deletes the kept upload.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Options;
using MapSystem.Core.Catalog;
using MapSystem.Core.Configuration;
using MapSystem.Core.Runtime;
using MapSystem.Core.Security;
using MapSystem.Ogc;

namespace MapSystem.Host.Components.Pages;

/// <summary>
/// Only principals in the Admin role can reach this component at the `/settings` route.
/// </summary>
[Authorize(Roles = "Admin")]
[Route("/settings")]
public class Settings : ComponentBase, IDisposable
{
    /// <summary>
    /// Shown next to the product name in the system panel.
    /// </summary>
    private const string Version = "1.0";

    /// <summary>
    /// True while `ShowAuditAsync` reads entries; it disables the audit refresh button.
    /// </summary>
    private bool _auditBusy;
    /// <summary>
    /// True while `ReloadCatalogAsync` runs, which disables the reload button so reloads cannot
    /// overlap.
    /// </summary>
    private bool _reloading;
    /// <summary>
    /// Outcome text of the last catalog reload; null hides the message span entirely.
    /// </summary>
    private string? _reloadMsg;
    /// <summary>
    /// Manifest from the last successful inspection. It is reset to null at the start of each
    /// inspection and stays null if parsing fails, which hides the preview and blocks staging.
    /// </summary>
    private BackupManifest? _manifest;
    /// <summary>
    /// Path of the temporary file holding the last upload. This component owns it: it is replaced
    /// on each inspection and deleted by `DeleteUploadedFile`, including from `Dispose`.
    /// </summary>
    private string? _uploadedPath;
    /// <summary>
    /// Client-side file name of the kept upload, assigned only after the whole copy has finished.
    /// </summary>
    private string? _uploadedName;
    /// <summary>
    /// Name of the restore currently staged in the data directory. Read at initialization, so a
    /// restore staged in an earlier session is still shown and can be cancelled.
    /// </summary>
    private string? _staged;
    /// <summary>
    /// Message under the backup controls; `_backupErr` picks the err or ok style for it.
    /// </summary>
    private string? _backupMsg;
    private bool _backupErr;
    /// <summary>
    /// True during inspection and staging; it disables the file picker and both stage and cancel
    /// buttons.
    /// </summary>
    private bool _backupBusy;
    /// <summary>
    /// Budget percentages bound to the sliders (10 to 100, step 5). They also serve as thresholds
    /// that turn the matching live gauge red.
    /// </summary>
    private int _cpu;
    private int _mem;
    private int _gpu;
    /// <summary>
    /// Overview settings bound to number inputs and saved together with the budget.
    /// </summary>
    private int _ovThreshold;
    private int _ovTtl;
    /// <summary>
    /// Shared by the budget save and the user add, so either operation running disables both
    /// buttons.
    /// </summary>
    private bool _busy;
    private bool _userErr;
    private string? _budgetMsg;
    private string? _userMsg;
    /// <summary>
    /// Name of the signed-in user. It hides the delete button on that user's own row and is the
    /// actor recorded for staging.
    /// </summary>
    private string? _me;
    /// <summary>
    /// Re-render timer started in `OnInitializedAsync` and disposed in `Dispose`.
    /// </summary>
    private Timer? _refresh;

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer's diff can match elements
    /// across renders. Numbers inside conditional blocks are distinct so the diff can tell when a
    /// block appears or disappears; any new element needs its own unique number.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "h1");
        __builder.AddAttribute(1, "class", "ms-page-title");
        __builder.AddContent(2, L["Ayarlar & Güvenlik"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(3, "\n\n");
        // Tab bar. The first four tabs only set `_tab`; the audit tab calls `ShowAuditAsync`,
        // which switches the tab and loads entries in one step.
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "ms-tabs");
        __builder.OpenElement(6, "div");
        // An inactive tab gets class "ms-tab " because concatenating null adds nothing; the active
        // one gets "ms-tab ms-tab-active".
        __builder.AddAttribute(7, "class", "ms-tab " + ((_tab == "sistem") ? "ms-tab-active" : null));
        __builder.AddAttribute(8, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _tab = "sistem"));
        __builder.AddContent(9, L["Sistem"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(10, "\n    ");
        __builder.OpenElement(11, "div");
        __builder.AddAttribute(12, "class", "ms-tab " + ((_tab == "kaynak") ? "ms-tab-active" : null));
        __builder.AddAttribute(13, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _tab = "kaynak"));
        __builder.AddContent(14, L["Kaynak Bütçesi"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\n    ");
        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "class", "ms-tab " + ((_tab == "yedek") ? "ms-tab-active" : null));
        __builder.AddAttribute(18, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _tab = "yedek"));
        __builder.AddContent(19, L["Yedekleme & Geri Yükleme"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\n    ");
        __builder.OpenElement(21, "div");
        __builder.AddAttribute(22, "class", "ms-tab " + ((_tab == "kullanici") ? "ms-tab-active" : null));
        __builder.AddAttribute(23, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _tab = "kullanici"));
        __builder.AddContent(24, L["Kullanıcılar & Roller"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(25, "\n    ");
        __builder.OpenElement(26, "div");
        __builder.AddAttribute(27, "class", "ms-tab " + ((_tab == "denetim") ? "ms-tab-active" : null));
        __builder.AddAttribute(28, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowAuditAsync));
        __builder.AddContent(29, L["Denetim Kaydı"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(30, "\n\n");
        // Panels are hidden rather than removed, so unsaved input in a hidden panel survives a tab
        // switch because its elements stay in the DOM.
        __builder.OpenElement(31, "section");
        __builder.AddAttribute(32, "class", "ms-panel");
        __builder.AddAttribute(33, "style", (_tab == "sistem") ? "" : "display:none");
        __builder.OpenElement(34, "div");
        __builder.AddAttribute(35, "class", "ms-grid-2");
        __builder.OpenElement(36, "div");
        __builder.OpenElement(37, "span");
        __builder.AddAttribute(38, "class", "ms-metric-label");
        __builder.AddContent(39, L["Ürün"]);
        __builder.CloseElement();
        __builder.OpenElement(40, "div");
        __builder.AddAttribute(41, "class", "ms-mono");
        __builder.AddContent(42, "MapSystem ");
        __builder.AddContent(43, Version);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(44, "\n        ");
        __builder.OpenElement(45, "div");
        __builder.AddMarkupContent(46, "<span class=\"ms-metric-label\">.NET</span>");
        __builder.OpenElement(47, "div");
        __builder.AddAttribute(48, "class", "ms-mono");
        // Runtime description reported by the running .NET framework itself.
        __builder.AddContent(49, System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(50, "\n        ");
        __builder.OpenElement(51, "div");
        __builder.OpenElement(52, "span");
        __builder.AddAttribute(53, "class", "ms-metric-label");
        __builder.AddContent(54, L["Katalog sürümü"]);
        __builder.CloseElement();
        __builder.OpenElement(55, "div");
        __builder.AddAttribute(56, "class", "ms-mono");
        // Read from the injected catalog on each render, so it reflects the result of the latest
        // reload.
        __builder.AddContent(57, Catalog.Version);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(58, "\n        ");
        __builder.OpenElement(59, "div");
        __builder.OpenElement(60, "span");
        __builder.AddAttribute(61, "class", "ms-metric-label");
        __builder.AddContent(62, L["İçerik"]);
        __builder.CloseElement();
        __builder.OpenElement(63, "div");
        __builder.AddAttribute(64, "class", "ms-mono");
        // Counts are summed over all workspaces; for example, two workspaces with 3 and 4 layers
        // show 7 layers.
        __builder.AddContent(65, Catalog.Workspaces.Count);
        __builder.AddContent(66, " ");
        __builder.AddContent(67, L["çalışma alanı"]);
        __builder.AddMarkupContent(68, " · ");
        __builder.AddContent(69, Catalog.Workspaces.Sum(w => w.Layers.Count));
        __builder.AddContent(70, " ");
        __builder.AddContent(71, L["katman"]);
        __builder.AddMarkupContent(72, " · ");
        __builder.AddContent(73, Catalog.Workspaces.Sum(w => w.Styles.Count));
        __builder.AddContent(74, " ");
        __builder.AddContent(75, L["stil"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(76, "\n    ");
        __builder.OpenElement(77, "p");
        __builder.AddAttribute(78, "class", "ms-muted");
        __builder.AddAttribute(79, "style", "margin-top:10px");
        __builder.AddContent(80, L["Katalog diskteki data-directory'den okunur. Dışarıdan (elle) yapılan değişiklikleri yeniden başlatmadan almak için katalogu yeniden yükleyin."]);
        __builder.CloseElement();
        __builder.AddMarkupContent(81, "\n    ");
        __builder.OpenElement(82, "div");
        __builder.AddAttribute(83, "class", "ms-actions-row");
        __builder.OpenElement(84, "button");
        __builder.AddAttribute(85, "class", "ms-btn");
        __builder.AddAttribute(86, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ReloadCatalogAsync));
        // Disabled while a reload is in flight.
        __builder.AddAttribute(87, "disabled", _reloading);
        __builder.AddContent(88, L["Katalogu Yeniden Yükle"]);
        __builder.CloseElement();
        if (_reloadMsg != null)
        {
            __builder.OpenElement(89, "span");
            __builder.AddAttribute(90, "class", "ms-muted");
            __builder.AddContent(91, _reloadMsg);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(92, "\n\n");
        __builder.OpenElement(93, "section");
        __builder.AddAttribute(94, "class", "ms-panel");
        // Budget panel. The gauges here are refreshed by the two-second timer even while the panel
        // is hidden.
        __builder.AddAttribute(95, "style", (_tab == "kaynak") ? "" : "display:none");
        __builder.OpenElement(96, "div");
        __builder.AddAttribute(97, "class", "ms-panel-head");
        __builder.OpenElement(98, "h2");
        __builder.AddContent(99, L["Sunucu Kaynak Bütçesi"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(100, "\n    ");
        __builder.OpenElement(101, "p");
        __builder.AddAttribute(102, "class", "ms-muted");
        __builder.AddContent(103, L["Uygulamanın bu sunucuda kullanabileceği azami CPU ve RAM payı. Kalan pay Redis ve işletim sistemine kalır. Değişiklik anında etkilidir; ağır arka plan işleri bütçe aşıldığında kendini yavaşlatır."]);
        __builder.CloseElement();
        __builder.AddMarkupContent(104, "\n\n    ");
        __builder.OpenElement(105, "div");
        __builder.AddAttribute(106, "class", "ms-gauge-row");
        __builder.OpenElement(107, "div");
        __builder.AddAttribute(108, "class", "ms-gauge");
        __builder.OpenElement(109, "span");
        __builder.AddAttribute(110, "class", "ms-metric-label");
        __builder.AddContent(111, L["Anlık CPU"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(112, "\n            ");
        __builder.OpenElement(113, "span");
        // Compares live CPU against the slider's current, possibly unsaved, value. For example,
        // 72.4 with the slider at 70 shows "72.4%" with the `ms-over` class.
        __builder.AddAttribute(114, "class", "ms-metric-value " + ((Governor.CpuPercent > _cpu) ? "ms-over" : null));
        __builder.AddContent(115, Governor.CpuPercent.ToString("0.0"));
        __builder.AddContent(116, "%");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(117, "\n        ");
        __builder.OpenElement(118, "div");
        __builder.AddAttribute(119, "class", "ms-gauge");
        __builder.OpenElement(120, "span");
        __builder.AddAttribute(121, "class", "ms-metric-label");
        __builder.AddContent(122, L["Anlık RAM"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(123, "\n            ");
        __builder.OpenElement(124, "span");
        __builder.AddAttribute(125, "class", "ms-metric-value " + ((Governor.MemoryPercent > _mem) ? "ms-over" : null));
        __builder.AddContent(126, Governor.MemoryPercent.ToString("0.0"));
        __builder.AddContent(127, "%");
        __builder.CloseElement();
        __builder.CloseElement();
        // The GPU gauges render only when the monitor reports a GPU.
        if (Gpu.IsAvailable)
        {
            __builder.OpenElement(128, "div");
            __builder.AddAttribute(129, "class", "ms-gauge");
            __builder.OpenElement(130, "span");
            __builder.AddAttribute(131, "class", "ms-metric-label");
            __builder.AddContent(132, L["Anlık GPU"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(133, "\n                ");
            __builder.OpenElement(134, "span");
            __builder.AddAttribute(135, "class", "ms-metric-value " + ((Gpu.UtilizationPercent > _gpu) ? "ms-over" : null));
            __builder.AddContent(136, Gpu.UtilizationPercent.ToString("0.0"));
            __builder.AddContent(137, "%");
            __builder.CloseElement();
            __builder.CloseElement();
            // GPU memory is shown only when above zero and never gets the over-budget class.
            if (Gpu.MemoryPercent > 0)
            {
                __builder.OpenElement(138, "div");
                __builder.AddAttribute(139, "class", "ms-gauge");
                __builder.OpenElement(140, "span");
                __builder.AddAttribute(141, "class", "ms-metric-label");
                __builder.AddContent(142, L["GPU bellek"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(143, "\n                    ");
                __builder.OpenElement(144, "span");
                __builder.AddAttribute(145, "class", "ms-metric-value");
                __builder.AddContent(146, Gpu.MemoryPercent.ToString("0.0"));
                __builder.AddContent(147, "%");
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(148, "\n\n    ");
        __builder.OpenElement(149, "label");
        __builder.AddAttribute(150, "class", "ms-field");
        __builder.OpenElement(151, "span");
        __builder.AddContent(152, L["Azami CPU:"]);
        __builder.AddContent(153, " ");
        __builder.OpenElement(154, "b");
        __builder.AddContent(155, "%");
        __builder.AddContent(156, _cpu);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(157, "\n        ");
        // The slider's `onchange` fires when the handle is released, not while it is dragged, so
        // `_cpu` and the label update on release.
        __builder.OpenElement(158, "input");
        __builder.AddAttribute(159, "type", "range");
        __builder.AddAttribute(160, "min", "10");
        __builder.AddAttribute(161, "max", "100");
        __builder.AddAttribute(162, "step", "5");
        __builder.AddAttribute(163, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_cpu));
        __builder.AddAttribute(164, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<int>(this, __value => _cpu = __value, _cpu));
        // Marks "value" as the attribute this binding updates from the browser, so the renderer
        // treats client-side changes to it as already applied.
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(165, "\n\n    ");
        __builder.OpenElement(166, "label");
        __builder.AddAttribute(167, "class", "ms-field");
        __builder.OpenElement(168, "span");
        __builder.AddContent(169, L["Azami RAM:"]);
        __builder.AddContent(170, " ");
        __builder.OpenElement(171, "b");
        __builder.AddContent(172, "%");
        __builder.AddContent(173, _mem);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(174, "\n        ");
        __builder.OpenElement(175, "input");
        __builder.AddAttribute(176, "type", "range");
        __builder.AddAttribute(177, "min", "10");
        __builder.AddAttribute(178, "max", "100");
        __builder.AddAttribute(179, "step", "5");
        __builder.AddAttribute(180, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_mem));
        __builder.AddAttribute(181, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<int>(this, __value => _mem = __value, _mem));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        // Without a GPU the slider is omitted, but `_gpu` keeps its loaded value and is still
        // saved with the others.
        if (Gpu.IsAvailable)
        {
            __builder.OpenElement(182, "label");
            __builder.AddAttribute(183, "class", "ms-field");
            __builder.OpenElement(184, "span");
            __builder.AddContent(185, L["Azami GPU:"]);
            __builder.AddContent(186, " ");
            __builder.OpenElement(187, "b");
            __builder.AddContent(188, "%");
            __builder.AddContent(189, _gpu);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(190, "\n            ");
            __builder.OpenElement(191, "input");
            __builder.AddAttribute(192, "type", "range");
            __builder.AddAttribute(193, "min", "10");
            __builder.AddAttribute(194, "max", "100");
            __builder.AddAttribute(195, "step", "5");
            __builder.AddAttribute(196, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_gpu));
            __builder.AddAttribute(197, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<int>(this, __value => _gpu = __value, _gpu));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // Basemap tile URL bound as a string; `SaveBudgetAsync` saves it as entered.
        __builder.OpenElement(198, "label");
        __builder.AddAttribute(199, "class", "ms-field");
        __builder.OpenElement(200, "span");
        __builder.AddContent(201, L["Harita altlığı (tile URL)"]);
        __builder.AddMarkupContent(202, "\n            ");
        __builder.OpenElement(203, "span");
        __builder.AddAttribute(204, "class", "ms-muted");
        __builder.AddContent(205, L["— intranet için kendi tile sunucunuz; boş ya da \"none\" = altlık yok"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(206, "\n        ");
        __builder.OpenElement(207, "input");
        __builder.AddAttribute(208, "class", "ms-input ms-input-wide");
        __builder.AddAttribute(209, "placeholder", "https://.../{z}/{x}/{y}.png");
        __builder.AddAttribute(210, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_basemap));
        __builder.AddAttribute(211, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string?>(this, __value => _basemap = __value, _basemap));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(212, "\n\n    ");
        __builder.OpenElement(213, "label");
        __builder.AddAttribute(214, "class", "ms-field");
        __builder.OpenElement(215, "span");
        __builder.AddContent(216, L["Overview otomatik eşiği (özellik sayısı)"]);
        __builder.AddMarkupContent(217, "\n            ");
        __builder.OpenElement(218, "span");
        __builder.AddAttribute(219, "class", "ms-muted");
        __builder.AddContent(220, L["— bir NOKTA katmanı bu sayıdan fazla özelliğe sahipse düşük-zoom önbelleği (overview) otomatik kurulur; altındakiler canlı sorgulanır. 0 = her nokta katmanı için kur."]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(221, "\n        ");
        __builder.OpenElement(222, "input");
        __builder.AddAttribute(223, "class", "ms-input");
        __builder.AddAttribute(224, "type", "number");
        __builder.AddAttribute(225, "min", "0");
        __builder.AddAttribute(226, "step", "1000");
        __builder.AddAttribute(227, "placeholder", "50000");
        // Invariant culture matches the dot-free integer text a number input sends, so parsing
        // does not depend on the server's culture.
        __builder.AddAttribute(228, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_ovThreshold, System.Globalization.CultureInfo.InvariantCulture));
        __builder.AddAttribute(229, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<int>(this, __value => _ovThreshold = __value, _ovThreshold, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(230, "\n\n    ");
        __builder.OpenElement(231, "label");
        __builder.AddAttribute(232, "class", "ms-field");
        __builder.OpenElement(233, "span");
        __builder.AddContent(234, L["Overview varsayılan tazeleme süresi (sn)"]);
        __builder.AddMarkupContent(235, "\n            ");
        __builder.OpenElement(236, "span");
        __builder.AddAttribute(237, "class", "ms-muted");
        __builder.AddContent(238, L["— katmana özel TTL girilmemişse bu kullanılır. 0 = statik (bir kez kur). 3600 = saatte bir arka planda yenile."]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(239, "\n        ");
        __builder.OpenElement(240, "input");
        __builder.AddAttribute(241, "class", "ms-input");
        __builder.AddAttribute(242, "type", "number");
        __builder.AddAttribute(243, "min", "0");
        __builder.AddAttribute(244, "step", "60");
        __builder.AddAttribute(245, "placeholder", "3600");
        __builder.AddAttribute(246, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_ovTtl, System.Globalization.CultureInfo.InvariantCulture));
        // Binds the overview TTL in seconds, parsed with the invariant culture like the threshold
        // above.
        __builder.AddAttribute(247, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<int>(this, __value => _ovTtl = __value, _ovTtl, System.Globalization.CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(248, "\n\n    ");
        __builder.OpenElement(249, "div");
        __builder.AddAttribute(250, "class", "ms-actions-row");
        __builder.OpenElement(251, "button");
        __builder.AddAttribute(252, "class", "ms-btn ms-btn-primary");
        __builder.AddAttribute(253, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveBudgetAsync));
        // Disabled while `_busy` is set by either the save or a user add.
        __builder.AddAttribute(254, "disabled", _busy);
        __builder.AddContent(255, L["Kaydet"]);
        __builder.CloseElement();
        // Always styled as success; `SaveBudgetAsync` sets this only after the update returns.
        if (_budgetMsg != null)
        {
            __builder.OpenElement(256, "div");
            __builder.AddAttribute(257, "class", "ms-inline-msg ok");
            __builder.AddContent(258, _budgetMsg);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(259, "\n\n");
        __builder.OpenElement(260, "section");
        __builder.AddAttribute(261, "class", "ms-panel");
        // Backup panel. Downloads are served over HTTP by the backup endpoint; inspection and
        // staging run inside this component.
        __builder.AddAttribute(262, "style", (_tab == "yedek") ? "" : "display:none");
        __builder.OpenElement(263, "div");
        __builder.AddAttribute(264, "class", "ms-panel-head");
        __builder.OpenElement(265, "h2");
        __builder.AddContent(266, L["Yedekleme & Geri Yükleme"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(267, "\n    ");
        __builder.OpenElement(268, "p");
        __builder.AddAttribute(269, "class", "ms-muted");
        __builder.AddContent(270, L["Yedek; katalogu, kullanıcıları, stil ikonlarını, node kimliğini ve ŞİFRELEME ANAHTARLARINI içerir. Anahtarlar olmadan bağlantı dizeleri çözülemez: sistem çalışıyor görünür ama hiçbir veritabanı katmanı veri döndürmez. Tile önbelleği yedeğe girmez (yeniden üretilir)."]);
        __builder.CloseElement();
        __builder.AddMarkupContent(271, "\n\n    ");
        __builder.OpenElement(272, "div");
        __builder.AddAttribute(273, "class", "ms-grid-2");
        __builder.AddAttribute(274, "style", "align-items:start;gap:20px");
        __builder.OpenElement(275, "div");
        __builder.OpenElement(276, "div");
        __builder.AddAttribute(277, "style", "font-weight:600;margin-bottom:6px");
        __builder.AddContent(278, L["Yedek al"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(279, "\n            ");
        __builder.OpenElement(280, "div");
        __builder.AddAttribute(281, "class", "ms-actions-row");
        __builder.OpenElement(282, "a");
        __builder.AddAttribute(283, "class", "ms-btn");
        // `download` with `target=_blank` makes the browser save the endpoint's response as a file
        // instead of navigating the page.
        __builder.AddAttribute(284, "href", "api/backup");
        __builder.AddAttribute(285, "target", "_blank");
        __builder.AddAttribute(286, "download", true);
        __builder.AddContent(287, L["Yedek indir"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(288, "\n                ");
        __builder.OpenElement(289, "a");
        __builder.AddAttribute(290, "class", "ms-btn");
        // Same endpoint with the `includeCache` flag set in the query.
        __builder.AddAttribute(291, "href", "api/backup?includeCache=true");
        __builder.AddAttribute(292, "target", "_blank");
        __builder.AddAttribute(293, "download", true);
        __builder.AddContent(294, L["Önbellekle birlikte indir"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(295, "\n\n            ");
        __builder.OpenElement(296, "div");
        __builder.AddAttribute(297, "style", "font-weight:600;margin:14px 0 4px");
        __builder.AddContent(298, L["Yedekten geri yükle"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(299, "\n            ");
        __builder.OpenElement(300, "p");
        __builder.AddAttribute(301, "class", "ms-muted");
        __builder.AddAttribute(302, "style", "font-size:13px");
        __builder.AddContent(303, L["Dosyayı seçtiğinizde önce yalnızca İNCELENİR — hiçbir şey değişmez. İçeriği gördükten sonra onaylarsanız yedek hazırlanır ve uygulama bir sonraki başlatmada geri yükler; mevcut veri dizini silinmez, yanına taşınır."]);
        __builder.CloseElement();
        __builder.AddMarkupContent(304, "\n            ");
        __builder.OpenElement(305, "div");
        __builder.AddAttribute(306, "class", "ms-field");
        // Each file choice calls `InspectBackupAsync`; the `.zip` accept filter only narrows the
        // browser's picker.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputFile>(307);
        __builder.AddComponentParameter(308, "OnChange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Forms.InputFileChangeEventArgs>(this, InspectBackupAsync));
        __builder.AddComponentParameter(309, "accept", ".zip");
        // The picker is disabled during inspection and staging, so a second file cannot replace
        // the kept upload mid-operation.
        __builder.AddComponentParameter(310, "disabled", _backupBusy);
        __builder.CloseComponent();
        __builder.CloseElement();
        if (_backupMsg != null)
        {
            __builder.OpenElement(311, "div");
            // Red or green depending on whether the last backup step failed.
            __builder.AddAttribute(312, "class", "ms-inline-msg " + (_backupErr ? "err" : "ok"));
            __builder.AddContent(313, _backupMsg);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(314, "\n\n        ");
        __builder.OpenElement(315, "div");
        // The preview appears only after a manifest was parsed; otherwise a short hint paragraph
        // is shown.
        if (_manifest != null)
        {
            __builder.OpenElement(316, "div");
            __builder.AddAttribute(317, "class", "ms-grid-2");
            __builder.AddAttribute(318, "style", "margin-top:10px");
            __builder.OpenElement(319, "div");
            __builder.OpenElement(320, "span");
            __builder.AddAttribute(321, "class", "ms-metric-label");
            __builder.AddContent(322, L["Dosya"]);
            __builder.CloseElement();
            __builder.OpenElement(323, "div");
            __builder.AddAttribute(324, "class", "ms-mono");
            __builder.AddContent(325, _manifest.FileName);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(326, "\n            ");
            __builder.OpenElement(327, "div");
            __builder.OpenElement(328, "span");
            __builder.AddAttribute(329, "class", "ms-metric-label");
            __builder.AddContent(330, L["Boyut"]);
            __builder.CloseElement();
            __builder.OpenElement(331, "div");
            __builder.AddAttribute(332, "class", "ms-mono");
            // Bytes are shown as whole kilobytes; for example, 3,145,728 bytes / 1024 = 3072,
            // formatted with N0 in the current culture.
            __builder.AddContent(333, (_manifest.Size / 1024.0).ToString("N0"));
            __builder.AddMarkupContent(334, " KB · ");
            __builder.AddContent(335, _manifest.Entries);
            __builder.AddContent(336, " ");
            __builder.AddContent(337, L["dosya"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(338, "div");
            __builder.AddAttribute(339, "style", "display:flex;flex-wrap:wrap;gap:8px;margin:10px 0");
            __builder.OpenElement(340, "span");
            // Only the key-ring and catalog chips turn red when absent, because those two decide
            // whether staging is offered.
            __builder.AddAttribute(341, "class", "ms-chip " + (_manifest.HasKeyRing ? "ms-chip-ok" : "ms-chip-err"));
            __builder.AddContent(342, L["Şifreleme anahtarları"]);
            __builder.AddContent(343, ": ");
            __builder.AddContent(344, _manifest.HasKeyRing ? L["var"] : L["YOK"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(345, "\n            ");
            __builder.OpenElement(346, "span");
            __builder.AddAttribute(347, "class", "ms-chip " + (_manifest.HasCatalog ? "ms-chip-ok" : "ms-chip-err"));
            __builder.AddContent(348, L["Katalog"]);
            __builder.AddContent(349, ": ");
            __builder.AddContent(350, _manifest.HasCatalog ? L["var"] : L["YOK"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(351, "\n            ");
            __builder.OpenElement(352, "span");
            __builder.AddAttribute(353, "class", "ms-chip");
            __builder.AddContent(354, L["Kullanıcılar"]);
            __builder.AddContent(355, ": ");
            __builder.AddContent(356, _manifest.HasUsers ? L["var"] : L["yok"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(357, "\n            ");
            __builder.OpenElement(358, "span");
            __builder.AddAttribute(359, "class", "ms-chip");
            __builder.AddContent(360, L["Node kimliği"]);
            __builder.AddContent(361, ": ");
            __builder.AddContent(362, _manifest.HasNodeToken ? L["var"] : L["yok"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(363, "\n            ");
            __builder.OpenElement(364, "span");
            __builder.AddAttribute(365, "class", "ms-chip");
            __builder.AddContent(366, L["Tile önbelleği"]);
            __builder.AddContent(367, ": ");
            __builder.AddContent(368, _manifest.IncludesCache ? L["var"] : L["yok"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(369, "div");
            __builder.AddAttribute(370, "class", "ms-scroll-x");
            __builder.OpenElement(371, "table");
            __builder.AddAttribute(372, "class", "ms-table");
            __builder.OpenElement(373, "thead");
            __builder.OpenElement(374, "tr");
            __builder.OpenElement(375, "th");
            __builder.AddContent(376, L["Çalışma alanı"]);
            __builder.CloseElement();
            __builder.OpenElement(377, "th");
            __builder.AddContent(378, L["Katman"]);
            __builder.CloseElement();
            __builder.OpenElement(379, "th");
            __builder.AddContent(380, L["Stil"]);
            __builder.CloseElement();
            __builder.OpenElement(381, "th");
            __builder.AddContent(382, L["Veri kaynağı"]);
            __builder.CloseElement();
            __builder.OpenElement(383, "th");
            __builder.AddContent(384, L["Şu an"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(385, "\n            ");
            __builder.OpenElement(386, "tbody");
            // For each workspace in the backup, the live catalog is looked up by the same id to
            // show what a restore would replace.
            foreach (var ws in _manifest.Workspaces)
            {
                var current = Catalog.GetWorkspace(ws.Id);
                __builder.OpenElement(387, "tr");
                __builder.OpenElement(388, "td");
                __builder.AddAttribute(389, "class", "ms-mono");
                __builder.AddContent(390, ws.Id);
                __builder.CloseElement();
                __builder.AddMarkupContent(391, "\n                    ");
                __builder.OpenElement(392, "td");
                __builder.AddContent(393, ws.Layers);
                __builder.CloseElement();
                __builder.AddMarkupContent(394, "\n                    ");
                __builder.OpenElement(395, "td");
                __builder.AddContent(396, ws.Styles);
                __builder.CloseElement();
                __builder.AddMarkupContent(397, "\n                    ");
                __builder.OpenElement(398, "td");
                __builder.AddContent(399, ws.DataStores);
                __builder.CloseElement();
                __builder.AddMarkupContent(400, "\n                    ");
                __builder.OpenElement(401, "td");
                __builder.AddAttribute(402, "class", "ms-muted");
                // A null lookup means the id is not in the live catalog and shows the "new" label.
                // Otherwise the live counts appear, for example "12 / 4 / 2" for layers / styles /
                // data stores.
                __builder.AddContent(403, (current is null) ? L["(yeni)"] : $"{current.Layers.Count} / {current.Styles.Count} / {current.DataStores.Count}");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(404, "\n        ");
            __builder.OpenElement(405, "p");
            __builder.AddAttribute(406, "class", "ms-muted");
            __builder.AddAttribute(407, "style", "font-size:12px");
            __builder.AddContent(408, L["Son sütun şu anda yayında olan sayıları gösterir (katman / stil / veri kaynağı) — geri yüklemenin neyi değiştireceğini karşılaştırın."]);
            __builder.CloseElement();
            // Staging is offered only when the backup has both keys and catalog;
            // `StageRestoreAsync` repeats this check.
            if (_manifest.HasKeyRing && _manifest.HasCatalog)
            {
                __builder.OpenElement(409, "div");
                __builder.AddAttribute(410, "class", "ms-actions-row");
                __builder.OpenElement(411, "button");
                __builder.AddAttribute(412, "class", "ms-btn ms-btn-primary");
                __builder.AddAttribute(413, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, StageRestoreAsync));
                __builder.AddAttribute(414, "disabled", _backupBusy);
                __builder.AddContent(415, L["Geri yüklemeyi hazırla"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(416, "\n                ");
                __builder.OpenElement(417, "span");
                __builder.AddAttribute(418, "class", "ms-muted");
                __builder.AddContent(419, L["Onayladıktan sonra servisi yeniden başlatın."]);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(420, "div");
                __builder.AddAttribute(421, "class", "ms-inline-msg err");
                __builder.AddContent(422, L["Bu yedek geri yüklenemez: şifreleme anahtarları veya katalog eksik."]);
                __builder.CloseElement();
            }
        }
        else
        {
            __builder.OpenElement(423, "p");
            __builder.AddAttribute(424, "class", "ms-muted");
            __builder.AddAttribute(425, "style", "font-size:13px");
            __builder.AddContent(426, L["Bir yedek dosyası seçin; içeriği burada listelenecek."]);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        // Depends only on `_staged`, not `_manifest`, so a restore staged before this page loaded
        // is shown and can be cancelled without re-uploading.
        if (_staged != null)
        {
            __builder.OpenElement(427, "div");
            __builder.AddAttribute(428, "class", "ms-inline-msg ok");
            __builder.AddAttribute(429, "style", "margin-top:10px");
            __builder.AddContent(430, L["Geri yükleme hazır:"]);
            __builder.AddContent(431, " ");
            __builder.OpenElement(432, "span");
            __builder.AddAttribute(433, "class", "ms-mono");
            __builder.AddContent(434, _staged);
            __builder.CloseElement();
            __builder.AddMarkupContent(435, ".\n            ");
            __builder.AddContent(436, L["Uygulama bir sonraki başlatmada uygulayacak. Vazgeçmek için iptal edin."]);
            __builder.CloseElement();
            __builder.AddMarkupContent(437, "\n        ");
            __builder.OpenElement(438, "div");
            __builder.AddAttribute(439, "class", "ms-actions-row");
            __builder.OpenElement(440, "button");
            __builder.AddAttribute(441, "class", "ms-btn");
            __builder.AddAttribute(442, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CancelStage));
            // Disabled during inspection or staging so a cancel cannot interleave with them.
            __builder.AddAttribute(443, "disabled", _backupBusy);
            __builder.AddContent(444, L["Hazırlanan geri yüklemeyi iptal et"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(445, "\n\n");
        __builder.OpenElement(446, "section");
        __builder.AddAttribute(447, "class", "ms-panel");
        __builder.AddAttribute(448, "style", (_tab == "kullanici") ? "" : "display:none");
        __builder.OpenElement(449, "div");
        __builder.AddAttribute(450, "class", "ms-panel-head");
        __builder.OpenElement(451, "h2");
        __builder.AddContent(452, L["Kullanıcılar & Roller"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(453, "\n\n    ");
        __builder.OpenElement(454, "div");
        __builder.AddAttribute(455, "class", "ms-scroll-x");
        __builder.OpenElement(456, "table");
        __builder.AddAttribute(457, "class", "ms-table");
        __builder.OpenElement(458, "thead");
        __builder.OpenElement(459, "tr");
        __builder.OpenElement(460, "th");
        __builder.AddContent(461, L["Kullanıcı"]);
        __builder.CloseElement();
        __builder.OpenElement(462, "th");
        __builder.AddContent(463, L["Rol"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(464, "<th></th>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(465, "\n        ");
        __builder.OpenElement(466, "tbody");
        // Rows come from `_users`, reloaded after every add, update or delete.
        foreach (var u in _users)
        {
            __builder.OpenElement(467, "tr");
            __builder.OpenElement(468, "td");
            __builder.AddAttribute(469, "class", "ms-mono");
            __builder.AddContent(470, u.Username);
            __builder.CloseElement();
            __builder.AddMarkupContent(471, "\n                ");
            __builder.OpenElement(472, "td");
            __builder.OpenElement(473, "span");
            // The Admin role gets the green chip; other roles use the plain chip.
            __builder.AddAttribute(474, "class", "ms-chip " + ((u.Role == "Admin") ? "ms-chip-ok" : null));
            __builder.AddContent(475, u.Role);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(476, "\n                ");
            __builder.OpenElement(477, "td");
            // Case-insensitive comparison, so "Admin" and "admin" both count as the current user.
            // When `_me` is null, no row matches and every row gets a delete button.
            if (!string.Equals(u.Username, _me, StringComparison.OrdinalIgnoreCase))
            {
                __builder.OpenElement(478, "button");
                __builder.AddAttribute(479, "class", "ms-btn ms-btn-sm");
                // The foreach variable is fresh on each iteration, so each lambda captures and
                // deletes its own row's user.
                __builder.AddAttribute(480, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => DeleteUserAsync(u.Username)));
                __builder.AddContent(481, L["Sil"]);
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(482, "span");
                __builder.AddAttribute(483, "class", "ms-muted");
                __builder.AddContent(484, L["siz"]);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(485, "\n\n    ");
        __builder.OpenElement(486, "div");
        __builder.AddAttribute(487, "class", "ms-users-form");
        // Username, password and role feed `AddUserAsync`; an existing username updates that user.
        __builder.OpenElement(488, "input");
        __builder.AddAttribute(489, "class", "ms-input");
        __builder.AddAttribute(490, "placeholder", L["kullanıcı adı"]);
        __builder.AddAttribute(491, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_newUser));
        __builder.AddAttribute(492, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string?>(this, __value => _newUser = __value, _newUser));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(493, "\n        ");
        __builder.OpenElement(494, "input");
        __builder.AddAttribute(495, "class", "ms-input");
        __builder.AddAttribute(496, "type", "password");
        __builder.AddAttribute(497, "placeholder", L["şifre (≥6)"]);
        __builder.AddAttribute(498, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_newPass));
        __builder.AddAttribute(499, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => _newPass = __value, _newPass));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(500, "\n        ");
        __builder.OpenElement(501, "select");
        __builder.AddAttribute(502, "class", "ms-input");
        // `_newRole` starts as "Viewer", matching the first option, so the shown choice and the
        // field agree before any change.
        __builder.AddAttribute(503, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_newRole));
        __builder.AddAttribute(504, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string?>(this, __value => _newRole = __value, _newRole));
        __builder.SetUpdatesAttributeName("value");
        __builder.OpenElement(505, "option");
        __builder.AddContent(506, "Viewer");
        __builder.CloseElement();
        __builder.AddMarkupContent(507, "\n            ");
        __builder.OpenElement(508, "option");
        __builder.AddContent(509, "Editor");
        __builder.CloseElement();
        __builder.AddMarkupContent(510, "\n            ");
        __builder.OpenElement(511, "option");
        __builder.AddContent(512, "Admin");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(513, "\n        ");
        __builder.OpenElement(514, "button");
        __builder.AddAttribute(515, "class", "ms-btn ms-btn-primary");
        __builder.AddAttribute(516, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AddUserAsync));
        __builder.AddAttribute(517, "disabled", _busy);
        __builder.AddContent(518, L["Ekle / Güncelle"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(519, "\n\n    ");
        // Page-local styles for the user form grid and long usernames in the table.
        __builder.AddMarkupContent(520, "<style>\n        /* Kullanıcı formu: panele SIĞAN responsive grid — inputlar küçülebilir (min-width:0),\n           dar ekranda satırlara katlanır; taşma/binme yapısal olarak engellenir. */\n        .ms-users-form {\n            display: grid;\n            grid-template-columns: minmax(130px, 1fr) minmax(130px, 1fr) minmax(96px, 130px) auto;\n            gap: 10px; align-items: center; margin-top: 14px;\n        }\n        .ms-users-form .ms-input { width: 100%; min-width: 0; box-sizing: border-box; }\n        .ms-users-form .ms-btn { white-space: nowrap; }\n        @media (max-width: 640px) {\n            .ms-users-form { grid-template-columns: 1fr 1fr; }\n            .ms-users-form .ms-btn { grid-column: 1 / -1; }\n        }\n        /* Kullanıcı tablosu: uzun kullanıcı adları hücreyi taşırmasın. */\n        .ms-panel .ms-table td.ms-mono { overflow-wrap: anywhere; }\n    </style>");
        if (_userMsg != null)
        {
            __builder.OpenElement(521, "div");
            // Red or green depending on whether the last user action failed.
            __builder.AddAttribute(522, "class", "ms-inline-msg " + (_userErr ? "err" : "ok"));
            __builder.AddContent(523, _userMsg);
            __builder.CloseElement();
        }
        __builder.OpenElement(524, "p");
        __builder.AddAttribute(525, "class", "ms-muted");
        __builder.AddAttribute(526, "style", "font-size:13px;margin-top:10px");
        __builder.AddContent(527, L["Şifre değiştirmek için aynı kullanıcı adıyla yeni şifre girip \"Ekle / Güncelle\" deyin. Varsayılan"]);
        __builder.AddMarkupContent(528, "\n        ");
        __builder.AddMarkupContent(529, "<code>admin</code> ");
        __builder.AddContent(530, L["şifresini mutlaka değiştirin."]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(531, "\n\n");
        __builder.OpenElement(532, "section");
        __builder.AddAttribute(533, "class", "ms-panel");
        // Audit panel. Its entries stay empty until `ShowAuditAsync` first runs.
        __builder.AddAttribute(534, "style", (_tab == "denetim") ? "" : "display:none");
        __builder.OpenElement(535, "div");
        __builder.AddAttribute(536, "class", "ms-panel-head");
        __builder.OpenElement(537, "h2");
        __builder.AddContent(538, L["Denetim Kaydı"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(539, "\n    ");
        __builder.OpenElement(540, "p");
        __builder.AddAttribute(541, "class", "ms-muted");
        __builder.AddContent(542, L["Sistemi değiştiren her yönetim çağrısı burada: kim, nereden, neyi, hangi sonuçla. Uygulama log'undan ayrı bir dosyada tutulur (data-directory/audit), böylece kayıt kimsenin ayarladığı log seviyesine bağlı kalmaz. Okuma istekleri kaydedilmez; reddedilen denemeler (403) kaydedilir."]);
        __builder.CloseElement();
        __builder.AddMarkupContent(543, "\n    ");
        __builder.OpenElement(544, "div");
        __builder.AddAttribute(545, "class", "ms-actions-row");
        __builder.OpenElement(546, "button");
        __builder.AddAttribute(547, "class", "ms-btn");
        __builder.AddAttribute(548, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowAuditAsync));
        // Disabled while a read is in flight, so refreshes do not overlap.
        __builder.AddAttribute(549, "disabled", _auditBusy);
        __builder.AddContent(550, L["Yenile"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(551, "\n        ");
        __builder.OpenElement(552, "span");
        __builder.AddAttribute(553, "class", "ms-muted");
        __builder.AddContent(554, _audit.Count);
        __builder.AddContent(555, " ");
        __builder.AddContent(556, L["kayıt"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(557, "\n    ");
        __builder.OpenElement(558, "div");
        __builder.AddAttribute(559, "class", "ms-scroll-x");
        __builder.OpenElement(560, "table");
        __builder.AddAttribute(561, "class", "ms-table");
        __builder.OpenElement(562, "thead");
        __builder.OpenElement(563, "tr");
        __builder.OpenElement(564, "th");
        __builder.AddContent(565, L["Zaman (UTC)"]);
        __builder.CloseElement();
        __builder.OpenElement(566, "th");
        __builder.AddContent(567, L["Kullanıcı"]);
        __builder.CloseElement();
        __builder.OpenElement(568, "th");
        __builder.AddContent(569, L["Adres"]);
        __builder.CloseElement();
        __builder.OpenElement(570, "th");
        __builder.AddContent(571, L["İşlem"]);
        __builder.CloseElement();
        __builder.OpenElement(572, "th");
        __builder.AddContent(573, L["Sonuç"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(574, "<th>Node</th>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(575, "\n        ");
        __builder.OpenElement(576, "tbody");
        // Entries are shown in the order `Audit.Recent` returns them.
        foreach (var e in _audit)
        {
            __builder.OpenElement(577, "tr");
            __builder.OpenElement(578, "td");
            __builder.AddAttribute(579, "class", "ms-mono");
            // The round-trip UTC text, for example the shape "yyyy-MM-ddTHH:mm:ss.fffffff+00:00",
            // becomes "yyyy-MM-dd HH:mm:ss": the T becomes a space, and the fraction and offset
            // are cut at 19 characters.
            __builder.AddContent(580, e.Utc.Replace("T", " ")[..19]);
            __builder.CloseElement();
            __builder.AddMarkupContent(581, "\n                ");
            __builder.OpenElement(582, "td");
            __builder.AddContent(583, e.User);
            __builder.CloseElement();
            __builder.AddMarkupContent(584, "\n                ");
            __builder.OpenElement(585, "td");
            __builder.AddAttribute(586, "class", "ms-mono");
            __builder.AddContent(587, e.Ip);
            __builder.CloseElement();
            __builder.AddMarkupContent(588, "\n                ");
            __builder.OpenElement(589, "td");
            __builder.AddAttribute(590, "class", "ms-mono");
            __builder.AddContent(591, e.Action);
            __builder.CloseElement();
            __builder.AddMarkupContent(592, "\n                ");
            __builder.OpenElement(593, "td");
            __builder.OpenElement(594, "span");
            // Status 400 or higher, such as a 403 denial, is red; 200 is green.
            __builder.AddAttribute(595, "class", "ms-chip " + ((e.Status >= 400) ? "ms-chip-err" : "ms-chip-ok"));
            __builder.AddContent(596, e.Status);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(597, "\n                ");
            __builder.OpenElement(598, "td");
            __builder.AddAttribute(599, "class", "ms-muted");
            __builder.AddContent(600, e.Node);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // Placeholder row whose `colspan` of 6 spans all six header columns.
        if (_audit.Count == 0)
        {
            __builder.OpenElement(601, "tr");
            __builder.OpenElement(602, "td");
            __builder.AddAttribute(603, "colspan", "6");
            __builder.AddAttribute(604, "class", "ms-muted");
            __builder.AddContent(605, L["Henüz kayıt yok."]);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Supplied by an enclosing authentication cascade; `OnInitializedAsync` falls back to an
    /// anonymous principal when it is absent.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState> AuthState { get; set; } = null!;

    /// <summary>
    /// Switches the tab before the await, so the panel shows at once with the refresh button
    /// disabled. The file read runs on the thread pool, and its result replaces `_audit` as a
    /// whole.
    /// </summary>
    private async Task ShowAuditAsync()
    {
        _tab = "denetim";
        _auditBusy = true;
        try { _audit = await Task.Run(() => Audit.Recent(300)); }
        finally { _auditBusy = false; }
    }

    /// <summary>
    /// Copies the whole upload to a temporary file and parses its manifest. The file is kept so a
    /// later restore can be staged without uploading again.
    /// </summary>
    private async Task InspectBackupAsync(InputFileChangeEventArgs e)
    {
        // Clears the previous manifest and deletes the previous temp file first, so at most one
        // upload is kept and a failed inspection leaves nothing stageable.
        _backupBusy = true; _backupMsg = null; _backupErr = false; _manifest = null;
        DeleteUploadedFile();
        try
        {
            // Sets the allowed upload size to 5 × 1024³ = 5,368,709,120 bytes. The `L` suffix
            // keeps the product in 64-bit arithmetic, since it exceeds `int.MaxValue`. A larger
            // file throws and is reported through the catch below.
            await using var stream = e.File.OpenReadStream(5L * 1024 * 1024 * 1024);
            // The path is stored before copying, so if the copy fails, `DeleteUploadedFile` still
            // finds and removes the temp file on the next inspection or on dispose.
            _uploadedPath = Path.GetTempFileName();
            // `FileMode.Create` truncates the empty temp file. Read-write access lets the same
            // stream be rewound and parsed after the copy.
            await using var buffer = new FileStream(_uploadedPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.Asynchronous);
            await stream.CopyToAsync(buffer);
            // Set only after a complete copy. A stale name from an earlier upload cannot enable
            // staging, because `_manifest` was reset above.
            _uploadedName = e.File.Name;
            // The copy leaves the position at the end, so the stream must be rewound before the
            // manifest can be read from it.
            buffer.Position = 0;
            // The copied length is passed as the size; this size is the one shown in KB in the
            // preview.
            _manifest = await BackupApiEndpoints.ReadManifestAsync(buffer, e.File.Name, buffer.Length, default);
            _backupMsg = L["Yedek okundu. İçeriği aşağıda; onaylamadan hiçbir şey değişmedi."];
        }
        catch (Exception ex) { _backupErr = true; _backupMsg = L["Yedek okunamadı:"] + " " + ex.Message; }
        finally { _backupBusy = false; }
    }

    private async Task StageRestoreAsync()
    {
        // These three are all set only by a successful inspection; without them there is nothing
        // to stage.
        if (_uploadedPath is null || _uploadedName is null || _manifest is null) return;
        // Repeats the render-time condition so the restore rule holds no matter how this handler
        // is reached.
        if (!_manifest.HasKeyRing || !_manifest.HasCatalog)
        {
            _backupErr = true;
            _backupMsg = L["Yedekte şifreleme anahtarları ya da katalog yok; geri yükleme reddedildi."];
            return;
        }
        _backupBusy = true; _backupMsg = null; _backupErr = false;
        try
        {
            // A read-only stream over the kept file. The staging call cannot modify the file,
            // so it can be reused later.
            await using var source = new FileStream(_uploadedPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous);
            // Stages into the data directory resolved from the current options, with `_me` passed
            // along as the requesting user.
            await BackupApiEndpoints.StageRestoreAsync(DataDir, source, _uploadedName, _me, default);
            // Written only after staging returns, since an exception skips it. The "O" format
            // yields the round-trip text that the audit table trims; an unknown user is recorded
            // as "?".
            Audit.Record(new AuditEntry(DateTimeOffset.UtcNow.ToString("O"), _me ?? "?", "-",
                "UI backup.stage " + _uploadedName, 200, Environment.MachineName));
            // Marks the staged restore for the notice and cancel button.
            _staged = _uploadedName;
            _backupMsg = L["Hazırlandı. Servisi yeniden başlattığınızda geri yükleme uygulanacak."];
        }
        catch (Exception ex) { _backupErr = true; _backupMsg = L["Hazırlanamadı:"] + " " + ex.Message; }
        finally { _backupBusy = false; }
    }

    /// <summary>
    /// Leaves the kept upload and manifest in place, so the same file can be staged again without
    /// another upload.
    /// </summary>
    private void CancelStage()
    {
        BackupApiEndpoints.CancelStagedRestore(DataDir);
        _staged = null;
        _backupMsg = L["Hazırlanan geri yükleme iptal edildi."];
        _backupErr = false;
    }

    /// <summary>
    /// Resolved on every access, so it follows the current option values.
    /// </summary>
    private string DataDir =>
        BackupApiEndpoints.ResolveDataDirectory(CoreOptions.Value);

    /// <summary>
    /// The message reads `Catalog.Version` after the reload so it shows the version just loaded;
    /// any exception becomes the message instead.
    /// </summary>
    private async Task ReloadCatalogAsync()
    {
        _reloading = true; _reloadMsg = null;
        try { await Writer.ReloadAsync(); _reloadMsg = $"{L["Yüklendi — katalog sürümü"]} {Catalog.Version}."; }
        catch (Exception ex) { _reloadMsg = L["Hata:"] + " " + ex.Message; }
        finally { _reloading = false; }
    }

    /// <summary>
    /// Seeds the form fields from one settings snapshot. It then resolves the user, loads the user
    /// list, reads any staged restore, and only then starts the timer.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var s = SystemSettings.Current;
        _cpu = s.MaxCpuPercent;
        _mem = s.MaxMemoryPercent;
        _gpu = s.MaxGpuPercent;
        _basemap = s.Basemap;
        _ovThreshold = s.OverviewAutoMinFeatures;
        _ovTtl = s.OverviewDefaultTtlSeconds;

        // Without a cascaded state, an empty principal is used; its identity has no name, so `_me`
        // becomes null.
        var auth = await (AuthState ?? Task.FromResult(new AuthenticationState(new ClaimsPrincipal())));
        _me = auth.User.Identity?.Name;
        _users = await Users.ListAsync();

        // Null when nothing is staged, which hides the staged notice.
        _staged = BackupApiEndpoints.StagedRestoreName(DataDir);

        // Anlık ölçülerin güncel kalması için hafif bir yenileme.
        _refresh = new Timer(_ => InvokeAsync(StateHasChanged), null,
            TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Builds a complete new settings object from all six fields, so the basemap and overview
    /// values are saved along with the budget. The finally block clears `_busy` even if the update
    /// throws.
    /// </summary>
    private async Task SaveBudgetAsync()
    {
        _busy = true; _budgetMsg = null;
        try
        {
            await SystemSettings.UpdateAsync(new SystemSettings
            { MaxCpuPercent = _cpu, MaxMemoryPercent = _mem, MaxGpuPercent = _gpu, Basemap = _basemap,
              OverviewAutoMinFeatures = _ovThreshold, OverviewDefaultTtlSeconds = _ovTtl });
            // Reports only CPU and RAM; for example, 70 and 80 give "CPU %70 / RAM %80.".
            _budgetMsg = $"{L["Kaydedildi:"]} CPU %{_cpu} / RAM %{_mem}.";
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Only `ArgumentException` is turned into a user message. The early return inside the try
    /// still runs the finally block and clears `_busy`.
    /// </summary>
    private async Task AddUserAsync()
    {
        _busy = true; _userMsg = null; _userErr = false;
        try
        {
            // The length check runs on the untrimmed password; for example, "abc12" has 5
            // characters and is rejected before any call.
            if (_newPass.Length < 6) { _userErr = true; _userMsg = L["Şifre en az 6 karakter olmalı."]; return; }
            // The username is trimmed before saving, while the confirmation message below shows it
            // as typed.
            await Users.UpsertAsync(_newUser.Trim(), _newPass, _newRole);
            _users = await Users.ListAsync();
            _userMsg = $"'{_newUser}' {L["kaydedildi"]} ({_newRole}).";
            // Chained assignment clears both fields after success; the chosen role stays selected
            // for the next entry.
            _newUser = _newPass = "";
        }
        catch (ArgumentException ex) { _userErr = true; _userMsg = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Deletes the user, then reloads the list so the table drops the row, and reports success.
    /// </summary>
    private async Task DeleteUserAsync(string username)
    {
        await Users.DeleteAsync(username);
        _users = await Users.ListAsync();
        _userMsg = "'" + username + "' " + L["silindi."]; _userErr = false;
    }

    /// <summary>
    /// Stops the timer, so no callback reaches this component after it is gone, and deletes the
    /// kept upload.
    /// </summary>
    public void Dispose()
    {
        // The timer is disposed first so no further re-render is queued, then the kept upload is
        // deleted.
        _refresh?.Dispose();
        DeleteUploadedFile();
    }

    /// <summary>Deletes the kept upload's temporary file, if any; a file still in use is left.</summary>
    private void DeleteUploadedFile()
    {
        // Nothing to do when no upload is kept, for example before the first inspection.
        if (_uploadedPath is null) return;
        try { File.Delete(_uploadedPath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // Cleared even when deletion failed, so a file that could not be deleted is not retried.
        _uploadedPath = null;
    }

    /// <summary>
    /// Source of the options from which `DataDir` resolves the data directory.
    /// </summary>
    [Inject]
    private IOptions<MapSystemCoreOptions> CoreOptions { get; set; } = null!;

    /// <summary>
    /// Used only to reload the catalog from disk.
    /// </summary>
    [Inject]
    private ICatalogWriter Writer { get; set; } = null!;

    /// <summary>
    /// Live catalog read for the system counts and for the restore comparison column.
    /// </summary>
    [Inject]
    private ICatalog Catalog { get; set; } = null!;

    [Inject]
    private IAuditLog Audit { get; set; } = null!;

    [Inject]
    private IUserService Users { get; set; } = null!;

    /// <summary>
    /// `Gpu` and `Governor` provide the live gauge readings refreshed by the timer.
    /// </summary>
    [Inject]
    private GpuMonitor Gpu { get; set; } = null!;

    [Inject]
    private ResourceGovernor Governor { get; set; } = null!;

    /// <summary>
    /// Read once at initialization and written by `SaveBudgetAsync`.
    /// </summary>
    [Inject]
    private ISystemSettingsService SystemSettings { get; set; } = null!;

    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    /// <summary>
    /// Indexed with a text key to get the displayed string.
    /// </summary>
    [Inject]
    private Localizer L { get; set; } = null!;

    /// <summary>
    /// The "sistem" panel is shown first.
    /// </summary>
    private string _tab = "sistem";
    /// <summary>
    /// Empty until the audit tab or refresh loads entries, so the count shows 0 and the placeholder
    /// row appears.
    /// </summary>
    private IReadOnlyList<AuditEntry> _audit = Array.Empty<AuditEntry>();
    /// <summary>
    /// Overwritten from saved settings in `OnInitializedAsync`.
    /// </summary>
    private string _basemap = "";
    private string _newUser = "";
    private string _newPass = "";
    private string _newRole = "Viewer";
    /// <summary>
    /// Empty until `OnInitializedAsync` lists users; replaced after each add, update or delete.
    /// </summary>
    private IReadOnlyList<AppUser> _users = Array.Empty<AppUser>();
}
