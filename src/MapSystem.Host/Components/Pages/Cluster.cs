/*
 * Renders an admin-only cluster dashboard: the leader badge, configuration warnings, live nodes, a
 * layer-to-node pin matrix, the published routing table and node credentials. LoadAsync fills a
 * set of snapshot fields from the node registry, routing store, placement engine, catalog, options
 * and cluster authority. BuildRenderTree only reads those fields. A five-second timer and each
 * user action (toggling a pin, dropping a layer on a node, clearing pins, revoking or forgetting a
 * credential) call the matching service and then LoadAsync again, so the page always shows freshly
 * fetched state rather than a locally patched copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MapSystem.Orchestrator;
using MapSystem.Orchestrator.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;

namespace MapSystem.Host.Components.Pages;

/// <summary>
/// The page is served at /cluster to users in the Admin role. All of its markup is produced in code
/// by BuildRenderTree, not by a Razor template.
/// </summary>
[Authorize(Roles = "Admin")]
[Route("/cluster")]
public class Cluster : ComponentBase, IDisposable
{
    /// <summary>
    /// These services are set by the component's dependency injection after construction; they are
    /// non-null only once the component is initialized, so they must not be used from the
    /// constructor.
    /// </summary>
    [Inject] private IOptions<ClusterOptions> ClusterOptions { get; set; } = null!;
    [Inject] private ClusterIdentity Identity { get; set; } = null!;
    [Inject] private MapSystem.Orchestrator.IClusterAuthority Authority { get; set; } = null!;
    [Inject] private IOptions<MapSystem.Tiles.TilesOptions> TileOptions { get; set; } = null!;
    [Inject] private IOptions<OrchestratorOptions> OrchOptions { get; set; } = null!;
    [Inject] private IOptions<MapSystem.Core.Configuration.MapSystemCoreOptions> CoreOptions { get; set; } = null!;
    [Inject] private MapSystem.Core.Catalog.ICatalog Catalog { get; set; } = null!;
    [Inject] private PlacementEngine Placement { get; set; } = null!;
    [Inject] private ILeaderElection Leader { get; set; } = null!;
    [Inject] private IRoutingStore Routing { get; set; } = null!;
    [Inject] private INodeRegistry Registry { get; set; } = null!;
    [Inject] private MapSystem.Host.Localizer L { get; set; } = null!;

    /// <summary>
    /// Snapshot of live nodes from the registry, replaced wholesale by every LoadAsync call; the
    /// render code, the matrix columns and BuildWarnings all read this same list.
    /// </summary>
    private IReadOnlyList<NodeInfo> _nodes = Array.Empty<NodeInfo>();
    private IReadOnlyList<LayerPlacement> _routing = Array.Empty<LayerPlacement>();
    /// <summary>
    /// Keys of the form "workspaceId:layerId" for WMTS-published layers, deduplicated and sorted;
    /// each key is one matrix row and is also the key passed to the placement engine's pin methods.
    /// </summary>
    private List<string> _layers = new();
    private List<string> _warnings = new();
    private string _selfNodeId = "";
    private int _replicationFactor = 1;
    private List<NodeCredential> _credentials = new();
    private string _modeLabel = "";
    /// <summary>
    /// Layer key recorded when a matrix row starts being dragged and consumed by DropOnNode; null
    /// means no drag is in progress, and DropOnNode resets it after each drop.
    /// </summary>
    private string _dragged = null!;
    /// <summary>
    /// True when a Redis setting is present; it selects the mode label and gates the "not shared
    /// between nodes" warning.
    /// </summary>
    private bool _clustered;
    /// <summary>
    /// Periodic reload timer created in OnInitializedAsync and released in Dispose.
    /// </summary>
    private System.Threading.Timer? _refresh;
    private bool _authEnabled;
    /// <summary>
    /// Only refreshed while authority checks are enabled, so it keeps its last value (initially
    /// false) otherwise; BuildWarnings therefore also checks _authEnabled before using it.
    /// </summary>
    private bool _bootstrapPending;

    /// <summary>
    /// Null or empty means no leader was found, which switches the title chip to the warning
    /// variant.
    /// </summary>
    private string? _leaderNodeId;
    private bool _leaderIsSelf;

    /// <summary>
    /// Each builder call carries a hard-coded sequence number that Blazor uses to diff renders; the
    /// numbers must stay fixed per source position and increase through the method, and calls
    /// inside loops deliberately reuse the same numbers on every iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h1");
        builder.AddAttribute(1, "class", "ms-page-title");
        builder.AddContent(2, L["Cluster & Node'lar"]);
        // The leader chip appears when a leader id is known from the registry or from this node's
        // own election state; otherwise the warning chip tells the admin the placement table is
        // not being updated.
        if (!string.IsNullOrEmpty(_leaderNodeId))
        {
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "ms-chip ms-chip-ok");
            builder.AddContent(5, L["Lider"]);
            builder.AddContent(6, ": ");
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "ms-mono");
            builder.AddContent(9, _leaderNodeId);
            builder.CloseElement();
            // Adds a "this node" suffix only when the leader id equals this node's id, compared
            // case-insensitively in LoadAsync.
            builder.AddContent(10, _leaderIsSelf ? " (" + L["bu node"] + ")" : "");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "ms-chip ms-chip-warn");
            builder.AddContent(13, L["Lider yok — yerleşim tablosu güncellenmiyor"]);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The warnings panel is omitted entirely when BuildWarnings returned nothing.
        if (_warnings.Count > 0)
        {
            builder.OpenElement(14, "section");
            builder.AddAttribute(15, "class", "ms-panel");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "ms-panel-head");
            builder.OpenElement(18, "h2");
            builder.AddContent(19, L["Yapılandırma uyarıları"]);
            builder.CloseElement();
            builder.CloseElement();
            foreach (var w in _warnings)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "ms-alert ms-alert-warn");
                builder.AddAttribute(22, "style", "margin-bottom:8px");
                builder.AddContent(23, w);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(24, "section");
        builder.AddAttribute(25, "class", "ms-panel");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "ms-panel-head");
        builder.OpenElement(28, "h2");
        builder.AddContent(29, L["Canlı Node'lar"]);
        builder.CloseElement();
        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "class", "ms-muted");
        builder.AddContent(32, L["Bu node"]);
        builder.AddContent(33, ": ");
        builder.OpenElement(34, "span");
        builder.AddAttribute(35, "class", "ms-mono");
        builder.AddContent(36, _selfNodeId);
        builder.CloseElement();
        builder.AddContent(37, " · ");
        builder.AddContent(38, _modeLabel);
        builder.AddContent(39, " · ");
        builder.AddContent(40, L["Kopya sayısı"]);
        builder.AddContent(41, ": ");
        builder.AddContent(42, _replicationFactor);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "ms-scroll-x");
        builder.OpenElement(45, "table");
        builder.AddAttribute(46, "class", "ms-table");
        builder.OpenElement(47, "thead");
        builder.OpenElement(48, "tr");
        builder.AddMarkupContent(49, "<th>Node</th>");
        builder.OpenElement(50, "th");
        builder.AddContent(51, L["Rol"]);
        builder.CloseElement();
        builder.OpenElement(52, "th");
        builder.AddContent(53, L["Sürüm"]);
        builder.CloseElement();
        builder.OpenElement(54, "th");
        builder.AddContent(55, L["Adres"]);
        builder.CloseElement();
        builder.AddMarkupContent(56, "<th>CPU</th><th>RAM</th>");
        builder.OpenElement(57, "th");
        builder.AddContent(58, L["Disk"]);
        builder.CloseElement();
        builder.OpenElement(59, "th");
        builder.AddContent(60, L["Etiketler"]);
        builder.CloseElement();
        builder.OpenElement(61, "th");
        builder.AddContent(62, L["Son Heartbeat"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(63, "tbody");
        // One table row per live node, in the order the registry returned them.
        foreach (var n in _nodes)
        {
            // Seconds since the node's last heartbeat, measured at render time, so a node that
            // stops reporting shows a growing age on each timer-driven rerender.
            var age = (DateTimeOffset.UtcNow - n.LastHeartbeatUtc).TotalSeconds;
            builder.OpenElement(64, "tr");
            builder.OpenElement(65, "td");
            builder.AddAttribute(66, "class", "ms-mono");
            builder.AddContent(67, n.NodeId);
            if (n.IsLeader)
            {
                builder.OpenElement(68, "span");
                builder.AddAttribute(69, "class", "ms-badge ms-badge-ok");
                builder.AddContent(70, L["LİDER"]);
                builder.CloseElement();
            }
            // Node ids are compared case-insensitively here and everywhere else on the page, so
            // "Node-A" and "node-a" count as the same node.
            if (string.Equals(n.NodeId, _selfNodeId, StringComparison.OrdinalIgnoreCase))
            {
                builder.OpenElement(71, "span");
                builder.AddAttribute(72, "class", "ms-badge");
                builder.AddContent(73, L["bu node"]);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(74, "td");
            builder.AddContent(75, n.Role);
            builder.CloseElement();
            builder.OpenElement(76, "td");
            builder.AddAttribute(77, "class", "ms-mono ms-muted");
            // An empty version shows a dash; the address cell below also treats whitespace-only
            // values as missing.
            builder.AddContent(78, string.IsNullOrEmpty(n.Version) ? "—" : n.Version);
            builder.CloseElement();
            builder.OpenElement(79, "td");
            builder.AddAttribute(80, "class", "ms-mono ms-muted");
            builder.AddContent(81, string.IsNullOrWhiteSpace(n.BaseAddress) ? "—" : n.BaseAddress);
            builder.CloseElement();
            builder.OpenElement(82, "td");
            builder.AddContent(83, n.Capabilities.CpuCores);
            builder.AddContent(84, " ");
            builder.AddContent(85, L["çekirdek"]);
            builder.AddContent(86, " ");
            builder.OpenElement(87, "span");
            builder.AddAttribute(88, "class", "ms-muted");
            builder.AddContent(89, n.CpuPercent.ToString("0"));
            builder.AddContent(90, "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(91, "td");
            // Divides by 10^9, so the figure is in decimal gigabytes, not 2^30-byte units; a
            // 17,179,869,184-byte machine reads as about 17 rather than 16.
            builder.AddContent(92, n.Capabilities.TotalMemoryBytes / 1_000_000_000);
            builder.AddContent(93, " GB ");
            builder.OpenElement(94, "span");
            builder.AddAttribute(95, "class", "ms-muted");
            builder.AddContent(96, n.MemoryPercent.ToString("0"));
            builder.AddContent(97, "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(98, "td");
            builder.OpenElement(99, "span");
            // Only a disk class of exactly "nvme" (case-sensitive) gets the highlighted chip;
            // every other value, including "NVMe", gets the plain chip.
            builder.AddAttribute(100, "class", "ms-chip " + (n.Capabilities.DiskClass == "nvme" ? "ms-chip-ok" : ""));
            builder.AddContent(101, n.Capabilities.DiskClass);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(102, "td");
            builder.AddAttribute(103, "class", "ms-muted");
            builder.AddContent(104, n.Capabilities.Labels.Count == 0 ? "—" : string.Join(", ", n.Capabilities.Labels));
            builder.CloseElement();
            builder.OpenElement(105, "td");
            builder.OpenElement(106, "span");
            // A heartbeat up to 30 seconds old gets the OK badge, anything older the warning
            // badge; for example, a heartbeat 42.6 s ago shows "43 sn" in the warning style.
            builder.AddAttribute(107, "class", "ms-badge " + (age <= 30 ? "ms-badge-ok" : "ms-badge-warn"));
            builder.AddContent(108, age.ToString("0"));
            builder.AddContent(109, " sn");
            builder.CloseElement();
            builder.AddContent(110, " ");
            builder.OpenElement(111, "span");
            builder.AddAttribute(112, "class", "ms-muted");
            // Heartbeat times are stored in UTC and converted to the server process's local time
            // zone for display.
            builder.AddContent(113, n.LastHeartbeatUtc.ToLocalTime().ToString("HH:mm:ss"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // The empty-state hint is emitted after the table, so an empty list still renders the
        // header row.
        if (_nodes.Count == 0)
        {
            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "ms-empty");
            builder.AddContent(116, L["Canlı node yok. (Tek-node modda heartbeat birkaç saniye içinde görünür.)"]);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(117, "section");
        builder.AddAttribute(118, "class", "ms-panel");
        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "ms-panel-head");
        builder.OpenElement(121, "h2");
        builder.AddContent(122, L["Atama Matrisi"]);
        builder.AddContent(123, " ");
        builder.OpenElement(124, "span");
        builder.AddAttribute(125, "class", "ms-muted");
        builder.AddContent(126, L["(hücreye tıkla = pinle/kaldır · satırı node başlığına sürükle)"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // The matrix needs at least one layer row and one node column; if either list is empty,
        // only the explanatory text is shown.
        if (_layers.Count == 0 || _nodes.Count == 0)
        {
            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "ms-empty");
            builder.AddContent(129, L["Matris için yayında katman ve canlı node gerekir."]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "ms-scroll-x");
            builder.OpenElement(132, "table");
            builder.AddAttribute(133, "class", "ms-table ms-matrix");
            builder.OpenElement(134, "thead");
            builder.OpenElement(135, "tr");
            builder.OpenElement(136, "th");
            builder.AddContent(137, L["Katman"]);
            builder.CloseElement();
            foreach (var n in _nodes)
            {
                // The node id is copied into a local so that the drop callback for this header
                // cell captures this column's node.
                var nodeId = n.NodeId;
                builder.OpenElement(138, "th");
                builder.AddAttribute(139, "class", "ms-matrix-node");
                // Preventing the default dragover action is what lets the browser accept a drop on
                // this header; without it the ondrop handler would never fire.
                builder.AddEventPreventDefaultAttribute(140, "ondragover", true);
                // Dropping a dragged layer row on a node header pins that layer to this node
                // alone, through DropOnNode.
                builder.AddAttribute(141, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => DropOnNode(nodeId)));
                builder.AddContent(142, nodeId);
                builder.CloseElement();
            }
            builder.AddMarkupContent(143, "<th></th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(144, "tbody");
            foreach (var layer in _layers)
            {
                // Pins and effective placement are computed once per row as case-insensitive sets,
                // so the per-cell Contains checks below are cheap.
                var pins = Pins(layer);
                var effective = Effective(layer);
                builder.OpenElement(145, "tr");
                builder.AddAttribute(146, "draggable", "true");
                // Dragging starts by remembering the row's layer key; nothing is sent to the
                // server until the row is dropped on a node header.
                builder.AddAttribute(147, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dragged = layer; }));
                builder.OpenElement(148, "td");
                builder.AddAttribute(149, "class", "ms-mono");
                builder.AddAttribute(150, "title", L["Sürükleyip bir node başlığına bırakın"]);
                builder.AddContent(151, "⠿ ");
                builder.AddContent(152, layer);
                builder.CloseElement();
                foreach (var n in _nodes)
                {
                    var node = n.NodeId;
                    builder.OpenElement(153, "td");
                    // A manual pin takes precedence over the leader's automatic placement: a cell
                    // that is both pinned and effectively placed shows only the pin marker.
                    builder.AddAttribute(154, "class", "ms-matrix-cell " + (pins.Contains(node) ? "pinned" : ""));
                    // Clicking any cell, marked or empty, toggles a manual pin of this layer on
                    // this node.
                    builder.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePin(layer, node)));
                    if (pins.Contains(node))
                    {
                        builder.OpenElement(156, "span");
                        builder.AddAttribute(157, "title", L["Manuel pin"]);
                        builder.AddContent(158, "📌");
                        builder.CloseElement();
                    }
                    else if (effective.Contains(node))
                    {
                        builder.OpenElement(159, "span");
                        builder.AddAttribute(160, "class", "ms-muted");
                        builder.AddAttribute(161, "title", L["Otomatik yerleşim"]);
                        builder.AddContent(162, "●");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.OpenElement(163, "td");
                // The clear button is offered only for rows that have at least one manual pin.
                if (pins.Count > 0)
                {
                    builder.OpenElement(164, "button");
                    builder.AddAttribute(165, "class", "ms-btn ms-btn-sm");
                    builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClearPins(layer)));
                    builder.AddContent(167, L["Pini kaldır"]);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(168, "p");
            builder.AddAttribute(169, "class", "ms-muted");
            builder.AddAttribute(170, "style", "margin-top:8px;font-size:13px");
            builder.AddContent(171, L["📌 manuel pin (öncelikli) · ● liderin otomatik yerleşimi. Pin değişiklikleri liderin bir sonraki reconcile'ında (≤15 sn) routing tablosuna uygulanır."]);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(172, "section");
        builder.AddAttribute(173, "class", "ms-panel");
        builder.OpenElement(174, "div");
        builder.AddAttribute(175, "class", "ms-panel-head");
        builder.OpenElement(176, "h2");
        builder.AddContent(177, L["Yayınlanan Routing Tablosu"]);
        builder.CloseElement();
        builder.CloseElement();
        // The routing table shows what the store currently holds, independent of the matrix; a new
        // pin appears here only after the leader next applies it.
        if (_routing.Count == 0)
        {
            builder.OpenElement(178, "div");
            builder.AddAttribute(179, "class", "ms-empty");
            builder.AddContent(180, L["Henüz yerleşim yok — lider, yayında katman gördükçe atamaları burada yayınlar."]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(181, "table");
            builder.AddAttribute(182, "class", "ms-table");
            builder.OpenElement(183, "thead");
            builder.OpenElement(184, "tr");
            builder.OpenElement(185, "th");
            builder.AddContent(186, L["Katman"]);
            builder.CloseElement();
            builder.OpenElement(187, "th");
            builder.AddContent(188, L["Node(lar)"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(189, "tbody");
            foreach (var p in _routing)
            {
                builder.OpenElement(190, "tr");
                builder.OpenElement(191, "td");
                builder.AddAttribute(192, "class", "ms-mono");
                // Rows are labelled with the same "workspace:layer" form used as matrix keys,
                // which is how Effective matches the two.
                builder.AddContent(193, p.WorkspaceId);
                builder.AddContent(194, ":");
                builder.AddContent(195, p.LayerId);
                builder.CloseElement();
                builder.OpenElement(196, "td");
                builder.AddAttribute(197, "class", "ms-mono");
                builder.AddContent(198, string.Join(", ", p.NodeIds));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(199, "section");
        builder.AddAttribute(200, "class", "ms-panel");
        builder.OpenElement(201, "div");
        builder.AddAttribute(202, "class", "ms-panel-head");
        builder.OpenElement(203, "h2");
        builder.AddContent(204, L["Node Kimlikleri"]);
        builder.CloseElement();
        builder.OpenElement(205, "span");
        builder.AddAttribute(206, "class", "ms-hint");
        builder.AddContent(207, L["Katılım anahtarıyla gelen her node kendine ait bir token alır; iptal edilen node bir kalp atışı içinde havuzdan çıkar."]);
        builder.CloseElement();
        builder.CloseElement();
        // With authority checks disabled the whole credential list is replaced by a single notice.
        if (!_authEnabled)
        {
            builder.OpenElement(208, "div");
            builder.AddAttribute(209, "class", "ms-empty");
            builder.AddContent(210, L["Tek node kurulumunda kimlik doğrulama kullanılmaz."]);
            builder.CloseElement();
        }
        else
        {
            // The bootstrap notice is shown in addition to the credential table, not instead of
            // it.
            if (_bootstrapPending)
            {
                builder.OpenElement(211, "div");
                builder.AddAttribute(212, "class", "ms-alert");
                builder.AddContent(213, L["Bu cluster için katılım anahtarı tanımlı değil. İlk node'un ayarına MapSystem:Cluster:JoinToken ekleyip yeniden başlatın."]);
                builder.CloseElement();
            }
            if (_credentials.Count == 0)
            {
                builder.OpenElement(214, "div");
                builder.AddAttribute(215, "class", "ms-empty");
                builder.AddContent(216, L["Henüz kimlik verilmemiş."]);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(217, "div");
                builder.AddAttribute(218, "class", "ms-scroll-x");
                builder.OpenElement(219, "table");
                builder.AddAttribute(220, "class", "ms-table");
                builder.OpenElement(221, "thead");
                builder.OpenElement(222, "tr");
                builder.OpenElement(223, "th");
                builder.AddContent(224, L["Node"]);
                builder.CloseElement();
                builder.OpenElement(225, "th");
                builder.AddContent(226, L["Durum"]);
                builder.CloseElement();
                builder.OpenElement(227, "th");
                builder.AddContent(228, L["Adres"]);
                builder.CloseElement();
                builder.OpenElement(229, "th");
                builder.AddContent(230, L["Verildiği tarih"]);
                builder.CloseElement();
                builder.OpenElement(231, "th");
                builder.AddContent(232, L["Son görülme"]);
                builder.CloseElement();
                builder.AddMarkupContent(233, "<th></th>");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(234, "tbody");
                foreach (var c in _credentials)
                {
                    // Copies the node id into a local for the revoke and forget callbacks of this
                    // row.
                    var credentialNodeId = c.NodeId;
                    builder.OpenElement(235, "tr");
                    builder.OpenElement(236, "td");
                    builder.AddAttribute(237, "class", "ms-mono");
                    builder.AddContent(238, c.NodeId);
                    builder.AddContent(239, " ");
                    builder.AddContent(240, string.Equals(c.NodeId, _selfNodeId, StringComparison.OrdinalIgnoreCase) ? L["(bu node)"] : "");
                    builder.CloseElement();
                    builder.OpenElement(241, "td");
                    if (c.IsActive)
                    {
                        builder.OpenElement(242, "span");
                        builder.AddAttribute(243, "class", "ms-badge ms-badge-ok");
                        builder.AddContent(244, L["etkin"]);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(245, "span");
                        builder.AddAttribute(246, "class", "ms-badge ms-badge-danger");
                        builder.AddContent(247, L["iptal"]);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.OpenElement(248, "td");
                    builder.AddAttribute(249, "class", "ms-mono");
                    builder.AddContent(250, c.IssuedTo ?? "—");
                    builder.CloseElement();
                    builder.OpenElement(251, "td");
                    builder.AddContent(252, c.IssuedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                    builder.CloseElement();
                    builder.OpenElement(253, "td");
                    // A credential that has never been seen shows a dash instead of a time.
                    builder.AddContent(254, c.LastSeenUtc is { } seen ? seen.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "—");
                    builder.CloseElement();
                    builder.OpenElement(255, "td");
                    // Active credentials of other nodes can be revoked; this node's own active
                    // credential gets no button, so the page cannot revoke the node serving it;
                    // revoked credentials instead offer deletion of the record.
                    if (c.IsActive && !string.Equals(c.NodeId, _selfNodeId, StringComparison.OrdinalIgnoreCase))
                    {
                        builder.OpenElement(256, "button");
                        builder.AddAttribute(257, "class", "ms-btn ms-btn-danger");
                        builder.AddAttribute(258, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RevokeAsync(credentialNodeId)));
                        builder.AddContent(259, L["İptal et"]);
                        builder.CloseElement();
                    }
                    else if (!c.IsActive)
                    {
                        builder.OpenElement(260, "button");
                        builder.AddAttribute(261, "class", "ms-btn");
                        builder.AddAttribute(262, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ForgetAsync(credentialNodeId)));
                        builder.AddContent(263, L["Kaydı sil"]);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Loads the first snapshot before the first complete render, then starts the refresh timer.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
        // The timer fires on a thread-pool thread every 5 seconds after an initial 5-second delay;
        // InvokeAsync moves the reload and rerender onto the component's synchronization context,
        // which is required before StateHasChanged, and the returned task is discarded.
        _refresh = new System.Threading.Timer(
            _ => _ = InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); }),
            null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Rebuilds every snapshot field from the services. BuildWarnings runs last because it reads
    /// nodes, routing, the clustered flag and the authority state set earlier in this method.
    /// </summary>
    private async Task LoadAsync()
    {
        _nodes = await Registry.GetLiveNodesAsync();
        _routing = await Routing.GetAsync();
        // The placement engine is refreshed here, before the next render, because that render
        // reads its ManualPins through Pins.
        await Placement.RefreshAsync();
        // Only layers published over WMTS become matrix rows; a layer listed under several records
        // appears once after Distinct.
        _layers = Catalog.LayersWithProtocol(MapSystem.Core.Domain.ServiceProtocols.Wmts)
            .Select(r => r.Workspace.Id + ":" + r.Layer.Id).Distinct().OrderBy(k => k).ToList();
        _selfNodeId = CoreOptions.Value.NodeId;
        _clustered = !string.IsNullOrWhiteSpace(CoreOptions.Value.Redis);
        _replicationFactor = OrchOptions.Value.ReplicationFactor;
        // The leader comes from the registry flag when any live node carries it; otherwise this
        // node's own election result is used, and null means no leader. For example, with live
        // nodes A and B both unflagged and Leader.IsLeader true on node A, the leader id becomes
        // "A" and _leaderIsSelf becomes true.
        var leaderNode = _nodes.FirstOrDefault(n => n.IsLeader);
        _leaderNodeId = leaderNode?.NodeId ?? (Leader.IsLeader ? _selfNodeId : null);
        _leaderIsSelf = string.Equals(_leaderNodeId, _selfNodeId, StringComparison.OrdinalIgnoreCase);
        // Three labels are possible: no Redis means single-node mode; with Redis, Mesh mode means
        // one Redis per node, and any other mode means a shared Redis.
        _modeLabel = !_clustered
            ? L["tek node (Redis yok)"]
            : ClusterOptions.Value.Mode == ClusterMode.Mesh
                ? L["mesh — her node kendi Redis'i"]
                : L["paylaşımlı Redis"];
        _authEnabled = Authority.Enabled;
        // The credential list and bootstrap flag are fetched only when the authority is enabled;
        // otherwise both keep their previous values.
        if (_authEnabled)
        {
            _credentials = (await Authority.ListAsync()).ToList();
            _bootstrapPending = await Authority.IsBootstrapPendingAsync();
        }
        // Warnings are rebuilt from scratch on every load, so a condition that clears disappears
        // on the next refresh.
        _warnings = BuildWarnings();
    }

    /// <summary>
    /// Revokes the node's credential through the authority, then reloads so the row switches to its
    /// revoked state and the forget button.
    /// </summary>
    private async Task RevokeAsync(string nodeId)
    {
        await Authority.RevokeAsync(nodeId);
        await LoadAsync();
    }

    /// <summary>
    /// Removes a revoked credential's record through the authority and reloads, which drops the row
    /// from the table.
    /// </summary>
    private async Task ForgetAsync(string nodeId)
    {
        await Authority.ForgetAsync(nodeId);
        await LoadAsync();
    }

    /// <summary>
    /// Collects human-readable configuration problems from the current snapshot; each check is
    /// independent, so several warnings can appear together, and most apply only when more than one
    /// live node exists.
    /// </summary>
    private List<string> BuildWarnings()
    {
        var warnings = new List<string>();
        // More than one live node without Redis means catalog, session keys and pins are not
        // shared between them.
        if (!_clustered && _nodes.Count > 1)
        {
            warnings.Add(L["Redis yapılandırılmamış: katalog, oturum anahtarları ve pinler node'lar arasında paylaşılmıyor."]);
        }
        // Blank versions are ignored, so only conflicting reported versions count; nodes reporting
        // "1.2" and "1.3" plus one reporting nothing produce one warning listing "1.2, 1.3".
        var versions = _nodes.Select(n => n.Version).Where(v => !string.IsNullOrEmpty(v)).Distinct().ToList();
        if (_nodes.Count > 1 && versions.Count > 1)
        {
            warnings.Add(L["Node'lar farklı sürümlerde:"] + " " + string.Join(", ", versions));
        }
        // Any tile cache provider other than "redis" (case-insensitive) is treated as per-node.
        if (_nodes.Count > 1 && !string.Equals(TileOptions.Value.CacheProvider, "redis", StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add(L["Tile önbelleği node'a özel: her node kendi piramidini üretir. Ortak önbellek için CacheProvider=redis ya da paylaşımlı disk kullanın."]);
        }
        // A node with no published base address cannot be targeted by the gateway, so a single
        // such node is enough to raise this warning.
        if (_nodes.Count > 1 && _nodes.Any(n => string.IsNullOrWhiteSpace(n.BaseAddress)))
        {
            warnings.Add(L["Bazı node'lar adres yayınlamıyor (MapSystem:Orchestrator:NodeAddress); gateway onlara yönlendiremez."]);
        }
        // The empty-routing warning needs every one of these: several nodes, none with the
        // control-plane role, this node not the leader, and no routing entries.
        if (_nodes.Count > 1 && !_nodes.Any(n => n.Role == NodeRole.ControlPlane) && !Leader.IsLeader && _routing.Count == 0)
        {
            warnings.Add(L["Routing tablosu boş: hiçbir node lider değil (MapSystem:Orchestrator:IsControlPlane)."]);
        }
        // The missing join-key warning is raised only while authority checks are on and bootstrap
        // is still pending.
        if (_authEnabled && _bootstrapPending)
        {
            warnings.Add(L["Cluster katılım anahtarı tanımlı değil: node'lar kimlik doğrulamadan katılabilir."]);
        }
        // Any non-empty authorization problem reported by this node's identity is appended
        // verbatim after the localized prefix.
        if (!string.IsNullOrEmpty(Identity.AuthorizationProblem))
        {
            warnings.Add(L["Bu node cluster'a kayıtlı değil:"] + " " + Identity.AuthorizationProblem);
        }
        return warnings;
    }

    /// <summary>
    /// Returns a new case-insensitive copy of the layer's manual pins, or an empty set when the
    /// layer has none, so callers can modify the result without touching the engine's ManualPins.
    /// </summary>
    private HashSet<string> Pins(string layer) =>
        Placement.ManualPins.TryGetValue(layer, out var p)
            ? new HashSet<string>(p, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Finds the routing entry whose "workspace:layer" key matches the row case-insensitively and
    /// returns its nodes; a layer without an entry gets an empty set and shows no automatic
    /// markers.
    /// </summary>
    private HashSet<string> Effective(string layer)
    {
        var placement = _routing.FirstOrDefault(r =>
            (r.WorkspaceId + ":" + r.LayerId).Equals(layer, StringComparison.OrdinalIgnoreCase));
        return placement is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(placement.NodeIds, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Flips one node in the layer's pin set: if the node was pinned it is removed, otherwise it is
    /// added. With pins {A}, clicking A leaves an empty set and clicking B gives {A, B}.
    /// </summary>
    private async Task TogglePin(string layer, string node)
    {
        var set = Pins(layer);
        if (!set.Remove(node))
        {
            set.Add(node);
        }
        // An empty set is sent as null, which is also what ClearPins sends, so removing the last
        // pin clears the layer's pins instead of storing an empty list.
        await Placement.SetPinAsync(layer, set.Count == 0 ? null : set.ToArray());
        await LoadAsync();
    }

    /// <summary>
    /// Ignores a drop when no row drag was recorded, for example when something other than a matrix
    /// row is dropped on the header.
    /// </summary>
    private async Task DropOnNode(string node)
    {
        if (_dragged is null)
        {
            return;
        }
        // A drop replaces all existing pins of the layer with exactly this one node, unlike a cell
        // click, which adds to or removes from the existing set.
        await Placement.SetPinAsync(_dragged, new[] { node });
        // Cleared before reloading so a later stray drop cannot re-pin the same layer.
        _dragged = null!;
        await LoadAsync();
    }

    /// <summary>
    /// Sends null to remove every manual pin for the layer, leaving its placement to the leader's
    /// automatic choice.
    /// </summary>
    private async Task ClearPins(string layer)
    {
        await Placement.SetPinAsync(layer, null);
        await LoadAsync();
    }

    /// <summary>
    /// Stops the refresh timer when the component is removed so it no longer schedules reloads for
    /// a discarded page.
    /// </summary>
    public void Dispose() => _refresh?.Dispose();
}
